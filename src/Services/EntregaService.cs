/*
 * Runs the delivery centre. It registers deliveries from the PDV cart or from a finished sale,
 * lists and reads them, moves them through status codes and writes status changes to
 * entregas_historico. Most public methods open their own Conexao, make sure the delivery tables
 * exist, do their writes in one transaction and close the connection in finally; the overloads
 * that take a MySqlConnection and MySqlTransaction join the caller's transaction instead.
 * AtualizarStatus is the central transition. ENTREGUE with cobrar_na_entrega books the cash
 * receipt in movimentacoes, and CANCELADO cancels the linked sale, returns stock, voids product
 * credit and registers refunds. The current user comes from Sessao.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Pdv_2._0.Services
{
    /// <summary>
    /// Regras operacionais da Central de Entregas.
    /// </summary>
    public static class EntregaService
    {
        /// <summary>
        /// These codes are stored in entregas.status. The SQL in this class repeats several of them
        /// as literals, such as 'ENTREGUE', 'CANCELADO' and 'SAIU_ENTREGA', so the two must stay
        /// identical.
        /// </summary>
        public const string AguardandoSeparacao = "AGUARDANDO_SEPARACAO";
        public const string EmSeparacao = "EM_SEPARACAO";
        public const string ProntoEntrega = "PRONTO_ENTREGA";
        public const string SaiuEntrega = "SAIU_ENTREGA";
        public const string Entregue = "ENTREGUE";
        public const string NaoEntregue = "NAO_ENTREGUE";
        public const string Cancelado = "CANCELADO";

        /// <summary>
        /// AtualizarStatus rejects any status not in this list.
        /// </summary>
        public static readonly IReadOnlyList<string> StatusDisponiveis = new[]
        {
            AguardandoSeparacao,
            EmSeparacao,
            ProntoEntrega,
            SaiuEntrega,
            Entregue,
            NaoEntregue,
            Cancelado
        };

        /// <summary>
        /// Returns an unknown code unchanged, and null as an empty string.
        /// </summary>
        public static string ObterDescricaoStatus(string status)
        {
            return status switch
            {
                AguardandoSeparacao => "Aguardando separação",
                EmSeparacao => "Em separação",
                ProntoEntrega => "Pronto para entrega",
                SaiuEntrega => "Saiu para entrega",
                Entregue => "Entregue",
                NaoEntregue => "Não entregue",
                Cancelado => "Cancelado",
                _ => status ?? string.Empty
            };
        }

        /// <summary>
        /// Lists active employees as couriers; a NULL ativo counts as active, and blank names are
        /// skipped. The contact number prefers celular, then telefone, and is empty when both are
        /// blank. The connection is closed even when the query fails.
        /// </summary>
        public static List<EntregadorContato> ListarEntregadoresCadastrados()
        {
            var entregadores = new List<EntregadorContato>();
            var conexao = new Conexao();
            conexao.AbrirConexao();

            try
            {
                using var cmd = new MySqlCommand(@"
SELECT TRIM(nome) AS nome,
       COALESCE(NULLIF(TRIM(celular), ''), NULLIF(TRIM(telefone), ''), '') AS whatsapp
FROM funcionarios
WHERE IFNULL(ativo, 1) = 1
  AND TRIM(IFNULL(nome, '')) <> ''
ORDER BY nome ASC", conexao.con);

                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    entregadores.Add(new EntregadorContato
                    {
                        Nome = Texto(dr, "nome"),
                        WhatsApp = Texto(dr, "whatsapp")
                    });
                }
            }
            finally
            {
                conexao.FecharConexao();
            }

            return entregadores;
        }

        /// <summary>
        /// Builds a multi-line summary from a cart table that must have descricao, qtd and
        /// preco_venda columns, converted with the current culture. Whole quantities use N0, others
        /// N3. For example, qtd 2 at 3.5 gives "2x descricao — " followed by 7 in the current
        /// currency format, and qtd 1.25 shows three decimals. TrimEnd drops the last line break.
        /// </summary>
        public static string CriarResumoItens(DataTable carrinho)
        {
            var resumo = new StringBuilder();

            foreach (DataRow row in carrinho.Rows)
            {
                var descricao = row["descricao"]?.ToString() ?? string.Empty;
                var qtd = Convert.ToDecimal(row["qtd"], System.Globalization.CultureInfo.CurrentCulture);
                var preco = Convert.ToDecimal(row["preco_venda"], System.Globalization.CultureInfo.CurrentCulture);
                var qtdTexto = qtd % 1m == 0 ? qtd.ToString("N0") : qtd.ToString("N3");
                resumo.AppendLine($"{qtdTexto}x {descricao} — {qtd * preco:C2}");
            }

            return resumo.ToString().TrimEnd();
        }

        /// <summary>
        /// Registers a delivery started in the PDV and returns its new id. It rejects a missing
        /// client before touching the database, then inserts the delivery and its first history row
        /// in one transaction.
        /// </summary>
        public static long Registrar(EntregaNova entrega)
        {
            if (!entrega.IdCliente.HasValue || entrega.IdCliente.Value <= 0)
            {
                throw new InvalidOperationException("Identifique o cliente antes de registrar uma entrega.");
            }

            var conexao = new Conexao();
            conexao.AbrirConexao();

            try
            {
                DatabaseMigrationService.GarantirEstruturaEntregas(conexao.con);
                using var transacao = conexao.con.BeginTransaction();

                try
                {
                    using var cmd = new MySqlCommand(@"
INSERT INTO entregas
    (id_venda, id_caixa_origem, id_cliente, cliente, telefone, endereco, pagamento, cobrar_na_entrega, troco_para, taxa, total, itens_resumo,
     status, criado_por_id, criado_por)
VALUES
    (@id_venda, @id_caixa_origem, @id_cliente, @cliente, @telefone, @endereco, @pagamento, @cobrar_na_entrega, @troco_para, @taxa, @total, @itens,
     @status, @usuario_id, @usuario)", conexao.con, transacao);

                    cmd.Parameters.AddWithValue("@id_venda", entrega.IdVenda.HasValue ? entrega.IdVenda.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@id_caixa_origem", entrega.IdCaixaOrigem > 0 ? entrega.IdCaixaOrigem.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@id_cliente", entrega.IdCliente.HasValue ? entrega.IdCliente.Value : DBNull.Value);
                    // cliente and endereco are cleaned and trimmed but stored as empty text when
                    // blank. The fields passed through ValorOuNulo become NULL instead.
                    cmd.Parameters.AddWithValue("@cliente", CodificacaoDadosService.CorrigirMojibakeSeSeguro(entrega.Cliente).Trim());
                    cmd.Parameters.AddWithValue("@telefone", ValorOuNulo(entrega.Telefone));
                    cmd.Parameters.AddWithValue("@endereco", CodificacaoDadosService.CorrigirMojibakeSeSeguro(entrega.Endereco).Trim());
                    cmd.Parameters.AddWithValue("@pagamento", ValorOuNulo(CodificacaoDadosService.CorrigirMojibakeSeSeguro(entrega.Pagamento)));
                    // The bool is stored as 1 or 0.
                    cmd.Parameters.AddWithValue("@cobrar_na_entrega", entrega.CobrarNaEntrega != false ? 1 : 0);
                    cmd.Parameters.AddWithValue("@troco_para", entrega.TrocoPara.HasValue ? entrega.TrocoPara.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@taxa", entrega.Taxa);
                    cmd.Parameters.AddWithValue("@total", entrega.Total);
                    cmd.Parameters.AddWithValue("@itens", ValorOuNulo(CodificacaoDadosService.CorrigirMojibakeSeSeguro(entrega.ItensResumo)));
                    cmd.Parameters.AddWithValue("@status", AguardandoSeparacao);
                    // Stores NULL when the session has no user id.
                    cmd.Parameters.AddWithValue("@usuario_id", Sessao.IdUsuario > 0 ? Sessao.IdUsuario : DBNull.Value);
                    cmd.Parameters.AddWithValue("@usuario", ValorOuNulo(Sessao.NomeUsuario));
                    cmd.ExecuteNonQuery();
                    var id = cmd.LastInsertedId;

                    // The first history row has no previous status.
                    InserirHistorico(conexao.con, transacao, id, null, AguardandoSeparacao, "Entrega registrada no PDV.");
                    transacao.Commit();
                    return id;
                }
                catch
                {
                    transacao.Rollback();
                    throw;
                }
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Prepares a finished sale for delivery without writing or locking anything. Total is
        /// valor_total - desconto + acrescimo; for example 100 - 10 + 5 gives 95. The subquery
        /// picks the newest delivery already tied to the sale.
        /// </summary>
        public static VendaFinalizadaParaEntrega ObterVendaFinalizadaParaEntrega(long vendaId)
        {
            if (vendaId <= 0) throw new ArgumentOutOfRangeException(nameof(vendaId));

            var conexao = new Conexao();
            conexao.AbrirConexao();
            try
            {
                DatabaseMigrationService.GarantirEstruturaEntregas(conexao.con);

                using var cmd = new MySqlCommand(@"
SELECT v.id, IFNULL(v.id_cliente, 0) AS id_cliente,
       IFNULL(v.status, '') AS status,
       (IFNULL(v.valor_total, 0) - IFNULL(v.desconto, 0) + IFNULL(v.acrescimo, 0)) AS total,
       IFNULL(v.eh_fiado, 0) AS eh_fiado,
       IFNULL(v.pago_dinheiro, 0) AS pago_dinheiro,
       IFNULL(v.pago_cartao, 0) AS pago_cartao,
       IFNULL(v.pago_pix, 0) AS pago_pix,
       IFNULL(v.troco, 0) AS troco,
       IFNULL(v.tipo_cartao, '') AS tipo_cartao,
       IFNULL(v.tipo_pix, '') AS tipo_pix,
       COALESCE(NULLIF(c.nome, ''), 'CONSUMIDOR FINAL') AS cliente,
       IFNULL(c.telefone, '') AS telefone,
       IFNULL(c.end, '') AS rua,
       IFNULL(c.endereco_numero, '') AS numero,
       IFNULL(c.endereco_complemento, '') AS complemento,
       IFNULL(c.bairro, '') AS bairro,
       IFNULL(c.cidade, '') AS cidade,
       (SELECT e.id FROM entregas e WHERE e.id_venda = v.id ORDER BY e.id DESC LIMIT 1) AS entrega_id
FROM vendas v
LEFT JOIN cliente c ON c.id = v.id_cliente
WHERE v.id = @venda
LIMIT 1", conexao.con);
                cmd.Parameters.AddWithValue("@venda", vendaId);

                string status;
                int idCliente;
                string cliente;
                string telefone;
                string endereco;
                decimal total;
                long? entregaId;
                string pagamento;

                using (var dr = cmd.ExecuteReader())
                {
                    if (!dr.Read()) throw new InvalidOperationException($"A venda #{vendaId} não foi encontrada.");

                    status = Texto(dr, "status");
                    idCliente = dr.GetInt32("id_cliente");
                    cliente = Texto(dr, "cliente");
                    telefone = Texto(dr, "telefone");
                    endereco = MontarEnderecoCliente(Texto(dr, "rua"), Texto(dr, "numero"), Texto(dr, "complemento"), Texto(dr, "bairro"), Texto(dr, "cidade"));
                    total = dr.GetDecimal("total");
                    // The address is assembled from the client's fields, so a client without a
                    // street gives an empty address.
                    entregaId = dr.IsDBNull("entrega_id") ? null : dr.GetInt64("entrega_id");
                    pagamento = MontarPagamentoVendaFinalizada(
                        dr.GetBoolean("eh_fiado"),
                        dr.GetDecimal("pago_dinheiro"),
                        dr.GetDecimal("pago_cartao"),
                        dr.GetDecimal("pago_pix"),
                        dr.GetDecimal("troco"),
                        Texto(dr, "tipo_cartao"),
                        Texto(dr, "tipo_pix"));
                }

                // The checks run in order: a cancelled sale fails, then a sale without a client
                // fails, and only then is an existing delivery reported.
                if (status.Equals("Cancelada", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Uma venda cancelada não pode ser vinculada a uma entrega.");

                if (idCliente <= 0)
                    throw new InvalidOperationException("Esta venda está como CONSUMIDOR FINAL. Vincule um cliente à venda antes de criar a entrega.");

                // Returns early with just the ids, so the caller can open the existing delivery.
                // The item summary, and its returned-item check, is skipped in this case.
                if (entregaId.HasValue)
                {
                    return new VendaFinalizadaParaEntrega
                    {
                        VendaId = vendaId,
                        EntregaExistenteId = entregaId
                    };
                }

                // Reads the items without a lock and throws if any item was returned or cancelled,
                // or if no item has a positive quantity.
                string itens = CriarResumoItensVenda(conexao.con, null, vendaId, false);
                return new VendaFinalizadaParaEntrega
                {
                    VendaId = vendaId,
                    ClienteId = idCliente,
                    Cliente = cliente,
                    Telefone = telefone,
                    Endereco = endereco,
                    Pagamento = pagamento,
                    Total = total,
                    ItensResumo = itens
                };
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Sets the client of a finished sale only when it has none. Linking the same client again
        /// changes nothing but still commits and logs, and a different client already on the sale
        /// is rejected. The client row is locked before the sale row.
        /// </summary>
        public static void VincularClienteVendaFinalizada(long vendaId, int clienteId)
        {
            if (vendaId <= 0) throw new ArgumentOutOfRangeException(nameof(vendaId));
            if (clienteId <= 0) throw new ArgumentOutOfRangeException(nameof(clienteId));

            var conexao = new Conexao();
            conexao.AbrirConexao();
            try
            {
                using var transacao = conexao.con.BeginTransaction();
                try
                {
                    string nomeCliente;
                    using (var cmdCliente = new MySqlCommand("SELECT nome FROM cliente WHERE id = @cliente LIMIT 1 FOR UPDATE", conexao.con, transacao))
                    {
                        cmdCliente.Parameters.AddWithValue("@cliente", clienteId);
                        var resultado = cmdCliente.ExecuteScalar();
                        // A missing, NULL or blank name counts as a missing client.
                        if (resultado == null || resultado == DBNull.Value || string.IsNullOrWhiteSpace(resultado.ToString()))
                            throw new InvalidOperationException("O cliente selecionado não foi encontrado.");
                        nomeCliente = CodificacaoDadosService.CorrigirMojibakeSeSeguro(resultado.ToString()).Trim();
                    }

                    int clienteAtual;
                    string status;
                    using (var cmdVenda = new MySqlCommand("SELECT IFNULL(id_cliente, 0), IFNULL(status, '') FROM vendas WHERE id = @venda LIMIT 1 FOR UPDATE", conexao.con, transacao))
                    {
                        cmdVenda.Parameters.AddWithValue("@venda", vendaId);
                        using var dr = cmdVenda.ExecuteReader();
                        if (!dr.Read()) throw new InvalidOperationException($"A venda #{vendaId} não foi encontrada.");
                        clienteAtual = dr.GetInt32(0);
                        status = dr.GetString(1);
                    }

                    if (status.Equals("Cancelada", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Uma venda cancelada não pode receber cliente para entrega.");
                    if (clienteAtual > 0 && clienteAtual != clienteId)
                        throw new InvalidOperationException("A venda já foi vinculada a outro cliente por outra operação.");

                    if (clienteAtual <= 0)
                    {
                        // The WHERE repeats the empty-client condition, so exactly one row changes
                        // only if the sale still has no client; any other count aborts the
                        // transaction.
                        using var update = new MySqlCommand(@"
UPDATE vendas
SET id_cliente = @cliente
WHERE id = @venda AND (id_cliente IS NULL OR id_cliente = 0)", conexao.con, transacao);
                        update.Parameters.AddWithValue("@cliente", clienteId);
                        update.Parameters.AddWithValue("@venda", vendaId);
                        if (update.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException("Não foi possível vincular o cliente à venda.");
                    }

                    transacao.Commit();

                    // Logging happens after the commit. A logging failure is recorded as a
                    // technical error and not rethrown, so the link stays in place.
                    try
                    {
                        LogService.Registrar(Sessao.NomeUsuario, "CLIENTE VINCULADO APÓS VENDA",
                            $"Cliente {nomeCliente} (#{clienteId}) vinculado à venda #{vendaId} para criação de entrega.");
                    }
                    catch (Exception exLog)
                    {
                        ErroTecnicoService.Registrar("EntregaService.VincularClienteVendaFinalizada.Log", exLog);
                    }
                }
                catch
                {
                    transacao.Rollback();
                    throw;
                }
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Creates a delivery for a sale that is already paid and returns its id. cobrar_na_entrega
        /// and taxa are fixed at 0, so no new cash or stock movement follows. The sale row, any
        /// existing delivery and the item rows are locked inside one transaction. A second delivery
        /// for the same sale is refused.
        /// </summary>
        public static long RegistrarVendaFinalizada(long vendaId, string endereco, string telefone, string observacao)
        {
            if (string.IsNullOrWhiteSpace(endereco)) throw new InvalidOperationException("Informe o endereço da entrega.");

            var conexao = new Conexao();
            conexao.AbrirConexao();
            try
            {
                DatabaseMigrationService.GarantirEstruturaEntregas(conexao.con);
                using var transacao = conexao.con.BeginTransaction();
                try
                {
                    int caixa, cliente;
                    string nomeCliente, status, pagamento;
                    decimal total;

                    using (var cmdVenda = new MySqlCommand(@"
SELECT v.id, IFNULL(v.id_caixa, 0) AS id_caixa, IFNULL(v.id_cliente, 0) AS id_cliente,
       IFNULL(v.status, '') AS status,
       (IFNULL(v.valor_total, 0) - IFNULL(v.desconto, 0) + IFNULL(v.acrescimo, 0)) AS total,
       IFNULL(v.eh_fiado, 0) AS eh_fiado,
       IFNULL(v.pago_dinheiro, 0) AS pago_dinheiro,
       IFNULL(v.pago_cartao, 0) AS pago_cartao,
       IFNULL(v.pago_pix, 0) AS pago_pix,
       IFNULL(v.troco, 0) AS troco,
       IFNULL(v.tipo_cartao, '') AS tipo_cartao,
       IFNULL(v.tipo_pix, '') AS tipo_pix,
       COALESCE(NULLIF(c.nome, ''), 'CONSUMIDOR FINAL') AS cliente
FROM vendas v
LEFT JOIN cliente c ON c.id = v.id_cliente
WHERE v.id = @venda
FOR UPDATE", conexao.con, transacao))
                    {
                        cmdVenda.Parameters.AddWithValue("@venda", vendaId);
                        using var dr = cmdVenda.ExecuteReader();
                        if (!dr.Read()) throw new InvalidOperationException($"A venda #{vendaId} não foi encontrada.");

                        caixa = dr.GetInt32("id_caixa");
                        cliente = dr.GetInt32("id_cliente");
                        nomeCliente = Texto(dr, "cliente");
                        status = Texto(dr, "status");
                        total = dr.GetDecimal("total");
                        pagamento = MontarPagamentoVendaFinalizada(
                            dr.GetBoolean("eh_fiado"),
                            dr.GetDecimal("pago_dinheiro"),
                            dr.GetDecimal("pago_cartao"),
                            dr.GetDecimal("pago_pix"),
                            dr.GetDecimal("troco"),
                            Texto(dr, "tipo_cartao"),
                            Texto(dr, "tipo_pix"));
                    }

                    if (status.Equals("Cancelada", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Uma venda cancelada não pode ser vinculada a uma entrega.");
                    if (cliente <= 0)
                        throw new InvalidOperationException("A venda precisa possuir um cliente identificado.");

                    // The lock keeps two concurrent calls from both finding no delivery for the
                    // sale.
                    using (var cmdExistente = new MySqlCommand("SELECT id FROM entregas WHERE id_venda = @venda LIMIT 1 FOR UPDATE", conexao.con, transacao))
                    {
                        cmdExistente.Parameters.AddWithValue("@venda", vendaId);
                        var existente = cmdExistente.ExecuteScalar();
                        if (existente != null && existente != DBNull.Value)
                            throw new InvalidOperationException($"A venda #{vendaId} já possui a entrega #{Convert.ToInt64(existente)} vinculada.");
                    }

                    // Throws if any item was returned or cancelled, or if no item has a positive
                    // quantity, which rolls back the whole call.
                    string itens = CriarResumoItensVenda(conexao.con, transacao, vendaId, true);
                    using var cmd = new MySqlCommand(@"
INSERT INTO entregas
    (id_venda, id_caixa_origem, id_cliente, cliente, telefone, endereco, pagamento,
     cobrar_na_entrega, taxa, total, itens_resumo, status, observacao, criado_por_id, criado_por)
VALUES
    (@venda, @caixa, @cliente_id, @cliente, @telefone, @endereco, @pagamento,
     0, 0, @total, @itens, @status, @observacao, @usuario_id, @usuario)", conexao.con, transacao);
                    cmd.Parameters.AddWithValue("@venda", vendaId);
                    cmd.Parameters.AddWithValue("@caixa", caixa > 0 ? caixa : DBNull.Value);
                    cmd.Parameters.AddWithValue("@cliente_id", cliente);
                    cmd.Parameters.AddWithValue("@cliente", nomeCliente);
                    cmd.Parameters.AddWithValue("@telefone", ValorOuNulo(telefone));
                    // The address is stored upper-cased.
                    cmd.Parameters.AddWithValue("@endereco", CodificacaoDadosService.CorrigirMojibakeSeSeguro(endereco).Trim().ToUpperInvariant());
                    cmd.Parameters.AddWithValue("@pagamento", pagamento);
                    cmd.Parameters.AddWithValue("@total", total);
                    cmd.Parameters.AddWithValue("@itens", itens);
                    cmd.Parameters.AddWithValue("@status", AguardandoSeparacao);
                    cmd.Parameters.AddWithValue("@observacao", ValorOuNulo(observacao));
                    cmd.Parameters.AddWithValue("@usuario_id", Sessao.IdUsuario > 0 ? Sessao.IdUsuario : DBNull.Value);
                    cmd.Parameters.AddWithValue("@usuario", ValorOuNulo(Sessao.NomeUsuario));
                    cmd.ExecuteNonQuery();
                    long id = cmd.LastInsertedId;

                    InserirHistorico(
                        conexao.con,
                        transacao,
                        id,
                        null,
                        AguardandoSeparacao,
                        $"Entrega criada após a finalização da venda #{vendaId}. {observacao}".Trim());

                    transacao.Commit();
                    try
                    {
                        LogService.Registrar(Sessao.NomeUsuario, "ENTREGA APÓS VENDA",
                            $"Entrega #{id} vinculada à venda finalizada #{vendaId}, sem nova movimentação financeira ou de estoque.");
                    }
                    catch (Exception exLog)
                    {
                        ErroTecnicoService.Registrar("EntregaService.RegistrarVendaFinalizada.Log", exLog);
                    }
                    return id;
                }
                catch
                {
                    transacao.Rollback();
                    throw;
                }
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// A non-positive till id returns an empty list without opening a connection.
        /// </summary>
        public static List<EntregaPendenteCaixa> ListarPendentesDoCaixa(int idCaixa)
        {
            if (idCaixa <= 0) return new List<EntregaPendenteCaixa>();
            var conexao = new Conexao();
            conexao.AbrirConexao();
            try
            {
                DatabaseMigrationService.GarantirEstruturaEntregas(conexao.con);
                return ListarPendentesDoCaixa(conexao.con, null, idCaixa, false);
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// A delivery belongs to a till through its own id_caixa_origem or, when that is NULL,
        /// through the sale's till. When bloquear is true, FOR UPDATE is appended; it only holds
        /// locks inside the caller's transaction.
        /// </summary>
        public static List<EntregaPendenteCaixa> ListarPendentesDoCaixa(MySqlConnection conexao, MySqlTransaction transacao, int idCaixa, bool bloquear)
        {
            const string sql = @"
SELECT e.id, e.id_venda, e.cliente, e.status, e.total, e.cobrar_na_entrega
FROM entregas e
LEFT JOIN vendas v ON v.id = e.id_venda
WHERE COALESCE(e.id_caixa_origem, v.id_caixa) = @caixa
  AND e.status NOT IN ('ENTREGUE', 'CANCELADO')
ORDER BY e.criado_em, e.id";
            using var cmd = new MySqlCommand(sql + (bloquear ? " FOR UPDATE" : string.Empty), conexao, transacao);
            cmd.Parameters.AddWithValue("@caixa", idCaixa);
            using var dr = cmd.ExecuteReader();
            var itens = new List<EntregaPendenteCaixa>();
            while (dr.Read())
            {
                itens.Add(new EntregaPendenteCaixa
                {
                    Id = dr.GetInt64("id"),
                    IdVenda = dr.IsDBNull("id_venda") ? null : dr.GetInt64("id_venda"),
                    Cliente = Texto(dr, "cliente"),
                    Status = Texto(dr, "status"),
                    Total = dr.GetDecimal("total"),
                    CobrarNaEntrega = dr.GetBoolean("cobrar_na_entrega")
                });
            }
            return itens;
        }

        /// <summary>
        /// Lists deliveries with optional filters. Open deliveries come first, each group oldest
        /// first.
        /// </summary>
        public static List<EntregaItem> Listar(string status, string busca, bool incluirFinalizadas)
        {
            var conexao = new Conexao();
            conexao.AbrirConexao();

            try
            {
                DatabaseMigrationService.GarantirEstruturaEntregas(conexao.con);

                var sql = new StringBuilder(@"
SELECT id, id_venda, id_cliente, cliente, telefone, endereco, pagamento, cobrar_na_entrega, troco_para, taxa, total, itens_resumo,
       forma_recebimento, valor_recebido, recebido_em, recebido_por,
       status, entregador, observacao, motivo_nao_entrega, criado_em, atualizado_em,
       saiu_em, entregue_em, recebedor_nome, recebedor_documento, entrega_confirmada_por, criado_por
FROM entregas
WHERE 1 = 1");

                // A given status wins; incluirFinalizadas only matters when no status is given.
                if (!string.IsNullOrWhiteSpace(status)) sql.Append(" AND status = @status");
                else if (!incluirFinalizadas) sql.Append(" AND status NOT IN ('ENTREGUE', 'CANCELADO')");

                if (!string.IsNullOrWhiteSpace(busca))
                {
                    // Ids are cast to text, so searching "12" also matches ids such as 112 or
                    // 1203.
                    sql.Append(@" AND (CAST(id AS CHAR) LIKE @busca OR CAST(id_venda AS CHAR) LIKE @busca
        OR cliente LIKE @busca OR telefone LIKE @busca OR endereco LIKE @busca
        OR entregador LIKE @busca OR recebedor_nome LIKE @busca OR recebedor_documento LIKE @busca)");
                }

                sql.Append(" ORDER BY CASE WHEN status IN ('ENTREGUE','CANCELADO') THEN 1 ELSE 0 END, criado_em ASC");

                using var cmd = new MySqlCommand(sql.ToString(), conexao.con);
                if (!string.IsNullOrWhiteSpace(status)) cmd.Parameters.AddWithValue("@status", status);
                // The search term is trimmed and wrapped in % wildcards.
                if (!string.IsNullOrWhiteSpace(busca)) cmd.Parameters.AddWithValue("@busca", "%" + busca.Trim() + "%");

                var itens = new List<EntregaItem>();
                using var dr = cmd.ExecuteReader();
                while (dr.Read()) itens.Add(LerEntrega(dr));
                return itens;
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// History of one delivery, newest first; id breaks ties between rows with the same
        /// timestamp.
        /// </summary>
        public static List<EntregaHistoricoItem> ListarHistorico(long entregaId)
        {
            var conexao = new Conexao();
            conexao.AbrirConexao();
            try
            {
                using var cmd = new MySqlCommand(@"
SELECT criado_em, status_anterior, status_novo, usuario, entregador,
       recebedor_nome, recebedor_documento, observacao
FROM entregas_historico
WHERE entrega_id = @id
ORDER BY criado_em DESC, id DESC", conexao.con);
                cmd.Parameters.AddWithValue("@id", entregaId);

                var itens = new List<EntregaHistoricoItem>();
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    itens.Add(new EntregaHistoricoItem
                    {
                        CriadoEm = dr.GetDateTime("criado_em"),
                        StatusAnterior = Texto(dr, "status_anterior"),
                        StatusNovo = Texto(dr, "status_novo"),
                        Usuario = Texto(dr, "usuario"),
                        Entregador = Texto(dr, "entregador"),
                        RecebedorNome = Texto(dr, "recebedor_nome"),
                        RecebedorDocumento = Texto(dr, "recebedor_documento"),
                        Observacao = Texto(dr, "observacao")
                    });
                }
                return itens;
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Returns null when the id does not exist.
        /// </summary>
        public static EntregaItem ObterPorId(long entregaId)
        {
            var conexao = new Conexao();
            conexao.AbrirConexao();
            try
            {
                DatabaseMigrationService.GarantirEstruturaEntregas(conexao.con);

                using var cmd = new MySqlCommand(@"
SELECT id, id_venda, id_cliente, cliente, telefone, endereco, pagamento, cobrar_na_entrega, troco_para, taxa, total, itens_resumo,
       forma_recebimento, valor_recebido, recebido_em, recebido_por,
       status, entregador, observacao, motivo_nao_entrega, criado_em, atualizado_em,
       saiu_em, entregue_em, recebedor_nome, recebedor_documento, entrega_confirmada_por, criado_por
FROM entregas
WHERE id = @id
LIMIT 1", conexao.con);
                cmd.Parameters.AddWithValue("@id", entregaId);

                using var dr = cmd.ExecuteReader();
                return dr.Read() ? LerEntrega(dr) : null;
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Ties a PDV-registered delivery to the sale saved for it. The update matches only when
        /// the delivery has no sale yet or already has this one, so calling it again for the same
        /// sale refreshes the total and items. There is no catch, so on an exception the
        /// transaction is disposed without a commit.
        /// </summary>
        public static void VincularVenda(long entregaId, long vendaId, string pagamentoRealCaixa = null)
        {
            var conexao = new Conexao();
            conexao.AbrirConexao();

            try
            {
                DatabaseMigrationService.GarantirEstruturaEntregas(conexao.con);
                using var transacao = conexao.con.BeginTransaction();

                // Rejects a sale that another delivery already holds, locking that row while the
                // link is made.
                using (var cmdDuplicidade = new MySqlCommand(@"
SELECT id FROM entregas
WHERE id_venda = @venda AND id <> @entrega
LIMIT 1 FOR UPDATE", conexao.con, transacao))
                {
                    cmdDuplicidade.Parameters.AddWithValue("@venda", vendaId);
                    cmdDuplicidade.Parameters.AddWithValue("@entrega", entregaId);
                    if (cmdDuplicidade.ExecuteScalar() != null)
                        throw new InvalidOperationException($"A venda #{vendaId} já possui uma entrega vinculada.");
                }

                // The history row keeps the delivery's current status, which may already be past
                // AGUARDANDO_SEPARACAO when the sale is saved.
                string statusAtual;
                using (var cmdStatus = new MySqlCommand("SELECT status FROM entregas WHERE id = @entrega FOR UPDATE", conexao.con, transacao))
                {
                    cmdStatus.Parameters.AddWithValue("@entrega", entregaId);
                    // A missing delivery gives a null status, which falls back to
                    // AguardandoSeparacao; the update below then matches no row and throws.
                    statusAtual = cmdStatus.ExecuteScalar()?.ToString() ?? AguardandoSeparacao;
                }

                // Total and items come from the saved sale (its acrescimo holds the fee), so changes
                // made to the cart after the delivery was registered are charged on delivery.
                string itens = CriarResumoItensVenda(conexao.con, transacao, vendaId, true);
                using (var cmd = new MySqlCommand(@"
UPDATE entregas
SET id_venda = @venda,
    id_caixa_origem = COALESCE(id_caixa_origem, (SELECT id_caixa FROM vendas WHERE id = @venda)),
    total = COALESCE((SELECT IFNULL(v.valor_total, 0) - IFNULL(v.desconto, 0) + IFNULL(v.acrescimo, 0) FROM vendas v WHERE v.id = @venda), total),
    itens_resumo = @itens,
    pagamento = CASE
        WHEN cobrar_na_entrega = 0 AND @pagamento_caixa IS NOT NULL THEN @pagamento_caixa
        ELSE pagamento
    END
WHERE id = @entrega AND (id_venda IS NULL OR id_venda = @venda)", conexao.con, transacao))
                {
                    cmd.Parameters.AddWithValue("@venda", vendaId);
                    cmd.Parameters.AddWithValue("@entrega", entregaId);
                    cmd.Parameters.AddWithValue("@pagamento_caixa", ValorOuNulo(pagamentoRealCaixa));
                    cmd.Parameters.AddWithValue("@itens", itens);
                    // Any other row count means the delivery is missing or belongs to another
                    // sale.
                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Não foi possível vincular a entrega à venda finalizada.");
                }

                // Before and after are the same status, because only the link changed.
                InserirHistorico(conexao.con, transacao, entregaId, statusAtual, statusAtual, $"Entrega vinculada à venda #{vendaId}.");
                transacao.Commit();
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Repair pass on an open connection. It finds sales marked Cancelada whose deliveries are
        /// not yet CANCELADO, then cancels them all in one transaction. With none found it returns
        /// before opening a transaction.
        /// </summary>
        public static void CorrigirEntregasDeVendasCanceladas(MySqlConnection conexao)
        {
            var idsVenda = new List<long>();
            using (var cmd = new MySqlCommand(@"
SELECT DISTINCT e.id_venda FROM entregas e INNER JOIN vendas v ON v.id = e.id_venda
WHERE e.status <> 'CANCELADO' AND UPPER(IFNULL(v.status, '')) = 'CANCELADA'", conexao))
            using (var dr = cmd.ExecuteReader())
                while (dr.Read()) idsVenda.Add(dr.GetInt64(0));
            if (idsVenda.Count == 0) return;

            using var transacao = conexao.BeginTransaction();
            foreach (long vendaId in idsVenda) CancelarEntregasDaVenda(conexao, transacao, vendaId);
            transacao.Commit();
        }

        /// <summary>
        /// Joins the caller's transaction. It checks again that the sale is cancelled and locks the
        /// matching deliveries. Each one gets CANCELADO plus a history row; stock and money are
        /// left to the sale cancellation.
        /// </summary>
        public static void CancelarEntregasDaVenda(MySqlConnection conexao, MySqlTransaction transacao, long vendaId)
        {
            using var select = new MySqlCommand(@"
SELECT e.id, e.status FROM entregas e
INNER JOIN vendas v ON v.id = e.id_venda
WHERE e.id_venda = @venda AND UPPER(IFNULL(v.status, '')) = 'CANCELADA'
  AND e.status <> 'CANCELADO' FOR UPDATE", conexao, transacao);
            select.Parameters.AddWithValue("@venda", vendaId);
            var entregas = new List<(long Id, string Atual)>();
            // The rows are collected first because the reader must be closed before the updates
            // can run on the same connection.
            using (var dr = select.ExecuteReader()) while (dr.Read()) entregas.Add((dr.GetInt64(0), dr.GetString(1)));
            foreach (var (id, atual) in entregas)
            {
                using var update = new MySqlCommand(
                    "UPDATE entregas SET status = 'CANCELADO', atualizado_em = NOW() WHERE id = @id", conexao, transacao);
                update.Parameters.AddWithValue("@id", id);
                update.ExecuteNonQuery();
                InserirHistorico(conexao, transacao, id, atual, Cancelado,
                    $"Entrega cancelada com a venda #{vendaId}. Pagamento e estoque tratados no cancelamento da venda.");
            }
        }

        /// <summary>
        /// Does nothing for a missing, delivered or already cancelled delivery. Otherwise it goes
        /// through AtualizarStatus, keeping the current courier, so a linked sale is also cancelled
        /// with its stock and refunds.
        /// </summary>
        public static void CancelarPendente(long entregaId, string motivo)
        {
            var atual = ObterPorId(entregaId);
            if (atual == null || atual.Status is Entregue or Cancelado) return;
            AtualizarStatus(entregaId, Cancelado, atual.Entregador, motivo, string.Empty, string.Empty);
        }

        /// <summary>
        /// Read-only preview shown before a cancellation. It gathers the same blocking conditions
        /// that CancelarVendaVinculada enforces, plus an estimate of the refund.
        /// </summary>
        public static EntregaCancelamentoInfo ObterInfoCancelamento(long entregaId)
        {
            var conexao = new Conexao();
            conexao.AbrirConexao();
            try
            {
                DatabaseMigrationService.GarantirEstruturaEntregas(conexao.con);
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);
                using var cmd = new MySqlCommand(@"
SELECT e.id_venda, e.cobrar_na_entrega,
       IFNULL(v.chave_nfe, '') AS chave_nfe,
       IFNULL(v.protocolo_nfe, '') AS protocolo_nfe,
       v.data_venda, IFNULL(v.status, '') AS status_venda,
       IFNULL(c.status, '') AS status_caixa,
       EXISTS(
           SELECT 1 FROM itens_venda iv
           WHERE iv.id_venda = v.id
             AND (IFNULL(iv.quantidade_devolvida_garantia, 0) > 0
                  OR IFNULL(iv.quantidade_cancelada_fiado, 0) > 0)
       ) AS possui_devolucao,
       EXISTS(
           SELECT 1 FROM contas_receber cr
           WHERE cr.id_venda = v.id AND IFNULL(cr.valor_pago, 0) > 0
       ) AS possui_recebimento
FROM entregas e
LEFT JOIN vendas v ON v.id = e.id_venda
LEFT JOIN caixa c ON c.id = v.id_caixa
WHERE e.id = @id
LIMIT 1", conexao.con);
                cmd.Parameters.AddWithValue("@id", entregaId);

                int venda;
                bool cobrar;
                string chave, protocolo;
                DateTime dataVenda;
                bool canceladaVenda;
                string impedimento;

                using (var dr = cmd.ExecuteReader())
                {
                    if (!dr.Read()) throw new InvalidOperationException("Entrega não encontrada.");
                    // Without a sale there is nothing financial to report, so only the id and the
                    // collect flag are returned.
                    if (dr.IsDBNull("id_venda")) return new EntregaCancelamentoInfo { EntregaId = entregaId, CobrarNaEntrega = dr.GetBoolean("cobrar_na_entrega") };
                    venda = dr.GetInt32("id_venda");
                    cobrar = dr.GetBoolean("cobrar_na_entrega");
                    chave = Texto(dr, "chave_nfe");
                    protocolo = Texto(dr, "protocolo_nfe");
                    dataVenda = dr.GetDateTime("data_venda");
                    canceladaVenda = Texto(dr, "status_venda").Equals("Cancelada", StringComparison.OrdinalIgnoreCase);
                    impedimento = string.Empty;
                    // Only the first blocking reason is kept, in this order: closed till, returns,
                    // paid fiado. None applies when the sale is already cancelled.
                    if (!canceladaVenda && Texto(dr, "status_caixa").Equals("Fechado", StringComparison.OrdinalIgnoreCase))
                        impedimento = "O caixa da venda já foi fechado. O cancelamento automático não pode alterar um fechamento concluído.";
                    else if (!canceladaVenda && dr.GetBoolean("possui_devolucao"))
                        impedimento = "A venda já possui troca ou devolução registrada e não pode devolver estoque novamente.";
                    else if (!canceladaVenda && dr.GetBoolean("possui_recebimento"))
                        impedimento = "A venda possui recebimento fiado registrado. Estorne esse recebimento antes de cancelar a entrega.";
                }

                // The refund estimate is the sum of the available balances. Anything up to 0.009
                // counts as zero, so there are no parts.
                var saldos = EstornoPagamentoService.ObterSaldos(conexao.con, venda, null, false);
                decimal devolvido = saldos.Sum(s => s.Disponivel);
                var parcelas = devolvido <= 0.009m ? Array.Empty<ParcelaEstorno>() : EstornoPagamentoService.Ratear(saldos, devolvido);
                return new EntregaCancelamentoInfo
                {
                    EntregaId = entregaId,
                    VendaId = venda,
                    CobrarNaEntrega = cobrar,
                    ResumoFinanceiro = EstornoPagamentoService.Resumir(parcelas),
                    PossuiEstornoEletronico = parcelas.Any(p => p.Eletronico),
                    ChaveNfce = chave,
                    ProtocoloNfce = protocolo,
                    DataVenda = dataVenda,
                    VendaJaCancelada = canceladaVenda,
                    Impedimento = impedimento
                };
            }
            finally { conexao.FecharConexao(); }
        }

        /// <summary>
        /// Moves a delivery to a new status as one transaction. The steps are: validate the code,
        /// ensure the schema, lock the row, apply the guards, optionally cancel the sale or book
        /// the receipt, update the row and write history. The dashboard refresh and log run only
        /// after the commit.
        /// </summary>
        public static void AtualizarStatus(
            long entregaId,
            string novoStatus,
            string entregador,
            string observacao,
            string recebedorNome,
            string recebedorDocumento,
            string formaRecebimento = null,
            string comprovanteEstorno = null)
        {
            if (!StatusDisponiveis.Contains(novoStatus))
                throw new ArgumentException("Status de entrega inválido.", nameof(novoStatus));

            var conexao = new Conexao();
            conexao.AbrirConexao();

            try
            {
                DatabaseMigrationService.GarantirEstruturaEntregas(conexao.con);
                if (novoStatus == Cancelado)
                {
                    DatabaseMigrationService.GarantirEstruturaBase(conexao.con);
                    FechamentoCaixaService.GarantirEstruturaSnapshot(conexao.con);
                }
                using var transacao = conexao.con.BeginTransaction();

                try
                {
                    string statusAtual;
                    bool cobrarNaEntrega;
                    long? idVenda;
                    int? idCliente;
                    decimal totalEntrega;
                    long? movimentoRecebimentoExistente;

                    using (var cmdAtual = new MySqlCommand(@"
SELECT status, cobrar_na_entrega, id_venda, id_cliente, total, id_movimentacao_recebimento
FROM entregas WHERE id = @id FOR UPDATE", conexao.con, transacao))
                    {
                        cmdAtual.Parameters.AddWithValue("@id", entregaId);
                        using var drAtual = cmdAtual.ExecuteReader();
                        if (!drAtual.Read()) throw new InvalidOperationException("Entrega não encontrada.");
                        statusAtual = Texto(drAtual, "status");
                        cobrarNaEntrega = !drAtual.IsDBNull("cobrar_na_entrega") && drAtual.GetBoolean("cobrar_na_entrega");
                        idVenda = drAtual.IsDBNull("id_venda") ? null : drAtual.GetInt64("id_venda");
                        idCliente = drAtual.IsDBNull("id_cliente") ? null : drAtual.GetInt32("id_cliente");
                        totalEntrega = drAtual.GetDecimal("total");
                        movimentoRecebimentoExistente = drAtual.IsDBNull("id_movimentacao_recebimento") ? null : drAtual.GetInt64("id_movimentacao_recebimento");
                    }

                    // Once a receipt is booked, the only statuses allowed are ENTREGUE and
                    // CANCELADO.
                    if (movimentoRecebimentoExistente.HasValue && novoStatus is not Entregue and not Cancelado)
                        throw new InvalidOperationException(
                            "Esta entrega já possui recebimento lançado no caixa e não pode ser reaberta. " +
                            "Estorne o recebimento antes de alterar o status.");

                    // ENTREGUE needs both a linked sale and a positive client id.
                    if (novoStatus == Entregue && !idVenda.HasValue)
                        throw new InvalidOperationException("Esta entrega ainda não possui uma venda finalizada. Finalize o pagamento no PDV antes de marcar como entregue.");
                    if (novoStatus == Entregue && (!idCliente.HasValue || idCliente.Value <= 0))
                        throw new InvalidOperationException("Esta entrega não possui cliente identificado e não pode ser concluída. Vincule o cliente e refaça a entrega.");

                    bool vendaCancelada = false;
                    string mensagemCancelamento = string.Empty;
                    if (novoStatus == Cancelado && idVenda.HasValue)
                    {
                        // checked throws an OverflowException if the sale id does not fit in an
                        // int.
                        mensagemCancelamento = CancelarVendaVinculada(
                            conexao.con,
                            transacao,
                            checked((int)idVenda.Value),
                            entregaId,
                            observacao,
                            comprovanteEstorno);
                        vendaCancelada = true;
                    }

                    string formaNormalizada = NormalizarFormaRecebimento(formaRecebimento);
                    long? movimentoRecebimento = null;
                    int? caixaRecebimento = null;

                    // Books the receipt at most once. The existing movement id, read under the row
                    // lock, blocks a second movement when ENTREGUE is set again.
                    if (novoStatus == Entregue && cobrarNaEntrega && !movimentoRecebimentoExistente.HasValue)
                    {
                        // The sale is known to exist here, because ENTREGUE was refused above
                        // without one.
                        long idVendaRecebida = idVenda.GetValueOrDefault();
                        if (string.IsNullOrWhiteSpace(formaNormalizada))
                            throw new InvalidOperationException("Informe a forma usada para receber esta entrega.");
                        if (totalEntrega <= 0)
                            throw new InvalidOperationException("O valor da entrega deve ser maior que zero.");

                        // The receipt goes to the operator's open till, not to the sale's till.
                        int caixaAberto = RecebimentoFiadoService.ObterIdCaixaAbertoUsuario(conexao.con, transacao);
                        if (caixaAberto <= 0)
                            throw new InvalidOperationException("O caixa do operador está fechado. Abra o caixa antes de receber a entrega.");

                        using (var cmdConta = new MySqlCommand(@"
SELECT IFNULL(SUM(valor_pago), 0)
FROM contas_receber
WHERE id_venda = @venda", conexao.con, transacao))
                        {
                            cmdConta.Parameters.AddWithValue("@venda", idVendaRecebida);
                            decimal pagoConta = Convert.ToDecimal(cmdConta.ExecuteScalar());
                            // Fiado payments already made on this sale would collect the same
                            // money twice, so they block the receipt. Amounts up to 0.009 are
                            // ignored.
                            if (pagoConta > 0.009m)
                                throw new InvalidOperationException(
                                    "Esta entrega antiga já possui recebimento lançado como fiado. " +
                                    "Regularize esse pagamento antes de concluir a entrega para evitar duplicidade.");
                        }

                        // The normalized form is written to both motivo and forma_pagamento.
                        using var cmdMov = new MySqlCommand(@"
INSERT INTO movimentacoes
    (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, id_venda, origem, forma_pagamento)
VALUES
    (@tipo, @valor, @forma, NOW(), @usuario, @caixa, @descricao, @venda, 'RECEBIMENTO_ENTREGA', @forma)", conexao.con, transacao);

                        cmdMov.Parameters.AddWithValue("@tipo", ObterTipoMovimentacaoRecebimento(formaNormalizada));
                        cmdMov.Parameters.AddWithValue("@valor", totalEntrega);
                        cmdMov.Parameters.AddWithValue("@forma", formaNormalizada);
                        cmdMov.Parameters.AddWithValue("@usuario", ValorOuNulo(Sessao.NomeUsuario));
                        cmdMov.Parameters.AddWithValue("@caixa", caixaAberto);
                        cmdMov.Parameters.AddWithValue("@descricao", $"Recebimento da entrega #{entregaId} - venda #{idVendaRecebida}");
                        cmdMov.Parameters.AddWithValue("@venda", idVendaRecebida);
                        cmdMov.ExecuteNonQuery();
                        movimentoRecebimento = cmdMov.LastInsertedId;
                        caixaRecebimento = caixaAberto;
                    }

                    // The reason is kept only for NAO_ENTREGUE. For every other status it is
                    // written as NULL, clearing the old one.
                    string motivoNaoEntrega = novoStatus == NaoEntregue ? observacao.Trim() : string.Empty;
                    // Courier and observation are always overwritten, blank becoming NULL.
                    // Recipient fields change only on ENTREGUE, and receipt fields only when a
                    // movement was booked in this call. saiu_em is set once on SAIU_ENTREGA,
                    // cleared when moving back to a separation stage and kept otherwise.
                    // entregue_em keeps its first value on ENTREGUE and is cleared for any other
                    // status.
                    using var cmd = new MySqlCommand(@"
UPDATE entregas
SET status = @status,
    entregador = @entregador,
    observacao = @observacao,
    motivo_nao_entrega = @motivo,
    recebedor_nome = CASE WHEN @status = 'ENTREGUE' THEN @recebedor_nome ELSE recebedor_nome END,
    recebedor_documento = CASE WHEN @status = 'ENTREGUE' THEN @recebedor_documento ELSE recebedor_documento END,
    entrega_confirmada_por = CASE WHEN @status = 'ENTREGUE' THEN @confirmado_por ELSE entrega_confirmada_por END,
    forma_recebimento = CASE WHEN @movimento_recebimento IS NOT NULL THEN @forma_recebimento ELSE forma_recebimento END,
    valor_recebido = CASE WHEN @movimento_recebimento IS NOT NULL THEN total ELSE valor_recebido END,
    recebido_em = CASE WHEN @movimento_recebimento IS NOT NULL THEN NOW() ELSE recebido_em END,
    recebido_por = CASE WHEN @movimento_recebimento IS NOT NULL THEN @confirmado_por ELSE recebido_por END,
    id_caixa_recebimento = CASE WHEN @movimento_recebimento IS NOT NULL THEN @caixa_recebimento ELSE id_caixa_recebimento END,
    id_movimentacao_recebimento = COALESCE(@movimento_recebimento, id_movimentacao_recebimento),
    pagamento = CASE WHEN @movimento_recebimento IS NOT NULL THEN CONCAT('RECEBIDO NA ENTREGA · ', @forma_recebimento) ELSE pagamento END,
    saiu_em = CASE
        WHEN @status = 'SAIU_ENTREGA' THEN IFNULL(saiu_em, NOW())
        WHEN @status IN ('AGUARDANDO_SEPARACAO','EM_SEPARACAO','PRONTO_ENTREGA') THEN NULL
        ELSE saiu_em END,
    entregue_em = CASE WHEN @status = 'ENTREGUE' THEN IFNULL(entregue_em, NOW()) ELSE NULL END
WHERE id = @id", conexao.con, transacao);

                    cmd.Parameters.AddWithValue("@status", novoStatus);
                    cmd.Parameters.AddWithValue("@entregador", ValorOuNulo(entregador));
                    cmd.Parameters.AddWithValue("@observacao", ValorOuNulo(observacao));
                    cmd.Parameters.AddWithValue("@motivo", ValorOuNulo(motivoNaoEntrega));
                    cmd.Parameters.AddWithValue("@recebedor_nome", ValorOuNulo(recebedorNome));
                    cmd.Parameters.AddWithValue("@recebedor_documento", ValorOuNulo(recebedorDocumento));
                    cmd.Parameters.AddWithValue("@confirmado_por", ValorOuNulo(Sessao.NomeUsuario));
                    cmd.Parameters.AddWithValue("@forma_recebimento", ValorOuNulo(formaNormalizada));
                    cmd.Parameters.AddWithValue("@caixa_recebimento", caixaRecebimento.HasValue ? caixaRecebimento.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@movimento_recebimento", movimentoRecebimento.HasValue ? movimentoRecebimento.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", entregaId);
                    cmd.ExecuteNonQuery();

                    // The history row is written in the same transaction as the update, so both
                    // commit or neither does.
                    InserirHistorico(conexao.con, transacao, entregaId, statusAtual, novoStatus, observacao, entregador, recebedorNome, recebedorDocumento);
                    transacao.Commit();

                    // The dashboard refresh and log calls run only after the commit succeeded.
                    if (vendaCancelada)
                    {
                        DashboardAtualizacaoService.SolicitarAtualizacao();
                        LogService.Registrar(Sessao.NomeUsuario, "CANCELAMENTO ENTREGA",
                            $"Entrega #{entregaId} e venda #{idVenda} canceladas. Estoque restaurado. {mensagemCancelamento}");
                    }
                    if (movimentoRecebimento.HasValue)
                    {
                        DashboardAtualizacaoService.SolicitarAtualizacao();
                        LogService.Registrar(Sessao.NomeUsuario, "RECEBIMENTO ENTREGA",
                            $"Entrega #{entregaId} recebida: {totalEntrega:C2} ({formaNormalizada}).");
                    }
                }
                catch
                {
                    transacao.Rollback();
                    throw;
                }
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Cancels the delivery's sale inside AtualizarStatus's transaction and returns a text for
        /// the log. The guards come first: closed till, missing till, returns and paid fiado. Then
        /// it returns stock, voids product credits, marks the sale Cancelada, registers refunds,
        /// cancels receivables and deletes the sale's entry movements.
        /// </summary>
        private static string CancelarVendaVinculada(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int vendaId,
            long entregaId,
            string motivo,
            string comprovanteEstorno)
        {
            string statusVenda;
            int idCaixa;
            string statusCaixa;
            using (var cmdVenda = new MySqlCommand(@"
SELECT v.status, IFNULL(v.id_caixa, 0) AS id_caixa, IFNULL(c.status, '') AS status_caixa
FROM vendas v
LEFT JOIN caixa c ON c.id = v.id_caixa
WHERE v.id = @venda
FOR UPDATE", conexao, transacao))
            {
                cmdVenda.Parameters.AddWithValue("@venda", vendaId);
                using var dr = cmdVenda.ExecuteReader();
                if (!dr.Read()) throw new InvalidOperationException($"A venda #{vendaId} vinculada à entrega não foi encontrada.");
                statusVenda = Texto(dr, "status");
                idCaixa = dr.GetInt32("id_caixa");
                statusCaixa = Texto(dr, "status_caixa");
            }
            // A sale already cancelled returns at once, so stock and refunds are not repeated.
            if (statusVenda.Equals("Cancelada", StringComparison.OrdinalIgnoreCase))
                return "A venda já estava cancelada; nenhuma movimentação foi repetida.";
            if (statusCaixa.Equals("Fechado", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "O caixa da venda já foi fechado. O cancelamento automático foi bloqueado para não alterar um fechamento concluído.");
            if (idCaixa <= 0) throw new InvalidOperationException("A venda não possui um caixa válido para registrar o estorno.");

            using (var cmdJaDevolvido = new MySqlCommand(@"
SELECT COUNT(*)
FROM itens_venda
WHERE id_venda = @venda
  AND (IFNULL(quantidade_devolvida_garantia, 0) > 0
       OR IFNULL(quantidade_cancelada_fiado, 0) > 0)", conexao, transacao))
            {
                cmdJaDevolvido.Parameters.AddWithValue("@venda", vendaId);
                if (Convert.ToInt32(cmdJaDevolvido.ExecuteScalar()) > 0)
                    throw new InvalidOperationException(
                        "A venda já possui troca ou devolução registrada e não pode devolver estoque novamente.");
            }

            using (var cmdRecebimento = new MySqlCommand(@"
SELECT IFNULL(SUM(valor_pago), 0)
FROM contas_receber
WHERE id_venda = @venda", conexao, transacao))
            {
                cmdRecebimento.Parameters.AddWithValue("@venda", vendaId);
                if (Convert.ToDecimal(cmdRecebimento.ExecuteScalar()) > 0.009m)
                    throw new InvalidOperationException(
                        "A venda possui recebimento fiado registrado. Estorne esse recebimento antes de cancelar a entrega.");
            }

            // Electronic refund parts (card or Pix) need a receipt code before anything is
            // changed.
            var saldos = EstornoPagamentoService.ObterSaldos(conexao, vendaId, transacao, false);
            decimal totalEstorno = saldos.Sum(s => s.Disponivel);
            var parcelas = totalEstorno <= 0.009m ? Array.Empty<ParcelaEstorno>()
                                                  : EstornoPagamentoService.Ratear(saldos, totalEstorno);
            if (parcelas.Any(p => p.Eletronico) && string.IsNullOrWhiteSpace(comprovanteEstorno))
                throw new InvalidOperationException("Informe o NSU, código ou comprovante do estorno de Cartão/Pix antes de cancelar a entrega.");

            // The credits and items are loaded into DataTables so their readers are closed before
            // the update commands run.
            var creditos = new System.Data.DataTable();
            using (var cmdCredito = new MySqlCommand(@"
SELECT id, id_cliente, id_produto, saldo
FROM cliente_credito_produtos
WHERE id_venda_origem = @venda
FOR UPDATE", conexao, transacao))
            {
                cmdCredito.Parameters.AddWithValue("@venda", vendaId);
                using var drCredito = cmdCredito.ExecuteReader();
                creditos.Load(drCredito);
            }

            var itensVenda = new System.Data.DataTable();
            // When neither entregue nor credito is recorded, the full quantity is returned.
            // Otherwise the delivered quantity is returned plus whatever was already withdrawn
            // from credit. Example: quantity 10, delivered 4, credit 6 with 2 withdrawn returns 4
            // + 2 = 6; the remaining credit balance of 4 is just cancelled below.
            using (var cmdItens = new MySqlCommand(@"
SELECT i.id, i.id_produto,
       (CASE
            WHEN IFNULL(i.quantidade_entregue, 0) = 0 AND IFNULL(i.quantidade_credito, 0) = 0
                THEN i.quantidade
            ELSE IFNULL(i.quantidade_entregue, 0)
        END
        + IFNULL((SELECT SUM(cc.quantidade_retirada)
                  FROM cliente_credito_produtos cc
                  WHERE cc.id_item_venda = i.id), 0)) AS quantidade_devolver,
       IFNULL(i.quantidade_devolvida_garantia, 0) AS quantidade_devolvida_garantia,
       IFNULL(i.quantidade_cancelada_fiado, 0) AS quantidade_cancelada_fiado
FROM itens_venda i
WHERE i.id_venda = @venda
FOR UPDATE", conexao, transacao))
            {
                cmdItens.Parameters.AddWithValue("@venda", vendaId);
                using var drItens = cmdItens.ExecuteReader();
                itensVenda.Load(drItens);
            }

            foreach (System.Data.DataRow item in itensVenda.Rows)
            {
                // Checked again under the lock, in case a return was recorded after the first
                // check.
                if (Convert.ToDecimal(item["quantidade_devolvida_garantia"]) +
                    Convert.ToDecimal(item["quantidade_cancelada_fiado"]) > 0m)
                    throw new InvalidOperationException("A venda recebeu uma devolução durante o cancelamento. Atualize a Central de Entregas e tente novamente.");
                // Rounded to three decimals; zero or negative quantities move no stock.
                decimal quantidade = Math.Round(Convert.ToDecimal(item["quantidade_devolver"]), 3);
                if (quantidade <= 0) continue;
                EstoqueMovimentoService.Movimentar(
                    conexao, transacao, Convert.ToInt32(item["id_produto"]), quantidade, permitirEstoqueNegativo: true,
                    tipo: "ENTRADA_CANCELAMENTO", origem: "CANCELAMENTO_ENTREGA",
                    idVenda: vendaId, idItemVenda: Convert.ToInt64(item["id"]),
                    observacao: $"Cancelamento definitivo da entrega #{entregaId} / venda #{vendaId}: {motivo.Trim()}");
            }

            // Each credit is zeroed, cancelled and has a note appended. A movement row records the
            // cancelled balance only when something was left.
            foreach (System.Data.DataRow credito in creditos.Rows)
            {
                long idCredito = Convert.ToInt64(credito["id"]);
                decimal saldo = Math.Round(Convert.ToDecimal(credito["saldo"]), 3);
                using (var cmdCancelarCredito = new MySqlCommand(@"
UPDATE cliente_credito_produtos
SET saldo = 0, status = 'CANCELADO', data_atualizacao = NOW(),
    observacao = CONCAT(IFNULL(observacao, ''), @observacao)
WHERE id = @id", conexao, transacao))
                {
                    cmdCancelarCredito.Parameters.AddWithValue("@observacao",
                        $" | Cancelado com a entrega #{entregaId} / venda #{vendaId} por {Sessao.NomeUsuario}.");
                    cmdCancelarCredito.Parameters.AddWithValue("@id", idCredito);
                    cmdCancelarCredito.ExecuteNonQuery();
                }
                if (saldo > 0)
                    using (var cmdMovimento = new MySqlCommand(@"
INSERT INTO cliente_credito_movimentos
    (id_credito, id_cliente, id_produto, tipo, quantidade, saldo_apos, id_venda, usuario, observacao)
VALUES
    (@credito, @cliente, @produto, 'CANCELAMENTO', @quantidade, 0, @venda, @usuario, @observacao)", conexao, transacao))
                    {
                        cmdMovimento.Parameters.AddWithValue("@credito", idCredito);
                        cmdMovimento.Parameters.AddWithValue("@cliente", credito["id_cliente"]);
                        cmdMovimento.Parameters.AddWithValue("@produto", credito["id_produto"]);
                        cmdMovimento.Parameters.AddWithValue("@quantidade", saldo);
                        cmdMovimento.Parameters.AddWithValue("@venda", vendaId);
                        cmdMovimento.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                        cmdMovimento.Parameters.AddWithValue("@observacao", $"Saldo cancelado com a entrega #{entregaId}.");
                        cmdMovimento.ExecuteNonQuery();
                    }
            }

            // The condition makes this update affect one row only if the sale is still open.
            // Otherwise the whole cancellation rolls back.
            using (var cmdVenda = new MySqlCommand(
                "UPDATE vendas SET status = 'Cancelada' WHERE id = @venda AND UPPER(IFNULL(status, '')) <> 'CANCELADA'",
                conexao, transacao))
            {
                cmdVenda.Parameters.AddWithValue("@venda", vendaId);
                if (cmdVenda.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("A venda foi cancelada por outra operação.");
            }
            if (parcelas.Count > 0)
                EstornoPagamentoService.Registrar(conexao, transacao, vendaId, idCaixa, parcelas,
                    "CANCELAMENTO_ENTREGA", $"Cancelamento da entrega #{entregaId} / venda #{vendaId}",
                    comprovanteEstorno ?? string.Empty, true);

            // The first receivable id is read so its fiado allocations can be deleted. The update
            // below cancels every receivable of the sale.
            int idConta = 0;
            using (var cmdConta = new MySqlCommand("SELECT id FROM contas_receber WHERE id_venda = @venda LIMIT 1 FOR UPDATE", conexao, transacao))
            {
                cmdConta.Parameters.AddWithValue("@venda", vendaId);
                object resultado = cmdConta.ExecuteScalar();
                if (resultado != null && resultado != DBNull.Value) idConta = Convert.ToInt32(resultado);
            }
            using (var cmdConta = new MySqlCommand(@"
UPDATE contas_receber
SET status = 'Cancelado', valor_pago = 0, data_recebimento = NULL
WHERE id_venda = @venda", conexao, transacao))
            {
                cmdConta.Parameters.AddWithValue("@venda", vendaId);
                cmdConta.ExecuteNonQuery();
            }
            if (idConta > 0)
                using (var cmdRateios = new MySqlCommand(
                    "DELETE FROM recebimentos_fiado_rateios WHERE id_conta_receber = @conta", conexao, transacao))
                {
                    cmdRateios.Parameters.AddWithValue("@conta", idConta);
                    cmdRateios.ExecuteNonQuery();
                }

            // Deletes the sale's movements, and those of its receivable, whose tipo is 'Entrada'
            // or contains 'Fiado'. Delivery receipt types, which start with "Recebimento Entrega",
            // match neither pattern.
            using (var cmdRemoverMov = new MySqlCommand(@"
DELETE FROM movimentacoes
WHERE (id_venda = @venda OR (@conta > 0 AND id_conta_receber = @conta))
  AND (tipo = 'Entrada' OR tipo LIKE '%Fiado%')", conexao, transacao))
            {
                cmdRemoverMov.Parameters.AddWithValue("@venda", vendaId);
                cmdRemoverMov.Parameters.AddWithValue("@conta", idConta);
                cmdRemoverMov.ExecuteNonQuery();
            }

            return parcelas.Count == 0
                ? "Venda sem recebimento: não houve estorno financeiro."
                : "Estorno registrado: " + EstornoPagamentoService.Resumir(parcelas) + ".";
        }

        /// <summary>
        /// Example outputs: 30 seconds gives "agora", 45 minutes "45 min", 2 h 5 min "2h 05min",
        /// and 1 day 3 h "1d 03h". An end before the start also gives "agora".
        /// </summary>
        public static string FormatarTempo(DateTime inicio, DateTime fim)
        {
            var diff = fim - inicio;
            if (diff.TotalMinutes < 1) return "agora";
            if (diff.TotalHours < 1) return $"{Math.Max(1, (int)diff.TotalMinutes)} min";
            if (diff.TotalDays < 1) return $"{(int)diff.TotalHours}h {diff.Minutes:00}min";
            return $"{(int)diff.TotalDays}d {diff.Hours:00}h";
        }

        /// <summary>
        /// The same four values that NormalizarFormaRecebimento can return.
        /// </summary>
        public static readonly IReadOnlyList<string> FormasRecebimentoDisponiveis = new[]
        {
            "DINHEIRO",
            "PIX",
            "CARTÃO DE DÉBITO",
            "CARTÃO DE CRÉDITO"
        };

        /// <summary>
        /// The order of the checks matters: text with both DINHEIRO and PIX maps to DINHEIRO. Card
        /// text maps with or without accents, so "cartao de credito" gives "CARTÃO DE CRÉDITO".
        /// Anything else gives an empty string, which AtualizarStatus rejects when collecting on
        /// delivery.
        /// </summary>
        public static string NormalizarFormaRecebimento(string forma)
        {
            string f = (forma ?? string.Empty).Trim().ToUpperInvariant();
            if (f.Contains("DINHEIRO")) return "DINHEIRO";
            if (f.Contains("PIX")) return "PIX";
            if (f.Contains("CART") && (f.Contains("CRÉDITO") || f.Contains("CREDITO"))) return "CARTÃO DE CRÉDITO";
            if (f.Contains("CART") && (f.Contains("DÉBITO") || f.Contains("DEBITO"))) return "CARTÃO DE DÉBITO";
            return string.Empty;
        }

        /// <summary>
        /// DINHEIRO and unknown forms both get the generic type.
        /// </summary>
        public static string ObterTipoMovimentacaoRecebimento(string formaNormalizada)
        {
            return formaNormalizada switch
            {
                "PIX" => "Recebimento Entrega Pix",
                "CARTÃO DE CRÉDITO" => "Recebimento Entrega Cartao Credito",
                "CARTÃO DE DÉBITO" => "Recebimento Entrega Cartao Debito",
                _ => "Recebimento Entrega"
            };
        }

        /// <summary>
        /// Uses the stored item name, then the product description, then 'PRODUTO'. Any returned or
        /// cancelled quantity throws; items with zero quantity are skipped, and throws if none
        /// remain. bloquear adds FOR UPDATE for callers inside a transaction.
        /// </summary>
        private static string CriarResumoItensVenda(MySqlConnection conexao, MySqlTransaction transacao, long vendaId, bool bloquear)
        {
            const string sql = @"
SELECT COALESCE(NULLIF(i.nome_produto, ''), p.descricao, 'PRODUTO') AS produto,
       i.quantidade,
       i.valor_unitario,
       IFNULL(i.quantidade_devolvida_garantia, 0) + IFNULL(i.quantidade_cancelada_fiado, 0) AS devolvida
FROM itens_venda i
LEFT JOIN produtos p ON p.id = i.id_produto
WHERE i.id_venda = @venda
ORDER BY i.id";

            using var cmd = new MySqlCommand(sql + (bloquear ? " FOR UPDATE" : string.Empty), conexao, transacao);
            cmd.Parameters.AddWithValue("@venda", vendaId);
            using var dr = cmd.ExecuteReader();
            var resumo = new StringBuilder();
            bool algum = false;
            while (dr.Read())
            {
                if (dr.GetDecimal("devolvida") > 0m)
                    throw new InvalidOperationException("A venda possui troca, devolução ou cancelamento de item. Regularize a venda antes de criar a entrega.");
                decimal qtd = dr.GetDecimal("quantidade");
                decimal preco = dr.GetDecimal("valor_unitario");
                if (qtd <= 0) continue;
                algum = true;
                string qtdTexto = qtd % 1 == 0 ? qtd.ToString("N0") : qtd.ToString("N3");
                resumo.AppendLine($"{qtdTexto}x {Texto(dr, "produto")} — {qtd * preco:C2}");
            }
            if (!algum) throw new InvalidOperationException("A venda não possui produtos disponíveis para entrega.");
            return resumo.ToString().TrimEnd();
        }

        private static string MontarEnderecoCliente(string rua, string numero, string complemento, string bairro, string cidade)
        {
            // Without a street the whole address is empty. Otherwise, for example, "Rua A", "10",
            // "Casa", "Centro" and "X" give "Rua A, 10 - Casa, Centro - X".
            if (string.IsNullOrWhiteSpace(rua)) return string.Empty;
            var endereco = new StringBuilder(rua.Trim());
            if (!string.IsNullOrWhiteSpace(numero)) endereco.Append(", ").Append(numero.Trim());
            if (!string.IsNullOrWhiteSpace(complemento)) endereco.Append(" - ").Append(complemento.Trim());
            if (!string.IsNullOrWhiteSpace(bairro)) endereco.Append(", ").Append(bairro.Trim());
            if (!string.IsNullOrWhiteSpace(cidade)) endereco.Append(" - ").Append(cidade.Trim());
            return endereco.ToString();
        }

        private static string MontarPagamentoVendaFinalizada(bool fiado, decimal dinheiro, decimal cartao, decimal pix, decimal troco, string tipoCartao, string tipoPix)
        {
            // Fiado sales skip the breakdown. Cash is reduced by the change and floored at 0.
            // Example: cash 50, change 8 and Pix 20 give "PAGO NA VENDA · Dinheiro: 42 · PIX: 20"
            // in currency format.
            if (fiado) return "VENDA FIADA · CONTROLADA EM CONTAS A RECEBER";
            var formas = new List<string>();
            decimal efetivoDinheiro = Math.Max(0, dinheiro - troco);
            if (efetivoDinheiro > 0) formas.Add($"Dinheiro: {efetivoDinheiro:C2}");
            if (cartao > 0) formas.Add($"Cartão{(string.IsNullOrWhiteSpace(tipoCartao) ? string.Empty : " (" + tipoCartao + ")")}: {cartao:C2}");
            if (pix > 0) formas.Add($"PIX{(string.IsNullOrWhiteSpace(tipoPix) ? string.Empty : " (" + tipoPix + ")")}: {pix:C2}");
            return formas.Count == 0
                ? "PAGAMENTO REGISTRADO NA VENDA · NÃO COBRAR NA ENTREGA"
                : "PAGO NA VENDA · " + string.Join(" · ", formas);
        }

        /// <summary>
        /// Appends one history row inside the given transaction. Blank texts are stored as NULL,
        /// and the user comes from Sessao.
        /// </summary>
        private static void InserirHistorico(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            long entregaId,
            string anterior,
            string novo,
            string observacao,
            string entregador = null,
            string recebedorNome = null,
            string recebedorDocumento = null)
        {
            using var cmd = new MySqlCommand(@"
INSERT INTO entregas_historico
    (entrega_id, status_anterior, status_novo, observacao, usuario_id, usuario,
     entregador, recebedor_nome, recebedor_documento)
VALUES
    (@entrega_id, @anterior, @novo, @observacao, @usuario_id, @usuario,
     @entregador, @recebedor_nome, @recebedor_documento)", conexao, transacao);

            cmd.Parameters.AddWithValue("@entrega_id", entregaId);
            cmd.Parameters.AddWithValue("@anterior", ValorOuNulo(anterior));
            cmd.Parameters.AddWithValue("@novo", novo);
            cmd.Parameters.AddWithValue("@observacao", ValorOuNulo(observacao));
            cmd.Parameters.AddWithValue("@usuario_id", Sessao.IdUsuario > 0 ? Sessao.IdUsuario : DBNull.Value);
            cmd.Parameters.AddWithValue("@usuario", ValorOuNulo(Sessao.NomeUsuario));
            cmd.Parameters.AddWithValue("@entregador", ValorOuNulo(entregador));
            cmd.Parameters.AddWithValue("@recebedor_nome", ValorOuNulo(recebedorNome));
            cmd.Parameters.AddWithValue("@recebedor_documento", ValorOuNulo(recebedorDocumento));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The reader must carry every column selected by Listar and ObterPorId. NULL text becomes
        /// empty, and a NULL valor_recebido becomes 0.
        /// </summary>
        private static EntregaItem LerEntrega(MySqlDataReader dr)
        {
            return new EntregaItem
            {
                Id = dr.GetInt64("id"),
                IdVenda = dr.IsDBNull("id_venda") ? null : dr.GetInt64("id_venda"),
                IdCliente = dr.IsDBNull("id_cliente") ? null : dr.GetInt32("id_cliente"),
                Cliente = Texto(dr, "cliente"),
                Telefone = Texto(dr, "telefone"),
                Endereco = Texto(dr, "endereco"),
                Pagamento = Texto(dr, "pagamento"),
                CobrarNaEntrega = !dr.IsDBNull("cobrar_na_entrega") && dr.GetBoolean("cobrar_na_entrega"),
                TrocoPara = dr.IsDBNull("troco_para") ? null : dr.GetDecimal("troco_para"),
                Taxa = dr.GetDecimal("taxa"),
                Total = dr.GetDecimal("total"),
                ItensResumo = Texto(dr, "itens_resumo"),
                Status = Texto(dr, "status"),
                Entregador = Texto(dr, "entregador"),
                Observacao = Texto(dr, "observacao"),
                MotivoNaoEntrega = Texto(dr, "motivo_nao_entrega"),
                CriadoEm = dr.GetDateTime("criado_em"),
                AtualizadoEm = dr.GetDateTime("atualizado_em"),
                SaiuEm = dr.IsDBNull("saiu_em") ? null : dr.GetDateTime("saiu_em"),
                EntregueEm = dr.IsDBNull("entregue_em") ? null : dr.GetDateTime("entregue_em"),
                RecebedorNome = Texto(dr, "recebedor_nome"),
                RecebedorDocumento = Texto(dr, "recebedor_documento"),
                EntregaConfirmadaPor = Texto(dr, "entrega_confirmada_por"),
                FormaRecebimento = Texto(dr, "forma_recebimento"),
                ValorRecebido = dr.IsDBNull("valor_recebido") ? 0 : dr.GetDecimal("valor_recebido"),
                RecebidoEm = dr.IsDBNull("recebido_em") ? null : dr.GetDateTime("recebido_em"),
                RecebidoPor = Texto(dr, "recebido_por"),
                CriadoPor = Texto(dr, "criado_por")
            };
        }

        private static string Texto(MySqlDataReader dr, string coluna)
        {
            // NULL becomes an empty string before the text fix is applied.
            return CodificacaoDadosService.CorrigirMojibakeSeSeguro(dr.IsDBNull(coluna) ? string.Empty : dr[coluna]?.ToString());
        }

        /// <summary>
        /// Null or whitespace becomes DBNull, and any other value is trimmed.
        /// </summary>
        private static object ValorOuNulo(string valor) => string.IsNullOrWhiteSpace(valor) ? DBNull.Value : valor.Trim();
    }
}
