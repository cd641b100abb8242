// Stand-in for Xamarin.Essentials Email, EmailMessage, EmailAttachment and Launcher: what the app hands to the
// mail composer or opens as a link is written to <PHONE_DATA>/outbox (see PhoneData) and printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Email
    {
        /// <summary>
        /// Unlike Xamarin.Essentials, which opens the mail composer and throws
        /// FeatureNotSupportedException when composing is unsupported, this stub never throws that
        /// and writes the message to the outbox at once.
        /// </summary>
        public static Task ComposeAsync(EmailMessage message)
        {
            PhoneData.WriteEmail(message.To, null, message.Subject, message.Body,
                message.Attachments.Select(a => (a.FullPath, a.ContentType)).ToList());
            return Task.CompletedTask;
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }

        public string Body { get; set; }

        public List<string> To { get; set; } = new List<string>();

        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }

    public class EmailAttachment
    {
        public EmailAttachment(string fullPath)
        {
            FullPath = fullPath;
        }

        public EmailAttachment(string fullPath, string contentType)
        {
            FullPath = fullPath;
            ContentType = contentType;
        }

        public string FullPath { get; }

        public string ContentType { get; }
    }

    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            PhoneData.WriteLink(uri);
            return Task.CompletedTask;
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message)
        {
        }
    }
}
