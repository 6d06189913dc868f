/*
 * Stores card-operator fee tables in MySQL and maps each row to an OperadoraCartao.
 * GarantirEstrutura creates the operadoras_cartao table when it is absent and, while the table is
 * still empty, seeds one default operator from the rates in configuracoes. Listar runs it before
 * every read, so callers need no separate setup step. ObterTaxa then picks the rate for a payment
 * from debit versus credit and the installment count.
 */
using MySqlConnector;

namespace Pdv_2._0.Services;

public sealed class OperadoraCartao
{
    public int Id { get; init; }
    public string Nome { get; init; } = string.Empty;
    public decimal TaxaDebito { get; init; }
    public decimal TaxaCredito1x { get; init; }
    public decimal TaxaCredito2x { get; init; }
    public decimal TaxaCredito3x { get; init; }
    public decimal TaxaCredito4x { get; init; }
    public decimal TaxaCredito5x { get; init; }
    public decimal TaxaCredito6x { get; init; }
    public bool RepassarTaxa { get; init; }
    public bool Padrao { get; init; }

    /// <summary>
    /// Debit ignores parcelas. Credit with 2 to 6 installments uses the matching column, and any
    /// other count, including 0, 1 or 12, falls back to the single-payment credit rate.
    /// </summary>
    public decimal ObterTaxa(bool credito, int parcelas) => !credito
        ? TaxaDebito
        : parcelas switch
        {
            2 => TaxaCredito2x,
            3 => TaxaCredito3x,
            4 => TaxaCredito4x,
            5 => TaxaCredito5x,
            6 => TaxaCredito6x,
            _ => TaxaCredito1x
        };

    public override string ToString() => Nome;
}

public static class OperadoraCartaoService
{
    public static void GarantirEstrutura(MySqlConnection conexao)
    {
        using var comando = new MySqlCommand(@"
CREATE TABLE IF NOT EXISTS operadoras_cartao (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nome VARCHAR(80) NOT NULL,
    taxa_debito DECIMAL(7,4) NOT NULL DEFAULT 0,
    taxa_credito_1x DECIMAL(7,4) NOT NULL DEFAULT 0,
    taxa_credito_2x DECIMAL(7,4) NOT NULL DEFAULT 0,
    taxa_credito_3x DECIMAL(7,4) NOT NULL DEFAULT 0,
    taxa_credito_4x DECIMAL(7,4) NOT NULL DEFAULT 0,
    taxa_credito_5x DECIMAL(7,4) NOT NULL DEFAULT 0,
    taxa_credito_6x DECIMAL(7,4) NOT NULL DEFAULT 0,
    repassar_taxa TINYINT(1) NOT NULL DEFAULT 0,
    padrao TINYINT(1) NOT NULL DEFAULT 0,
    ativa TINYINT(1) NOT NULL DEFAULT 1,
    atualizado_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    UNIQUE KEY uk_operadora_cartao_nome (nome)
)", conexao);
        comando.ExecuteNonQuery();

        // The NOT EXISTS guard makes the seed run only while the table has no rows, so repeated
        // calls never add a second default. If configuracoes has no row with id 1, nothing is
        // inserted. Missing installment rates copy the single credit rate through COALESCE:
        // taxa_credito 3.5 with a null taxa_credito_4x stores 3.5 for 4x.
        using var migracao = new MySqlCommand(@"
INSERT INTO operadoras_cartao
    (nome, taxa_debito, taxa_credito_1x, taxa_credito_2x, taxa_credito_3x,
     taxa_credito_4x, taxa_credito_5x, taxa_credito_6x, repassar_taxa, padrao)
SELECT 'MAQUININHA PADRÃO', IFNULL(taxa_debito,0), IFNULL(taxa_credito,0),
       COALESCE(taxa_credito_2x,taxa_credito,0), COALESCE(taxa_credito_3x,taxa_credito,0),
       COALESCE(taxa_credito_4x,taxa_credito,0), COALESCE(taxa_credito_5x,taxa_credito,0),
       COALESCE(taxa_credito_6x,taxa_credito,0), IFNULL(repassar_taxa_cartao,0), 1
FROM configuracoes WHERE id=1
  AND NOT EXISTS (SELECT 1 FROM operadoras_cartao)", conexao);
        migracao.ExecuteNonQuery();
    }

    public static List<OperadoraCartao> Listar(MySqlConnection conexao, bool somenteAtivas = true)
    {
        GarantirEstrutura(conexao);
        var resultado = new List<OperadoraCartao>();
        using var cmd = new MySqlCommand(@"
SELECT id,nome,taxa_debito,taxa_credito_1x,taxa_credito_2x,taxa_credito_3x,
       taxa_credito_4x,taxa_credito_5x,taxa_credito_6x,repassar_taxa,padrao
FROM operadoras_cartao
WHERE (@ativas=0 OR ativa=1)
ORDER BY padrao DESC,nome", conexao);
        cmd.Parameters.AddWithValue("@ativas", somenteAtivas ? 1 : 0);
        using var leitor = cmd.ExecuteReader();
        while (leitor.Read())
        {
            // Names are trimmed and upper-cased on read, so the displayed text can differ from the
            // stored value. Rows come with the default operator first, then ordered by name.
            resultado.Add(new OperadoraCartao
            {
                Id = leitor.GetInt32("id"),
                Nome = leitor.GetString("nome").Trim().ToUpperInvariant(),
                TaxaDebito = leitor.GetDecimal("taxa_debito"),
                TaxaCredito1x = leitor.GetDecimal("taxa_credito_1x"),
                TaxaCredito2x = leitor.GetDecimal("taxa_credito_2x"),
                TaxaCredito3x = leitor.GetDecimal("taxa_credito_3x"),
                TaxaCredito4x = leitor.GetDecimal("taxa_credito_4x"),
                TaxaCredito5x = leitor.GetDecimal("taxa_credito_5x"),
                TaxaCredito6x = leitor.GetDecimal("taxa_credito_6x"),
                RepassarTaxa = leitor.GetBoolean("repassar_taxa"),
                Padrao = leitor.GetBoolean("padrao")
            });
        }
        return resultado;
    }
}
