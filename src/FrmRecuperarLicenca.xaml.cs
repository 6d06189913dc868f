/*
 * Modal dialog for choosing how to recover a license. It shows the given document formatted as
 * CPF/CNPJ, or a notice when formatting yields blank text. Each of three buttons stores its action
 * in AcaoSelecionada and closes the dialog with DialogResult true. Cancel closes with false and
 * leaves the action unset.
 */
using System.Windows;

namespace Pdv_2._0
{
    public partial class FrmRecuperarLicenca : Window
    {
        public AcaoRecuperacaoLicenca AcaoSelecionada { get; private set; }

        public FrmRecuperarLicenca(string documento)
        {
            InitializeComponent();
            string documentoFormatado = Services.DocumentoService.FormatarCpfCnpj(documento);
            lblDocumento.Text = string.IsNullOrWhiteSpace(documentoFormatado)
                ? "Documento local não informado"
                : "Documento consultado: " + documentoFormatado;
        }

        private void BtnCorrigirDocumento_Click(object sender, RoutedEventArgs e)
        {
            Concluir(AcaoRecuperacaoLicenca.CorrigirDocumento);
        }

        private void BtnTentarNovamente_Click(object sender, RoutedEventArgs e)
        {
            Concluir(AcaoRecuperacaoLicenca.TentarNovamente);
        }

        private void BtnConfigurarServidor_Click(object sender, RoutedEventArgs e)
        {
            Concluir(AcaoRecuperacaoLicenca.ConfigurarServidor);
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Concluir(AcaoRecuperacaoLicenca acao)
        {
            // The action is stored before DialogResult because setting DialogResult closes a
            // window shown with ShowDialog. Callers should read AcaoSelecionada only after a true
            // result.
            AcaoSelecionada = acao;
            DialogResult = true;
        }
    }
}
