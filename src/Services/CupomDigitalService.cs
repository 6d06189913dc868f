/*
 * Loads a sale's receipt data over one connection and turns it into a CupomDanfeModel, then
 * formats a customer phone and a WhatsApp message from that model. CarregarModelo runs three
 * queries (store settings, sale header with customer, seller and credit used, item lines), closes
 * the connection, and only then fills totals, items and payments from the tables.
 * ObterTelefoneCliente opens its own connection. MontarLinkWhatsApp does no database work and
 * reads the model, so callers load the model first and pass in the phone.
 */
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    /// <summary>
    /// Data side of FrmCupomDigital: reads a registered sale and builds its non-fiscal receipt
    /// model, and builds the WhatsApp link that sends it.
    /// </summary>
    internal static class CupomDigitalService
    {
        /// <summary>
        /// The receipt of the sale, or null when the sale does not exist. valorRecebido and
        /// saldoDevedor, when given, print the fiado paid and balance lines.
        /// </summary>
        public static CupomDanfeModel? CarregarModelo(int idVenda, decimal? valorRecebido = null, decimal? saldoDevedor = null)
        {
            var con = new Conexao();
            var dtVenda = new DataTable();
            var dtItens = new DataTable();
            // Defaults that stay when no config_fiscal row exists; sale 42 gets NumeroDocumento
            // "000042".
            var modelo = new CupomDanfeModel
            {
                Empresa = "EMPRESA NÃO CADASTRADA",
                DocumentoTitulo = "CUPOM NAO FISCAL - Documento Auxiliar",
                NumeroDocumento = idVenda.ToString("D6"),
                Serie = "01",
                ValorPagoFiado = valorRecebido,
                SaldoRestanteFiado = saldoDevedor
            };

            // The finally closes the connection even when a query throws; the exception still
            // reaches the caller and no model is returned.
            try
            {
                con.AbrirConexao();

                using (var cmdLoja = new MySqlCommand("SELECT nome_fantasia, cnpj, inscricao_estadual, logradouro, numero, bairro, cidade, uf FROM config_fiscal WHERE id = 1", con.con))
                using (var r = cmdLoja.ExecuteReader())
                {
                    // Only the row with id 1 is read. If it is missing, the company fields keep
                    // the initializer values.
                    if (r.Read())
                    {
                        // A NULL nome_fantasia reads as DBNull, whose text is empty, so Empresa
                        // becomes empty. MontarLinkWhatsApp then shows "Nossa Loja".
                        modelo.Empresa = r["nome_fantasia"]?.ToString()?.ToUpper() ?? string.Empty;
                        modelo.Cnpj = r["cnpj"]?.ToString() ?? string.Empty;
                        modelo.InscricaoEstadual = r["inscricao_estadual"]?.ToString() ?? string.Empty;
                        modelo.Endereco = $"{r["logradouro"]}, {r["numero"]} - {r["bairro"]}";
                        modelo.CidadeUf = $"{r["cidade"]} / {r["uf"]}";
                    }
                }

                // credito_cliente_usado sums only movements whose type is USO in any letter case,
                // and is 0 when there are none. LEFT JOINs keep sales with no customer or user and
                // give them placeholder names.
                using (var cmdVenda = new MySqlCommand(@"
SELECT v.data_venda, v.valor_total, v.desconto, v.acrescimo, v.status,
       v.pago_dinheiro, v.pago_cartao, v.pago_pix, v.troco, v.tipo_cartao,
       IFNULL((SELECT SUM(m.valor) FROM cliente_credito_valor_movimentos m
               WHERE m.id_venda = v.id AND UPPER(IFNULL(m.tipo, '')) = 'USO'), 0) AS credito_cliente_usado,
       COALESCE(c.nome, 'CONSUMIDOR FINAL') AS nome_cliente,
       COALESCE(u.nome, 'SEM VENDEDOR') AS vendedor
FROM vendas v
LEFT JOIN cliente c ON v.id_cliente = c.id
LEFT JOIN usuarios u ON v.id_usuario = u.id
WHERE v.id = @id", con.con))
                {
                    cmdVenda.Parameters.AddWithValue("@id", idVenda);
                    using var da = new MySqlDataAdapter(cmdVenda);
                    da.Fill(dtVenda);
                }

                // The product name falls back from a non-empty item name, to the product
                // description, to 'PRODUTO'. Ordering by i.id keeps the item numbering in
                // insertion order.
                using (var cmdItens = new MySqlCommand(@"
SELECT COALESCE(NULLIF(i.nome_produto, ''), p.descricao, 'PRODUTO') AS nome_produto,
       COALESCE(NULLIF(p.unidade, ''), 'UN') AS unidade,
       i.quantidade, i.valor_unitario, i.subtotal
FROM itens_venda i
LEFT JOIN produtos p ON i.id_produto = p.id
WHERE i.id_venda = @id
ORDER BY i.id", con.con))
                {
                    cmdItens.Parameters.AddWithValue("@id", idVenda);
                    using var da = new MySqlDataAdapter(cmdItens);
                    da.Fill(dtItens);
                }
            }
            finally
            {
                con.FecharConexao();
            }

            // The empty check runs after the connection is closed, so a missing sale returns null
            // with nothing left open.
            if (dtVenda.Rows.Count == 0)
                return null;

            DataRow venda = dtVenda.Rows[0];
            // The status match ignores case, so "CANCELADA" also counts. A cancelled sale gets the
            // banner and loses the thank-you text.
            bool cancelada = string.Equals(venda["status"]?.ToString(), "Cancelada", StringComparison.OrdinalIgnoreCase);
            decimal desconto = Valor(venda, "desconto");
            decimal acrescimo = Valor(venda, "acrescimo");

            modelo.DataHoraDocumento = Convert.ToDateTime(venda["data_venda"]);
            modelo.FaixaStatus = cancelada ? "*** VENDA CANCELADA ***" : string.Empty;
            modelo.Desconto = desconto;
            modelo.OutrasDespesas = acrescimo;
            // Same total as the printed reprint: valor_total less discount plus surcharge.
            modelo.ValorTotal = Valor(venda, "valor_total") - desconto + acrescimo;
            modelo.ConsumidorNome = (venda["nome_cliente"]?.ToString() ?? "CONSUMIDOR FINAL").Trim().ToUpperInvariant();
            modelo.RodapeLivre = cancelada
                ? $"Vendedor: {venda["vendedor"]}"
                : $"Vendedor: {venda["vendedor"]} | Obrigado pela preferencia!";
            modelo.DocumentoSubtitulos.Add("Documento sem valor fiscal");
            modelo.DocumentoSubtitulos.Add("Nao permite aproveitamento de credito de ICMS");

            // Codigo is a running line number ("001", "002", …), not the product's code.
            int numero = 1;
            foreach (DataRow item in dtItens.Rows)
            {
                decimal subtotal = Valor(item, "subtotal");
                // ValorProdutos sums item subtotals and is kept apart from ValorTotal, which comes
                // from the sale row.
                modelo.ValorProdutos += subtotal;
                modelo.Itens.Add(new CupomDanfeItem
                {
                    Codigo = numero++.ToString("000"),
                    Descricao = item["nome_produto"]?.ToString() ?? string.Empty,
                    Quantidade = Valor(item, "quantidade"),
                    Unidade = item["unidade"]?.ToString() ?? "UN",
                    ValorUnitario = Valor(item, "valor_unitario"),
                    ValorTotal = subtotal
                });
            }
            // Counts item lines, not units: two lines of 3 kg and 1 UN give 2.
            modelo.QuantidadeTotalItens = modelo.Itens.Count;

            decimal credito = Valor(venda, "credito_cliente_usado");
            decimal dinheiro = Valor(venda, "pago_dinheiro");
            decimal pix = Valor(venda, "pago_pix");
            decimal cartao = Valor(venda, "pago_cartao");
            string tipoCartao = venda["tipo_cartao"]?.ToString()?.Trim() ?? string.Empty;
            // Payments are listed in the fixed order credit, cash, PIX, card. Zero, negative or
            // NULL amounts (Valor gives 0) add no line.
            if (credito > 0)
                modelo.Pagamentos.Add(new CupomDanfePagamento { Descricao = "Credito cliente", Valor = credito });
            if (dinheiro > 0)
                modelo.Pagamentos.Add(new CupomDanfePagamento { Descricao = "Dinheiro", Valor = dinheiro });
            if (pix > 0)
                modelo.Pagamentos.Add(new CupomDanfePagamento { Descricao = "PIX", Valor = pix });
            // A blank tipo_cartao gives "Cartao"; otherwise the trimmed type follows "Cartao ".
            if (cartao > 0)
                modelo.Pagamentos.Add(new CupomDanfePagamento { Descricao = string.IsNullOrWhiteSpace(tipoCartao) ? "Cartao" : "Cartao " + tipoCartao, Valor = cartao });
            decimal troco = Valor(venda, "troco");
            // Troco is set only when positive, so a zero change leaves the model's own value.
            if (troco > 0)
                modelo.Troco = troco;

            return modelo;
        }

        /// <summary>
        /// The sale customer's phone as WhatsApp wants it (digits, with the 55 prefix for a
        /// 10- or 11-digit number), or empty when there is none.
        /// </summary>
        public static string ObterTelefoneCliente(int idVenda)
        {
            var con = new Conexao();
            try
            {
                con.AbrirConexao();
                using var cmd = new MySqlCommand("SELECT c.telefone FROM vendas v INNER JOIN cliente c ON c.id = v.id_cliente WHERE v.id = @id LIMIT 1", con.con);
                cmd.Parameters.AddWithValue("@id", idVenda);
                // Non-digits are stripped, so "(11) 91234-5678" becomes 11 digits and gets the 55
                // prefix. No customer or a NULL phone yields an empty string.
                string telefone = Regex.Replace(cmd.ExecuteScalar()?.ToString() ?? string.Empty, "[^\\d]", "");
                if (telefone.Length == 10 || telefone.Length == 11)
                    telefone = "55" + telefone;
                // Results under 10 digits, such as an 8-digit local number, become empty. Numbers
                // already 12 or more digits are kept as they are.
                return telefone.Length >= 10 ? telefone : string.Empty;
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>The api.whatsapp.com link with the receipt summary as the message text.</summary>
        public static string MontarLinkWhatsApp(int idVenda, CupomDanfeModel modelo, string telefone)
        {
            // The placeholder name set by CarregarModelo is replaced by a generic greeting.
            string nome = string.IsNullOrWhiteSpace(modelo.ConsumidorNome) || modelo.ConsumidorNome == "CONSUMIDOR FINAL" ? "Cliente" : modelo.ConsumidorNome;
            string loja = string.IsNullOrWhiteSpace(modelo.Empresa) ? "Nossa Loja" : modelo.Empresa;
            var texto = new System.Text.StringBuilder();
            texto.Append($"Olá {nome}! Obrigado por comprar na *{loja}*.\n\n");
            texto.Append($"Cupom #{idVenda} - {modelo.DataHoraDocumento:dd/MM/yyyy HH:mm}\n");
            foreach (var item in modelo.Itens)
                texto.Append($"{QuantidadeFormatador.ComUnidade(item.Quantidade, item.Unidade)} {item.Descricao}: {item.ValorTotal:C2}\n");
            texto.Append($"\nTotal: *{modelo.ValorTotal:C2}*");
            // The balance line appears whenever a fiado balance was passed to CarregarModelo, even
            // when it is zero.
            if (modelo.SaldoRestanteFiado is decimal saldo)
                texto.Append($"\nSaldo restante: {saldo:C2}");
            // With no phone the link carries only the text, so WhatsApp asks the user to pick the
            // recipient.
            string destino = string.IsNullOrWhiteSpace(telefone) ? string.Empty : "phone=" + telefone + "&";
            // The whole message is percent-encoded so that newlines, spaces and accents survive as
            // one query value.
            return "https://api.whatsapp.com/send?" + destino + "text=" + Uri.EscapeDataString(texto.ToString());
        }

        /// <summary>
        /// Returns 0 when the column is absent or NULL. This lets callers treat missing payment or
        /// discount values as zero without checks.
        /// </summary>
        private static decimal Valor(DataRow row, string coluna)
            => row.Table.Columns.Contains(coluna) && row[coluna] != DBNull.Value ? Convert.ToDecimal(row[coluna]) : 0m;
    }
}
