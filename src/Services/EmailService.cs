/*
 * Sends an HTML mail over SMTP with a semicolon-separated To list, an optional Cc list and an
 * optional attachment. SendEmail returns true on success; any failure is logged and reported as
 * false, with nothing thrown to the caller. Before each send it installs a process-wide
 * certificate callback that accepts only certificates with no SSL policy errors. IsValidEmail runs
 * cheap structural checks before falling back to MailAddress parsing.
 */
using Draberia.Interfaces;
using Serilog;
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;


namespace Draberia.Services
{
    internal class EmailService : IEmailService
    {
        private readonly ILogger _log;

        internal EmailService(ILogger log)
        {
            _log = log.ForContext<EmailService>();
        }

        /// <summary>
        /// Builds and sends an email message.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="enableSsl"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="subject"></param>
        /// <param name="body"></param>
        /// <param name="emailTo"></param>
        /// <param name="emailCc"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool SendEmail(string host, int port, bool enableSsl, string userName, SecureString password,
            string subject, string body, string emailTo, string emailCc, string filePath)
        {
            // ServicePointManager is static, so this callback applies to every ServicePoint-based
            // connection in the process and is reassigned on each call.
            ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;

            // Only the catch block changes this to false, so reaching the end of the try means the
            // message was handed to the server.
            bool result = true;

            MailMessage message = new MailMessage();
            SmtpClient smtp     = new SmtpClient();

            try
            {
                // userName is used both as the sender address and as the credential user name, so
                // a value that is not an address makes MailAddress throw, and the method returns
                // false.
                message.From = new MailAddress(userName);


                foreach (string addr in emailTo.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    message.To.Add(new MailAddress(addr));
                }


                if (!string.IsNullOrWhiteSpace(emailCc))
                {
                    foreach (string addr in emailCc.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        message.CC.Add(new MailAddress(addr));
                    }
                }

                message.Subject    = subject;
                message.IsBodyHtml = true;
                message.Body       = body;

                // A missing file is skipped silently and the mail is still sent. Any attachment is
                // always labelled application/zip.
                if (filePath != null && System.IO.File.Exists(filePath))
                {
                    message.Attachments.Add(new Attachment(filePath, "application/zip"));
                }
                
                // Timeout is in milliseconds and bounds the synchronous Send call.
                smtp.Timeout               = 5000; // 5 seconds
                smtp.Host                  = host;
                smtp.Port                  = port;
                smtp.EnableSsl             = enableSsl;
                smtp.UseDefaultCredentials = false;
                smtp.Credentials           = new NetworkCredential(userName, password);
                smtp.DeliveryMethod        = SmtpDeliveryMethod.Network;

                smtp.Send(message);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not send email.");
                result = false;
            }
            finally
            {
                // Disposal runs on both success and failure; disposing the message also releases
                // the attachment's open file.
                smtp?.Dispose();
                message?.Dispose();
            }

            return result;
        }
        public bool IsValidEmail(string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return false;
            }

            // Contains a single "@"?
            if (emailAddress.Count(c => c == '@') != 1) { return false; } 

            // Contains at least 1 dot AFTER the "@"?
            int atIndex = emailAddress.IndexOf("@", StringComparison.OrdinalIgnoreCase);
            // The last dot must come after the "@". For "a.b@c", the dot is at 1 and the "@" is at
            // 3, so this returns false. For "a@b", the dot index is -1, which also fails.
            int dotIndex = emailAddress.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
            if (dotIndex < atIndex) { return false; }

            // The dot must not be the last character
            if (dotIndex == emailAddress.Length - 1) { return false; }
            
            // Does MailAddress think this is a valid email address?
            try
            {
                return new MailAddress(emailAddress).Address == emailAddress;
            }
            catch
            {
                return false;
            }
        }


        private bool RemoteServerCertificateValidationCallback(Object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors
        )
        {
            // Any policy error, such as a name mismatch or an untrusted chain, rejects the
            // connection.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

    }
}
