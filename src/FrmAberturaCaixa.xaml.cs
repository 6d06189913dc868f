/*
 * Opens a cash-register shift for the logged-in user. On load it reads the user's stored float
 * from the usuarios table, shows it in a locked box and puts focus on the open button. A manager
 * password dialog can unlock the box, and a TextChanged handler then reformats every edit as a
 * cents amount. Enter or the open button inserts an 'Aberto' row into caixa, logs it and closes
 * the dialog with true. The shared connection is opened and closed inside each database method,
 * and the ignorarProximoEnter flag links the unlock step to the KeyDown handler.
 */
using System;
using System.Windows;
using Pdv_2._0.Services;
using MySqlConnector;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace Pdv_2._0
{
    public partial class FrmAberturaCaixa : Window
    {

        /// <summary>
        /// One connection object is reused by both database methods, and each closes it in its
        /// finally block.
        /// </summary>
        private readonly Conexao con = new Conexao();

        // 1. Construtor WYSIWYG
        public FrmAberturaCaixa()
        {
            InitializeComponent();
        }

       

        // 2. Construtor com valor sugerido
        public FrmAberturaCaixa(decimal valorSugerido)
        {
            InitializeComponent();
            // Window_Loaded replaces this value with the one read from the database.
            this.valorSugeridoCaixa = valorSugerido;
        }
        private decimal valorSugeridoCaixa = 0;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Busca o troco/fundo que o operador deixou na última vez
            valorSugeridoCaixa = BuscarFundoCaixaDoUsuario(Sessao.IdUsuario);

            // "N2" gives two decimals with the current culture's separators. The TextChanged
            // handler keeps this stable: under pt-BR, 150 becomes "150,00", stripped to "15000",
            // divided by 100 and shown again as "150,00".
            txtValorInicial.Text = valorSugeridoCaixa.ToString("N2");

            // 🔒 Trava os campos para o operador comum não alterar
            txtValorInicial.IsReadOnly = true;
            // Read-only alone still lets the box take focus and clicks, so focus and hit testing
            // are turned off as well.
            txtValorInicial.Focusable = false;
            txtValorInicial.IsHitTestVisible = false;

            // Mensagens informativas dependendo do valor
            if (valorSugeridoCaixa > 0)
            {
                lblTitulo.Text = "Confirme o Troco do Turno Anterior:";
            }
            else
            {
                lblTitulo.Text = "Fundo de Caixa zerado. Confirme para abrir:";
            }

            // Mostra o botão de desbloquear e a dica
            lblDica.Visibility = Visibility.Visible;
            btnDesbloquear.Visibility = Visibility.Visible;

            if (AppTemaService.TemaNeonAtivo())
            {
                Button[] botoes = { btnDesbloquear, Abrir };
                foreach (Button botao in botoes)
                {
                    // The theme flag and premium style are applied to both buttons before the
                    // local template is cleared below.
                    botao.SetValue(AppTemaService.BotaoEstadoVisualProprioProperty, true);
                    botao.Style = (Style)Resources["BotaoHoverPremium"];
                }
                // Clearing the local template lets the template from the newly assigned Style take
                // effect.
                Abrir.ClearValue(Control.TemplateProperty);

                // At ContextIdle priority these local brushes are set after pending
                // higher-priority layout and style work, so they win over values set by the styles
                // above.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                    new Action(() =>
                    {
                        lblTitulo.Foreground = System.Windows.Media.Brushes.White;
                        lblDica.Foreground = System.Windows.Media.Brushes.White;
                        txtValorInicial.Foreground = System.Windows.Media.Brushes.White;
                        txtValorInicial.CaretBrush = System.Windows.Media.Brushes.White;
                        txtValorInicial.Background = AppTemaService.Brush("#214548");
                        txtValorInicial.BorderBrush = AppTemaService.Brush("#4B6065");
                        btnDesbloquear.Background = AppTemaService.Brush("#33474B");
                        Abrir.Background = AppTemaService.Brush("#047857");
                        foreach (Button botao in new[] { btnDesbloquear, Abrir })
                        {
                            botao.Foreground = System.Windows.Media.Brushes.White;
                            botao.Effect = null;
                        }
                    }));
            }

            // The text box cannot take focus, so Enter or Space goes to the open button.
            Abrir.Focus();
        }

        private void PermitirApenasNumeros(object sender, TextCompositionEventArgs e)
        {
            // This handles the event if the typed text holds any non-digit, so only digits reach
            // the control.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Returns the stored float, or 0 when the user row is missing or the query fails. A
        /// failure is also shown in a message box.
        /// </summary>
        private decimal BuscarFundoCaixaDoUsuario(int idUsuarioLogado)
        {
            try
            {
                con.AbrirConexao();
                // IFNULL turns a NULL float into 0. A missing row makes ExecuteScalar return null,
                // which falls through to the final return 0.
                string sql = "SELECT IFNULL(fundo_caixa, 0) FROM usuarios WHERE id = @idUser";

                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                {
                    cmd.Parameters.AddWithValue("@idUser", idUsuarioLogado);
                    object result = cmd.ExecuteScalar();

                    if (result != null && result != DBNull.Value)
                    {
                        return Convert.ToDecimal(result);
                    }
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro Crítico ao buscar o fundo do usuário: " + ex.Message, "Erro de Banco",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This runs on the success path too, after the value has been chosen for return.
                con.FecharConexao();
            }
            return 0;
        }

        // --- Evento para Gerente Desbloquear ---
        private void BtnDesbloquear_Click(object sender, RoutedEventArgs e)
        {
            // Abre a janela de senha do gerente
            FrmSenhaGerente frmSenha = new FrmSenhaGerente();
            frmSenha.Owner = this; // Opcional: centraliza na tela do caixa

            // ShowDialog blocks until the password window closes. Only a true result unlocks the
            // box; false or null leaves it locked.
            bool? senhaCorreta = frmSenha.ShowDialog();

            if (senhaCorreta == true)
            {
                // Destranca os campos
                txtValorInicial.IsReadOnly = false;
                txtValorInicial.Focusable = true;
                txtValorInicial.IsHitTestVisible = true;

                // Atualiza a interface para mostrar que foi desbloqueado
                lblTitulo.Text = "Fundo de Caixa (Desbloqueado):";
                lblTitulo.Foreground = System.Windows.Media.Brushes.Red; // Lembrete visual de alteração

                // Esconde o botão
                btnDesbloquear.Visibility = Visibility.Collapsed;

                // Configura o ENTER para o próximo clique no campo de texto
                ignorarProximoEnter = true;

                // Foca no campo de texto para o gerente digitar
                txtValorInicial.Focus();
                // With everything selected, the first digit typed replaces the old value. For
                // example, typing 5 gives "5", which the mask shows as "0,05".
                txtValorInicial.SelectAll();
            }
        }
        private void Fechar_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes this modal window and returns false to the caller.
            this.DialogResult = false;
        }

        #region Máscara Financeira
        private void txtValorInicial_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The handler is detached first because setting Text below would otherwise re-enter
            // it.
            txtValorInicial.TextChanged -= txtValorInicial_TextChanged;

            // Both separators are removed so every digit counts as cents. Under pt-BR, "0,05"
            // followed by 0 becomes "0,050", then "0050", then 50, shown as "0,50".
            string apenasNumeros = txtValorInicial.Text.Replace(",", "").Replace(".", "");

            // Empty or unparsable text is left as it is.
            if (decimal.TryParse(apenasNumeros, out decimal valor))
            {
                txtValorInicial.Text = (valor / 100).ToString("N2");
                // The caret goes to the end so the next digit is appended.
                txtValorInicial.SelectionStart = txtValorInicial.Text.Length;
            }

            txtValorInicial.TextChanged += txtValorInicial_TextChanged;
        }

        private void txtValorInicial_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        #endregion

        /// <summary>
        /// Set after a manager unlock. The first Enter after that is swallowed, and any other key
        /// clears the flag.
        /// </summary>
        private bool ignorarProximoEnter = false; // Guarda se deve ignorar o Enter

        private void txtValorInicial_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Identifica se foi o Enter normal (Teclado) ou o Enter do Numpad (Direita)
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Se for o Enter logo após desbloquear, consome ele e cancela a ação (Evita acidente)
                if (ignorarProximoEnter == true)
                {
                    ignorarProximoEnter = false; // Desliga o escudo para os próximos cliques
                    e.Handled = true;
                    return;
                }

                // Se passou pelo escudo, é um Enter válido (o segundo com Troco, ou o único sem Troco)
                e.Handled = true;
                // Enter submits the same way as clicking the open button.
                Abrir_Click(sender, new System.Windows.RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Fechar_Click(sender, new System.Windows.RoutedEventArgs());
            }
            else
            {
                // Any key other than Enter or Escape disarms the Enter guard.
                ignorarProximoEnter = false; // Qualquer tecla digitada (número) desarma o escudo
            }
        }

        private void Abrir_Click(object sender, RoutedEventArgs e)
        {
            // 1. Tentamos converter o que está na tela para um valor decimal
            if (!decimal.TryParse(txtValorInicial.Text, out decimal valorInformado) || valorInformado < 0)
            {
                MensagemBox.Show("Informe um valor de troco válido!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValorInicial.Focus();
                return;
            }

            try
            {
                con.AbrirConexao();
                // NOW() stamps the opening time with the database server's clock.
                string sql = "INSERT INTO caixa (data_abertura, valor_inicial, status, operador, usuario_id) " +
                             "VALUES (NOW(), @valor, 'Aberto', @operador, @idUsuario)";
                MySqlCommand cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@valor", valorInformado);
                cmd.Parameters.AddWithValue("@operador", Sessao.NomeUsuario); // 👤 Salva o operador logado
                cmd.Parameters.AddWithValue("@idUsuario", Sessao.IdUsuario); // Vínculo do dono do caixa
                cmd.ExecuteNonQuery();

                LogService.Registrar(Sessao.NomeUsuario, "ABERTURA",
                    $"Caixa aberto com Fundo de Troco: {valorInformado:C2} | Operador: {Sessao.NomeUsuario}");

                DashboardAtualizacaoService.SolicitarAtualizacao();

                MensagemBox.Show("Caixa aberto com sucesso! Boas vendas!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);

                // The dialog closes with true only after the insert, log and dashboard refresh
                // have all run. On an exception the window stays open.
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao abrir o caixa: " + ex.Message, "Erro Banco de Dados", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }
    }
}
