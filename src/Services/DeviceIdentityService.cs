/*
 * Produces signed device-identity proofs. A 2048-bit RSA key is loaded once from a file protected
 * with Windows ProtectedData under the common application data folder, or generated and saved
 * there, then cached in a static field. CriarProva signs a newline-joined payload with SHA-256 and
 * PKCS#1 padding. It returns the public key and signature in base64url, plus the hex SHA-256 of
 * the public key as a fingerprint. One lock guards both key loading and signing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pdv_2._0.Services;

/// <summary>
/// Protected RSA key that signs device identity proofs.
/// The key is stored under the Windows ProgramData directory.
/// </summary>
internal sealed record DeviceIdentityProof(string PublicKey, string Fingerprint, string Signature);

internal static class DeviceIdentityService
{
    /// <summary>
    /// Extra input to Protect and Unprotect. The same bytes must be supplied on read, or an
    /// existing key file can no longer be decrypted.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SelviNia-Gestor|device-identity|v1");
    private static readonly object Sync = new();
    private static RSA? rsaCache;

    public static DeviceIdentityProof CriarProva(string cnpj, string hardwareId, string terminalUid, string nonce)
    {
        var rsa = ObterOuCriarChave();
        var publicKey = rsa.ExportSubjectPublicKeyInfo();
        // Fields are joined in this fixed order with "\n". A verifier must rebuild exactly these
        // UTF-8 bytes for the signature to match.
        var payload = string.Join("\n", "selvinia-device-v1", cnpj, hardwareId, terminalUid, nonce);
        byte[] signature;
        lock (Sync)
        {
            signature = rsa.SignData(
                Encoding.UTF8.GetBytes(payload),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }

        return new DeviceIdentityProof(
            Base64Url(publicKey),
            Convert.ToHexString(SHA256.HashData(publicKey)),
            Base64Url(signature));
    }

    /// <summary>
    /// Under the lock, the first caller either decrypts and imports the stored key or exports a new
    /// key, protects it, creates the directory and writes the file. Plaintext key bytes are zeroed
    /// in both paths. On any failure the RSA instance is disposed and the exception rethrown,
    /// leaving the cache null so the next call tries again.
    /// </summary>
    private static RSA ObterOuCriarChave()
    {
        lock (Sync)
        {
            if (rsaCache != null)
                return rsaCache;

            var path = ObterCaminhoChave();
            var rsa = RSA.Create(2048);
            try
            {
                if (File.Exists(path))
                {
                    var protectedBlob = File.ReadAllBytes(path);
                    // LocalMachine scope ties the blob to this computer rather than to one user,
                    // so a file copied from another machine fails to unprotect and throws.
                    var privateKey = ProtectedData.Unprotect(protectedBlob, Entropy, DataProtectionScope.LocalMachine);
                    try
                    {
                        rsa.ImportPkcs8PrivateKey(privateKey, out _);
                        rsaCache = rsa;
                        return rsaCache;
                    }
                    finally { CryptographicOperations.ZeroMemory(privateKey); }
                }

                var privateExport = rsa.ExportPkcs8PrivateKey();
                try
                {
                    var protectedPrivate = ProtectedData.Protect(privateExport, Entropy, DataProtectionScope.LocalMachine);
                    var directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(directory))
                        Directory.CreateDirectory(directory);
                    File.WriteAllBytes(path, protectedPrivate);
                }
                finally { CryptographicOperations.ZeroMemory(privateExport); }

                rsaCache = rsa;
                return rsaCache;
            }
            catch
            {
                rsa.Dispose();
                throw;
            }
        }
    }

    private static string ObterCaminhoChave()
    {
        var dataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(dataDir, "SelviNia Gestor", "device-identity-v1.bin");
    }

    /// <summary>
    /// Standard base64 with padding removed and "+"/"/" mapped to "-"/"_". Example: "ab+/=="
    /// becomes "ab-_".
    /// </summary>
    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
