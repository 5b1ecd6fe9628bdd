// Stand-in for the Plugin.Messaging package: dialer and e-mail are there, record the last call and e-mail, and tell the device of each.
using System;
using System.Collections.Generic;

namespace Plugin.Messaging
{
    public static class CrossMessaging
    {
        public static MessagingImplementation Current { get; } = new MessagingImplementation();
    }

    public class MessagingImplementation
    {
        public EmailTask EmailMessenger { get; } = new EmailTask();
        public PhoneCallTask PhoneDialer { get; } = new PhoneCallTask();
    }

    public class PhoneCallTask
    {
        /// <summary>
        /// Always true here; the package reports whether this device can place phone calls.
        /// </summary>
        public bool CanMakePhoneCall => true;
        public string LastNumber { get; set; }
        public event Action<string> CallMade;

        public void MakePhoneCall(string number, string name = null)
        {
            LastNumber = number;
            CallMade?.Invoke(number);
        }
    }

    public class EmailTask
    {
        /// <summary>
        /// Always true here; the package reports whether this device can send e-mail.
        /// </summary>
        public bool CanSendEmail => true;
        public EmailMessage LastEmail { get; set; }
        public event Action<EmailMessage> EmailSent;

        public void SendEmail(EmailMessage email)
        {
            LastEmail = email;
            EmailSent?.Invoke(email);
        }
    }

    public class EmailMessage
    {
        public List<string> Recipients { get; } = new List<string>();
        public string Subject { get; set; }
        public string Message { get; set; }
        public bool IsHtml { get; set; }
    }

    public class EmailMessageBuilder
    {
        readonly EmailMessage email = new EmailMessage();

        public EmailMessageBuilder To(string to)
        {
            email.Recipients.Add(to);
            return this;
        }

        public EmailMessageBuilder Subject(string subject)
        {
            email.Subject = subject;
            return this;
        }

        public EmailMessageBuilder BodyAsHtml(string html)
        {
            email.Message = html;
            email.IsHtml = true;
            return this;
        }

        public EmailMessage Build()
        {
            return email;
        }
    }
}
