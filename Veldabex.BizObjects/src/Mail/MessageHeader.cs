namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Header values of a mail.
    /// </summary>
    public class MessageHeader
    {
        /// <summary>
        /// The mail's "Sensitivity" header.
        /// </summary>
        public enum MessageSensitivityLevel
        {
            Normal,
            Personal,
            Private,
            Confidential
        }
    }
}
