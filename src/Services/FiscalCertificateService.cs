/*
 * Finds the digital certificate for a company's CNPJ. It first searches the personal store of the
 * current user, then that of the local machine, for a currently valid certificate with a private
 * key whose name contains the CNPJ digits. Among matches it takes the one expiring last. Only when
 * no store yields one does it load the configured PKCS#12 file with its password and check it the
 * same way. The result tells the DFe library to find the certificate by serial and store, or by
 * file and password. Failures end as InvalidOperationException with user-facing messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using DFe.Utils;

namespace Pdv_2._0.Services;

/// <summary>
/// Immutable pair of the loaded certificate and the matching ConfiguracaoCertificado built for it.
/// </summary>
internal sealed class FiscalCertificateResult
{
    public FiscalCertificateResult(X509Certificate2 certificate, ConfiguracaoCertificado configuration)
    {
        Certificate = certificate;
        Configuration = configuration;
    }

    public X509Certificate2 Certificate { get; }
    public ConfiguracaoCertificado Configuration { get; }
}

internal static class FiscalCertificateService
{
    /// <summary>
    /// Missing columns and DBNull values become empty strings, so a row without a certificate path
    /// still goes through the store search.
    /// </summary>
    public static FiscalCertificateResult Resolve(DataRow company)
    {
        string cnpj = Digits(Value(company, "cnpj"));
        string path = Value(company, "certificado_caminho");
        string password = Value(company, "certificado_senha");
        return Resolve(cnpj, path, password);
    }

    /// <summary>
    /// Stores win over the file: a valid installed certificate is returned even when a path is
    /// configured.
    /// </summary>
    public static FiscalCertificateResult Resolve(string cnpj, string path, string password)
    {
        cnpj = Digits(cnpj);
        var stores = new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
        foreach (var store in stores)
        {
            using var x509 = new X509Store(StoreName.My, store);
            // A CryptographicException while opening or reading a store skips to the next store
            // instead of failing the whole lookup.
            try
            {
                x509.Open(OpenFlags.ReadOnly);
                var match = x509.Certificates.Cast<X509Certificate2>()
                    .Where(c => c.HasPrivateKey && DateTime.Now >= c.NotBefore && DateTime.Now <= c.NotAfter)
                    .Where(c => MatchesCnpj(c, cnpj))
                    .OrderByDescending(c => c.NotAfter)
                    .FirstOrDefault();
                // The serial number and store location are recorded so the consumer can reopen the
                // same certificate from the repository.
                if (match != null) return new FiscalCertificateResult(match,
                    new ConfiguracaoCertificado { TipoCertificado = TipoCertificado.A1Repositorio, Serial = match.SerialNumber, StoreLocation = store });
            }
            catch (System.Security.Cryptography.CryptographicException) { continue; }
        }

        if (!string.IsNullOrWhiteSpace(path))
        {
            // Trims spaces and surrounding quotes from a pasted path, then expands %VARIABLE%
            // references before checking that the file exists.
            var file = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            if (!File.Exists(file)) throw new InvalidOperationException($"O certificado A1 configurado não foi encontrado: {file}");
            // The InvalidOperationException thrown by Validate passes through with its specific
            // message; any other load error, such as a wrong password or corrupt file, is wrapped
            // with the original as inner exception.
            try
            {
                var certificate = X509CertificateLoader.LoadPkcs12FromFile(
                    file,
                    password,
                    X509KeyStorageFlags.DefaultKeySet);
                Validate(certificate, cnpj);
                return new FiscalCertificateResult(certificate,
                    new ConfiguracaoCertificado { TipoCertificado = TipoCertificado.A1Arquivo, Arquivo = file, Senha = password, KeyStorageFlags = X509KeyStorageFlags.DefaultKeySet });
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex) { throw new InvalidOperationException("Não foi possível abrir o certificado A1 configurado. Confira o arquivo e a senha.", ex); }
        }

        // Reached when no store matched and no path is configured.
        throw new InvalidOperationException($"Certificado digital válido com chave privada para o CNPJ {cnpj} não encontrado. Selecione o arquivo A1 nas configurações fiscais ou instale-o no Windows.");
    }

    /// <summary>
    /// Applies the same checks as the store filter, but one at a time, so the user learns which
    /// rule failed.
    /// </summary>
    private static void Validate(X509Certificate2 certificate, string cnpj)
    {
        if (!certificate.HasPrivateKey) throw new InvalidOperationException("O certificado selecionado não possui chave privada.");
        if (DateTime.Now < certificate.NotBefore) throw new InvalidOperationException($"O certificado ainda não é válido. Início: {certificate.NotBefore:d}.");
        if (DateTime.Now > certificate.NotAfter) throw new InvalidOperationException($"O certificado venceu em {certificate.NotAfter:d}.");
        if (!MatchesCnpj(certificate, cnpj)) throw new InvalidOperationException($"O certificado selecionado não pertence ao CNPJ {cnpj}.");
    }

    /// <summary>
    /// Requires exactly 14 digits; with any other length nothing matches, so the store search finds
    /// nothing and Validate rejects every file.
    /// </summary>
    private static bool MatchesCnpj(X509Certificate2 certificate, string cnpj)
        => cnpj.Length == 14 && (Digits(certificate.Subject).Contains(cnpj, StringComparison.Ordinal)
            || Digits(certificate.GetNameInfo(X509NameType.SimpleName, false)).Contains(cnpj, StringComparison.Ordinal));
    private static string Value(DataRow row, string column) => row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? row[column]?.ToString()?.Trim() ?? string.Empty : string.Empty;
    /// <summary>
    /// Keeps only characters for which char.IsDigit is true, so punctuation in a formatted CNPJ or
    /// in certificate names is dropped before comparison.
    /// </summary>
    private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());
}
