/*
 * Holds a user's personal data sheet for printing. All values, dates included, are strings, and
 * the business and private contacts are lists of the nested Contact type.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.PrintModels
{
    /// <summary>
    /// Print model of a user's personal data sheet; each contact list holds one contact.
    /// </summary>
    [Serializable]
    public class UserPersonalDataPrintModel
    {
        [Serializable]
        public class Contact
        {
            public string StreetAndNumber { get; set; }
            public string ZipCode { get; set; }
            public string Town { get; set; }
            public string Country { get; set; }
            public string Phone { get; set; }
            public string Mobile { get; set; }
            public string Email { get; set; }
        }

        public string PrintDate { get; set; }
        public string Description { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Gender { get; set; }
        public string EmployeeID { get; set; }
        public string RegisterNumber { get; set; }
        public string Birthday { get; set; }
        /// <summary>
        /// Both lists start with one empty Contact, not with none, so filling or printing code can
        /// use the element at index 0 without adding one or checking the count first.
        /// </summary>
        public List<Contact> BussinessContacts { get; set; } = new List<Contact> { new Contact() };
        public List<Contact> PrivateContacts { get; set; } = new List<Contact> { new Contact() };
    }
}
