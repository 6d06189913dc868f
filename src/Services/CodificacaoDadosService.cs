/*
 * Repairs text columns whose UTF-8 bytes were read as Windows-1252 and stored that way. A fixed
 * list of table and column pairs is scanned, and each value that changes under the reversal
 * becomes a pending correction. All corrections are then written in one transaction. Each applied
 * correction is paired with a row in a backup table that keeps the old and new values. The
 * connection must already be open, and the backup table is created before any data is read.
 */
using MySqlConnector;

namespace Pdv_2._0.Services;

/// <summary>
/// Corrige textos gravados com codificação incorreta em campos fixos do banco.
/// O valor original de cada linha alterada é registrado na tabela de backup.
/// </summary>
public static class CodificacaoDadosService
{
    // Windows-1252 recupera os bytes originais de texto UTF-8 lido como ANSI.
    private static readonly System.Text.Encoding Windows1252;
    /// <summary>
    /// Because this encoder throws on invalid byte sequences, a failed reversal raises an exception
    /// instead of quietly producing replacement characters.
    /// </summary>
    private static readonly System.Text.Encoding Utf8Estrito =
        new System.Text.UTF8Encoding(false, true);

    /// <summary>
    /// On .NET Core, code page 1252 is available only after the code pages provider is registered.
    /// With exception fallbacks, a character outside 1252 throws instead of turning into '?', which
    /// would change the text for good.
    /// </summary>
    static CodificacaoDadosService()
    {
        System.Text.Encoding.RegisterProvider(
            System.Text.CodePagesEncodingProvider.Instance
        );
        Windows1252 = System.Text.Encoding.GetEncoding(
            1252,
            System.Text.EncoderFallback.ExceptionFallback,
            System.Text.DecoderFallback.ExceptionFallback
        );
    }

    // Lista já validada no schema atual: as tabelas e colunas são fixas, nunca vêm
    // da entrada do usuário.
    private static readonly CampoTexto[] CamposProtegidos =
    {
        new("cliente", "nome"),
        new("cliente", "end"),
        new("cliente", "endereco_complemento"),
        new("cliente", "bairro"),
        new("cliente", "cidade"),
        new("cliente", "estado"),
        new("cliente", "obs"),
        new("entregas", "cliente"),
        new("entregas", "endereco"),
        new("entregas", "pagamento"),
        new("entregas", "itens_resumo"),
        new("entregas", "entregador"),
        new("entregas", "observacao"),
        new("entregas", "motivo_nao_entrega"),
        new("entregas", "recebedor_nome"),
        new("entregas", "entrega_confirmada_por"),
        new("entregas", "criado_por"),
        new("entregas_historico", "observacao"),
        new("entregas_historico", "usuario"),
        new("entregas_historico", "entregador"),
        new("entregas_historico", "recebedor_nome")
    };

    /// <summary>
    /// Encodes the text to Windows-1252 bytes and decodes them as UTF-8. For example, "Ã©" becomes
    /// bytes C3 A9, which decode to "é". Any failure returns the last good text.
    /// </summary>
    public static string CorrigirMojibakeSeSeguro(string? valor)
    {
        string texto = valor ?? string.Empty;
        // Null becomes an empty string, and text without an indicator character is returned
        // untouched, so ordinary accented text is never reprocessed.
        if (texto.Length == 0 || !TemIndicadorMojibake(texto))
        {
            return texto;
        }

        // Aplicar a reversão duas vezes cobre texto que foi codificado em duplicidade.
        for (int tentativa = 0; tentativa < 2 && TemIndicadorMojibake(texto); tentativa++)
        {
            try
            {
                // Double-encoded text is peeled one layer per pass: "ÃƒÂ©" gives bytes C3 83 C2
                // A9, which decode to "Ã©", and the second pass yields "é".
                byte[] bytesOriginais = Windows1252.GetBytes(texto);
                string revertido = Utf8Estrito.GetString(bytesOriginais);
                // An unchanged result means another pass would repeat the same output, so the loop
                // stops.
                if (revertido == texto)
                {
                    break;
                }
                texto = revertido;
            }
            catch (System.Text.EncoderFallbackException)
            {
                // Não é texto legado reversível em Windows-1252.
                break;
            }
            catch (System.Text.DecoderFallbackException)
            {
                // Sequência UTF-8 inválida: mantém o valor exatamente como está.
                break;
            }
        }

        return texto;
    }

    /// <summary>
    /// Returns how many rows were actually updated. This can be fewer than the number found if rows
    /// changed in the meantime.
    /// </summary>
    public static int CorrigirDadosLegados(MySqlConnection conexao)
    {
        if (conexao.State != System.Data.ConnectionState.Open)
        {
            throw new System.InvalidOperationException(
                "A conexão deve estar aberta para corrigir a codificação."
            );
        }

        GarantirTabelaBackup(conexao);

        // Every correction is computed before the transaction starts. The transaction then holds
        // only the writes.
        System.Collections.Generic.List<Correcao> correcoes = LocalizarCorrecoes(conexao);
        if (correcoes.Count == 0)
        {
            return 0;
        }

        using MySqlTransaction transacao = conexao.BeginTransaction();
        try
        {
            int alterados = 0;
            foreach (Correcao correcao in correcoes)
            {
                // Matching on the original value as well as the id leaves a row alone if its value
                // changed after it was read.
                using var atualizar = new MySqlCommand(
                    $"""
UPDATE `{correcao.Tabela}`
SET `{correcao.Coluna}` = @corrigido
WHERE id = @id AND `{correcao.Coluna}` = @original
""",
                    conexao,
                    transacao
                );
                atualizar.Parameters.AddWithValue("@corrigido", correcao.Corrigido);
                atualizar.Parameters.AddWithValue("@original", correcao.Original);
                atualizar.Parameters.AddWithValue("@id", correcao.Id);

                // Zero affected rows means the row was removed or edited since it was read. It
                // gets no backup row and is not counted.
                if (atualizar.ExecuteNonQuery() != 1)
                {
                    continue;
                }

                // INSERT IGNORE with the unique key on table, record and column keeps the first
                // backup of a field. A later run that fixes the same field again does not replace
                // the earliest original value.
                using var backup = new MySqlCommand(
                    """
INSERT IGNORE INTO codificacao_dados_backup
    (tabela, registro_id, coluna, valor_original, valor_corrigido)
VALUES
    (@tabela, @registro_id, @coluna, @original, @corrigido)
""",
                    conexao,
                    transacao
                );
                backup.Parameters.AddWithValue("@tabela", correcao.Tabela);
                backup.Parameters.AddWithValue("@registro_id", correcao.Id);
                backup.Parameters.AddWithValue("@coluna", correcao.Coluna);
                backup.Parameters.AddWithValue("@original", correcao.Original);
                backup.Parameters.AddWithValue("@corrigido", correcao.Corrigido);
                backup.ExecuteNonQuery();
                alterados++;
            }

            transacao.Commit();
            return alterados;
        }
        catch
        {
            // Any failure rolls back both the updates and the backups, so no value is left changed
            // without its backup row.
            transacao.Rollback();
            throw;
        }
    }

    private static System.Collections.Generic.List<Correcao> LocalizarCorrecoes(
        MySqlConnection conexao)
    {
        var correcoes = new System.Collections.Generic.List<Correcao>();

        foreach (CampoTexto campo in CamposProtegidos)
        {
            // Pairs whose column is missing from the current schema are skipped instead of making
            // the SELECT fail.
            if (!CampoExiste(conexao, campo.Tabela, campo.Coluna))
            {
                continue;
            }

            using var comando = new MySqlCommand(
                $"SELECT id, `{campo.Coluna}` FROM `{campo.Tabela}` WHERE `{campo.Coluna}` IS NOT NULL",
                conexao
            );
            using MySqlDataReader leitor = comando.ExecuteReader();
            while (leitor.Read())
            {
                // The query excludes NULLs, so column 1 can be read directly as a string.
                string original = leitor.GetString(1);
                string corrigido = CorrigirMojibakeSeSeguro(original);
                if (corrigido != original)
                {
                    correcoes.Add(new Correcao(campo.Tabela, campo.Coluna, leitor.GetInt64(0), original, corrigido));
                }
            }
        }

        return correcoes;
    }

    private static bool CampoExiste(MySqlConnection conexao, string tabela, string coluna)
    {
        using var comando = new MySqlCommand(
            """
SELECT COUNT(*)
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = @tabela
  AND COLUMN_NAME = @coluna
""",
            conexao
        );
        comando.Parameters.AddWithValue("@tabela", tabela);
        comando.Parameters.AddWithValue("@coluna", coluna);
        // DATABASE() limits the lookup to the connection's current schema, and a count above zero
        // means the column exists.
        return System.Convert.ToInt32(comando.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// The table is created idempotently with utf8mb4, so any reversed text, including four-byte
    /// characters, can be stored.
    /// </summary>
    private static void GarantirTabelaBackup(MySqlConnection conexao)
    {
        using var comando = new MySqlCommand(
            """
CREATE TABLE IF NOT EXISTS codificacao_dados_backup (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    tabela VARCHAR(64) NOT NULL,
    registro_id BIGINT NOT NULL,
    coluna VARCHAR(64) NOT NULL,
    valor_original LONGTEXT NOT NULL,
    valor_corrigido LONGTEXT NOT NULL,
    corrigido_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY uk_codificacao_registro (tabela, registro_id, coluna)
) CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci
""",
            conexao
        );
        comando.ExecuteNonQuery();
    }

    private static bool TemIndicadorMojibake(string valor)
    {
        // These characters are the usual leading characters when UTF-8 lead bytes (C3, C2, E2, F0,
        // EF) are read as Windows-1252. A string without any of them is treated as already
        // correct.
        return valor.IndexOfAny(new[] { 'Ã', 'Â', 'â', 'ð', 'ï' }) >= 0;
    }

    private sealed record CampoTexto(string Tabela, string Coluna);
    private sealed record Correcao(
        string Tabela,
        string Coluna,
        long Id,
        string Original,
        string Corrigido
    );
}
