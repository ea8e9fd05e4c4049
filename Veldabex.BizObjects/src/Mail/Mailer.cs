using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Configuration;
using System.Net.Mail;
using log4net;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Delivers addressed mails through System.Net.Mail. The SMTP server and the sender address
    /// are the mandator's settings; where the configuration's system.net/mailSettings choose
    /// another delivery method (a pickup directory), that one is used.
    /// </summary>
    public static class Mailer
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Mailer));

        public const string SmtpServerSetting = "SmtpServer";
        public const string SmtpPortSetting = "SmtpPort";
        public const string SenderAddressSetting = "MailSenderAddress";

        /// <summary>
        /// The mandator's sender address; null where it is not set.
        /// </summary>
        public static MailAddress GetSenderAddress(Mandator mandator)
        {
            string address = mandator.GetSetting(SenderAddressSetting);
            return string.IsNullOrWhiteSpace(address) ? null : new MailAddress(address.Trim());
        }

        public static SmtpClient CreateClient(Mandator mandator)
        {
            var client = new SmtpClient();
            // Not every runtime's SmtpClient applies a configured pickup directory by itself, so the
            // host's configuration file is read here.
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None);
            var section = configuration.GetSection("system.net/mailSettings/smtp") as SmtpSection;
            if (section != null && section.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
            {
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = section.SpecifiedPickupDirectory.PickupDirectoryLocation;
            }
            if (client.DeliveryMethod == SmtpDeliveryMethod.Network)
            {
                client.Host = mandator.GetSetting(SmtpServerSetting);
                client.Port = CommonHelper.GetInt(mandator.GetSetting(SmtpPortSetting), 25);
            }
            return client;
        }

        /// <summary>
        /// Sends one mail with an HTML body. A mail without any recipient is not sent (false).
        /// </summary>
        public static bool Send(Mandator mandator, AddressedMail mail, string subject, string body,
            MessageHeader.MessageSensitivityLevel sensitivity = MessageHeader.MessageSensitivityLevel.Normal,
            IEnumerable<Attachment> attachments = null, IEnumerable<AlternateView> alternateViews = null)
        {
            if (mail.To.Count + mail.CC.Count + mail.Bcc.Count == 0)
                return false;
            using (var message = new MailMessage())
            {
                // Without a sender of the mail or the mandator, the configuration's sender stays.
                var from = mail.From ?? GetSenderAddress(mandator);
                if (from != null)
                    message.From = from;
                mail.To.ForEach(message.To.Add);
                mail.CC.ForEach(message.CC.Add);
                mail.Bcc.ForEach(message.Bcc.Add);
                message.Subject = subject;
                message.Body = body;
                message.IsBodyHtml = true;
                if (sensitivity != MessageHeader.MessageSensitivityLevel.Normal)
                {
                    message.Headers.Add("Sensitivity", sensitivity == MessageHeader.MessageSensitivityLevel.Confidential ? "Company-Confidential" : sensitivity.ToString());
                }
                if (attachments != null)
                {
                    foreach (var attachment in attachments)
                        message.Attachments.Add(attachment);
                }
                if (alternateViews != null)
                {
                    foreach (var view in alternateViews)
                        message.AlternateViews.Add(view);
                }
                using (var client = CreateClient(mandator))
                {
                    client.Send(message);
                }
                log.InfoFormat("Mail '{0}' sent to {1}", subject, message.To);
                return true;
            }
        }
    }
}
