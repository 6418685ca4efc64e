using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Solneza.Transfer.Core.Security;

// Certificat auto-signé de cet appareil, créé au premier lancement puis rechargé depuis le dossier
// de stockage, pour que son empreinte reste la même d'un démarrage à l'autre.
public sealed class TlsCertificateManager
{
    private const string FileName = "device-certificate.pfx";

    public X509Certificate2 Certificate { get; }
    public string FingerprintSha256 { get; }

    public TlsCertificateManager(string storageDirectory, string deviceId, string deviceName)
    {
        Directory.CreateDirectory(storageDirectory);
        var path = Path.Combine(storageDirectory, FileName);
        if (!File.Exists(path))
            File.WriteAllBytes(path, CreateSelfSigned(deviceId, deviceName));
        // Rechargé depuis le PFX : sous Windows, TLS refuse une clé éphémère.
        Certificate = X509CertificateLoader.LoadPkcs12FromFile(path, null);
        FingerprintSha256 = ComputeFingerprint(Certificate);
    }

    public static string ComputeFingerprint(X509Certificate certificate)
        => certificate.GetCertHashString(HashAlgorithmName.SHA256);

    private static byte[] CreateSelfSigned(string deviceId, string deviceName)
    {
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(deviceName);
        subject.AddOrganizationalUnitName(deviceId);

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
        // Sert à la fois de certificat serveur et client TLS.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection
        {
            new Oid("1.3.6.1.5.5.7.3.1"),
            new Oid("1.3.6.1.5.5.7.3.2")
        }, false));

        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        return certificate.Export(X509ContentType.Pfx);
    }
}
