/*
 * Reads customers and pending receivables from contas_receber and records payments against them.
 * ListarClientesComSaldo totals open balances per customer, and ListarContasPendentes lists one
 * customer's open accounts. Receber, inside one transaction, locks the chosen accounts and applies
 * the amount in due-date order. It then inserts a single cash movement on the current user's open
 * cash register and splits it with RecebimentoFiadoRateioService. A customer is matched by
 * id_cliente when positive, otherwise by the free-text cliente stored on the receivable, and both
 * account queries use that rule.
 */
using System.Collections.ObjectModel;
using System.Data;
using MySqlConnector;

namespace Pdv_2._0.Services;

public static class RecebimentoFiadoService
{
    public static List<FiadoClienteResumo> ListarClientesComSaldo(string busca)
    {
        var clientes = new List<FiadoClienteResumo>();
        // The connection is opened inside try and closed in finally, so a failing query or reader
        // still closes it.
        var conexao = new Conexao();

        try
        {
            conexao.AbrirConexao();
            // The search clause is spliced in only when busca has text. The value itself is bound
            // as @busca and wrapped in % for a substring match, so "123" matches name, CPF, CNPJ,
            // phone or a sale id containing 123.
            string where = string.IsNullOrWhiteSpace(busca)
                ? string.Empty
                : @"
                        AND (
                            COALESCE(NULLIF(cl.nome, ''), c.cliente) LIKE @busca
                            OR cl.cpf LIKE @busca
                            OR cl.cnpj LIKE @busca
                            OR cl.telefone LIKE @busca
                            OR CAST(c.id_venda AS CHAR) LIKE @busca
                        )";

            // The balance is valor minus valor_pago, with missing payment taken as zero, and rows
            // without a positive balance are dropped before grouping. The name falls back to the
            // receivable's own cliente text when the registered name is null or empty.
            const string selectSql = @"
SELECT
    IFNULL(c.id_cliente, 0) AS id_cliente,
    COALESCE(NULLIF(cl.nome, ''), c.cliente) AS cliente,
    COALESCE(NULLIF(cl.cpf, ''), NULLIF(cl.cnpj, ''), '') AS documento,
    IFNULL(cl.telefone, '') AS telefone,
    SUM(c.valor - IFNULL(c.valor_pago, 0)) AS saldo_devedor,
    MAX(IFNULL(v.data_venda, c.data_venda)) AS ultima_compra
FROM contas_receber c
LEFT JOIN cliente cl ON c.id_cliente = cl.id
LEFT JOIN vendas v ON c.id_venda = v.id
WHERE c.status = 'Pendente'
  AND (c.valor - IFNULL(c.valor_pago, 0)) > 0
  ";

            // Receivables without id_cliente group under id 0 and are then separated by name; the
            // result is capped at 150 customers.
            const string groupOrderSql = @"
GROUP BY IFNULL(c.id_cliente, 0), COALESCE(NULLIF(cl.nome, ''), c.cliente), documento, telefone
ORDER BY COALESCE(NULLIF(cl.nome, ''), c.cliente) ASC
LIMIT 150";

            string sql = string.Concat(selectSql, where, groupOrderSql);

            using var cmd = new MySqlCommand(sql, conexao.con);
            if (!string.IsNullOrWhiteSpace(busca))
            {
                cmd.Parameters.AddWithValue("@busca", $"%{busca.Trim()}%");
            }

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                clientes.Add(new FiadoClienteResumo
                {
                    IdCliente = Convert.ToInt32(reader["id_cliente"]),
                    Cliente = reader["cliente"]?.ToString() ?? string.Empty,
                    Documento = reader["documento"]?.ToString() ?? string.Empty,
                    Telefone = reader["telefone"]?.ToString() ?? string.Empty,
                    SaldoDevedor = Convert.ToDecimal(reader["saldo_devedor"]),
                    UltimaCompra = reader["ultima_compra"] != DBNull.Value
                        ? Convert.ToDateTime(reader["ultima_compra"])
                        : null
                });
            }
        }
        finally
        {
            conexao.FecharConexao();
        }

        return clientes;
    }

    public static ObservableCollection<FiadoContaPendente> ListarContasPendentes(int idCliente, string cliente)
    {
        var contas = new ObservableCollection<FiadoContaPendente>();
        var conexao = new Conexao();

        try
        {
            conexao.AbrirConexao();
            // Delivery fees are the sum of entregas.taxa for the sale, and valor_produtos
            // subtracts them from the account value, floored at zero. Example: valor 50, fees 8
            // and paid 20 give produtos 42, entrega 8 and saldo 30.
            const string sql = @"
SELECT
    c.id,
    IFNULL(c.id_venda, 0) AS id_venda,
    IFNULL(v.data_venda, c.data_venda) AS data_compra,
    COALESCE(NULLIF(c.descricao, ''), CONCAT('Fiado cupom ', IFNULL(c.id_venda, c.id))) AS descricao,
    GREATEST(0, IFNULL(c.valor, 0) - IFNULL((
        SELECT SUM(e.taxa) FROM entregas e WHERE e.id_venda = c.id_venda
    ), 0)) AS valor_produtos,
    IFNULL((SELECT SUM(e.taxa) FROM entregas e WHERE e.id_venda = c.id_venda), 0) AS taxa_entrega,
    IFNULL(c.valor, 0) AS valor_original,
    IFNULL(c.valor_pago, 0) AS valor_recebido,
    (IFNULL(c.valor, 0) - IFNULL(c.valor_pago, 0)) AS saldo_devedor
FROM contas_receber c
LEFT JOIN vendas v ON c.id_venda = v.id
WHERE c.status = 'Pendente'
  AND (IFNULL(c.valor, 0) - IFNULL(c.valor_pago, 0)) > 0
  AND (
        (@idCliente > 0 AND c.id_cliente = @idCliente)
     OR (@idCliente = 0 AND c.cliente = @cliente)
  )
ORDER BY c.data_vencimento ASC, c.id ASC";

            using var cmd = new MySqlCommand(sql, conexao.con);
            // With id 0 the LEFT JOIN finds no cliente row, so the summary's name is c.cliente.
            // Passing the summary's IdCliente and Cliente therefore selects the same accounts it
            // totalled.
            cmd.Parameters.AddWithValue("@idCliente", idCliente);
            cmd.Parameters.AddWithValue("@cliente", cliente);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                contas.Add(new FiadoContaPendente
                {
                    Id = Convert.ToInt32(reader["id"]),
                    IdVenda = Convert.ToInt32(reader["id_venda"]),
                    DataCompra = reader["data_compra"] != DBNull.Value
                        ? Convert.ToDateTime(reader["data_compra"])
                        : null,
                    Descricao = reader["descricao"]?.ToString() ?? string.Empty,
                    ValorProdutos = Convert.ToDecimal(reader["valor_produtos"]),
                    TaxaEntrega = Convert.ToDecimal(reader["taxa_entrega"]),
                    ValorOriginal = Convert.ToDecimal(reader["valor_original"]),
                    ValorRecebido = Convert.ToDecimal(reader["valor_recebido"]),
                    SaldoDevedor = Convert.ToDecimal(reader["saldo_devedor"])
                });
            }
        }
        finally
        {
            conexao.FecharConexao();
        }

        return contas;
    }

    /// <summary>
    /// Takes the caller's connection and optional transaction so it can run inside Receber's
    /// transaction. It picks the highest-id Aberto register of the session user and returns 0 when
    /// there is none.
    /// </summary>
    public static int ObterIdCaixaAbertoUsuario(MySqlConnection conexao, MySqlTransaction? transacao = null)
    {
        using var cmd = new MySqlCommand("SELECT id FROM caixa WHERE status = 'Aberto' AND usuario_id = @idUsuario ORDER BY id DESC LIMIT 1", conexao, transacao);
        cmd.Parameters.AddWithValue("@idUsuario", Sessao.IdUsuario);
        object? resultado = cmd.ExecuteScalar();
        return resultado == null || resultado == DBNull.Value ? 0 : Convert.ToInt32(resultado);
    }

    public static RecebimentoFiadoResultado Receber(
        IReadOnlyCollection<int> idsContasSelecionadas,
        int idCliente,
        string cliente,
        decimal valor,
        string forma)
    {
        // Both checks run before any connection is opened.
        if (idsContasSelecionadas.Count == 0)
            throw new InvalidOperationException("Selecione ao menos uma conta para receber.");

        if (valor <= 0)
            throw new InvalidOperationException("Informe um valor para receber.");

        var conexao = new Conexao();
        conexao.AbrirConexao();

        try
        {
            // Runs on the open connection before BeginTransaction, so its work is outside the
            // payment's rollback.
            DatabaseMigrationService.GarantirEstruturaBase(conexao.con);
            using var trans = conexao.con.BeginTransaction();
            try
            {
                int idCaixa = ObterIdCaixaAbertoUsuario(conexao.con, trans);
                if (idCaixa <= 0)
                    throw new InvalidOperationException("O caixa do operador esta fechado. Abra o caixa antes de receber fiado.");

                // Rows come back locked FOR UPDATE and ordered by due date then id, which is the
                // order the amount is applied in.
                var contas = BuscarContasParaReceber(conexao.con, trans, idsContasSelecionadas, idCliente, cliente);
                decimal saldoSelecionado = contas.Sum(row => Convert.ToDecimal(row["pendente"]));

                // Allows up to 0.009 above the selected balance to absorb sub-cent differences.
                if (valor > saldoSelecionado + 0.009m)
                    throw new InvalidOperationException("O valor recebido nao pode ser maior que o saldo das contas selecionadas.");

                decimal restante = valor;
                var aplicacoes = new List<AplicacaoRecebimentoFiado>();

                foreach (DataRow row in contas)
                {
                    if (restante <= 0) break;

                    int idConta = Convert.ToInt32(row["id"]);
                    decimal valorOriginal = Convert.ToDecimal(row["valor"]);
                    decimal jaPago = Convert.ToDecimal(row["ja_pago"]);
                    decimal pendente = Convert.ToDecimal(row["pendente"]);
                    // Example: 100 over accounts pending 30 and 90. The first gets 30, reaches its
                    // valor and becomes Pago. The second gets 70 and stays Pendente.
                    decimal aplicar = Math.Min(restante, pendente);
                    decimal novoValorPago = jaPago + aplicar;
                    string novoStatus = novoValorPago >= valorOriginal ? "Pago" : "Pendente";

                    // Requiring status Pendente makes the update touch no row if the account was
                    // settled meanwhile, which the next check turns into an error.
                    using var upd = new MySqlCommand("UPDATE contas_receber SET valor_pago = @valorPago, status = @status, data_recebimento = NOW() WHERE id = @id AND status = 'Pendente'", conexao.con, trans);
                    upd.Parameters.AddWithValue("@valorPago", novoValorPago);
                    upd.Parameters.AddWithValue("@status", novoStatus);
                    upd.Parameters.AddWithValue("@id", idConta);

                    if (upd.ExecuteNonQuery() == 0)
                        throw new InvalidOperationException("Uma conta selecionada foi alterada por outro operador. Atualize e tente novamente.");

                    aplicacoes.Add(new AplicacaoRecebimentoFiado { IdContaReceber = idConta, Valor = aplicar });
                    restante -= aplicar;
                }

                // The loop stops early only when restante reaches zero, so money left here means
                // the locked balances could not absorb it beyond the 0.009 allowance.
                if (restante > 0.009m)
                    throw new InvalidOperationException("O saldo selecionado mudou durante o recebimento. Atualize e tente novamente.");

                string tipo = ObterTipoMovimentacao(forma);
                using var mov = new MySqlCommand(@"
INSERT INTO movimentacoes (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, id_conta_receber, origem, forma_pagamento)
VALUES (@tipo, @valor, @motivo, NOW(), @usuario, @idCaixa, @descricao, @idContaReceber, 'RECEBIMENTO_FIADO_PDV', @motivo)", conexao.con, trans);
                mov.Parameters.AddWithValue("@tipo", tipo);
                mov.Parameters.AddWithValue("@valor", valor);
                // @motivo fills both the motivo and forma_pagamento columns with the same form
                // text.
                mov.Parameters.AddWithValue("@motivo", forma);
                mov.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                mov.Parameters.AddWithValue("@idCaixa", idCaixa);
                mov.Parameters.AddWithValue("@descricao", MontarDescricao(idCliente, cliente));
                // The movement points at an account only when exactly one was paid; with several,
                // the link exists only in the split rows.
                mov.Parameters.AddWithValue("@idContaReceber", aplicacoes.Count == 1 ? aplicacoes[0].IdContaReceber : DBNull.Value);
                mov.ExecuteNonQuery();

                int qtdRateios = 0;
                decimal valorRateado = 0m;
                // Both refs start at zero because this movement alone is split over the whole
                // list. aplicacoes sums to valor within 0.009, so Registrar uses it all.
                RecebimentoFiadoRateioService.Registrar(conexao.con, trans, mov.LastInsertedId, valor, aplicacoes, ref qtdRateios, ref valorRateado);
                // The commit comes before the dashboard refresh and the log entry, so those run
                // only after the payment is stored.
                trans.Commit();
                DashboardAtualizacaoService.SolicitarAtualizacao();
                LogService.Registrar(Sessao.NomeUsuario, "RECEBIMENTO", $"Recebido fiado no PDV: {valor:C2} de {cliente} ({forma})");

                return new RecebimentoFiadoResultado
                {
                    IdCaixa = idCaixa,
                    ContasAfetadas = aplicacoes.Count,
                    ValorRecebido = valor,
                    TipoMovimentacao = tipo
                };
            }
            catch
            {
                // Any failure above, the validation messages included, undoes account updates,
                // movement and split rows before rethrowing.
                trans.Rollback();
                throw;
            }
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    private static List<DataRow> BuscarContasParaReceber(
        MySqlConnection conexao,
        MySqlTransaction trans,
        IReadOnlyCollection<int> ids,
        int idCliente,
        string cliente)
    {
        // One named parameter per id, so three ids give "@id0, @id1, @id2", and the values stay
        // bound rather than concatenated into the SQL.
        string placeholders = string.Join(", ", ids.Select((_, i) => "@id" + i));
        string sql = @"
SELECT
    id,
    IFNULL(valor, 0) AS valor,
    IFNULL(valor_pago, 0) AS ja_pago,
    (IFNULL(valor, 0) - IFNULL(valor_pago, 0)) AS pendente
FROM contas_receber
WHERE status = 'Pendente'
  AND id IN (" + placeholders + @")
  AND (
        (@idCliente > 0 AND id_cliente = @idCliente)
     OR (@idCliente = 0 AND cliente = @cliente)
  )
ORDER BY data_vencimento ASC, id ASC
FOR UPDATE";

        using var cmd = new MySqlCommand(sql, conexao, trans);
        int param = 0;
        foreach (int id in ids)
        {
            cmd.Parameters.AddWithValue("@id" + param, id);
            param++;
        }
        cmd.Parameters.AddWithValue("@idCliente", idCliente);
        cmd.Parameters.AddWithValue("@cliente", cliente);

        var tabela = new DataTable();
        new MySqlDataAdapter(cmd).Fill(tabela);

        // A count mismatch means an id is no longer pending, belongs to another customer, or was
        // passed twice, since a duplicate matches only one row.
        if (tabela.Rows.Count != ids.Count)
            throw new InvalidOperationException("Uma ou mais contas selecionadas nao estao mais pendentes.");

        return tabela.AsEnumerable().ToList();
    }

    /// <summary>
    /// Checks run in order, so Pix wins over card words. A card form naming neither credit nor
    /// debit gets the generic card label. Accented and unaccented spellings both match, ignoring
    /// case.
    /// </summary>
    private static string ObterTipoMovimentacao(string forma)
    {
        if (forma.Contains("Pix", StringComparison.OrdinalIgnoreCase))
            return "Recebimento Fiado Pix";
        if ((forma.Contains("Cartao", StringComparison.OrdinalIgnoreCase) || forma.Contains("Cartão", StringComparison.OrdinalIgnoreCase)) &&
            (forma.Contains("Credito", StringComparison.OrdinalIgnoreCase) || forma.Contains("Crédito", StringComparison.OrdinalIgnoreCase)))
            return "Recebimento Fiado Cartao Credito";
        if ((forma.Contains("Cartao", StringComparison.OrdinalIgnoreCase) || forma.Contains("Cartão", StringComparison.OrdinalIgnoreCase)) &&
            (forma.Contains("Debito", StringComparison.OrdinalIgnoreCase) || forma.Contains("Débito", StringComparison.OrdinalIgnoreCase)))
            return "Recebimento Fiado Cartao Debito";
        if (forma.Contains("Cartao", StringComparison.OrdinalIgnoreCase) || forma.Contains("Cartão", StringComparison.OrdinalIgnoreCase))
            return "Recebimento Fiado Cartao";
        return "Recebimento Fiado";
    }

    private static string MontarDescricao(int idCliente, string cliente)
    {
        // A null or blank name becomes a placeholder, and the id suffix is added only for
        // registered customers.
        string nome = string.IsNullOrWhiteSpace(cliente) ? "Cliente sem nome" : cliente.Trim();
        return idCliente > 0
            ? $"Recebimento Fiado - {nome} [ID:{idCliente}]"
            : $"Recebimento Fiado - {nome}";
    }
}
