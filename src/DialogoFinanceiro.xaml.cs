/*
 * One window serves two forms. The constructor switches the panels, labels and combo lists for the
 * mode. Salvar_Click checks the name and amount, then copies the trimmed fields into the read-only
 * properties and sets DialogResult. The caller should read those properties only after a true
 * result; nothing is written to the database here.
 */
using System.Globalization;
using System.Windows;

namespace Pdv_2._0
{
    /// <summary>
    /// Form of FrmContasFinanceiras: a new account (cadastroConta: name, type, bank data, opening
    /// balance in Valor, company/branch in Observacao) or a balance adjustment (lancamento: Tipo
    /// ENTRADA/SAIDA, description in Nome, Valor, Forma, Observacao, Comprovante).
    /// </summary>
    public partial class DialogoFinanceiro : Window
    {
        /// <summary>
        /// Kept from the constructor so that Salvar_Click can choose its messages, apply the
        /// zero-amount rule and decide whether Forma is read.
        /// </summary>
        private readonly bool lancamento;

        /// <summary>
        /// These are filled only by a successful Salvar_Click. After a cancel they keep their empty
        /// defaults and Valor stays 0.
        /// </summary>
        public string Nome { get; private set; } = string.Empty;
        public string Tipo { get; private set; } = string.Empty;
        public string Banco { get; private set; } = string.Empty;
        public string Agencia { get; private set; } = string.Empty;
        public string NumeroConta { get; private set; } = string.Empty;
        public string Pix { get; private set; } = string.Empty;
        public string Observacao { get; private set; } = string.Empty;
        public string Forma { get; private set; } = string.Empty;
        public string Comprovante { get; private set; } = string.Empty;
        public decimal Valor { get; private set; }

        public DialogoFinanceiro(string titulo, bool lancamento, bool cadastroConta)
        {
            InitializeComponent();
            this.lancamento = lancamento;
            Title = titulo;
            lblTitulo.Text = titulo;

            // The two flags are independent, so the caller can show both panels, one of them or
            // neither.
            pnlConta.Visibility = cadastroConta ? Visibility.Visible : Visibility.Collapsed;
            pnlLancamento.Visibility = lancamento ? Visibility.Visible : Visibility.Collapsed;

            if (lancamento)
            {
                lblNome.Text = "Descrição";
                txtNome.MaxLength = 255;
                cbTipo.ItemsSource = new[] { "ENTRADA", "SAIDA" };
                cbForma.ItemsSource = new[] { "DINHEIRO", "PIX", "TRANSFERÊNCIA", "BOLETO", "DÉBITO", "OUTRA FORMA" };
                lblValor.Text = "Valor do ajuste";
                lblObservacao.Text = "Observação";
                txtObservacao.MaxLength = 500;
            }
            else
            {
                cbTipo.ItemsSource = new[] { "BANCO", "CARTEIRA DIGITAL", "COFRE" };
                lblValor.Text = "Saldo inicial";
                lblObservacao.Text = "Empresa / filial";
            }

            // Both lists set above are non-empty, so Tipo starts as ENTRADA or BANCO.
            cbTipo.SelectedIndex = 0;
            Loaded += (_, _) => txtNome.Focus();
        }

        private void Salvar_Click(object sender, RoutedEventArgs e)
        {
            string nome = txtNome.Text.Trim();
            if (nome.Length == 0)
            {
                MensagemBox.Show(lancamento ? "Informe a descrição do ajuste." : "Informe o nome da conta.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNome.Focus();
                return;
            }

            // An adjustment must be above zero, while an opening balance may be zero; unreadable
            // text and negatives fail in both modes. Example: "0" is refused for a lancamento but
            // saved as 0 for a new account.
            if (!TentarLerValor(txtValor.Text, out decimal valor) || valor < 0 || (lancamento && valor == 0))
            {
                MensagemBox.Show(lancamento ? "Informe um valor maior que zero." : "Informe um saldo inicial válido.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValor.Focus();
                txtValor.SelectAll();
                return;
            }

            Nome = nome;
            Tipo = cbTipo.SelectedItem as string ?? string.Empty;
            Banco = txtBanco.Text.Trim();
            Agencia = txtAgencia.Text.Trim();
            NumeroConta = txtNumeroConta.Text.Trim();
            Pix = txtPix.Text.Trim();
            // In adjustment mode Forma takes the combo box's shown text; for an account it stays
            // empty.
            Forma = lancamento ? (cbForma.Text ?? string.Empty).Trim() : string.Empty;
            Comprovante = txtComprovante.Text.Trim();
            Observacao = txtObservacao.Text.Trim();
            // Math.Round uses its default midpoint-to-even rule here, so "10,125" is stored as
            // 10.12.
            Valor = Math.Round(valor, 2);
            DialogResult = true;
        }

        /// <summary>
        /// Reads a Brazilian amount ("1.234,56", "R$ 10", "10,5").
        /// </summary>
        private static bool TentarLerValor(string texto, out decimal valor)
        {
            // The pt-BR culture reads the dot as a thousands separator and the comma as the
            // decimal mark, so "1.234,56" gives 1234.56. A leading minus also parses, and
            // Salvar_Click then rejects it.
            string limpo = (texto ?? string.Empty).Replace("R$", string.Empty).Trim();
            return decimal.TryParse(limpo, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out valor);
        }
    }
}
