using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NetProbe.Capture.Proxy;

public class CertificateManager
{
    private const string RootFileName = "NetProbeRootCA.pfx";
    private readonly string _folder;
    private readonly Lazy<X509Certificate2> _root;
    private readonly Lazy<RSA> _hostKey = new(() => RSA.Create(2048));
    private readonly ConcurrentDictionary<string, X509Certificate2> _hostCerts = new(StringComparer.OrdinalIgnoreCase);

    public CertificateManager(string? folder = null)
    {
        _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetProbe");
        _root = new(LoadOrCreateRoot);
    }

    /// <summary>The root CA (with its private key), created once and kept as a PFX in the folder.</summary>
    public X509Certificate2 RootCertificate => _root.Value;

    public bool IsCertificateInstalled()
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Find(X509FindType.FindByThumbprint, RootCertificate.Thumbprint, false).Count > 0;
    }

    public void InstallCertificate()
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        using var publicOnly = X509CertificateLoader.LoadCertificate(RootCertificate.RawData);
        store.Add(publicOnly);
    }

    public void UninstallCertificate()
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        foreach (var cert in store.Certificates.Find(X509FindType.FindByThumbprint, RootCertificate.Thumbprint, false))
            store.Remove(cert);
    }

    /// <summary>A server certificate for <paramref name="host"/> signed by the root, cached per host.</summary>
    public X509Certificate2 GetHostCertificate(string host) => _hostCerts.GetOrAdd(host, CreateHostCertificate);

    private X509Certificate2 LoadOrCreateRoot()
    {
        var path = Path.Combine(_folder, RootFileName);
        if (File.Exists(path)) return X509CertificateLoader.LoadPkcs12FromFile(path, null);

        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=NetProbe Root CA, O=NetProbe", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var pfx = cert.Export(X509ContentType.Pkcs12);
        Directory.CreateDirectory(_folder);
        File.WriteAllBytes(path, pfx);
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }

    private X509Certificate2 CreateHostCertificate(string host)
    {
        var root = RootCertificate;
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName(host);
        var req = new CertificateRequest(name.Build(), _hostKey.Value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out var ip)) san.AddIpAddress(ip);
        else san.AddDnsName(host);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));

        var notAfter = DateTimeOffset.UtcNow.AddDays(365);
        if (notAfter > root.NotAfter.ToUniversalTime()) notAfter = root.NotAfter.ToUniversalTime();
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var cert = req.Create(root, DateTimeOffset.UtcNow.AddDays(-1), notAfter, serial);
        using var withKey = cert.CopyWithPrivateKey(_hostKey.Value);
        // Re-imported from PFX: Windows SslStream cannot serve a certificate whose key is ephemeral.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }
}
