/*
 * Manages an employee's payroll inside the employee window: which pay frequency applies, which
 * period is selected, a dialog for recording occurrences and payments, and PDF payslips. Picking a
 * reference date turns it into a period key and selects it in the period combo.
 * AbrirModalMovimento moves the shared movement form into a temporary dialog and puts it back when
 * the dialog closes. ConfirmarModalMovimento records the entry, closes the dialog and, when a
 * period is being closed, saves a payslip PDF. The fields modalMovimento, idSelecionado and the
 * carregando/atualizando flags are shared guards that stop handlers from running during loads or
 * while a dialog is open.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using QuestPDF.Fluent;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using Clipboard = System.Windows.Clipboard;

namespace Pdv_2._0
{
    public partial class FrmFuncionario : Window
    {
        private const int DiasAntecedenciaPagamento = 2;
        /// <summary>
        /// Non-null only while the movement dialog is open. It blocks a second dialog and makes the
        /// register button confirm the dialog instead of starting a new entry.
        /// </summary>
        Window modalMovimento;
        /// <summary>
        /// Read right after RegistrarMovimento runs; a value of zero or less is taken to mean
        /// nothing was recorded.
        /// </summary>
        long ultimoMovimentoRegistrado;
        /// <summary>
        /// When set, dpReferenciaFolha_SelectedDateChanged returns at once, so the date can be set
        /// from code without re-selecting a period.
        /// </summary>
        bool atualizandoReferenciaFolha;

        // ── CAMPOS ────────────────────────────────────
        private readonly Conexao con = new();
        MySqlCommand cmd;
        private readonly CultureInfo cultura =
            CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Empty means no employee is selected, and several handlers below return early in that
        /// case.
        /// </summary>
        private string idSelecionado = string.Empty;
        private string caminhoFoto = string.Empty;
        private bool alterouImagem;
        private bool carregandoCampos;
        private bool operacaoEmAndamento;
        private bool formatandoCep;
        private bool formatandoMoeda;
        private bool formatandoData;
        private bool formatandoCompetencia;
        private string formaPagamentoRecorrente = "DINHEIRO";
        private bool pagamentoRecorrenteAtivo;
        private bool atualizandoBotaoRecorrencia;
        private bool atualizandoMovimentos;
        private bool carregandoCompetencias;
        /// <summary>
        /// FimPeriodo and ValidarQuantidadeAvulso compare this against "MENSAL", "SEMANAL" and
        /// "AVULSO"; any value other than the last two is treated as monthly.
        /// </summary>
        private string periodicidadePagamento = "MENSAL";
        private string modoSalarioBase = "PERIODO";
        private string competenciaPagamentoAtual = string.Empty;
        private int diaSemanaPagamento = (int)DayOfWeek.Friday;
        private readonly ModuloFuncionario moduloInicial;
        /// <summary>
        /// ConfirmarModalMovimento copies this before registering and only creates the payslip PDF
        /// when it was set.
        /// </summary>
        private bool fechamentoCompetenciaPreparado;
        private CancellationTokenSource consultaCepCancellation;
        private string ultimoCepConsultado = string.Empty;

        public FrmFuncionario()
        {
            InitializeComponent();
            OrganizarBotoesFinanceirosNoRodape();
        }

        /// <summary>
        /// Parses with pt-BR rules, so "2,5" gives 2.5. Empty, unreadable, zero or negative text
        /// all fall back to 1.
        /// </summary>
        private decimal QuantidadeAvulso()
        {
            return decimal.TryParse(txtQuantidadeAvulso.Text, NumberStyles.Number, cultura, out decimal quantidade) && quantidade > 0
                ? quantidade
                : 1;
        }

        /// <summary>
        /// Only checked for one-off pay; the other frequencies always pass. On failure it shows a
        /// message and moves focus to the quantity box.
        /// </summary>
        private bool ValidarQuantidadeAvulso()
        {
            if (periodicidadePagamento != "AVULSO") return true;
            if (decimal.TryParse(txtQuantidadeAvulso.Text, NumberStyles.Number, cultura, out decimal quantidade) && quantidade > 0) return true;
            MensagemBox.Show("Informe a quantidade de diárias ou horas do serviço, maior que zero.", "Quantidade inválida");
            txtQuantidadeAvulso.Focus();
            return false;
        }

        private void txtQuantidadeAvulso_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!carregandoCampos && !string.IsNullOrEmpty(idSelecionado) && ValidarQuantidadeAvulso())
                AtualizarResumoFinanceiro();
        }

        /// <summary>
        /// Trims and uppercases the text, so " semanal " gives SEMANAL. Any unrecognised text, such
        /// as "QUINZENAL", becomes MENSAL.
        /// </summary>
        private static string NormalizarFrequencia(string valor) => valor.Trim().ToUpperInvariant() switch
        {
            "SEMANAL" => "SEMANAL",
            "AVULSO" => "AVULSO",
            _ => "MENSAL"
        };

        /// <summary>
        /// Removes the "AVULSO " prefix and then requires an exact dd/MM/yyyy date in pt-BR. Any
        /// other shape of key returns false.
        /// </summary>
        private static bool TryDataAvulso(string competencia, out DateTime data)
        {
            return DateTime.TryParseExact(
                competencia.Replace("AVULSO ", ""),
                "dd/MM/yyyy",
                CultureInfo.GetCultureInfo("pt-BR"),
                DateTimeStyles.None,
                out data);
        }

        /// <summary>
        /// For one-off pay the period ends on the reference day itself. For weekly pay it is the
        /// Sunday of the ISO week, which runs Monday to Sunday; ISO week-year is used so
        /// late-December days that belong to week 1 stay in that week. Otherwise it is the month's
        /// last day, e.g. day 30 for a 30-day month.
        /// </summary>
        private DateTime FimPeriodo(DateTime referencia) => periodicidadePagamento switch
        {
            "AVULSO" => referencia.Date,
            "SEMANAL" => ISOWeek.ToDateTime(
                ISOWeek.GetYear(referencia),
                ISOWeek.GetWeekOfYear(referencia),
                DayOfWeek.Sunday),
            _ => new DateTime(referencia.Year, referencia.Month, DateTime.DaysInMonth(referencia.Year, referencia.Month))
        };

        private void AplicarFiltroFrequencia(DataView dados)
        {
            string filtro = TextoCombo(cbFiltroFrequenciaFolha, "TODOS");
            dados.RowFilter = filtro == "TODOS" ? "" : "periodicidade_pagamento = '" + NormalizarFrequencia(filtro) + "'";
        }

        private void cbFiltroFrequenciaFolha_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored before the window loads and while fields are being filled, when the grid may
            // not hold its final view yet.
            if (!IsLoaded || carregandoCampos) return;
            if (grid.ItemsSource is DataView dados) AplicarFiltroFrequencia(dados);
        }

        private void dpReferenciaFolha_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (atualizandoReferenciaFolha || !IsLoaded || string.IsNullOrEmpty(idSelecionado) || !dpReferenciaFolha.SelectedDate.HasValue) return;

            // The quantity goes back to 1 whenever the reference date changes, so an earlier
            // one-off quantity is not reused for the new period.
            string competencia = GerarCompetenciaPagamento(dpReferenciaFolha.SelectedDate.Value);
            txtQuantidadeAvulso.Text = "1";

            // LastOrDefault picks the latest matching entry when the same key appears more than
            // once.
            CompetenciaFiltroItem item = cbFiltroCompetencia.Items
                .OfType<CompetenciaFiltroItem>()
                .LastOrDefault(c => c.Valor == competencia);

            // A key that is not in the list yet is added with its display text, so any date can be
            // chosen, not only periods already listed.
            if (item == null)
            {
                item = new CompetenciaFiltroItem(competencia, FormatarCompetenciaExibicao(competencia));
                cbFiltroCompetencia.Items.Add(item);
            }

            cbFiltroCompetencia.SelectedItem = item;
        }

        /// <summary>
        /// Builds a dialog around painelFormularioMovimento in one of three modes: closing a period
        /// (fechamento), partial payment (parcial), or a plain occurrence. resumo only adds a
        /// breakdown text block at the top.
        /// </summary>
        void AbrirModalMovimento(bool fechamento, bool parcial = false, SalarioFuncionarioService.CalculoSalario resumo = null)
        {
            if (string.IsNullOrEmpty(idSelecionado) || modalMovimento != null) return;
            if (fechamento || parcial) SelecionarComboPorTexto(cbTipoMovimento, "PAGAMENTO");
            // The panel's parent and index are saved so the finally block can put it back in
            // exactly the same place.
            var pai = (Panel)painelFormularioMovimento.Parent; int posicao = pai.Children.IndexOf(painelFormularioMovimento);
            pai.Children.Remove(painelFormularioMovimento);
            // Shares this window's Resources so the moved panel keeps its styles. Width is at most
            // 1040 and never wider than the work area minus 40.
            var janela = new Window { Owner = this, Title = fechamento ? "Fechar Período / Pagar" : parcial ? "Pagamento parcial" : "Lançar Ocorrência", Width = Math.Min(1040, SystemParameters.WorkArea.Width - 40), MaxHeight = SystemParameters.WorkArea.Height - 40, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = AppTemaService.Brush("#F1F5F9"), Resources = Resources };
            modalMovimento = janela;
            var conteudo = new StackPanel { Margin = new Thickness(18) };
            conteudo.Children.Add(new TextBlock { Text = txtNome.Text, FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
            if (resumo != null) conteudo.Children.Add(new TextBlock { Text = $"Apuração: {txtCompetencia.Text}\nBase: {Moeda(resumo.SalarioBase)}   + Acréscimos: {Moeda(resumo.Proventos)}\nVales: {Moeda(resumo.Vales)}   • Faltas e outros: {Moeda(resumo.OutrosDescontos)}\nINSS: {Moeda(resumo.Inss)}   • IRRF: {Moeda(resumo.Irrf)}   • Demais descontos: {Moeda(resumo.Pensao + resumo.ValeTransporte + resumo.DescontosFacultativos)}\nLÍQUIDO A PAGAR: {txtValorMovimento.Text}", FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
            painelFormularioMovimento.Visibility = Visibility.Visible;
            conteudo.Children.Add(painelFormularioMovimento);
            // The hours calculator is offered only for plain occurrences, never in the payment
            // modes.
            if (!fechamento && !parcial)
            {
                var horas = new TextBox { Width = 75, Text = "0", Margin = new Thickness(6, 0, 12, 0) }; var taxa = new TextBox { Width = 100, Text = "0,00", Margin = new Thickness(6, 0, 12, 0) };
                var converter = new Button { Content = "Calcular valor", Width = 130, Height = 32 };
                var caixaHoras = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
                var orientacaoHoras = new TextBlock { Text = "Cálculo por horas — disponível somente para FALTA, ATRASO ou HORA EXTRA. Não se aplica a vale.", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 7) };
                // Hooked to the shared type combo and run once right away, so the hours row starts
                // enabled or dimmed to match the current type.
                var linhaHoras = new StackPanel { Orientation = Orientation.Horizontal }; linhaHoras.Children.Add(new TextBlock { Text = "Horas:", VerticalAlignment = VerticalAlignment.Center }); linhaHoras.Children.Add(horas); linhaHoras.Children.Add(new TextBlock { Text = "Valor por hora (R$):", VerticalAlignment = VerticalAlignment.Center }); linhaHoras.Children.Add(taxa); linhaHoras.Children.Add(converter); caixaHoras.Children.Add(orientacaoHoras); caixaHoras.Children.Add(linhaHoras); SelectionChangedEventHandler atualizarDisponibilidadeHoras = (_, _) => { var t = NormalizarTipoMovimento(TextoCombo(cbTipoMovimento, "")); var disponivel = t == "FALTA" || t == "ATRASO" || t == "HORA EXTRA"; horas.IsEnabled = disponivel; taxa.IsEnabled = disponivel; converter.IsEnabled = disponivel; linhaHoras.Opacity = disponivel ? 1 : .55; orientacaoHoras.Text = disponivel ? "Cálculo opcional: informe as horas e o valor por hora para preencher automaticamente o valor do lançamento." : "Cálculo por horas indisponível para este tipo. Use somente em FALTA, ATRASO ou HORA EXTRA; não se aplica a vale."; }; cbTipoMovimento.SelectionChanged += atualizarDisponibilidadeHoras; atualizarDisponibilidadeHoras(cbTipoMovimento, null);
                // Value is hours times rate, rounded to 2 places away from zero: 2 hours at 15,50
                // gives 31,00, and the description becomes e.g. "FALTA: 2 H X" plus the formatted
                // rate.
                converter.Click += (_, _) => { var t = NormalizarTipoMovimento(TextoCombo(cbTipoMovimento, "")); if (t != "FALTA" && t != "ATRASO" && t != "HORA EXTRA") { MensagemBox.Show("O cálculo por horas se aplica a falta, atraso ou hora extra.", "Horas"); return; } if (!TryParseValor(horas.Text, out decimal qtd) || qtd <= 0 || !TryParseValor(taxa.Text, out decimal vlr) || vlr <= 0) { MensagemBox.Show("Informe as horas e o valor por hora, ambos maiores que zero.", "Horas"); return; } txtValorMovimento.Text = Math.Round(qtd * vlr, 2, MidpointRounding.AwayFromZero).ToString("N2", cultura); txtDescricaoMovimento.Text = $"{TextoCombo(cbTipoMovimento, "")}: {qtd} H X {Moeda(vlr)}"; };
                conteudo.Children.Add(caixaHoras);
                // The combo outlives the dialog, so the handler is removed on close; otherwise one
                // more handler would pile up each time the dialog opens.
                janela.Closed += (_, _) => cbTipoMovimento.SelectionChanged -= atualizarDisponibilidadeHoras;
            }
            // When closing a period the net value is read-only and the type is fixed; a partial
            // payment keeps the value editable.
            cbTipoMovimento.IsEnabled = !fechamento && !parcial; txtValorMovimento.IsReadOnly = fechamento; btnLimparMovimento.Visibility = fechamento || parcial ? Visibility.Collapsed : Visibility.Visible;
            // PAGAMENTO is hidden from the type list for occurrences and shown only in the two
            // payment modes.
            foreach (var item in cbTipoMovimento.Items.OfType<ComboBoxItem>()) if (item.Content?.ToString() == "PAGAMENTO") item.Visibility = fechamento || parcial ? Visibility.Visible : Visibility.Collapsed;
            AtualizarOrientacaoMovimento();
            var cancelar = new Button { Content = "Cancelar", Height = 36, Width = 120, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            cancelar.Click += (_, _) => janela.Close(); conteudo.Children.Add(cancelar);
            janela.Content = new ScrollViewer { Content = conteudo, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Esc closes the dialog and F8 confirms it, both marked handled so the owner window
            // does not also react.
            janela.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { janela.Close(); e.Handled = true; } else if (e.Key == Key.F8) { ConfirmarModalMovimento(); e.Handled = true; } };
            // The finally block runs even if the dialog throws. It returns the panel to its
            // parent, restores the controls, clears modalMovimento and calls LimparMovimento.
            try { janela.ShowDialog(); }
            finally { conteudo.Children.Remove(painelFormularioMovimento); painelFormularioMovimento.Visibility = Visibility.Collapsed; pai.Children.Insert(posicao, painelFormularioMovimento); cbTipoMovimento.IsEnabled = true; txtValorMovimento.IsReadOnly = false; btnLimparMovimento.Visibility = Visibility.Visible; modalMovimento = null; LimparMovimento(); }
        }

        private void btnRegistrarMovimento_Click(object sender, RoutedEventArgs e)
        {
            // While a dialog is open the button confirms it; otherwise it starts a new entry
            // through btnNovoVale_Click.
            if (modalMovimento != null) ConfirmarModalMovimento();
            else btnNovoVale_Click(sender, e);
        }

        private void ConfirmarModalMovimento()
        {
            // Captured before RegistrarMovimento runs, so the PDF step depends on the mode in
            // effect when the user confirmed.
            bool emFechamento = fechamentoCompetenciaPreparado;
            RegistrarMovimento(btnRegistrarMovimento, new RoutedEventArgs());
            long movimentoConfirmado = ultimoMovimentoRegistrado;
            if (movimentoConfirmado <= 0) return;
            modalMovimento?.Close();
            if (!emFechamento) return;
            // The list is reloaded so the new payment row can be found by id and used as the
            // payslip source.
            ListarMovimentos();
            if (SelecionarMovimentoNaGrid(movimentoConfirmado) &&
                gridMovimentos.SelectedItem is DataRowView pagamento)
            {
                // A PDF failure does not undo the payment; the message tells the user how to
                // create the payslip again.
                try
                {
                    string caminho = SalvarHoleritePdf(pagamento);
                    MensagemBox.Show(
                        "Pagamento confirmado. Holerite salvo em:\n" + caminho + "\n\nUse Recibo / Holerite para imprimir.",
                        "Holerite PDF");
                }
                catch (Exception holeriteEx)
                {
                    MensagemBox.Show(
                        "O pagamento foi confirmado, mas o PDF não pôde ser salvo.\nSelecione o pagamento e use Recibo / Holerite para gerar novamente.\n\n" + holeriteEx.Message,
                        "Holerite PDF");
                }
            }
        }

        /// <summary>
        /// Draws the payslip as an image, encodes it as PNG and places it on a single A4 page with
        /// a 15-point margin, scaled to fit. It returns the path that was written.
        /// </summary>
        private string SalvarHoleritePdf(DataRowView movimento, string destino = null)
        {
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SelviNia Gestor", "Holerites");
            Directory.CreateDirectory(pasta);
            // A given destino replaces the default name, which is built from the movement's id
            // inside a fixed subfolder of the user's Documents folder.
            string arquivo = destino ?? Path.Combine(pasta, "Holerite-" + TextoMovimento(movimento, "id") + ".pdf");
            using var imagem = CriarImagemHoleritePagamento(movimento);
            using var ms = new MemoryStream();
            imagem.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // The QuestPDF license type is set before the document is built.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
            QuestPDF.Fluent.Document.Create(documento => documento.Page(pagina =>
            {
                pagina.Size(QuestPDF.Helpers.PageSizes.A4);
                pagina.Margin(15);
                pagina.Content().Image(ms.ToArray()).FitArea();
            })).GeneratePdf(arquivo);
            return arquivo;
        }
    }
}
