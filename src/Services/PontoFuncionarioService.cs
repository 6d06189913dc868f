/*
 * Reads and saves a single time-clock configuration row (id 1), lists active employees, and
 * queries clock punches and a period summary from MySQL. Every method runs its own command on the
 * connection the caller passes in, and nothing is kept between calls. The period methods share one
 * rule: both dates are cut to midnight and the whole end day is included. The private reader
 * helpers turn database NULLs into an empty string, null or the caller's default before the values
 * reach the records.
 */
using System;
using System.Data;
using MySqlConnector;

namespace Pdv_2._0.Services;

public static class PontoFuncionarioService
{
    public sealed record Configuracao(
        string WifiSsid, string WifiBssid, decimal? Latitude, decimal? Longitude,
        int RaioMetros, int ToleranciaMinutos, bool ExigirWifi, bool ExigirGeolocalizacao, bool Ativo);

    public sealed record Resumo(
        int Marcacoes, int DiasApurados, int MinutosTrabalhados,
        int Inconsistencias, int MinutosAtraso, int MinutosExtras);

    public static Configuracao ObterConfiguracao(MySqlConnection conexao)
    {
        using var cmd = new MySqlCommand(@"
SELECT wifi_ssid, wifi_bssid, latitude, longitude, raio_metros, tolerancia_minutos,
       exigir_wifi, exigir_geolocalizacao, ativo
FROM ponto_configuracao WHERE id = 1", conexao);
        using var r = cmd.ExecuteReader();
        // If row 1 is missing, defaults are returned with Ativo false. Radius 100 and tolerance 10
        // match the per-column fallbacks below, and Wi-Fi and geolocation start out required.
        if (!r.Read())
            return new Configuracao(string.Empty, string.Empty, null, null, 100, 10, true, true, false);

        return new Configuracao(
            Texto(r, "wifi_ssid"), Texto(r, "wifi_bssid"),
            DecimalNulo(r, "latitude"), DecimalNulo(r, "longitude"),
            Inteiro(r, "raio_metros", 100), Inteiro(r, "tolerancia_minutos", 10),
            Booleano(r, "exigir_wifi", true), Booleano(r, "exigir_geolocalizacao", true),
            Booleano(r, "ativo", false));
    }

    public static void SalvarConfiguracao(MySqlConnection conexao, Configuracao configuracao, string usuario)
    {
        // Validation runs before any SQL. For example, a radius of 5 or 6000 throws, while 10 and
        // 5000 pass. The Wi-Fi name and coordinates are demanded only when the configuration is
        // active and that check is required.
        if (configuracao.RaioMetros is < 10 or > 5000)
            throw new InvalidOperationException("O raio permitido deve ficar entre 10 e 5.000 metros.");
        if (configuracao.ToleranciaMinutos is < 0 or > 180)
            throw new InvalidOperationException("A tolerancia deve ficar entre 0 e 180 minutos.");
        if (configuracao.Ativo && configuracao.ExigirWifi && string.IsNullOrWhiteSpace(configuracao.WifiSsid))
            throw new InvalidOperationException("Informe o nome da rede Wi-Fi autorizada.");
        if (configuracao.Ativo && configuracao.ExigirGeolocalizacao &&
            (configuracao.Latitude is null || configuracao.Longitude is null))
            throw new InvalidOperationException("Informe latitude e longitude da empresa.");

        // This is an UPDATE only, so if row 1 does not exist nothing is written and no error is
        // raised.
        using var cmd = new MySqlCommand(@"
UPDATE ponto_configuracao
SET wifi_ssid = @ssid, wifi_bssid = @bssid,
    latitude = @latitude, longitude = @longitude,
    raio_metros = @raio, tolerancia_minutos = @tolerancia,
    exigir_wifi = @exigir_wifi, exigir_geolocalizacao = @exigir_geo,
    ativo = @ativo, usuario_atualizacao = @usuario
WHERE id = 1", conexao);
        // SSID and BSSID are stored trimmed, so spaces around the typed text are not saved.
        cmd.Parameters.AddWithValue("@ssid", configuracao.WifiSsid.Trim());
        cmd.Parameters.AddWithValue("@bssid", configuracao.WifiBssid.Trim());
        // A null coordinate is sent as DBNull so the column becomes SQL NULL. This matches how
        // DecimalNulo reads it back.
        cmd.Parameters.AddWithValue("@latitude", (object?)configuracao.Latitude ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@longitude", (object?)configuracao.Longitude ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@raio", configuracao.RaioMetros);
        cmd.Parameters.AddWithValue("@tolerancia", configuracao.ToleranciaMinutos);
        // Flags are sent as 1 or 0, and Booleano converts them back on read.
        cmd.Parameters.AddWithValue("@exigir_wifi", configuracao.ExigirWifi ? 1 : 0);
        cmd.Parameters.AddWithValue("@exigir_geo", configuracao.ExigirGeolocalizacao ? 1 : 0);
        cmd.Parameters.AddWithValue("@ativo", configuracao.Ativo ? 1 : 0);
        cmd.Parameters.AddWithValue("@usuario", usuario);
        cmd.ExecuteNonQuery();
    }

    public static DataTable ListarFuncionarios(MySqlConnection conexao)
    {
        using var adapter = new MySqlDataAdapter(@"
SELECT id, nome
FROM funcionarios
WHERE IFNULL(ativo, 1) = 1
ORDER BY nome", conexao);
        var tabela = new DataTable();
        adapter.Fill(tabela);
        return tabela;
    }

    public static DataTable ListarRegistros(MySqlConnection conexao, int? funcionarioId, DateTime inicio, DateTime fim)
    {
        using var cmd = new MySqlCommand(@"
SELECT p.id, f.nome AS funcionario, p.data_hora, p.tipo, p.origem,
       p.wifi_ssid,
       CASE
           WHEN p.latitude IS NULL OR p.longitude IS NULL THEN '-'
           ELSE CONCAT(CAST(p.latitude AS CHAR), ', ', CAST(p.longitude AS CHAR))
       END AS coordenadas,
       p.distancia_empresa_metros, p.status,
       COALESCE(NULLIF(p.motivo_bloqueio, ''), NULLIF(p.observacao, ''), '-') AS observacao
FROM funcionario_ponto_registros p
INNER JOIN funcionarios f ON f.id = p.id_funcionario
WHERE (@funcionario_id IS NULL OR p.id_funcionario = @funcionario_id)
  AND p.data_hora >= @inicio
  AND p.data_hora < DATE_ADD(@fim, INTERVAL 1 DAY)
ORDER BY p.data_hora DESC, p.id DESC", conexao);
        // A null employee id makes the "@funcionario_id IS NULL" branch true, which lists every
        // employee. The end bound is the start of the next day and is exclusive, so fim = 10 March
        // includes punches up to 23:59:59 that day.
        cmd.Parameters.AddWithValue("@funcionario_id", (object?)funcionarioId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@inicio", inicio.Date);
        cmd.Parameters.AddWithValue("@fim", fim.Date);
        using var adapter = new MySqlDataAdapter(cmd);
        var tabela = new DataTable();
        adapter.Fill(tabela);
        return tabela;
    }

    public static Resumo ObterResumo(MySqlConnection conexao, int? funcionarioId, DateTime inicio, DateTime fim)
    {
        // Six scalar subqueries produce one row. Punch counts use the half-open datetime range on
        // the registros table. Day totals use BETWEEN on data_referencia, which includes both
        // ends. A punch with NULL status is not counted as an inconsistency, because NOT IN on
        // NULL yields NULL.
        using var cmd = new MySqlCommand(@"
SELECT
    (SELECT COUNT(*) FROM funcionario_ponto_registros p
     WHERE (@funcionario_id IS NULL OR p.id_funcionario = @funcionario_id)
       AND p.data_hora >= @inicio AND p.data_hora < DATE_ADD(@fim, INTERVAL 1 DAY)) AS marcacoes,
    (SELECT COUNT(*) FROM funcionario_ponto_apuracao a
     WHERE (@funcionario_id IS NULL OR a.id_funcionario = @funcionario_id)
       AND a.data_referencia BETWEEN @inicio AND @fim) AS dias_apurados,
    (SELECT COALESCE(SUM(a.minutos_trabalhados), 0) FROM funcionario_ponto_apuracao a
     WHERE (@funcionario_id IS NULL OR a.id_funcionario = @funcionario_id)
       AND a.data_referencia BETWEEN @inicio AND @fim) AS minutos_trabalhados,
    (SELECT COUNT(*) FROM funcionario_ponto_registros p
     WHERE (@funcionario_id IS NULL OR p.id_funcionario = @funcionario_id)
       AND p.data_hora >= @inicio AND p.data_hora < DATE_ADD(@fim, INTERVAL 1 DAY)
       AND UPPER(TRIM(p.status)) NOT IN ('VALIDO', 'VÁLIDO')) AS inconsistencias,
    (SELECT COALESCE(SUM(a.minutos_atraso), 0) FROM funcionario_ponto_apuracao a
     WHERE (@funcionario_id IS NULL OR a.id_funcionario = @funcionario_id)
       AND a.data_referencia BETWEEN @inicio AND @fim) AS minutos_atraso,
    (SELECT COALESCE(SUM(a.minutos_extras), 0) FROM funcionario_ponto_apuracao a
     WHERE (@funcionario_id IS NULL OR a.id_funcionario = @funcionario_id)
       AND a.data_referencia BETWEEN @inicio AND @fim) AS minutos_extras", conexao);
        cmd.Parameters.AddWithValue("@funcionario_id", (object?)funcionarioId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@inicio", inicio.Date);
        cmd.Parameters.AddWithValue("@fim", fim.Date);
        using var r = cmd.ExecuteReader();
        // A SELECT made only of scalar subqueries returns exactly one row. COALESCE turns an empty
        // period into zeros rather than NULLs.
        r.Read();
        return new Resumo(
            Inteiro(r, "marcacoes"), Inteiro(r, "dias_apurados"), Inteiro(r, "minutos_trabalhados"),
            Inteiro(r, "inconsistencias"), Inteiro(r, "minutos_atraso"), Inteiro(r, "minutos_extras"));
    }

    /// <summary>
    /// NULL becomes an empty string, so callers such as SalvarConfiguracao can call Trim on the
    /// value.
    /// </summary>
    private static string Texto(MySqlDataReader leitor, string campo) =>
        leitor[campo] == DBNull.Value ? string.Empty : leitor[campo]?.ToString() ?? string.Empty;

    private static decimal? DecimalNulo(MySqlDataReader leitor, string campo) =>
        leitor[campo] == DBNull.Value ? null : Convert.ToDecimal(leitor[campo]);

    /// <summary>
    /// Convert.ToInt32 accepts the long and decimal values that COUNT and SUM yield. A total beyond
    /// the int range throws OverflowException.
    /// </summary>
    private static int Inteiro(MySqlDataReader leitor, string campo, int padrao = 0) =>
        leitor[campo] == DBNull.Value ? padrao : Convert.ToInt32(leitor[campo]);

    /// <summary>
    /// Convert.ToBoolean accepts either a bool or a number, where nonzero means true.
    /// </summary>
    private static bool Booleano(MySqlDataReader leitor, string campo, bool padrao = false) =>
        leitor[campo] == DBNull.Value ? padrao : Convert.ToBoolean(leitor[campo]);
}
