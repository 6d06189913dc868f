using System;
using System.Windows;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    /// <summary>
    /// Opened from the login (and from the licence recovery choice) to fix the CPF/CNPJ and the
    /// company name that the licence check sends. DialogResult is true once they are saved.
    /// </summary>
    public partial class FrmCorrigirEmpresa : Window
    {
        public FrmCorrigirEmpresa()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var (cnpj, nomeLoja) = PrimeiroAcessoService.ObterDadosLicencaLocal();
                txtDocumento.Text = DocumentoService.FormatarCpfCnpj(cnpj);
                txtNomeEmpresa.Text = nomeLoja;
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmCorrigirEmpresa.Window_Loaded", ex);
            }
            txtDocumento.Focus();
        }

        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PrimeiroAcessoService.CorrigirDadosLicenca(txtDocumento.Text, txtNomeEmpresa.Text);
                DialogResult = true;
            }
            catch (InvalidOperationException ex)
            {
                MensagemBox.Show(ex.Message, "Dados invalidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtDocumento.Focus();
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar("FrmCorrigirEmpresa.BtnSalvar_Click", ex, "salvar os dados da empresa", "Erro");
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
