/*
 * A WPF password dialog that authorizes an action when the entered password belongs to a user with
 * at least the required level. Confirm, Enter and Escape all go through `ValidarAcesso` or
 * `Close`. On success the dialog fills `Autorizado`, `NivelAutorizador` and `NomeAutorizador` for
 * the caller and sets `DialogResult` to true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pdv_2._0.Services;
namespace Pdv_2._0
{
    public partial class FrmSenhaGerente : System.Windows.Window
    {
        public bool Autorizado { get; private set; } = false;
        public int NivelAutorizador { get; private set; } = 0;
        public string NomeAutorizador { get; private set; } = string.Empty;

        private readonly int nivelMinimo;
        private Conexao con = new Conexao();

        /// <summary>
        /// The default asks for minimum level 2 with manager-authorization texts.
        /// </summary>
        public FrmSenhaGerente() : this(2, "AUTORIZAÇÃO GERENTE", "Digite a senha de gerente:") { }

        public FrmSenhaGerente(int nivelMinimo, string titulo,  string mensagem)
        {
            this.nivelMinimo = nivelMinimo;
            
            InitializeComponent();
            
            lblTitulo.Text = "🔒 " + titulo;
            lblMensagem.Text = mensagem;
            
            txtSenha.Focus();
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e)
        {
            ValidarAcesso();
        }

        private void ValidarAcesso()
        {
            var senha = txtSenha.Password;

            // A blank password does nothing: there is no message and no connection is opened.
            if (string.IsNullOrWhiteSpace(senha)) return;
            
            try
            {
                con.AbrirConexao();
                
                // The level and user name are kept only when validation succeeds, so a failed
                // attempt leaves the properties at their defaults.
                if (UsuarioSenhaService.ValidarSenhaNivel(con.con, senha, nivelMinimo, out int nivel, out string nomeUsuario))
                {
                    this.NivelAutorizador = nivel;
                    this.NomeAutorizador = nomeUsuario;
                    Autorizado = true;
                    this.DialogResult = true;
                    this.Close();
                }
                else
                {
                    MensagemBox.Show("Senha inválida ou usuário sem permissão.", "Acesso Negado", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Clearing the box and refocusing lets the user retry right away.
                    txtSenha.Clear();
                    txtSenha.Focus();
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao validar: " + ex.Message);
            }
            finally
            {
                // This runs on success, failure and exception alike, so the connection is closed
                // after every attempt.
                con.FecharConexao();
            }
        }

        private void txtSenha_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the key handled in the preview stage keeps Enter and Escape from also
                // reaching the child controls.
                e.Handled = true;
                ValidarAcesso();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
