namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Gives the sender of the template with the given code key for a context.
    /// </summary>
    public interface IMailSenderFactory<TContext>
    {
        IMailSender GetMailSender(string codeKey, TContext context);
    }
}
