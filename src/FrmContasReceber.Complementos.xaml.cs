/*
 * These members serve the fiado side of the accounts-receivable screen. They read the company
 * header from config_fiscal and build the payment receipt as a CupomDanfeModel, which is either
 * printed or rendered to an image for WhatsApp; F5 composes a text listing a customer's open
 * purchases. In the pending-account queries a customer is matched by id_cliente when it is above
 * zero, and otherwise by the exact cliente text. The query methods open and close the screen's
 * shared connection con around their work, while the static company lookup uses a Conexao of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Media.Imaging;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmContasReceber
    {
        /// <summary>
        /// All money, date and number text in this part is formatted with pt-BR, so values read as
        /// R$ 1.234,56 and dd/MM/yyyy on any machine.
        /// </summary>
        private static readonly CultureInfo CulturaBrasil = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Company header for the customer history and the payment receipt, from the first row of
        /// config_fiscal.
        /// </summary>
        private sealed record DadosEmpresaComprovante(string Nome, string Endereco, string Telefone, string Cnpj);

        /// <summary>
        /// The company data is only a header: with no row or a failed query the fields stay empty.
        /// </summary>
        private static DadosEmpresaComprovante CarregarDadosEmpresaComprovante()
        {
            // The method is static, so it builds its own Conexao instead of using the screen's
            // con; the finally block closes it on every path.
            Conexao conexao = new();
            try
            {
                conexao.AbrirConexao();
                using MySqlCommand comando = new("SELECT nome_fantasia, razao_social, cnpj, telefone, logradouro, numero, bairro, cidade, uf FROM config_fiscal LIMIT 1", conexao.con);
                using MySqlDataReader leitor = comando.ExecuteReader();
                if (leitor.Read())
                {
                    // In this local helper a DBNull field becomes an empty string through
                    // ToString, and surrounding spaces are dropped.
                    string Campo(string nome) => leitor[nome]?.ToString()?.Trim() ?? string.Empty;
                    string nome = !string.IsNullOrWhiteSpace(Campo("nome_fantasia")) ? Campo("nome_fantasia") : Campo("razao_social");
                    // Empty parts are dropped at each level so no stray separators appear.
                    // Example: "Rua A", an empty numero, "Centro", "Recife" and "PE" give "Rua A -
                    // Centro - Recife/PE".
                    string endereco = string.Join(" - ", new[]
                    {
                        string.Join(", ", new[] { Campo("logradouro"), Campo("numero") }.Where(p => p.Length > 0)),
                        Campo("bairro"),
                        string.Join("/", new[] { Campo("cidade"), Campo("uf") }.Where(p => p.Length > 0))
                    }.Where(p => p.Length > 0));
                    string cnpj = Campo("cnpj");
                    // Telefone and Cnpj are returned with their labels already attached.
                    // CriarModeloComprovantePagamento strips "CNPJ: " again for the receipt model.
                    return new DadosEmpresaComprovante(
                        nome.ToUpperInvariant(),
                        endereco,
                        Campo("telefone").Length > 0 ? "Tel: " + Campo("telefone") : string.Empty,
                        cnpj.Length > 0 ? "CNPJ: " + cnpj : string.Empty);
                }
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmContasReceber.CarregarDadosEmpresaComprovante", ex);
            }
            finally
            {
                conexao.FecharConexao();
            }

            return new DadosEmpresaComprovante(string.Empty, string.Empty, string.Empty, string.Empty);
        }

        private static string Esc(object? valor)
        {
            if (valor == null || valor == DBNull.Value) return string.Empty;
            // Null and DBNull give an empty string. Other values are turned into pt-BR text and
            // HTML-encoded, so a decimal 1.5 becomes "1,5".
            return HtmlEncoder.Default.Encode(Convert.ToString(valor, CulturaBrasil) ?? string.Empty);
        }

        private static string Tempo(object? valor, string formato)
        {
            if (valor == null || valor == DBNull.Value) return string.Empty;
            if (valor is DateTime data) return data.ToString(formato, CulturaBrasil);
            // A value that is not a DateTime is parsed as pt-BR text. Text that is not a date
            // gives an empty string rather than an error.
            return DateTime.TryParse(Convert.ToString(valor, CulturaBrasil), CulturaBrasil, DateTimeStyles.None, out DateTime convertida)
                ? convertida.ToString(formato, CulturaBrasil)
                : string.Empty;
        }

        private static string Dinheiro(object? valor)
        {
            // Null or DBNull counts as zero and prints as R$ 0,00. Text that is not a number makes
            // Convert.ToDecimal throw.
            decimal numero = valor == null || valor == DBNull.Value ? 0m : Convert.ToDecimal(valor, CulturaBrasil);
            return numero.ToString("C2", CulturaBrasil);
        }

        private static bool FormaPagamentoUsaDinheiro(string forma)
        {
            // Only the word Dinheiro counts as cash, ignoring case and outer spaces. "DINHEIRO "
            // matches, but "Dinheiro/PIX" does not.
            return string.Equals(forma?.Trim(), "Dinheiro", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs after the commit: a drawer fault is only logged, the payment stands.
        /// </summary>
        private void AbrirGavetaAposRecebimentoFiado(string contexto)
        {
            // The error text goes to the user log together with the calling context; nothing is
            // shown on screen.
            if (!ThermalPrintHelper.TentarAbrirGaveta(out var erro))
            {
                LogService.Registrar(Sessao.NomeUsuario, "GAVETA", $"Falha ao abrir gaveta no {contexto}: {erro}");
            }
        }

        /// <summary>
        /// Strips accents ("Cartão de Crédito" gives "Cartao de Credito"); casing is left as is.
        /// </summary>
        private static string NormalizarTexto(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return string.Empty;
            // FormD splits each accented letter into a base letter plus a combining mark. Dropping
            // the NonSpacingMark characters removes the accents, and FormC recombines what is
            // left.
            string decomposto = texto.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(decomposto.Length);
            foreach (char c in decomposto)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Receipt of a fiado payment in the layout of the project's non-fiscal receipts: the debt
        /// settled and the card surcharge as lines, each payment form, and the balance left.
        /// </summary>
        private static CupomDanfeModel CriarModeloComprovantePagamento(ComprovantePagamentoFiado comprovante)
        {
            DadosEmpresaComprovante empresa = CarregarDadosEmpresaComprovante();
            // ValorPago includes the card surcharge, so only the remainder lowers the debt.
            // Example: 105.00 paid with a 5.00 surcharge gives an abatimento of 100.00.
            decimal abatimento = comprovante.ValorPago - comprovante.Acrescimo;

            // ValorProdutos carries the abatimento and OutrasDespesas the surcharge, so together
            // they make ValorTotal. The customer id is zero-padded to six digits (42 gives 000042)
            // and left blank when there is none.
            CupomDanfeModel modelo = new()
            {
                Empresa = empresa.Nome,
                Cnpj = empresa.Cnpj.Replace("CNPJ: ", string.Empty),
                Endereco = empresa.Endereco,
                DocumentoTitulo = "COMPROVANTE DE PAGAMENTO DE FIADO",
                SecaoItensTitulo = "PAGAMENTO",
                NumeroDocumento = comprovante.IdCliente > 0 ? comprovante.IdCliente.ToString("D6") : string.Empty,
                DataHoraDocumento = comprovante.DataHora,
                FaixaStatus = "*** DOCUMENTO NAO FISCAL ***",
                ValorProdutos = abatimento,
                OutrasDespesas = comprovante.Acrescimo,
                ValorTotal = comprovante.ValorPago,
                ValorPagoFiado = abatimento,
                SaldoRestanteFiado = comprovante.SaldoRestante,
                ConsumidorNome = string.IsNullOrWhiteSpace(comprovante.Cliente) ? "NAO IDENTIFICADO" : comprovante.Cliente.Trim().ToUpperInvariant(),
                RodapeLivre = "Recebido por " + (Sessao.NomeUsuario ?? string.Empty)
            };

            // The subtitles reuse ConsumidorNome as uppercased above. They show the balance before
            // the payment, alongside the balance left in SaldoRestanteFiado.
            modelo.DocumentoSubtitulos.Add("Cliente: " + modelo.ConsumidorNome);
            modelo.DocumentoSubtitulos.Add("Data: " + comprovante.DataHora.ToString("dd/MM/yyyy HH:mm", CulturaBrasil));
            modelo.DocumentoSubtitulos.Add("Saldo anterior: " + comprovante.SaldoAntes.ToString("C2", CulturaBrasil));
            modelo.Itens.Add(new CupomDanfeItem
            {
                Codigo = "001",
                Descricao = "ABATIMENTO DA DIVIDA",
                Quantidade = 1,
                Unidade = "UN",
                ValorUnitario = abatimento,
                ValorTotal = abatimento
            });
            // A second item is added only for a surcharge above zero. This keeps the sum of the
            // items equal to ValorTotal.
            if (comprovante.Acrescimo > 0)
            {
                modelo.Itens.Add(new CupomDanfeItem
                {
                    Codigo = "002",
                    Descricao = "ACRESCIMO DO CARTAO",
                    Quantidade = 1,
                    Unidade = "UN",
                    ValorUnitario = comprovante.Acrescimo,
                    ValorTotal = comprovante.Acrescimo
                });
            }
            // Payment forms with a zero or negative amount are left off the receipt.
            foreach (ParcelaRecebimentoFiado parcela in comprovante.Pagamentos.Where(p => p.Valor > 0))
            {
                modelo.Pagamentos.Add(new CupomDanfePagamento { Descricao = parcela.Forma, Valor = parcela.Valor });
            }

            return modelo;
        }

        private static void ImprimirComprovantePagamento(CupomDanfeModel modelo)
        {
            // The same drawing routine serves both the printer and the shared image; only the last
            // flag passed to CupomDanfeLayout.Draw differs.
            ThermalPrintHelper.PrintDrawnReceipt(
                "Comprovante Pagamento Fiado",
                ThermalPrintHelper.GetConfiguredPaperName(),
                ThermalPrintHelper.GetConfiguredPaperWidth(),
                g => CupomDanfeLayout.Draw(g, modelo, ThermalPrintHelper.IsCompactReceipt(), false));
        }

        /// <summary>
        /// Copies the receipt image to the clipboard and opens the customer's WhatsApp chat with a
        /// short text; the image is pasted there with CTRL+V.
        /// </summary>
        private void EnviarComprovantePagamentoWhatsApp(ComprovantePagamentoFiado comprovante, CupomDanfeModel modelo)
        {
            string telefone = BuscarTelefoneCliente(comprovante.IdCliente, comprovante.Cliente);
            // Without a phone, nothing is copied and no chat is opened.
            if (string.IsNullOrWhiteSpace(telefone))
            {
                MensagemBox.Show("O cliente nao possui telefone cadastrado para WhatsApp.", "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The image is placed on the clipboard before the chat opens, so it is ready to paste
            // as soon as the chat loads.
            CopiarImagemCupomParaAreaTransferencia(modelo);

            string nome = string.IsNullOrWhiteSpace(comprovante.Cliente) ? "Cliente" : comprovante.Cliente.Trim();
            string mensagem = $"Olá {nome}! Segue o comprovante do pagamento do seu fiado.\n\n" +
                              $"Valor pago: {comprovante.ValorPago.ToString("C2", CulturaBrasil)}\n" +
                              $"Saldo restante: {comprovante.SaldoRestante.ToString("C2", CulturaBrasil)}";
            AbrirConversaWhatsApp(telefone, mensagem);
        }

        /// <summary>
        /// F5: sends the selected customer's pending fiado purchases, with their items and the
        /// balance of each, to the customer's WhatsApp.
        /// </summary>
        private void Whatsapp_Click(object sender, RoutedEventArgs e)
        {
            // The selected grid row supplies the customer id and name used by every lookup below.
            if (gridContas.SelectedItem is not DataRowView linha)
            {
                MensagemBox.Show("Selecione um cliente na lista!", "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int idCliente = Convert.ToInt32(linha["id_cliente"]);
            string cliente = linha["cliente"]?.ToString() ?? string.Empty;

            try
            {
                string telefone = BuscarTelefoneCliente(idCliente, cliente);
                if (string.IsNullOrWhiteSpace(telefone))
                {
                    MensagemBox.Show("O cliente nao possui telefone cadastrado para WhatsApp.", "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // An empty list means no pending account matched this id or name, and nothing is
                // sent.
                List<CupomFiadoPendente> pendentes = CarregarCuponsFiadoPendentes(idCliente, cliente);
                if (pendentes.Count == 0)
                {
                    MensagemBox.Show("Este cliente nao possui fiado pendente.", "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string nomeLoja = CarregarDadosEmpresaComprovante().Nome;
                var texto = new StringBuilder();
                // The store name is added only when config_fiscal gives one. A failed company
                // lookup just drops that part of the greeting.
                texto.AppendLine($"Olá {(string.IsNullOrWhiteSpace(cliente) ? "Cliente" : cliente.Trim())}! Seguem suas compras a prazo em aberto{(string.IsNullOrWhiteSpace(nomeLoja) ? "" : " na " + nomeLoja)}:");
                foreach (CupomFiadoPendente cupom in pendentes)
                {
                    texto.AppendLine();
                    // Accounts tied to a sale are labelled with the sale number, and manual ones
                    // with the account id.
                    texto.AppendLine(cupom.IdVenda > 0
                        ? $"Compra #{cupom.IdVenda} - {cupom.Data.ToString("dd/MM/yyyy", CulturaBrasil)}"
                        : $"Lançamento #{cupom.IdConta} - {cupom.Data.ToString("dd/MM/yyyy", CulturaBrasil)}");
                    foreach (CupomFiadoItem item in cupom.Itens)
                    {
                        texto.AppendLine($"  {FormatarQuantidadeCupom(item.Quantidade, item.Unidade)} {item.Unidade} {item.Produto} - {item.Subtotal.ToString("C2", CulturaBrasil)}");
                    }
                    texto.AppendLine($"  Total: {cupom.ValorOriginal.ToString("C2", CulturaBrasil)} | Pago: {cupom.ValorRecebido.ToString("C2", CulturaBrasil)} | Saldo: {cupom.Saldo.ToString("C2", CulturaBrasil)}");
                }
                texto.AppendLine();
                // The closing total adds up each account's balance, that is, its value minus the
                // amount already paid.
                texto.Append($"Saldo total em aberto: {pendentes.Sum(p => p.Saldo).ToString("C2", CulturaBrasil)}");

                AbrirConversaWhatsApp(telefone, texto.ToString());
                // The log entry is written only after the chat was opened. Any earlier failure
                // goes to the catch below, and nothing is logged.
                LogService.Registrar(Sessao.NomeUsuario, "WHATSAPP FIADO", $"Fiado pendente enviado para {cliente}" + (idCliente > 0 ? $" [ID:{idCliente}]" : ""));
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao enviar o fiado por WhatsApp: " + ex.Message, "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The customer's pending accounts, oldest first, each with the items still owed (cancelled
        /// and returned quantities left out). An account with no sale becomes one line.
        /// </summary>
        private List<CupomFiadoPendente> CarregarCuponsFiadoPendentes(int idCliente, string cliente)
        {
            var contas = new DataTable();
            var itens = new DataTable();
            try
            {
                con.AbrirConexao();
                // Both queries use the same customer filter: with an id above zero only id_cliente
                // counts, and with id 0 the cliente text must match. Sorting by due date, then id,
                // puts the earliest due account first.
                using (var cmd = new MySqlCommand(@"
                    SELECT c.id, IFNULL(c.id_venda, 0) AS id_venda,
                           IFNULL(v.data_venda, COALESCE(c.data_venda, c.data_lancamento, c.data_vencimento)) AS data_compra,
                           COALESCE(NULLIF(c.descricao, ''), 'LANCAMENTO MANUAL') AS descricao,
                           c.valor, IFNULL(c.valor_pago, 0) AS valor_pago
                    FROM contas_receber c
                    LEFT JOIN vendas v ON v.id = c.id_venda
                    WHERE c.status = 'Pendente'
                      AND ((@idCliente > 0 AND c.id_cliente = @idCliente) OR (@idCliente = 0 AND c.cliente = @cliente))
                    ORDER BY c.data_vencimento, c.id", con.con))
                {
                    cmd.Parameters.AddWithValue("@idCliente", idCliente);
                    cmd.Parameters.AddWithValue("@cliente", cliente);
                    using var da = new MySqlDataAdapter(cmd);
                    da.Fill(contas);
                }

                // This query fetches the items of all of the customer's pending sales at once, and
                // the loop below splits them by id_venda. The quantity column already subtracts
                // units cancelled on fiado and returned under warranty, while quantidade_original
                // and subtotal keep the sale's figures for prorating.
                using (var cmd = new MySqlCommand(@"
                    SELECT i.id_venda,
                           COALESCE(NULLIF(i.nome_produto, ''), p.descricao, '(ITEM SEM DESCRICAO)') AS produto,
                           COALESCE(NULLIF(p.unidade, ''), 'UN') AS unidade,
                           i.quantidade - IFNULL(i.quantidade_cancelada_fiado, 0) - IFNULL(i.quantidade_devolvida_garantia, 0) AS quantidade,
                           i.valor_unitario, i.quantidade AS quantidade_original, i.subtotal
                    FROM itens_venda i
                    INNER JOIN contas_receber c ON c.id_venda = i.id_venda
                    LEFT JOIN produtos p ON p.id = i.id_produto
                    WHERE c.status = 'Pendente'
                      AND ((@idCliente > 0 AND c.id_cliente = @idCliente) OR (@idCliente = 0 AND c.cliente = @cliente))
                      AND IFNULL(i.cancelado_fiado, 0) = 0
                    ORDER BY i.id", con.con))
                {
                    cmd.Parameters.AddWithValue("@idCliente", idCliente);
                    cmd.Parameters.AddWithValue("@cliente", cliente);
                    using var da = new MySqlDataAdapter(cmd);
                    da.Fill(itens);
                }
            }
            finally
            {
                // The finally block keeps a failed query from leaving the shared connection open.
                // The exception still reaches Whatsapp_Click, which shows it.
                con.FecharConexao();
            }

            var resultado = new List<CupomFiadoPendente>();
            foreach (DataRow conta in contas.Rows)
            {
                int idVenda = Convert.ToInt32(conta["id_venda"]);
                decimal valor = Convert.ToDecimal(conta["valor"]);
                decimal pago = Convert.ToDecimal(conta["valor_pago"]);
                // A missing purchase date falls back to today. The balance is computed here as
                // valor minus valor_pago rather than read from the database.
                var cupom = new CupomFiadoPendente
                {
                    IdConta = Convert.ToInt32(conta["id"]),
                    IdVenda = idVenda,
                    Data = conta["data_compra"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(conta["data_compra"]),
                    ValorOriginal = valor,
                    ValorRecebido = pago,
                    Saldo = valor - pago
                };

                if (idVenda > 0)
                {
                    // Each account scans all item rows for its sale. The quantity check skips
                    // items that were fully cancelled or returned.
                    foreach (DataRow item in itens.Rows.Cast<DataRow>().Where(r => Convert.ToInt32(r["id_venda"]) == idVenda))
                    {
                        decimal quantidade = Convert.ToDecimal(item["quantidade"]);
                        if (quantidade <= 0) continue;
                        decimal quantidadeOriginal = Convert.ToDecimal(item["quantidade_original"]);
                        decimal subtotal = Convert.ToDecimal(item["subtotal"]);
                        // The subtotal is prorated to the remaining quantity. Example: a subtotal
                        // of 30.00 for 3 units with 1 returned gives 30.00 / 3 × 2 = 20.00. A zero
                        // original quantity keeps the stored subtotal.
                        cupom.Itens.Add(new CupomFiadoItem
                        {
                            Produto = item["produto"]?.ToString() ?? string.Empty,
                            Quantidade = quantidade,
                            Unidade = item["unidade"]?.ToString() ?? "UN",
                            ValorUnitario = Convert.ToDecimal(item["valor_unitario"]),
                            Subtotal = quantidadeOriginal > 0 ? Math.Round(subtotal / quantidadeOriginal * quantidade, 2) : subtotal
                        });
                    }
                }
                else
                {
                    // An account without a sale becomes a single line of quantity 1, valued at the
                    // account's full value rather than its balance.
                    cupom.Itens.Add(new CupomFiadoItem
                    {
                        Produto = conta["descricao"]?.ToString() ?? string.Empty,
                        Quantidade = 1,
                        ValorUnitario = valor,
                        Subtotal = valor
                    });
                }

                resultado.Add(cupom);
            }

            return resultado;
        }

        private static void CopiarImagemCupomParaAreaTransferencia(CupomDanfeModel modelo)
        {
            using System.Drawing.Bitmap imagem = ThermalPrintHelper.RenderDrawnReceiptBitmapForSharing(
                ThermalPrintHelper.GetConfiguredPaperWidth(),
                g => CupomDanfeLayout.Draw(g, modelo, ThermalPrintHelper.IsCompactReceipt(), true));
            // The bitmap is saved as PNG into memory and decoded with OnLoad caching. The frame
            // then holds its own pixels after the stream is disposed at the end of the method.
            using var ms = new MemoryStream();
            imagem.Save(ms, ImageFormat.Png);
            ms.Position = 0;
            Clipboard.SetImage(BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
        }

        private static void AbrirConversaWhatsApp(string telefone, string mensagem)
        {
            // Both the phone and the text are URL-escaped, so line breaks and accents survive in
            // the query string; the phone is sent as returned, with no digit cleanup here. Shell
            // execute opens the address with the system's default handler.
            string url = "https://api.whatsapp.com/send?phone=" + Uri.EscapeDataString(telefone) + "&text=" + Uri.EscapeDataString(mensagem);
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
    }
}
