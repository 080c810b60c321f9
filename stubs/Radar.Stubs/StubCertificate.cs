/*
 * Stands in for the public certificate authority behind Azure DevOps' HTTPS: a self-signed
 * certificate for 127.0.0.1 and localhost, kept between runs and added to CurrentUser\Root, which
 * .NET's chain builder trusts (on Linux too). A PEM copy is written for curl --cacert or SSL_CERT_FILE.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Radar.Stubs;

public sealed record StubCertificateFiles(X509Certificate2 Certificate, string PfxPath, string PemPath);

public static class StubCertificate
{
    public const string SubjectName = "CN=Radar Stubs Local TLS";

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Radar.Stubs");

    public static StubCertificateFiles LoadOrCreate(string? directory = null, bool trust = true)
    {
        directory ??= DefaultDirectory;
        Directory.CreateDirectory(directory);
        var pfxPath = Path.Combine(directory, "radar-stubs-tls.pfx");
        var pemPath = Path.Combine(directory, "radar-stubs-tls.pem");

        // Test processes starting together: one creates the certificate, the others wait and load it.
        using (AcquireLock(Path.Combine(directory, "radar-stubs-tls.lock")))
        {
            var certificate = TryLoad(pfxPath);
            if (certificate is null)
            {
                certificate = Create();
                File.WriteAllBytes(pfxPath, certificate.Export(X509ContentType.Pkcs12));
                certificate = TryLoad(pfxPath) ?? throw new InvalidOperationException("Could not reload the stub certificate.");
            }

            File.WriteAllText(pemPath, certificate.ExportCertificatePem() + "\n");
            if (trust) Trust(certificate);
            return new StubCertificateFiles(certificate, pfxPath, pemPath);
        }
    }

    private static X509Certificate2? TryLoad(string pfxPath)
    {
        if (!File.Exists(pfxPath)) return null;
        try
        {
            var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null, X509KeyStorageFlags.Exportable);
            return certificate.HasPrivateKey && certificate.NotAfter > DateTime.Now.AddDays(7) ? certificate : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static X509Certificate2 Create()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(SubjectName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1", "Server Authentication")], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(2));
    }

    /// <summary>Adds the certificate (public part only) to CurrentUser\Root and drops older stub certificates there.</summary>
    private static void Trust(X509Certificate2 certificate)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        var present = false;
        foreach (var existing in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, SubjectName, false))
        {
            if (existing.Thumbprint == certificate.Thumbprint) present = true;
            else store.Remove(existing);
        }

        if (!present) store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
    }

    private static FileStream AcquireLock(string path)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
    }
}
