using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>
/// Checks an INF against the security catalog (.cat) it names: the catalog's PKCS#7 signature must
/// verify, its signer must chain to a trusted root for code signing, and the INF's SHA-1 or SHA-256 hash must be listed in it.
/// </summary>
public static class SignatureService
{
    /// <summary>
    /// Never throws. Any exception becomes an invalid result with its message as the reason.
    /// </summary>
    public static SignatureCheck VerifyCatalogForInf(InfInfo inf)
    {
        try
        {
            if (inf.CatalogFile.Length == 0) return new SignatureCheck(false, "", "no-catalog");
            var dir = Path.GetDirectoryName(inf.Path) ?? "";
            // The catalog name is resolved against the INF's own folder.
            var cat = PathSafety.SafeCombine(dir, inf.CatalogFile);
            if (!File.Exists(cat)) return new SignatureCheck(false, "", "catalog-missing");

            var cms = new SignedCms();
            cms.Decode(File.ReadAllBytes(cat));
            // Checks only the cryptographic signature and throws if it fails. Trust is decided by
            // the chain below.
            cms.CheckSignature(verifySignatureOnly: true);
            // Only the first signer counts. An empty signer list throws and is caught below.
            var cert = cms.SignerInfos[0].Certificate;
            if (cert == null) return new SignatureCheck(false, "", "no-signer");
            var signer = cert.GetNameInfo(X509NameType.SimpleName, false);

            using var chain = new X509Chain();
            // No revocation lookup, so the check needs no network.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;   // catalogs are timestamped
            // Intermediate certificates carried in the catalog let the chain reach a root.
            chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));   // code signing
            if (!chain.Build(cert)) return new SignatureCheck(false, signer, "untrusted");

            // The catalog lists each member file by its hash.
            var content = cms.ContentInfo.Content;
            var bytes = File.ReadAllBytes(inf.Path);
            // A raw byte search of the catalog content for either digest length.
            bool listed = Contains(content, SHA1.HashData(bytes)) || Contains(content, SHA256.HashData(bytes));
            return new SignatureCheck(listed, signer, listed ? "catalog" : "not-listed");
        }
        catch (Exception ex) { return new SignatureCheck(false, "", ex.Message); }
    }

    private static bool Contains(byte[] haystack, byte[] needle) => haystack.AsSpan().IndexOf(needle) >= 0;
}
