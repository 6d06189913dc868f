/*
 * One immutable record holds an IBS/CBS tax classification: its CST and code, the IBS and CBS
 * reduction values, required-treatment flags, validity dates, and whether NF-e and NFC-e may use
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    internal sealed record IbsCbsClassificacao(
        string Cst,
        string Codigo,
        string Nome,
        decimal ReducaoIbs,
        decimal ReducaoCbs,
        bool ExigeTribRegular,
        bool ExigeCreditoPresumido,
        bool ExigeMonofasico,
        bool ExigeBioDiferenca,
        bool ExigeEstornoCredito,
        int TipoReceitaSimples,
        int TipoDoacao,
        DateTime InicioVigencia,
        DateTime? FimVigencia,
        bool PermiteNfe,
        bool PermiteNfce);

}
