// Stand-in for Plugin.Messaging (Xam.Plugins.Messaging): the phone's mail composer. A sent email goes to the
// same outbox as Xamarin.Essentials' Email: <PHONE_DATA>/outbox/<time>-email/ with message.txt and the attachments.
using System;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace Plugin.Messaging
{
    public static class CrossMessaging
    {
        private static readonly Lazy<IMessaging> Implementation = new Lazy<IMessaging>(() => new PhoneMessaging());

        public static IMessaging Current => Implementation.Value;
    }

    public interface IMessaging
    {
        IEmailTask EmailMessenger { get; }
    }

    public interface IEmailTask
    {
        bool CanSendEmail { get; }

        void SendEmail(IEmailMessage email);
    }

    public interface IEmailMessage
    {
        List<string> To { get; }

        List<string> Cc { get; }

        string Subject { get; }

        string Message { get; }

        List<string> AttachmentPaths { get; }

        List<string> AttachmentContentTypes { get; }
    }

    public class EmailMessageBuilder
    {
        private readonly EmailMessage email = new EmailMessage();

        public EmailMessageBuilder To(string to)
        {
            email.To.Add(to);
            return this;
        }

        public EmailMessageBuilder Cc(string cc)
        {
            email.Cc.Add(cc);
            return this;
        }

        public EmailMessageBuilder Subject(string subject)
        {
            email.Subject = subject;
            return this;
        }

        public EmailMessageBuilder Body(string body)
        {
            email.Message = body;
            return this;
        }

        public EmailMessageBuilder WithAttachment(string filePath, string contentType)
        {
            email.AttachmentPaths.Add(filePath);
            email.AttachmentContentTypes.Add(contentType);
            return this;
        }

        public IEmailMessage Build()
        {
            return email;
        }

        private class EmailMessage : IEmailMessage
        {
            public List<string> To { get; } = new List<string>();

            public List<string> Cc { get; } = new List<string>();

            public string Subject { get; set; } = "";

            public string Message { get; set; } = "";

            public List<string> AttachmentPaths { get; } = new List<string>();

            public List<string> AttachmentContentTypes { get; } = new List<string>();
        }
    }

    internal class PhoneMessaging : IMessaging, IEmailTask
    {
        public IEmailTask EmailMessenger => this;

        /// <summary>
        /// This is always true in this stub, but the real plugin reports whether the device can
        /// compose mail.
        /// </summary>
        public bool CanSendEmail => true;

        /// <summary>
        /// No composer opens here, unlike the real plugin, which hands the message to the device's
        /// mail app for the user to send.
        /// </summary>
        public void SendEmail(IEmailMessage email)
        {
            var attachments = new List<(string Path, string ContentType)>();
            for (int i = 0; i < email.AttachmentPaths.Count; i++)
            {
                attachments.Add((email.AttachmentPaths[i], email.AttachmentContentTypes[i]));
            }
            PhoneData.WriteEmail(email.To, email.Cc, email.Subject, email.Message, attachments);
        }
    }
}
