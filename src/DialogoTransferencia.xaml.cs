/*
 * The constructor offers every given account except the origin. Transferir_Click requires a
 * destination and a positive amount, then exposes Destino, Valor, Forma and Descricao with
 * DialogResult true.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    /// <summary>
    /// Form of FrmContasFinanceiras for a transfer from the selected account to another active
    /// one; the balance check and the two ledger entries stay with the caller.
    /// </summary>
    public partial class DialogoTransferencia : Window
    {
        private readonly ContaFinanceiraService.ContaItem origem;

        public ContaFinanceiraService.ContaItem Destino { get; private set; } = null!;
        public decimal Valor { get; private set; }
        public string Forma { get; private set; } = string.Empty;
        public string Descricao { get; private set; } = string.Empty;

        public DialogoTransferencia(ContaFinanceiraService.ContaItem origem, List<ContaFinanceiraService.ContaItem> contas)
        {
            InitializeComponent();
            this.origem = origem;
            lblOrigem.Text = origem.Exibicao;
            // Filtering by Id keeps the origin out of the list, so Destino can never be the source
            // account.
            cbDestino.ItemsSource = contas.Where(c => c.Id != origem.Id).ToList();
            cbForma.ItemsSource = new[] { "TRANSFERÊNCIA", "PIX", "DINHEIRO", "OUTRA FORMA" };
            cbForma.SelectedIndex = 0;
            Loaded += (_, _) => cbDestino.Focus();
        }

        private void Transferir_Click(object sender, RoutedEventArgs e)
        {
            if (cbDestino.SelectedItem is not ContaFinanceiraService.ContaItem destino)
            {
                MensagemBox.Show("Selecione a conta de destino.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                cbDestino.Focus();
                return;
            }

            string texto = txtValor.Text.Replace("R$", string.Empty).Trim();
            // Parsing works as in DialogoFinanceiro: "1.000,50" gives 1000.50. Zero, negatives and
            // unreadable text are refused.
            if (!decimal.TryParse(texto, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out decimal valor) || valor <= 0)
            {
                MensagemBox.Show("Informe um valor maior que zero.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValor.Focus();
                txtValor.SelectAll();
                return;
            }

            Destino = destino;
            // The amount is rounded to two decimals, with midpoint-to-even.
            Valor = Math.Round(valor, 2);
            Forma = (cbForma.Text ?? string.Empty).Trim();
            // A blank description gets a default naming both accounts, for example "TRANSFERÊNCIA
            // Caixa → Banco".
            Descricao = string.IsNullOrWhiteSpace(txtDescricao.Text)
                ? $"TRANSFERÊNCIA {origem.Nome} → {destino.Nome}"
                : txtDescricao.Text.Trim();
            DialogResult = true;
        }
    }
}
