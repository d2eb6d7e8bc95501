/*
 * Declares sending one e-mail through a given server with credentials and an attached file path,
 * and checking an address.
 */
using System.Security;

namespace Draberia.Interfaces
{
    interface IEmailService
    {
        bool SendEmail(string host, int port, bool enableSsl, string userName, SecureString password,
            string subject, string body, string emailTo, string emailCc, string filePath);

        bool IsValidEmail(string emailAddress);
    }
}
