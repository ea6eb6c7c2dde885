/*
 * Tests the certificate signing methods against a signer certificate and an expired one, both
 * issued by a run-time root. Each call takes an ExpandoObject with a thumbprint, a message and a
 * PIN, and the results are checked with the signer's public key: MD5 over the message for
 * SignMessage and SignHash, and SHA-256 over the decoded data for Sign64, all with PKCS#1 padding.
 * GetCertChain is compared byte for byte with the signer and the root concatenated.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using dalronix;
using Xunit;

public sealed class SigningCertificates : TestCertificates
{
    public readonly X509Certificate2 Signer, Expired;

    public SigningCertificates() : base("Dalronix Test Root")
    {
        Signer = Issue("Dalronix Signer", X509KeyUsageFlags.DigitalSignature, -1, 10);
        // Valid from ten days back to one day back, so it has already expired when the tests run.
        Expired = Issue("Dalronix Expired", X509KeyUsageFlags.DigitalSignature, -10, -1);
    }
}

public class CertiTests : IClassFixture<SigningCertificates>
{
    static readonly byte[] Data = Encoding.UTF8.GetBytes("hello");
    readonly Certi certi = new Certi();
    readonly SigningCertificates certificates;
    readonly RSA publicKey;

    public CertiTests(SigningCertificates certificates)
    {
        this.certificates = certificates;
        publicKey = certificates.Signer.GetRSAPublicKey();
    }

    ExpandoObject Payload(string message, string thumbprint = null)
    {
        IDictionary<string, object> payload = new ExpandoObject();
        // The thumbprint defaults to the signer's, and every call uses the same PIN.
        payload["thumbprint"] = thumbprint ?? certificates.Signer.Thumbprint;
        payload["message"] = message;
        payload["pin"] = "1234";
        return (ExpandoObject)payload;
    }

    static T Call<T>(Task<object> call)
    {
        return (T)call.GetAwaiter().GetResult();
    }

    [Fact]
    public void ListCertiGivesTheInDateSigningCertificatesWithTheirKeys()
    {
        var listed = Call<List<CertificateInfo>>(certi.listCerti(null));
        var signer = Assert.Single(listed, c => c.Thumbprint == certificates.Signer.Thumbprint);
        Assert.Equal("Dalronix Signer", signer.Alias);
        // The expectation puts the certificate's own name in Alias and the issuing root's name in
        // Subject.
        Assert.Equal("Dalronix Test Root", signer.Subject);
        Assert.Equal(certificates.Signer.NotAfter, signer.End);
        Assert.DoesNotContain(listed, c => c.Thumbprint == certificates.Expired.Thumbprint);
    }

    [Fact]
    public void SignMessageSignsTheMessagesMd5AndHandsOnTheChain()
    {
        var signed = Call<SignedMessageInfo>(certi.SignMessageAsync(Payload("hello")));
        Assert.Equal("hello", signed.Message);
        Assert.True(publicKey.VerifyHash(MD5.HashData(Data), Convert.FromBase64String(signed.Signed), HashAlgorithmName.MD5, RSASignaturePadding.Pkcs1));
        Assert.Equal(Call<string>(certi.GetCertChain(Payload(""))), signed.CertChain);
    }

    [Fact]
    public void AnUnknownThumbprintSignsNothing()
    {
        var signed = Call<SignedMessageInfo>(certi.SignMessageAsync(Payload("hello", "00")));
        // An unknown thumbprint gives empty strings rather than an error.
        Assert.Equal(("", "", ""), (signed.Message, signed.Signed, signed.CertChain));
        Assert.Equal("", Call<string>(certi.SignHashAsync(Payload("00", "00"))));
    }

    [Fact]
    public void SignHashSignsTheGivenMd5Hash()
    {
        // The message is the MD5 digest as uppercase hex, which SignHash signs as given.
        var signed = Call<string>(certi.SignHashAsync(Payload(Convert.ToHexString(MD5.HashData(Data)))));
        Assert.True(publicKey.VerifyHash(MD5.HashData(Data), Convert.FromBase64String(signed), HashAlgorithmName.MD5, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void Sign64SignsTheDataWithSha256()
    {
        var signed = Call<string>(certi.Sign64Async(Payload(Convert.ToBase64String(Data))));
        Assert.True(publicKey.VerifyData(Data, Convert.FromBase64String(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void GetCertChainGivesTheChainAfterItsLengthPrefix()
    {
        var chain = Convert.FromBase64String(Call<string>(certi.GetCertChain(Payload(""))));
        var certificatesDer = certificates.Signer.RawData.Concat(certificates.Root.RawData).ToArray();
        // The first four bytes are a header whose last two give the combined DER length, high byte
        // first; for example, 1,800 bytes would give 0x07 and 0x08.
        Assert.Equal(new byte[] { 0x30, 0x82, (byte)(certificatesDer.Length >> 8), (byte)certificatesDer.Length }, chain[..4]);
        Assert.Equal(certificatesDer, chain[4..]);
    }
}
