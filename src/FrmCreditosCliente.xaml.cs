/*
 * A WPF dialog that lists a customer's product credits (items paid earlier and still held) and
 * lets the operator withdraw part or all of one. The quantity box is a digit mask: typed digits
 * build up in digitosQuantidade, are scaled by 1000 for KG, and can never exceed the selected
 * row's balance. Selecting a row resets the mask to that row's full balance. After a withdrawal
 * the list is reloaded and a receipt image is copied to the clipboard, with an offer to open
 * WhatsApp. HouveRetirada becomes the dialog result when the window is closed.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Media;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using MySqlConnector;
using Pdv_2._0;
using Pdv_2._0.Services;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Pdv_2._0
{
    public partial class FrmCreditosCliente : Window
    {
        private readonly int idCliente;
        private readonly string nomeCliente;
        /// <summary>
        /// Normalized unit of the selected row; it decides whether the mask scales by 1000 and how
        /// values are formatted.
        /// </summary>
        private string unidadeQuantidadeSelecionada = "UN";
        /// <summary>
        /// Balance of the selected row, used as the upper limit for any value accepted by the mask.
        /// </summary>
        private decimal saldoQuantidadeSelecionada;
        /// <summary>
        /// Raw digits with no separator. For KG the last three digits are thousandths, so "1500"
        /// means 1.500; for other units "3" means 3.
        /// </summary>
        private string digitosQuantidade = "0";
        /// <summary>
        /// When true, the next typed digit replaces the whole value instead of being appended. It
        /// is set on selection change and on Ctrl+A.
        /// </summary>
        private bool substituirQuantidade = true;
        /// <summary>
        /// Set after a successful withdrawal and returned as DialogResult when the window is closed
        /// through BtnFechar_Click.
        /// </summary>
        public bool HouveRetirada { get; private set; }

        public FrmCreditosCliente(int idCliente, string nomeCliente)
        {
            InitializeComponent();
            this.idCliente = idCliente;
            this.nomeCliente = nomeCliente;
            // These handlers are attached here so every keystroke in the quantity box goes through
            // the mask, not through the TextBox's own editing.
            txtQuantidade.PreviewTextInput += TxtQuantidade_PreviewTextInput;
            txtQuantidade.PreviewKeyDown += TxtQuantidade_PreviewKeyDown;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblCliente.Text = nomeCliente;
            CarregarCreditos();
        }

        private void CarregarCreditos()
        {
            try
            {
                // Replaces the grid source on every call, including the reload after a withdrawal.
                // The first row is selected only when nothing is selected, which raises
                // SelectionChanged and fills the quantity with that row's balance.
                gridCreditos.ItemsSource = ClienteCreditoService.ListarCreditosProduto(idCliente).DefaultView;
                if (gridCreditos.Items.Count > 0 && gridCreditos.SelectedIndex < 0)
                {
                    gridCreditos.SelectedIndex = 0;
                    gridCreditos.ScrollIntoView(gridCreditos.SelectedItem);
                }
            }
            catch (Exception ex)
            {
                // A load failure only shows a message; the window stays open.
                MensagemBox.Show("Erro ao carregar créditos do cliente: " + ex.Message, "Créditos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Skips events that are already handled and any key pressed with a modifier, so Ctrl+A
            // goes on to the quantity box handler.
            if (e.Handled || Keyboard.Modifiers != ModifierKeys.None) return;

            // When WPF reports Key.System, the real key is in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            switch (key)
            {
                case Key.Enter:
                    // Enter starts the withdrawal from anywhere in the window, even while typing
                    // in the quantity box.
                    BtnRetirar_Click(btnRetirar, new RoutedEventArgs());
                    e.Handled = true;
                    break;

                case Key.Up:
                    // Up/Down are marked handled here, so only this code moves the grid selection.
                    MoverSelecao(-1);
                    e.Handled = true;
                    break;

                case Key.Down:
                    MoverSelecao(1);
                    e.Handled = true;
                    break;

                case Key.Escape:
                    BtnFechar_Click(btnFechar, new RoutedEventArgs());
                    e.Handled = true;
                    break;

                case Key.F1:
                    // F1 moves focus to the quantity box and selects its text, so the next digit
                    // replaces the value.
                    txtQuantidade.Focus();
                    txtQuantidade.SelectAll();
                    e.Handled = true;
                    break;
            }
        }

        private void MoverSelecao(int direcao)
        {
            int total = gridCreditos.Items.Count;
            if (total <= 0) return;
            int atual = gridCreditos.SelectedIndex;
            // With no selection (-1) this jumps to row 0; otherwise it clamps, so with 3 rows at
            // index 2, pressing Down stays at 2.
            int proximo = atual < 0 ? 0 : Math.Clamp(atual + direcao, 0, total - 1);
            gridCreditos.SelectedIndex = proximo;
            gridCreditos.ScrollIntoView(gridCreditos.SelectedItem);
        }

        private void GridCreditos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a selected data row changes the mask state; a cleared selection keeps the
            // previous unit and balance.
            if (gridCreditos.SelectedItem is not DataRowView dr) return;
            string unidade = dr["unidade"]?.ToString() ?? "UN";
            decimal saldo = Convert.ToDecimal(dr["saldo"]);
            unidadeQuantidadeSelecionada = QuantidadeFormatador.NormalizarUnidade(unidade);
            saldoQuantidadeSelecionada = saldo;
            lblUnidadeQuantidade.Text = unidadeQuantidadeSelecionada;
            decimal escala = UsaQuantidadeDecimal(unidadeQuantidadeSelecionada) ? 1000m : 1m;
            // The balance becomes the starting digits. Example: KG balance 2.5 gives "2500", and
            // UN balance 3 gives "3". Rounding after scaling drops anything finer than
            // thousandths.
            digitosQuantidade = Math.Round(saldo * escala, 0).ToString("0", CultureInfo.InvariantCulture);
            substituirQuantidade = true;
            // No beep here, because the value equals the balance and so is never above it.
            AtualizarQuantidadeMascarada(digitosQuantidade, emitirAviso: false);
            txtQuantidade.SelectAll();
        }

        private void TxtQuantidade_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Always marked handled, so the TextBox never inserts text itself; only the digits in
            // the input are used.
            e.Handled = true;
            string somenteNumeros = Regex.Replace(e.Text ?? string.Empty, "[^0-9]", string.Empty);
            if (string.IsNullOrEmpty(somenteNumeros)) return;
            // In replace mode, or when text is selected, entry starts again from zero before the
            // new digits are applied.
            if (substituirQuantidade || txtQuantidade.SelectionLength > 0)
            {
                digitosQuantidade = "0";
                substituirQuantidade = false;
            }

            foreach (char digito in somenteNumeros)
            {
                // Each digit is appended and then checked on its own. For KG, typing 1, 2, 5 gives
                // 0.001, 0.012, then 0.125. A digit that would pass the balance is rejected with a
                // beep and digitosQuantidade is left unchanged.
                string novosDigitos = digitosQuantidade == "0" ? digito.ToString() : digitosQuantidade + digito;
                AtualizarQuantidadeMascarada(novosDigitos);
            }
        }

        private void TxtQuantidade_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+A selects everything and turns on replace mode, so the next digit starts a new
            // value.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.A)
            {
                txtQuantidade.SelectAll();
                substituirQuantidade = true;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                e.Handled = true;
                // Delete, or Backspace over a selection, clears to zero. A plain Backspace drops
                // the last digit, so KG "1250" (1.250) becomes "125" (0.125).
                if (txtQuantidade.SelectionLength > 0 || e.Key == Key.Delete)
                    digitosQuantidade = "0";
                else if (digitosQuantidade.Length > 1)
                    digitosQuantidade = digitosQuantidade[..^1];
                else
                    digitosQuantidade = "0";
                // After an edit, later digits are appended instead of replacing the value.
                substituirQuantidade = false;
                AtualizarQuantidadeMascarada(digitosQuantidade, emitirAviso: false);
            }
        }

        private void AtualizarQuantidadeMascarada(string novosDigitos, bool emitirAviso = true)
        {
            // Removes non-digits and leading zeros; an empty result becomes "0".
            novosDigitos = Regex.Replace(novosDigitos ?? string.Empty, "[^0-9]", string.Empty).TrimStart('0');
            if (string.IsNullOrEmpty(novosDigitos)) novosDigitos = "0";
            // NumberStyles.None accepts plain digits only. If parsing fails, for example on a
            // digit string too long for decimal, the input is ignored.
            if (!decimal.TryParse(novosDigitos, NumberStyles.None, CultureInfo.InvariantCulture, out decimal valorBruto)) return;

            decimal escala = UsaQuantidadeDecimal(unidadeQuantidadeSelecionada) ? 1000m : 1m;
            decimal quantidade = valorBruto / escala;

            // A value above the balance leaves both the digits and the displayed text unchanged;
            // the beep sounds only for typed input.
            if (quantidade > saldoQuantidadeSelecionada)
            {
                if (emitirAviso) SystemSounds.Beep.Play();
                return;
            }

            digitosQuantidade = novosDigitos;
            txtQuantidade.Text = FormatarQuantidadePorUnidade(quantidade, unidadeQuantidadeSelecionada);
            // The caret is kept at the end and the selection cleared, so entry always continues
            // from the right.
            txtQuantidade.CaretIndex = txtQuantidade.Text.Length;
            txtQuantidade.SelectionLength = 0;
        }

        private void BtnRetirar_Click(object sender, RoutedEventArgs e)
        {
            if (gridCreditos.SelectedItem is not DataRowView dr)
            {
                MensagemBox.Show("Selecione um crédito para retirar.", "Créditos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The box holds N3/N0 text in the current culture, so that culture is tried first. The
            // fallback turns dots into commas and parses as pt-BR.
            if (!decimal.TryParse(txtQuantidade.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal quantidade))
            {
                if (!decimal.TryParse(txtQuantidade.Text.Replace(".", ","), NumberStyles.Number, new CultureInfo("pt-BR"), out quantidade))
                {
                    MensagemBox.Show("Informe uma quantidade válida.", "Créditos", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtQuantidade.Focus();
                    txtQuantidade.SelectAll();
                    return;
                }
            }
            // Rounded to thousandths; units other than KG are then floored to whole numbers.
            quantidade = Math.Round(quantidade, 3);

            // Id, balance, product and unit are read again from the selected row, so the check
            // uses that row's own balance and not the mask's fields.
            long idCredito = Convert.ToInt64(dr["id"]);
            decimal saldoAtual = Convert.ToDecimal(dr["saldo"]);
            string produto = dr["produto"]?.ToString() ?? "PRODUTO";
            string unidade = dr["unidade"]?.ToString() ?? "UN";
            if (!UsaQuantidadeDecimal(unidade)) quantidade = Math.Floor(quantidade);

            // Zero, negative, or above-balance quantities are rejected with the allowed maximum
            // shown.
            if (quantidade <= 0 || quantidade > saldoAtual)
            {
                MensagemBox.Show($"A quantidade deve ser maior que zero e no máximo {FormatarQuantidadePorUnidade(saldoAtual, unidade)}.", "Créditos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBoxResult confirmacao = MensagemBox.Show(
                $"Confirmar retirada do crédito?\n\nCliente: {nomeCliente}\nProduto: {produto}\nQuantidade: {FormatarQuantidadePorUnidade(quantidade, unidade)} {unidade}\n\nO estoque será baixado agora.",
                "Retirar crédito",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // Any answer other than No goes on with the withdrawal.
            if (confirmacao == MessageBoxResult.No) return;

            try
            {
                // The service performs the withdrawal. HouveRetirada is set before the reload and
                // the receipt step, so closing still reports true even if those steps fail.
                ClienteCreditoRetiradaResultado resultado = ClienteCreditoService.RetirarProduto(idCredito, quantidade, Sessao.NomeUsuario);
                HouveRetirada = true;
                CarregarCreditos();
                // Receipt errors are handled inside that method and are reported as a receipt
                // problem, not as a failed withdrawal.
                GerarComprovanteRetiradaWhatsApp(resultado);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao retirar crédito: " + ex.Message, "Créditos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void GerarComprovanteRetiradaWhatsApp(ClienteCreditoRetiradaResultado resultado)
        {
            try
            {
                CupomDanfeModel modelo = CriarModeloComprovanteRetirada(resultado);
                // The clipboard copy comes first, so the receipt image is available even when the
                // customer has no phone.
                CopiarComprovanteParaAreaTransferencia(modelo);

                string telefoneCliente = BuscarTelefoneClienteWhatsApp(resultado.IdCliente);
                string quantidade = QuantidadeFormatador.ComUnidade(resultado.QuantidadeRetirada, resultado.Unidade);
                string saldo = QuantidadeFormatador.ComUnidade(resultado.SaldoApos, resultado.Unidade);

                if (!string.IsNullOrWhiteSpace(telefoneCliente))
                {
                    string nome = string.IsNullOrWhiteSpace(nomeCliente) ? "Cliente" : nomeCliente.Trim();
                    string mensagem = $"Olá {nome}! Segue o comprovante da retirada do produto guardado.\n\n" +
                                      $"Produto: {resultado.Produto}\n" +
                                      $"Retirado agora: {quantidade}\n" +
                                      $"Saldo restante: {saldo}";
                    // The message is URL-encoded; the phone is already reduced to digits with a
                    // country code by BuscarTelefoneClienteWhatsApp.
                    string url = "https://api.whatsapp.com/send?phone=" + telefoneCliente + "&text=" + Uri.EscapeDataString(mensagem);

                    MessageBoxResult resposta = MensagemBox.Show(
                        "Comprovante copiado para a área de transferência.\n\n" +
                        "No WhatsApp, clique na conversa e pressione CTRL+V para colar a imagem do comprovante.\n\n" +
                        "Abrir WhatsApp agora?",
                        "Comprovante copiado",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    // Any answer other than No opens the URL through the shell, which hands it to
                    // the system's default handler.
                    if (resposta != MessageBoxResult.No)
                    {
                        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                    }
                }
                else
                {
                    MensagemBox.Show("Retirada registrada com sucesso. O comprovante foi copiado, mas o cliente não possui telefone cadastrado para WhatsApp.", "Créditos", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Retirada registrada, mas não foi possível gerar o comprovante para WhatsApp: " + ex.Message, "Créditos", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private CupomDanfeModel CriarModeloComprovanteRetirada(ClienteCreditoRetiradaResultado resultado)
        {
            (string empresa, string cnpj, string ie, string endereco, string cidadeUf) = CarregarDadosEmpresaCupom();
            // Total is quantity times unit price rounded to cents, e.g. 1.250 × 8.00 = 10.00.
            decimal total = Math.Round(resultado.QuantidadeRetirada * resultado.ValorUnitario, 2);

            CupomDanfeModel modelo = new()
            {
                Empresa = empresa,
                Cnpj = cnpj,
                InscricaoEstadual = ie,
                Endereco = endereco,
                CidadeUf = cidadeUf,
                DocumentoTitulo = "COMPROVANTE DE RETIRADA",
                SecaoItensTitulo = "PRODUTO RETIRADO",
                NumeroDocumento = resultado.IdVendaOrigem > 0 ? resultado.IdVendaOrigem.ToString("D6") : resultado.IdCredito.ToString("D6"),
                Serie = "CRED",
                DataHoraDocumento = DateTime.Now,
                FaixaStatus = "*** CREDITO DE PRODUTO ***",
                ValorProdutos = total,
                ValorTotal = total,
                ConsumidorNome = string.IsNullOrWhiteSpace(nomeCliente) ? "NAO IDENTIFICADO" : nomeCliente.Trim().ToUpperInvariant(),
                RodapeLivre = "Retirada sem nova entrada de dinheiro no caixa."
            };

            modelo.DocumentoSubtitulos.Add("Produto pago anteriormente e retirado agora");
            modelo.DocumentoSubtitulos.Add("Retirado: " + QuantidadeFormatador.ComUnidade(resultado.QuantidadeRetirada, resultado.Unidade));
            modelo.DocumentoSubtitulos.Add("Saldo restante: " + QuantidadeFormatador.ComUnidade(resultado.SaldoApos, resultado.Unidade));
            modelo.Itens.Add(new CupomDanfeItem
            {
                Codigo = resultado.IdProduto.ToString("000"),
                Descricao = resultado.Produto,
                Quantidade = resultado.QuantidadeRetirada,
                Unidade = resultado.Unidade,
                ValorUnitario = resultado.ValorUnitario,
                ValorTotal = total
            });
            modelo.QuantidadeTotalItens = 1;
            // A payment line is added only when the total is positive.
            if (total > 0)
            {
                modelo.Pagamentos.Add(new CupomDanfePagamento { Descricao = "Credito produto", Valor = total });
            }

            return modelo;
        }

        private static void CopiarComprovanteParaAreaTransferencia(CupomDanfeModel modelo)
        {
            using System.Drawing.Bitmap imagem = ThermalPrintHelper.RenderDrawnReceiptBitmapForSharing(
                ThermalPrintHelper.GetConfiguredPaperWidth(),
                g => CupomDanfeLayout.Draw(g, modelo, ThermalPrintHelper.IsCompactReceipt(), true));
            using var ms = new System.IO.MemoryStream();
            imagem.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // The stream is rewound before decoding; OnLoad reads it fully right away, so
            // disposing the stream afterwards does not affect the image.
            ms.Position = 0;
            var bi = System.Windows.Media.Imaging.BitmapFrame.Create(ms, System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            System.Windows.Clipboard.SetImage(bi);
        }

        private static (string empresa, string cnpj, string ie, string endereco, string cidadeUf) CarregarDadosEmpresaCupom()
        {
            Conexao conexao = new();
            try
            {
                conexao.AbrirConexao();
                // Only the first row of config_fiscal is used for the receipt header.
                const string sql = "SELECT nome_fantasia, cnpj, inscricao_estadual, logradouro, numero, bairro, cidade, uf FROM config_fiscal LIMIT 1";
                using MySqlCommand comando = new(sql, conexao.con);
                using MySqlDataReader reader = comando.ExecuteReader();
                if (reader.Read())
                {
                    string empresa = reader["nome_fantasia"]?.ToString()?.ToUpperInvariant() ?? "SELVINIA GESTOR";
                    // Address and city/UF are built by plain interpolation of the column values.
                    string endereco = $"{reader["logradouro"]}, {reader["numero"]} - {reader["bairro"]}";
                    string cidadeUf = $"{reader["cidade"]} / {reader["uf"]}";
                    return (empresa, reader["cnpj"]?.ToString() ?? string.Empty, reader["inscricao_estadual"]?.ToString() ?? string.Empty, endereco, cidadeUf);
                }
            }
            catch
            {
                // Dados da empresa são apenas cabeçalho do comprovante; se falhar, usa padrão.
            }
            finally
            {
                // The connection is closed on every path, including the early return from inside
                // the try.
                conexao.FecharConexao();
            }

            // Returned when there is no config row or the query fails.
            return ("SELVINIA GESTOR", string.Empty, string.Empty, string.Empty, string.Empty);
        }

        private static string BuscarTelefoneClienteWhatsApp(int idCliente)
        {
            // A non-positive id returns no phone without querying.
            if (idCliente <= 0) return string.Empty;
            Conexao conexao = new();
            try
            {
                conexao.AbrirConexao();
                using MySqlCommand comando = new("SELECT telefone FROM cliente WHERE id = @id LIMIT 1", conexao.con);
                comando.Parameters.AddWithValue("@id", idCliente);
                string telefone = Regex.Replace(comando.ExecuteScalar()?.ToString() ?? string.Empty, "[^\\d]", "");
                int totalDigitos = telefone.Length;
                // Ten- or eleven-digit numbers get the 55 country code, so "(11) 98765-4321"
                // becomes "5511987654321". Fewer than ten digits give an empty result; twelve or
                // more are kept as they are.
                if (totalDigitos == 10 || totalDigitos == 11)
                {
                    telefone = "55" + telefone;
                }
                return telefone.Length >= 10 ? telefone : string.Empty;
            }
            catch
            {
                // Any failure is treated as having no phone.
                return string.Empty;
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e)
        {
            // The dialog result is true only if at least one withdrawal succeeded while the window
            // was open.
            DialogResult = HouveRetirada;
            Close();
        }

        private static bool UsaQuantidadeDecimal(string unidade)
        {
            // Only KG, in any letter case, is treated as a fractional unit.
            return string.Equals(unidade, "KG", StringComparison.OrdinalIgnoreCase);
        }

        private static string FormatarQuantidadePorUnidade(decimal quantidade, string unidade)
        {
            // KG shows three decimals in the current culture; other units are floored and shown
            // with none.
            return UsaQuantidadeDecimal(unidade)
                ? quantidade.ToString("N3")
                : Math.Floor(quantidade).ToString("N0");
        }
    }
}
