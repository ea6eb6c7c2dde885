/*
 * Tests the mailbox S/MIME methods against a certificate issued at run time for the sender's
 * address. Each call takes an ExpandoObject carrying one named value and a sender. Results are
 * checked with the framework's CMS classes: signatures are verified against the original entity
 * bytes, and decryption is given an envelope made for the issued certificate.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using MimeKit;

using WindowsApi;
using Xunit;

public sealed class MailboxCertificates : TestCertificates
{
    public readonly X509Certificate2 Ana;

    public MailboxCertificates() : base("WindowsApi Test Root")
    {
        // Valid from a day back to ten days ahead, usable for signing and key encipherment, with
        // the mailbox address as an email alternative name.
        Ana = Issue("Ana Lima", X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, -1, 10, "ana@example.com");
    }
}

public class LocalMethodsTests : IClassFixture<MailboxCertificates>
{
    const string Entity = "Content-Type: text/plain\r\n\r\nHello Bob\r\n";
    readonly LocalMethods methods = new LocalMethods();
    readonly MailboxCertificates certificates;

    public LocalMethodsTests(MailboxCertificates certificates)
    {
        this.certificates = certificates;
    }

    static ExpandoObject Payload(string name, object value, string sender = "Ana Lima <ana@example.com>")
    {
        IDictionary<string, object> payload = new ExpandoObject();
        payload[name] = value;
        // The default sender has a display name in front of the address; the tests that pass a
        // plain address without a certificate expect false.
        payload["sender"] = sender;
        return (ExpandoObject)payload;
    }

    static object Call(Task<object> call)
    {
        return call.GetAwaiter().GetResult();
    }

    [Fact]
    public void CanSignAndCanEncryptOnlyForAMailboxWithACertificate()
    {
        Assert.Equal(true, Call(methods.CanSign(Payload("entity", null))));
        Assert.Equal(true, Call(methods.CanEncrypt(Payload("entity", null))));
        Assert.Equal(false, Call(methods.CanSign(Payload("entity", null, "bob@example.com"))));
        Assert.Equal(false, Call(methods.CanEncrypt(Payload("entity", null, "bob@example.com"))));
    }

    [Fact]
    public void GetEncryptCertGivesTheMailboxCertificateInPem()
    {
        var pem = (string)Call(methods.GetEncryptCert(Payload("entity", null)));
        Assert.Equal(certificates.Ana.Thumbprint, X509Certificate2.CreateFromPem(pem).Thumbprint);
    }

    [Fact]
    public void SignGivesADetachedSignatureOfTheEntityAsItIs()
    {
        // The second entity has a non-ASCII letter, so the signature must cover the entity's UTF-8
        // bytes exactly as given.
        foreach (var entity in new[] { Entity, "Content-Type: text/plain; charset=utf-8\r\n\r\nOlá Bob\r\n" })
        {
            var part = (string)Call(methods.Sign(Payload("entity", entity)));
            var signature = (MimeKit.Cryptography.ApplicationPkcs7Signature)MimeEntity.Load(new MemoryStream(Encoding.UTF8.GetBytes(part)));
            using var der = new MemoryStream();
            signature.Content.DecodeTo(der);
            // The content is supplied separately because the signature is detached, and
            // CheckSignature(true) checks only the signature, not the chain.
            var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(entity)), true);
            cms.Decode(der.ToArray());
            cms.CheckSignature(true);
            Assert.Equal(certificates.Ana.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
        }
    }

    [Fact]
    public void DecryptGivesTheEntityWithItsHeaders()
    {
        var cms = new EnvelopedCms(new ContentInfo(Encoding.UTF8.GetBytes(Entity)));
        // Encrypts to a public-only copy, so Decrypt has to find the private key on its own.
        cms.Encrypt(new CmsRecipient(X509CertificateLoader.LoadCertificate(certificates.Ana.RawData)));
        var decrypted = (string)Call(methods.Decrypt(Payload("entity", cms.Encode())));
        // Line endings are normalized before the comparison, so output with either CRLF or LF
        // passes.
        Assert.Equal("Content-Type: text/plain\n\nHello Bob\n", decrypted.Replace("\r\n", "\n"));
    }
}
