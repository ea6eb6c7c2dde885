/*
 * Creates a self-signed CA root valid from 30 days back to 30 days ahead and trusts it for the
 * current user, then issues RSA certificates signed by it into the personal store. Every
 * certificate placed in a store is recorded, and Dispose removes each one from the store it went
 * into.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

// Certificates made at run time: a root trusted in CurrentUser\Root and the certificates it
// issues, with their private keys, in CurrentUser\My; all are taken out again at the end.
public class TestCertificates : IDisposable
{
    public readonly X509Certificate2 Root;
    readonly List<(StoreName Name, X509Certificate2 Certificate)> added = new();

    public TestCertificates(string rootName)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + rootName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the root as a CA with no path length limit, in a critical extension.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        Root = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-30), DateTimeOffset.Now.AddDays(30));
        // Only a copy made from the raw bytes goes into the trust store, so it has no private key;
        // Root keeps its key for signing in Issue.
        Add(StoreName.Root, X509CertificateLoader.LoadCertificate(Root.RawData));
    }

    public X509Certificate2 Issue(string name, X509KeyUsageFlags usage, int fromDay, int toDay, string email = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
        if (email != null)
        {
            var alternativeNames = new SubjectAlternativeNameBuilder();
            alternativeNames.AddEmailAddress(email);
            request.CertificateExtensions.Add(alternativeNames.Build());
        }
        // fromDay and toDay count from now, so negative values give a certificate that has already
        // expired; the serial is eight random bytes.
        using var issued = request.Create(Root, DateTimeOffset.Now.AddDays(fromDay), DateTimeOffset.Now.AddDays(toDay), RandomNumberGenerator.GetBytes(8));
        // The issued certificate has no key, so the key is attached and the result is reloaded
        // through PFX as exportable, which gives a copy whose key goes with it into the store.
        var certificate = X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        Add(StoreName.My, certificate);
        return certificate;
    }

    void Add(StoreName name, X509Certificate2 certificate)
    {
        using var store = new X509Store(name, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        added.Add((name, certificate));
    }

    public void Dispose()
    {
        foreach (var (name, certificate) in added)
        {
            using var store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
        }
    }
}
