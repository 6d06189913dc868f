/*
 * Keeps financial accounts, their movements and cash-register transfers in MySQL.
 * GarantirEstrutura creates the tables and adds two columns to contas_pagar when missing, and
 * ListarAtivas runs it before every read, returning active accounts with a balance computed from
 * the movements. Registrar and TransferirDoCaixa write inside a transaction the caller supplies,
 * so the caller commits or rolls back. A transfer writes its header row and then, through
 * Registrar, the matching ENTRADA movement on the destination account.
 */
using MySqlConnector;

namespace Pdv_2._0.Services;

public static class ContaFinanceiraService
{
    /// <summary>
    /// One active account as built by ListarAtivas; Saldo is the computed balance, not the stored
    /// opening balance.
    /// </summary>
    public sealed record ContaItem(
        int Id,
        string Nome,
        string Tipo,
        string Banco,
        string ChavePix,
        decimal Saldo)
    {
        /// <summary>
        /// Formats the balance as currency in the current culture, and ToString returns this text,
        /// so anything that renders the item through ToString shows name and balance.
        /// </summary>
        public string Exibicao => $"{Nome} — {Saldo:C2}";
        public override string ToString() => Exibicao;
    }

    public static void GarantirEstrutura(MySqlConnection conexao)
    {
        // Each statement uses CREATE TABLE IF NOT EXISTS, so running them again leaves existing
        // tables and data alone; the movements table follows the accounts table because its
        // foreign key refers to it.
        string[] comandos =
        [
            @"CREATE TABLE IF NOT EXISTS contas_financeiras (
                id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                nome VARCHAR(100) NOT NULL,
                tipo VARCHAR(25) NOT NULL,
                banco VARCHAR(100) NULL, agencia VARCHAR(30) NULL, numero_conta VARCHAR(40) NULL,
                chave_pix VARCHAR(160) NULL, saldo_inicial DECIMAL(15,2) NOT NULL DEFAULT 0,
                ativa TINYINT(1) NOT NULL DEFAULT 1, empresa_filial VARCHAR(100) NULL,
                permite_visualizar_saldo TINYINT(1) NOT NULL DEFAULT 1,
                criada_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, criada_por VARCHAR(80) NULL,
                INDEX ix_contas_financeiras_ativa (ativa)) ENGINE=InnoDB",
            @"CREATE TABLE IF NOT EXISTS movimentacoes_financeiras (
                id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                conta_financeira_id INT NOT NULL, tipo VARCHAR(15) NOT NULL,
                natureza VARCHAR(20) NOT NULL, valor DECIMAL(15,2) NOT NULL,
                descricao VARCHAR(255) NOT NULL, forma VARCHAR(40) NULL, observacao VARCHAR(500) NULL,
                comprovante VARCHAR(260) NULL, transferencia_id BIGINT NULL,
                conta_pagar_id INT NULL, caixa_id INT NULL, movimento_origem_id BIGINT NULL,
                status VARCHAR(15) NOT NULL DEFAULT 'EFETIVADO', data_movimento DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                usuario VARCHAR(80) NULL,
                INDEX ix_mov_fin_conta_data (conta_financeira_id, data_movimento),
                INDEX ix_mov_fin_conta_pagar (conta_pagar_id),
                CONSTRAINT fk_mov_fin_conta FOREIGN KEY (conta_financeira_id) REFERENCES contas_financeiras(id)) ENGINE=InnoDB",
            @"CREATE TABLE IF NOT EXISTS transferencias_financeiras (
                id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                conta_origem_id INT NULL, conta_destino_id INT NOT NULL, valor DECIMAL(15,2) NOT NULL,
                forma VARCHAR(40) NULL, descricao VARCHAR(255) NOT NULL, caixa_id INT NULL,
                status VARCHAR(15) NOT NULL DEFAULT 'EFETIVADA', data_transferencia DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                usuario VARCHAR(80) NULL, transferencia_origem_id BIGINT NULL,
                INDEX ix_transferencias_data (data_transferencia)) ENGINE=InnoDB"
        ];
        foreach (var sql in comandos)
        {
            using var comando = new MySqlCommand(sql, conexao);
            comando.ExecuteNonQuery();
        }

        // These run after the tables exist and add each column only when absent, so repeated calls
        // change nothing.
        GarantirColuna(conexao, "contas_pagar", "conta_financeira_id", "INT NULL");
        GarantirColuna(conexao, "contas_pagar", "movimento_financeiro_id", "BIGINT NULL");
    }

    private static void GarantirColuna(
        MySqlConnection conexao,
        string tabela,
        string coluna,
        string definicao)
    {
        // Counts matching columns in the database of the current connection; zero means the column
        // is absent.
        using var existe = new MySqlCommand(
            @"SELECT COUNT(*) FROM information_schema.COLUMNS
            WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME=@t AND COLUMN_NAME=@c", conexao);
        existe.Parameters.AddWithValue("@t", tabela);
        existe.Parameters.AddWithValue("@c", coluna);
        if (Convert.ToInt32(existe.ExecuteScalar()) == 0)
        {
            // Table and column names cannot be SQL parameters, so they are placed in the text
            // between backticks; the callers here pass fixed names.
            using var alterar = new MySqlCommand(
                $"ALTER TABLE `{tabela}` ADD COLUMN `{coluna}` {definicao}", conexao);
            alterar.ExecuteNonQuery();
        }
    }

    public static List<ContaItem> ListarAtivas(MySqlConnection conexao)
    {
        // Schema creation runs on each listing, so this works on a database where the tables do
        // not exist yet, at the cost of the DDL checks every time.
        GarantirEstrutura(conexao);
        var lista = new List<ContaItem>();
        // Balance is the opening balance plus ENTRADA minus SAIDA. A reversed (ESTORNADO) entry
        // still counts, because its compensating entry cancels it. E.g. 100 opening, 50 in, 30
        // out gives 120. LEFT JOIN keeps accounts without movements at their opening balance.
        using var comando = new MySqlCommand(
            @"SELECT c.id,c.nome,c.tipo,IFNULL(c.banco,'') banco,IFNULL(c.chave_pix,'') chave_pix,
            c.saldo_inicial + IFNULL(SUM(CASE WHEN m.status IN ('EFETIVADO','ESTORNADO') AND m.tipo='ENTRADA' THEN m.valor WHEN m.status IN ('EFETIVADO','ESTORNADO') AND m.tipo='SAIDA' THEN -m.valor ELSE 0 END),0) saldo
            FROM contas_financeiras c LEFT JOIN movimentacoes_financeiras m ON m.conta_financeira_id=c.id
            WHERE c.ativa=1 GROUP BY c.id,c.nome,c.tipo,c.banco,c.chave_pix,c.saldo_inicial ORDER BY c.nome", conexao);
        using var leitor = comando.ExecuteReader();
        // Nullable text columns were turned into empty strings by IFNULL, and nome and tipo are
        // NOT NULL, so the null-forgiving ToString calls get text.
        while (leitor.Read())
        {
            lista.Add(new ContaItem(
                Convert.ToInt32(leitor["id"]),
                leitor["nome"].ToString()!,
                leitor["tipo"].ToString()!,
                leitor["banco"].ToString()!,
                leitor["chave_pix"].ToString()!,
                Convert.ToDecimal(leitor["saldo"])));
        }
        return lista;
    }

    /// <summary>
    /// Inserts one movement on the caller's connection and transaction and returns its new id.
    /// Status is not set, so the column default EFETIVADO applies; the user name comes from Sessao,
    /// or is empty when absent.
    /// </summary>
    public static long Registrar(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        int contaId,
        string tipo,
        string natureza,
        decimal valor,
        string descricao,
        string? forma,
        string? observacao,
        string? comprovante,
        int? contaPagarId = null,
        int? caixaId = null,
        long? transferenciaId = null,
        long? movimentoOrigemId = null)
    {
        // Zero or negative values are rejected because direction is carried by tipo, as the
        // balance query in ListarAtivas expects.
        if (valor <= 0)
            throw new InvalidOperationException("O valor da movimentação deve ser maior que zero.");

        using var comando = new MySqlCommand(
            @"INSERT INTO movimentacoes_financeiras
            (conta_financeira_id,tipo,natureza,valor,descricao,forma,observacao,comprovante,transferencia_id,conta_pagar_id,caixa_id,movimento_origem_id,usuario)
            VALUES (@conta,@tipo,@natureza,@valor,@descricao,@forma,@obs,@comprovante,@transferencia,@pagar,@caixa,@origem,@usuario)",
            conexao, transacao);
        comando.Parameters.AddWithValue("@conta", contaId);
        comando.Parameters.AddWithValue("@tipo", tipo);
        comando.Parameters.AddWithValue("@natureza", natureza);
        comando.Parameters.AddWithValue("@valor", valor);
        comando.Parameters.AddWithValue("@descricao", descricao);
        // Optional text fields are stored as empty strings when null, while the optional ids below
        // become SQL NULL.
        comando.Parameters.AddWithValue("@forma", forma ?? "");
        comando.Parameters.AddWithValue("@obs", observacao ?? "");
        comando.Parameters.AddWithValue("@comprovante", comprovante ?? "");
        comando.Parameters.AddWithValue("@transferencia", transferenciaId.HasValue ? transferenciaId.Value : DBNull.Value);
        comando.Parameters.AddWithValue("@pagar", contaPagarId.HasValue ? contaPagarId.Value : DBNull.Value);
        comando.Parameters.AddWithValue("@caixa", caixaId.HasValue ? caixaId.Value : DBNull.Value);
        comando.Parameters.AddWithValue("@origem", movimentoOrigemId.HasValue ? movimentoOrigemId.Value : DBNull.Value);
        comando.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? "");
        comando.ExecuteNonQuery();
        // LastInsertedId is the AUTO_INCREMENT id generated by this INSERT.
        return comando.LastInsertedId;
    }

    /// <summary>
    /// Moves money from a cash register into an account; conta_origem_id is left NULL because the
    /// origin is the register given by caixaId.
    /// </summary>
    public static long TransferirDoCaixa(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        int contaDestinoId,
        decimal valor,
        string forma,
        string descricao,
        int caixaId)
    {
        using var comando = new MySqlCommand(
            @"INSERT INTO transferencias_financeiras (conta_destino_id,valor,forma,descricao,caixa_id,usuario)
            VALUES (@destino,@valor,@forma,@descricao,@caixa,@usuario)", conexao, transacao);
        comando.Parameters.AddWithValue("@destino", contaDestinoId);
        comando.Parameters.AddWithValue("@valor", valor);
        comando.Parameters.AddWithValue("@forma", forma);
        comando.Parameters.AddWithValue("@descricao", descricao);
        comando.Parameters.AddWithValue("@caixa", caixaId);
        comando.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? "");
        comando.ExecuteNonQuery();
        // This id links the movement to its transfer through transferencia_id and is the method's
        // return value.
        var id = comando.LastInsertedId;

        // The value is checked only inside Registrar, after the header insert, so a non-positive
        // value throws and the caller's rollback discards the header. Example: 200 to account 3
        // from register 7 gives one transfer row and one ENTRADA of 200 on account 3.
        Registrar(conexao, transacao, contaDestinoId, "ENTRADA", "TRANSFERENCIA", valor,
            descricao, forma, "Origem: caixa da loja", "", caixaId: caixaId, transferenciaId: id);
        return id;
    }
}
