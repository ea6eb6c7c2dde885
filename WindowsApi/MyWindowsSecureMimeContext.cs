/*
 * Returns, as PEM text, the certificate the inherited context picks for encrypting to a mailbox.
 */
using MimeKit;
using MimeKit.Cryptography;

namespace WindowsApi
{
    public class MyWindowsSecureMimeContext : WindowsSecureMimeContext
    {
        public string GetEncryptionCertificate(MailboxAddress mailbox)
        {
            return GetRecipientCertificate(mailbox).ExportCertificatePem();
        }
    }
}
