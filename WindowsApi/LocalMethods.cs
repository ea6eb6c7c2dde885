/*
 * Exposes S/MIME operations to a caller that passes a dynamic object. Each method creates its own
 * MyWindowsSecureMimeContext, reads the input's entity or sender field, and disposes the context
 * before it returns. Results come back as a UTF-8 string, a boolean or PEM certificate text. None
 * of the methods awaits anything, so each one runs synchronously inside its Task.
 */
using System.IO;
using System.Threading.Tasks;
using MimeKit;
using MimeKit.Cryptography;
using System.Text;

namespace WindowsApi
{
    public class LocalMethods
    {
        /// <summary>
        /// input.entity must be a byte array that holds only the encrypted body.
        /// </summary>
        public async Task<object> Decrypt(dynamic input)
        {
            using (var ctx = new MyWindowsSecureMimeContext())
            {
                using (var stream = new MemoryStream((byte[])input.entity))
                using (var decrypted = new MemoryStream())
                {
                    // The content type is passed in explicitly because no headers precede the
                    // bytes.
                    var entity = MimeEntity.Load(ContentType.Parse("application/pkcs7-mime"), stream) as ApplicationPkcs7Mime;
                    // The decrypted entity is written out with its own headers, so the returned
                    // string is a whole MIME part.
                    entity.Decrypt(ctx).WriteTo(decrypted);
                    return Encoding.UTF8.GetString(decrypted.ToArray());
                }
            }
        }

        public async Task<object> Sign(dynamic input)
        {
            using (var ctx = new MyWindowsSecureMimeContext())
            {
                // input.entity is a complete MIME entity as text, headers first, and is encoded as
                // UTF-8 before it is parsed.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes((string)input.entity)))
                using (var signed = new MemoryStream())
                {
                    var entity = MimeEntity.Load(stream);
                    var signer = MailboxAddress.Parse((string)input.sender);

                    // Only the detached signature is returned; the caller keeps the original
                    // content as the first part, so the entity is signed as it is, with CRLF line
                    // ends and without re-encoding its content.
                    var options = FormatOptions.Default.Clone();
                    options.NewLineFormat = NewLineFormat.Dos;
                    using (var content = new MemoryStream())
                    {
                        entity.WriteTo(options, content);
                        // Rewinding is needed because otherwise the buffer would be read from its
                        // end.
                        content.Position = 0;
                        // Signs with SHA-256, using the certificate the context finds for the
                        // sender.
                        ctx.Sign(signer, DigestAlgorithm.Sha256, content).WriteTo(signed);
                    }
                    return Encoding.UTF8.GetString(signed.ToArray());
                }
            }
        }

        public async Task<object> CanEncrypt(dynamic input)
        {
            using (var ctx = new MyWindowsSecureMimeContext())
            {
                var mailbox = MailboxAddress.Parse((string)input.sender);
                // The answer depends on which certificates the context can find for this address.
                return ctx.CanEncrypt(mailbox);
            }
        }

        public async Task<object> CanSign(dynamic input)
        {
            using (var ctx = new MyWindowsSecureMimeContext())
            {
                var signer = MailboxAddress.Parse((string)input.sender);
                return ctx.CanSign(signer);
            }
        }

        public async Task<object> GetEncryptCert(dynamic input)
        {
            using (var ctx = new MyWindowsSecureMimeContext())
            {
                var mailbox = MailboxAddress.Parse((string)input.sender);
                return ctx.GetEncryptionCertificate(mailbox);
            }
        }
    }
}
