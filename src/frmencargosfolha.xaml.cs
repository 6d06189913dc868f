/*
 * Lists payroll charges by competência and lets the user record the official DARF guide for one of
 * them. Each load, button press or F5 opens the shared connection, has EncargosFolhaService
 * recalculate every competência, binds the list to the grid and closes the connection. Selecting a
 * row fills the detail fields and stores its ids in two fields. The save and open-payable buttons
 * read those ids. Saving the guide produces a pending payable, whose id becomes the selected
 * payable until the list is reloaded.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmEncargosFolha : Window
    {
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Zero means no row is selected, and btnSalvarGuia_Click does nothing in that state.
        /// </summary>
        private long encargoIdSelecionado;
        /// <summary>
        /// Null when the row has no conta_pagar_id. It drives whether btnAbrirConta is enabled.
        /// </summary>
        private long? contaIdSelecionada;

        public FrmEncargosFolha()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RecalcularEListar(false);
        }

        private void RecalcularEListar(bool exibirMensagem)
        {
            try
            {
                con.AbrirConexao();
                // Recalculation runs before listing so the grid shows the updated totals. The
                // returned count is used only in the optional message.
                int alteradas = EncargosFolhaService.AtualizarTodasCompetencias(con.con);
                gridEncargos.ItemsSource = EncargosFolhaService.Listar(con.con).DefaultView;
                // Selecting the first row raises SelectionChanged, which fills the detail panel
                // from that row.
                if (gridEncargos.Items.Count > 0) gridEncargos.SelectedIndex = 0;
                if (exibirMensagem)
                {
                    MensagemBox.Show($"Encargos recalculados em {alteradas} competência(s).\n\nOs valores internos devem ser conferidos com a guia oficial da DCTFWeb.",
                        "Encargos da folha", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged before the message is shown. The finally block still
                // closes the connection.
                ErroTecnicoService.Registrar("FrmEncargosFolha.RecalcularEListar", ex);
                MensagemBox.Show("Não foi possível carregar os encargos da folha: " + ex.Message, "Encargos da folha", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        private void gridEncargos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Anything other than a data row clears the fields and ids, which disables both
            // buttons.
            if (gridEncargos.SelectedItem is not DataRowView row) { LimparSelecao(); return; }
            encargoIdSelecionado = Convert.ToInt64(row["id"]);
            contaIdSelecionada = row["conta_pagar_id"] == DBNull.Value ? null : Convert.ToInt64(row["conta_pagar_id"]);

            txtCompetencia.Text = row["competencia"]?.ToString() ?? string.Empty;
            // The value is shown without a currency symbol so the user can edit it and TryDecimal
            // can parse it back.
            txtValorDarf.Text = MoedaSemSimbolo(Decimal(row, "valor_darf"));
            dtpVencimento.SelectedDate = row["vencimento_darf"] == DBNull.Value ? default(DateTime?) : Convert.ToDateTime(row["vencimento_darf"]);
            txtNumeroGuia.Text = row["numero_guia"]?.ToString() ?? string.Empty;
            txtObservacao.Text = row["observacao"]?.ToString() ?? string.Empty;

            decimal inssFunc = Decimal(row, "inss_funcionarios");
            // The company INSS figure adds inss_patronal and rat_fap. For example, 1000.00 + 60.00
            // displays as 1060.00 in the current culture's currency format.
            decimal inssEmp = Decimal(row, "inss_patronal") + Decimal(row, "rat_fap");
            lblInssFuncionarios.Text = inssFunc.ToString("C2");
            lblInssEmpresa.Text = inssEmp.ToString("C2");
            lblTotalCalculado.Text = Decimal(row, "total_previdenciario_calculado").ToString("C2");
            lblFgts.Text = Decimal(row, "fgts").ToString("C2");
            lblIrrf.Text = Decimal(row, "irrf").ToString("C2");

            // The status is compared case-insensitively. A paid row locks saving and editing, but
            // the payable can still be opened if one is linked.
            bool pago = (row["situacao"]?.ToString()?.ToUpperInvariant() ?? string.Empty) == "PAGO";
            btnSalvarGuia.IsEnabled = !pago;
            btnAbrirConta.IsEnabled = contaIdSelecionada.HasValue;
            txtValorDarf.IsEnabled = !pago;
            dtpVencimento.IsEnabled = !pago;
            txtNumeroGuia.IsEnabled = !pago;
            txtObservacao.IsEnabled = !pago;
        }

        private void btnRecalcular_Click(object sender, RoutedEventArgs e)
        {
            RecalcularEListar(true);
        }

        private void btnSalvarGuia_Click(object sender, RoutedEventArgs e)
        {
            if (encargoIdSelecionado <= 0) return;
            // Unparsable, zero and negative values are all rejected before any database work.
            if (!TryDecimal(txtValorDarf.Text, out decimal valorDarf) || valorDarf <= 0)
            {
                MensagemBox.Show("Informe o valor oficial da guia DARF.", "Guia DARF", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValorDarf.Focus();
                return;
            }
            if (!dtpVencimento.SelectedDate.HasValue)
            {
                MensagemBox.Show("Informe o vencimento que consta na guia.", "Guia DARF", MessageBoxButton.OK, MessageBoxImage.Warning);
                dtpVencimento.Focus();
                return;
            }

            try
            {
                con.AbrirConexao();
                // The service returns the id of the generated payable. Storing it lets
                // btnAbrirConta open that payable straight away.
                long contaId = EncargosFolhaService.SalvarGuiaEGerarConta(
                    con.con,
                    encargoIdSelecionado,
                    valorDarf,
                    dtpVencimento.SelectedDate.Value,
                    txtNumeroGuia.Text,
                    txtObservacao.Text,
                    Sessao.NomeUsuario ?? string.Empty);

                contaIdSelecionada = contaId;
                // Asks the dashboard to refresh because a new payable now exists.
                DashboardAtualizacaoService.SolicitarAtualizacao();
                MensagemBox.Show("Guia salva e conta pendente gerada no Contas a Pagar.", "Encargos da folha", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmEncargosFolha.SalvarGuia", ex);
                MensagemBox.Show(ex.Message, "Encargos da folha", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
            // This runs after the finally block whether the save succeeded or failed. It reloads
            // the grid and selects the first row again, so the fields and ids are reread from the
            // data.
            RecalcularEListar(false);
        }

        private void btnAbrirConta_Click(object sender, RoutedEventArgs e)
        {
            if (!contaIdSelecionada.HasValue) return;
            // A denied permission stops the call before the payable window is created.
            if (!PermissaoService.Exigir("contas_pagar", "Abrir Contas a Pagar")) return;
            FrmContasPagar f = new FrmContasPagar((int)contaIdSelecionada.Value)
            {
                Owner = this
            };
            App.PrepararJanelaAntesDeMostrar(f);
            f.ShowDialog();
            // Reloads after the modal dialog closes, because the payable may have been paid or
            // changed there.
            RecalcularEListar(false);
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window. F5 recalculates and, unlike the load, shows the count
            // message.
            if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
            if (e.Key == Key.F5) { RecalcularEListar(true); e.Handled = true; }
        }

        private void LimparSelecao()
        {
            encargoIdSelecionado = 0;
            contaIdSelecionada = null;
            txtCompetencia.Clear();
            txtValorDarf.Clear();
            dtpVencimento.SelectedDate = null;
            txtNumeroGuia.Clear();
            txtObservacao.Clear();
            // These are fixed text rather than culture formatting, so they keep the Brazilian form
            // in any culture.
            lblInssFuncionarios.Text = "R$ 0,00";
            lblInssEmpresa.Text = "R$ 0,00";
            lblTotalCalculado.Text = "R$ 0,00";
            lblFgts.Text = "R$ 0,00";
            lblIrrf.Text = "R$ 0,00";
            btnSalvarGuia.IsEnabled = false;
            btnAbrirConta.IsEnabled = false;
        }

        private static decimal Decimal(DataRowView row, string column)
        {
            // Database nulls become zero, so a missing value displays as 0.00 instead of throwing.
            return row[column] == DBNull.Value ? 0m : Convert.ToDecimal(row[column]);
        }

        private static string MoedaSemSimbolo(decimal valor)
        {
            return valor.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        }

        private static bool TryDecimal(string texto, out decimal valor)
        {
            // Text that the current culture cannot parse gets a second attempt with pt-BR
            // separators (dot for thousands, comma for decimals).
            return decimal.TryParse(texto, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out valor)
                || decimal.TryParse(texto, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out valor);
        }
    }
}
