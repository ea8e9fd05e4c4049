namespace Veldabex.BizObjects.Mail.MailObjects
{
    /// <summary>
    /// A calendar item to go with a mail as its alternate view: the view's content type and content.
    /// </summary>
    public class ICSNotification
    {
        public string AlternateViewMIME { get; set; }
        public string AlternateViewContents { get; set; }
    }
}
