/*
 * Sends support and quote messages over SMTP through one shared instance. Init loads the SMTP
 * login from WPServer metadata and must run before sending, or the credentials stay empty; Clear
 * drops them again. Each send builds its own SmtpClient and MailMessage, queues them with
 * SendAsync and disposes both once SendCompleted fires, so a true result only means the message
 * was queued. Host and port are fixed from an environment variable when the type is first used.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Mail;
using PelreRel.Models;
using PelreRel.ViewModels;

namespace PelreRel.Services
{
    public class EmailService
    {
        public string Subject {get; set;} = "BraleVia Multi-License Quote";

        public string ToEmail { get; set; }
        public string FromEmail { get; set; }
        public string Body { get; set; }
        public string LastError { get; set; }

        private string UserName = "";
        private string Password = "";

        /// <summary>
        /// Created on the first read of Instance and reused afterwards.
        /// </summary>
        private static EmailService _inst;
        public static EmailService Instance
        {
            get
            {
                if (_inst == null)
                {
                    _inst = new EmailService();
                }

                return _inst;
            }
        }

        /// <summary>
        /// With CPM_SERVER unset or blank, the built-in host on port 587 is used; otherwise port
        /// 2525 on the host named by that variable.
        /// </summary>
        private static readonly int Port = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CPM_SERVER")) ? 587 : 2525;
        private const int Timeout = 10 * 1000;
        /// <summary>
        /// Only the host of the parsed URI is kept, and its scheme, port and path are dropped. A
        /// value that is not an absolute URI makes the Uri constructor throw during type
        /// initialization.
        /// </summary>
        private static readonly string Host = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CPM_SERVER")) ? "in-v3.mailjet.com" : new Uri(Environment.GetEnvironmentVariable("CPM_SERVER").Trim()).Host;

        public void Init()
        {
            // Copies the login from the server metadata; a failure in that call is not caught
            // here.
            MailjetModel metadata = WPServer.Instance.GetMailjetMetadata();
           
            UserName = metadata.u;
            Password = metadata.p;
        }

        public void Clear()
        {
            UserName = "";
            Password = "";
        }

        /// <summary>
        /// The sender is a fixed address, and the user's address from_ appears only in the body,
        /// next to the library name. Recipients are to_ plus every address in
        /// EmailViewModel.Instance.To_Emails. Returns false with LastError set when setup throws,
        /// for example on a malformed address.
        /// </summary>
        public bool SendMail(string to_, string from_, string library, string subject_, string body_,
                                SendCompletedEventHandler handler)
        {
            try
            {
                var smtp = new SmtpClient();

                smtp.Host = Host;
                smtp.Port = Port;
                smtp.Timeout = Timeout;
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                // .NET raises SendCompleted on a pool thread, and the handler opens windows, so it
                // is passed on to the UI thread.
                smtp.SendCompleted += (s, e) => Avalonia.Threading.Dispatcher.UIThread.Post(() => handler(s, e));
                smtp.EnableSsl = true;
                smtp.Credentials = new NetworkCredential(UserName, Password);

                MailAddress fromAddress = new MailAddress("cpm@mailer.example");
                MailAddress toAddress = new MailAddress(to_, "Product Support");

                MailMessage message = new MailMessage(fromAddress, toAddress);
                foreach (var item in EmailViewModel.Instance.To_Emails)
                {
                    message.To.Add(new MailAddress(item));
                }

                // Flattens the subject to one line. Where Environment.NewLine is "\n",
                // "Quote\r\nrequest" becomes "Quote  request" with two spaces, since the \r is
                // then replaced on its own.
                message.Subject = subject_.Trim().Replace(Environment.NewLine, " ").Replace('\n', ' ').Replace('\r', ' ');
                message.Body = "Library: " + library + Environment.NewLine + "Email: " + from_ + Environment.NewLine + "Message: " + body_ + Environment.NewLine;
                message.DeliveryNotificationOptions = DeliveryNotificationOptions.OnSuccess | DeliveryNotificationOptions.OnFailure;
                // Subscribed after the caller's handler, so that handler is posted to the UI
                // thread before the message and client are disposed.
                smtp.SendCompleted += (s, e) => { message.Dispose(); smtp.Dispose(); };

                smtp.SendAsync(message, "OK");

                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Unlike SendMail, this uses from_ as the sender and body_ unchanged, and reports the
        /// outcome only to the log through Smtp_SendCompleted. The numbered log lines show how far
        /// setup got before a failure.
        /// </summary>
        public bool SendMailAsync(string to_, string from_, string subject_, string body_)
        {
            Assistant.LogToFile("Send Mail: " + to_ + ", " + from_);
            try
            {
                var smtp = new SmtpClient();

                smtp.Host = Host;
                smtp.Port = Port;
                smtp.Timeout = Timeout;
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtp.SendCompleted += Smtp_SendCompleted;
                smtp.EnableSsl = true;
                smtp.Credentials = new NetworkCredential(UserName, Password);
                Assistant.LogToFile("Send Mail: 01");

                MailAddress fromAddress = new MailAddress(from_);
                MailAddress toAddress = new MailAddress(to_);

                MailMessage message = new MailMessage(fromAddress, toAddress);
                Assistant.LogToFile("Send Mail: 02");

                foreach(var item in EmailViewModel.Instance.To_Emails)
                {
                    message.To.Add(new MailAddress(item));
                }

                Assistant.LogToFile("Send Mail: 03 " + subject_.Trim().Replace(Environment.NewLine, " ").Replace('\n', ' ').Replace('\r', ' '));
                message.Subject = subject_.Trim().Replace(Environment.NewLine, " ").Replace('\n', ' ').Replace('\r', ' ');
                Assistant.LogToFile("Send Mail: 04");

                message.Body = body_;
                Assistant.LogToFile("Send Mail: 05");

                message.DeliveryNotificationOptions = DeliveryNotificationOptions.OnSuccess | DeliveryNotificationOptions.OnFailure;
                smtp.SendCompleted += (s, e) => { message.Dispose(); smtp.Dispose(); };

                smtp.SendAsync(message, "OK");
                Assistant.LogToFile("Send Mail: 06");

                return true;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile("Send Mail: 07");
                Assistant.LogToFile(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Logs the user state ("OK" as passed by both send methods), any error and the cancel flag
        /// of a finished send.
        /// </summary>
        private void Smtp_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Assistant.LogToFile("User State : " + e.UserState?.ToString());
            Assistant.LogToFile("Error : " + e.Error?.ToString());
            Assistant.LogToFile("Cancelled : " + e.Cancelled.ToString());
        }
    }

}
