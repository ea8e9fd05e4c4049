namespace Veldabex.BizObjects
{
    public partial class BOUser
    {
        /// <summary>
        /// A user's business or private address and phone numbers.
        /// </summary>
        [System.Serializable]
        public class ContactData
        {
            /// <summary>
            /// Countries by their two-letter code, as the user's country column stores them.
            /// </summary>
            public enum Country
            {
                DE, AT, CH, LI, LU, BE, NL, FR, IT, ES, PT, GB, IE, DK, SE, NO, FI, PL, CZ, SK, HU, SI, HR, RO, BG, GR, US, CA
            }

            public string Street { get; set; }
            public string Number { get; set; }
            public string ZipCode { get; set; }
            public string Town { get; set; }
            public Country? CountryValue { get; set; }
            public string Phone { get; set; }
            public string Mobile { get; set; }
            public string EMail { get; set; }
        }
    }
}
