/*
 * Runs the point-of-sale window's client and product lookup, the operator session checks and the
 * close-time cleanup. Client and product tables are loaded once into in-memory DataTables, and
 * typed text is filtered against them only after a debounce timer fires, so each keystroke only
 * restarts the timer. A client is confirmed from the popup, by Enter on the typed text, or by
 * registering a new one; each path sets idClienteSelecionado and the name label, then checks for
 * credit. A periodic tick refreshes permissions and, in restricted cashier mode, keeps this
 * machine's session alive or closes the window when another machine owns it. Closing the window
 * logs out and either reopens the login window or shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Data;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MySqlConnector;
using Newtonsoft.Json;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        /// <summary>
        /// Both timers stop first so no session or delivery tick runs against a closing window.
        /// Then the window either returns to login or, in restricted mode, ends the whole
        /// application.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            timerSessaoCaixa.Stop();
            timerEntregaPendente.Stop();
            // Releases the scale before control leaves this window.
            FecharBalanca();

            if (voltarParaLoginAoFechar)
                AbrirLoginAposTrocaOperador();
            else if (ModoCaixaRestrito)
                EncerrarModoCaixaRestrito();
        }
        private void TimerSessaoCaixa_Tick(object sender, EventArgs e)
        {
            VerificarSessaoCaixaRestrito();
        }
        /// <summary>
        /// Opens its own secondary connection on each tick, so the check never touches the shared
        /// connection the sale screen may be using.
        /// </summary>
        private void VerificarSessaoCaixaRestrito()
        {
            // With no logged-in user there is no session to check.
            if (Sessao.IdUsuario <= 0)
                return;

            try
            {
                using var conSecundaria = con.CriarConexaoSecundaria();
                conSecundaria.Open();
                // Permissions are refreshed on every tick, even outside restricted mode, so
                // permission changes reach an open PDV.
                AtualizarPermissoesDaSessao(conSecundaria);

                // Everything below applies only to restricted cashier mode.
                if (!ModoCaixaRestrito)
                    return;

                bool sessaoUnicaAtiva = ControleSessaoService.GarantirEstrutura(conSecundaria);

                // A successful heartbeat means this machine still owns the session, which is the
                // usual case.
                if (ControleSessaoService.RenovarHeartbeat(
                    conSecundaria,
                    Sessao.IdUsuario,
                    minhaMaquina,
                    Sessao.TokenSessao,
                    sessaoUnicaAtiva))
                {
                    return;
                }

                var estadoSessao = ControleSessaoService.LerEstadoSessao(
                    conSecundaria,
                    Sessao.IdUsuario,
                    sessaoUnicaAtiva);

                // If the heartbeat failed but no other machine holds the session, this machine
                // registers the login again and keeps running.
                if (!ControleSessaoService.ExisteSessaoConcorrente(
                    estadoSessao,
                    minhaMaquina,
                    Sessao.TokenSessao,
                    sessaoUnicaAtiva))
                {
                    ControleSessaoService.RegistrarLogin(
                        conSecundaria,
                        Sessao.IdUsuario,
                        minhaMaquina,
                        Sessao.TokenSessao,
                        sessaoUnicaAtiva);
                    return;
                }

                // Another machine owns the session. The timer stops so the warning is shown once,
                // and EncerramentoForcado is set before Close, which runs Window_Closed and its
                // cleanup.
                var outraMaquina = estadoSessao?.UltimaMaquina ?? "OUTRO COMPUTADOR";
                timerSessaoCaixa.Stop();
                Sessao.EncerramentoForcado = true;
                MensagemBox.Show(
                    $"Sua sessão foi encerrada porque este usuário fez login em outra máquina ({outraMaquina}).",
                    "Acesso Duplicado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Close();
            }
            catch
            {
                // Falha temporária de rede não deve encerrar o caixa restrito.
            }
        }
        /// <summary>
        /// The flag makes this run only once, even if it is reached again during shutdown.
        /// </summary>
        private void EncerrarModoCaixaRestrito()
        {
            if (encerrandoModoCaixaRestrito)
                return;

            encerrandoModoCaixaRestrito = true;
            // The logout must be recorded before LimparSessao, because LiberarUsuarioLogado reads
            // the user id and token from Sessao.
            LiberarUsuarioLogado();
            Sessao.LimparSessao();
            Application.Current.Shutdown();
        }
        /// <summary>
        /// Used when the operator is switched. The session is released and cleared, and
        /// EncerramentoForcado is reset so the new login starts clean.
        /// </summary>
        private void AbrirLoginAposTrocaOperador()
        {
            LiberarUsuarioLogado();
            Sessao.LimparSessao();
            Sessao.EncerramentoForcado = false;

            var login = new FrmLogin();
            // The login window becomes MainWindow before it is shown. The shutdown mode saved
            // before the switch is restored only once that window exists.
            Application.Current.MainWindow = login;
            App.PrepararJanelaAntesDeMostrar(login);

            login.Show();
            Application.Current.ShutdownMode = modoEncerramentoAntesTroca;
        }

        /// <summary>
        /// Records the logout on a secondary connection. Any failure is ignored so that closing or
        /// switching operators is never blocked.
        /// </summary>
        private void LiberarUsuarioLogado()
        {
            if (Sessao.IdUsuario <= 0)
                return;

            try
            {
                using var conSecundaria = con.CriarConexaoSecundaria();
                conSecundaria.Open();
                bool sessaoUnicaAtiva = ControleSessaoService.GarantirEstrutura(conSecundaria);
                ControleSessaoService.RegistrarLogout(
                    conSecundaria,
                    Sessao.IdUsuario,
                    minhaMaquina,
                    Sessao.TokenSessao,
                    sessaoUnicaAtiva);
            }
            catch { }
        }
        /// <summary>
        /// Replaces the product cache with every product whose ativo flag is 1 or NULL. Clear runs
        /// before Fill so a reload does not keep old rows.
        /// </summary>
        private void CarregarCacheProdutos()
        {
            try
            {
                con.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaBase(con.con);
                // Seleciona tudo que o PDV vai precisar
                string sql = @"SELECT id, codigo_barras, plu_balanca, descricao, preco_venda, estoque, ncm, cest, cfop, unidade, icms_origem, COALESCE(NULLIF(TRIM(csosn), ''), NULLIF(TRIM(icms_csosn), ''), '') AS icms_csosn, permite_desconto FROM produtos WHERE IFNULL(ativo, 1) = 1";
                MySqlDataAdapter da = new MySqlDataAdapter(sql, con.con);
                dtProdutosGeral.Clear();
                da.Fill(dtProdutosGeral);
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao carregar produtos: " + ex.Message); }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Fills the client cache. documento is the CPF when it is not empty, otherwise the CNPJ,
        /// otherwise empty, so searches and the chosen client can use one column. Errors are logged
        /// without a message box.
        /// </summary>
        private void CarregarCacheClientes()
        {
            try
            {
                con.AbrirConexao();
                string sql = @"
SELECT
    id,
    nome,
    cpf,
    cnpj,
    IFNULL(telefone, '') AS telefone,
    CASE
        WHEN IFNULL(cpf, '') <> '' THEN cpf
        ELSE IFNULL(cnpj, '')
    END AS documento
FROM cliente";
                MySqlDataAdapter da = new MySqlDataAdapter(sql, con.con);
                dtClientesGeral.Clear();
                da.Fill(dtClientesGeral);
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmPdv.CarregarCacheClientes", ex);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// While a client is being written into the box by code, the flag makes this handler only
        /// close the popup and not start a new search.
        /// </summary>
        private void TxtCpfCliente_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (confirmandoClienteAutocomplete)
            {
                timerBuscaClientes.Stop();
                popupClientes.IsOpen = false;
                return;
            }

            string termo = txtCpfCliente.Text.Trim();

            // Se o usuário apagar tudo, volta para consumidor final e limpa dados do cliente.
            if (termo.Length == 0 && idClienteSelecionado > 0)
            {
                idClienteSelecionado = 0;
                lblNomeCliente.Text = "CONSUMIDOR FINAL";
                lblNomeCliente.Foreground = Brush("#EF4444");
                termoClientePendente = string.Empty;
                listaClientesBusca.SelectedItem = null;
                listaClientesBusca.ItemsSource = null;
                VerificarCreditoTrocaPendente();
            }

            // Terms under 3 characters never search.
            if (termo.Length < 3)
            {
                timerBuscaClientes.Stop();
                popupClientes.IsOpen = false;
                return;
            }

            // Stop then Start restarts the debounce, so the search runs only after typing pauses.
            termoClientePendente = termo;
            timerBuscaClientes.Stop();
            timerBuscaClientes.Start();
        }
        /// <summary>
        /// The search is skipped if the box no longer holds the term the timer was started for, so
        /// stale results are never shown.
        /// </summary>
        private void TimerBuscaClientes_Tick(object sender, EventArgs e)
        {
            timerBuscaClientes.Stop();
            string termo = termoClientePendente;
            if (termo.Length < 3 || !string.Equals(txtCpfCliente.Text.Trim(), termo, StringComparison.Ordinal))
                return;

            if (dtClientesGeral.Rows.Count > 0)
            {
                // Matches the term in name, CPF, CNPJ, documento or phone as text, or by digits
                // alone so punctuation in the stored values does not block a match. 30 is passed
                // as the last argument.
                DataView view = CriarViewFiltrada(
                    dtClientesGeral,
                    row => TextoContem(row, "nome", termo)
                        || TextoContem(row, "cpf", termo)
                        || TextoContem(row, "cnpj", termo)
                        || TextoContem(row, "documento", termo)
                        || TextoContem(row, "telefone", termo)
                        || DigitosContem(row, "cpf", termo)
                        || DigitosContem(row, "cnpj", termo)
                        || DigitosContem(row, "documento", termo)
                        || DigitosContem(row, "telefone", termo),
                    30);

                if (view.Count > 0)
                {
                    listaClientesBusca.ItemsSource = view;
                    popupClientes.IsOpen = true;
                }
                else
                {
                    popupClientes.IsOpen = false;
                }
            }
        }
        /// <summary>
        /// Validation on focus loss is silent. Only Enter shows the invalid-document warning.
        /// </summary>
        private void TxtCpfCliente_LostFocus(object sender, RoutedEventArgs e)
        {
            ValidarDocumentoClienteDigitado(false);
        }
        private void TxtCpfCliente_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter is always handled here. It tries, in order, to confirm a matching client, to
            // register a new client when the text looks like a name, or to validate a typed
            // CPF/CNPJ. Focus moves to the barcode box only when validation passes.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;

                if (ConfirmarClientePorEntradaAtual())
                    return;

                string termo = txtCpfCliente.Text.Trim();
                if (TextoPareceNomeCliente(termo))
                {
                    AbrirCadastroClienteComNome(termo);
                    return;
                }

                if (!ValidarDocumentoClienteDigitado(true))
                    return;

                popupClientes.IsOpen = false;
                txtCodigoBarra.Focus();
                return;
            }
            if (!popupClientes.IsOpen) return;
            if (e.Key == Key.Down)
            {
                // Down with nothing selected picks the first row, and it stops at the last row.
                // With 5 rows and index 4 selected, it stays on 4.
                int next = listaClientesBusca.SelectedIndex < 0 ? 0 : Math.Min(listaClientesBusca.SelectedIndex + 1, listaClientesBusca.Items.Count - 1);
                listaClientesBusca.SelectedIndex = next;
                listaClientesBusca.ScrollIntoView(listaClientesBusca.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                // Up with nothing selected jumps to the last row, and it stops at the first row.
                int prev = listaClientesBusca.SelectedIndex < 0 ? listaClientesBusca.Items.Count - 1 : Math.Max(listaClientesBusca.SelectedIndex - 1, 0);
                listaClientesBusca.SelectedIndex = prev;
                listaClientesBusca.ScrollIntoView(listaClientesBusca.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                popupClientes.IsOpen = false;
                e.Handled = true;
            }
        }
        /// <summary>
        /// Any letter in a term of 3 or more characters counts as a name. For example, "ana" is a
        /// name and "123.456" is not.
        /// </summary>
        private static bool TextoPareceNomeCliente(string termo)
        {
            return termo.Length >= 3 && termo.Any(char.IsLetter);
        }
        /// <summary>
        /// Needs the vincular_cliente permission. The pending search and popup list are cleared so
        /// a late timer tick cannot reopen them behind the dialog.
        /// </summary>
        private void AbrirCadastroClienteComNome(string nome)
        {
            if (!PermissaoService.Exigir("vincular_cliente", "Cadastrar cliente pelo PDV"))
                return;

            timerBuscaClientes.Stop();
            termoClientePendente = string.Empty;
            popupClientes.IsOpen = false;
            listaClientesBusca.SelectedItem = null;
            listaClientesBusca.ItemsSource = null;

            var cadastroCliente = new FrmCliente
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ModoBusca = true,
                IniciarNovoAoAbrir = true,
                NomeInicial = nome
            };

            // A cancelled dialog, or one that returns no client id, leaves the current client
            // unchanged and puts focus back in the search box.
            if (!cadastroCliente.ShowDialog().GetValueOrDefault() ||
                cadastroCliente.IdClienteCadastrado <= 0)
            {
                txtCpfCliente.Focus();
                txtCpfCliente.SelectAll();
                return;
            }

            idClienteSelecionado = cadastroCliente.IdClienteCadastrado;
            lblNomeCliente.Text = cadastroCliente.NomeClienteCadastrado.ToUpper();
            lblNomeCliente.Foreground = Brush("#FFD27A");
            // The flag wraps the code-driven text change so TextChanged does not start a new
            // search.
            confirmandoClienteAutocomplete = true;
            txtCpfCliente.Text = cadastroCliente.CpfSelecionado;
            confirmandoClienteAutocomplete = false;

            // The cache is reloaded so the new client can be found in later searches.
            CarregarCacheClientes();
            AvisarCreditoClienteSeExistir();
            VerificarCreditoTrocaPendente();
            txtCodigoBarra.Focus();
        }

        private void ListaClientesBusca_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ConfirmarClienteSelecionado();
        }

        /// <summary>
        /// Writes the client's documento into the box, or the phone when documento is blank, then
        /// links the client and checks credit. It does nothing if no row is selected.
        /// </summary>
        private void ConfirmarClienteSelecionado()
        {
            if (listaClientesBusca.SelectedItem != null)
            {
                DataRowView row = (DataRowView)listaClientesBusca.SelectedItem;
                string documentoSelecionado = row["documento"]?.ToString() ?? string.Empty;
                string telefoneSelecionado = row.Row.Table.Columns.Contains("telefone")
                    ? row["telefone"]?.ToString() ?? string.Empty
                    : string.Empty;
                timerBuscaClientes.Stop();
                termoClientePendente = string.Empty;
                confirmandoClienteAutocomplete = true;
                txtCpfCliente.Text = string.IsNullOrWhiteSpace(documentoSelecionado) ? telefoneSelecionado : documentoSelecionado;
                confirmandoClienteAutocomplete = false;
                lblNomeCliente.Text = row["nome"].ToString();
                lblNomeCliente.Foreground = Brush("#FFD27A");
                // The id is set after the label, and the popup list is cleared afterwards so the
                // same row cannot be confirmed twice.
                idClienteSelecionado = Convert.ToInt32(row["id"]);
                popupClientes.IsOpen = false;
                listaClientesBusca.SelectedItem = null;
                listaClientesBusca.ItemsSource = null;
                AvisarCreditoClienteSeExistir();
                VerificarCreditoTrocaPendente();
                txtCodigoBarra.Focus();
            }
        }

        /// <summary>
        /// Returns true when Enter picked a client. With the popup open, it picks the selected row
        /// or the first one. Otherwise it filters the whole cache right away, without waiting for
        /// the timer, and picks the best match.
        /// </summary>
        private bool ConfirmarClientePorEntradaAtual()
        {
            if (popupClientes.IsOpen && listaClientesBusca.Items.Count > 0)
            {
                if (listaClientesBusca.SelectedItem == null)
                {
                    listaClientesBusca.SelectedIndex = 0;
                }

                ConfirmarClienteSelecionado();
                return true;
            }

            string termo = txtCpfCliente.Text.Trim();
            if (termo.Length < 3 || dtClientesGeral.Rows.Count == 0)
                return false;

            // Passes int.MaxValue where the timer search passes 30, so the best-match pick looks
            // at every candidate.
            DataView view = CriarViewFiltrada(
                dtClientesGeral,
                row => TextoContem(row, "nome", termo)
                    || TextoContem(row, "cpf", termo)
                    || TextoContem(row, "cnpj", termo)
                    || TextoContem(row, "documento", termo)
                    || TextoContem(row, "telefone", termo)
                    || DigitosContem(row, "cpf", termo)
                    || DigitosContem(row, "cnpj", termo)
                    || DigitosContem(row, "documento", termo)
                    || DigitosContem(row, "telefone", termo),
                int.MaxValue);

            if (view.Count == 0)
                return false;

            DataRowView melhorCliente = ObterMelhorClienteDigitado(view, termo);
            listaClientesBusca.ItemsSource = view;
            listaClientesBusca.SelectedItem = melhorCliente;
            ConfirmarClienteSelecionado();
            return true;
        }

        /// <summary>
        /// Walks the rows in view order and returns the first row whose document digits or phone
        /// digits equal the term's digits, or whose name equals the term ignoring case. Without
        /// such a row it returns the first row. All three checks run on each row, so an earlier row
        /// matching by name wins over a later row matching by document.
        /// </summary>
        private static DataRowView ObterMelhorClienteDigitado(DataView clientes, string termo)
        {
            // For example, "123.456.789-09" becomes "12345678909" before it is compared with each
            // row's digits.
            string documento = DocumentoService.SomenteDigitos(termo);

            foreach (DataRowView cliente in clientes)
            {
                if (!string.IsNullOrWhiteSpace(documento) && DocumentoCliente(cliente) == documento)
                    return cliente;

                if (!string.IsNullOrWhiteSpace(documento) && TelefoneCliente(cliente) == documento)
                    return cliente;

                if (ValorCliente(cliente, "nome").Equals(termo, StringComparison.OrdinalIgnoreCase))
                    return cliente;
            }

            return clientes[0];
        }

        /// <summary>
        /// Uses documento first, then cpf, then cnpj, and keeps only the digits of the first one
        /// that is not blank.
        /// </summary>
        private static string DocumentoCliente(DataRowView cliente)
        {
            string documento = ValorCliente(cliente, "documento");
            if (!string.IsNullOrWhiteSpace(documento))
                return DocumentoService.SomenteDigitos(documento);

            string cpf = ValorCliente(cliente, "cpf");
            if (!string.IsNullOrWhiteSpace(cpf))
                return DocumentoService.SomenteDigitos(cpf);

            return DocumentoService.SomenteDigitos(ValorCliente(cliente, "cnpj"));
        }

        private static string TelefoneCliente(DataRowView cliente)
        {
            return DocumentoService.SomenteDigitos(ValorCliente(cliente, "telefone"));
        }

        /// <summary>
        /// Returns an empty string when the column is missing or the value is null, so callers can
        /// compare it without checks.
        /// </summary>
        private static string ValorCliente(DataRowView cliente, string coluna)
        {
            return cliente.Row.Table.Columns.Contains(coluna)
                ? cliente[coluna]?.ToString() ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// A term with 10 or 11 digits is treated as a possible phone and skips CPF/CNPJ
        /// validation. Any other non-empty digit string must be a valid CPF or CNPJ before the
        /// database is queried.
        /// </summary>
        private void BuscarClienteNoBanco(string cpf)
        {
            string documentoDigitado = DocumentoService.SomenteDigitos(cpf);
            bool pareceTelefone = documentoDigitado.Length is 10 or 11;
            if (!string.IsNullOrWhiteSpace(documentoDigitado) && !pareceTelefone && !DocumentoService.ValidarCpfOuCnpj(documentoDigitado))
            {
                MensagemBox.Show(
                    DocumentoService.MensagemDocumentoInvalido(documentoDigitado),
                    "Documento invalido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtCpfCliente.Focus();
                txtCpfCliente.SelectAll();
                return;
            }

            try
            {
                con.AbrirConexao();
                // The digits-only term is compared with the cpf and cnpj columns as stored, and
                // with the phone after its brackets, dashes and spaces are removed.
                MySqlCommand cmd = new MySqlCommand(
                    @"
SELECT id, nome
FROM cliente
WHERE cpf = @cpf
   OR cnpj = @cpf
   OR REPLACE(REPLACE(REPLACE(REPLACE(IFNULL(telefone, ''), '(', ''), ')', ''), '-', ''), ' ', '') = @cpf
LIMIT 1",
                    con.con);
                cmd.Parameters.AddWithValue("@cpf", documentoDigitado);
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    // When no client matches, a message is shown and the sale goes back to
                    // CONSUMIDOR FINAL. Database errors are not caught here; the finally block
                    // still closes the connection.
                    if (dr.Read())
                    {
                        idClienteSelecionado = Convert.ToInt32(dr["id"]);
                        lblNomeCliente.Text = dr["nome"]?.ToString()?.ToUpper();
                        lblNomeCliente.Foreground = Brush("#FFD27A");
                        AvisarCreditoClienteSeExistir();
                        VerificarCreditoTrocaPendente();
                        txtCodigoBarra.Focus();
                    }
                    else
                    {
                        MensagemBox.Show("Nenhum cliente cadastrado com este CPF/CNPJ.", "Busca", MessageBoxButton.OK, MessageBoxImage.None);
                        idClienteSelecionado = 0;
                        lblNomeCliente.Text = "CONSUMIDOR FINAL";
                        lblNomeCliente.Foreground = Brushes.Red;
                        txtCodigoBarra.Focus();
                    }
                }
            }
            finally { con.FecharConexao(); }
        }
        /// <summary>
        /// Any failure loading the scale settings falls back to the default compatible
        /// configuration, so the PDV still opens.
        /// </summary>
        private void CarregarConfiguracaoBalanca()
        {
            try
            {
                con.AbrirConexao();
                configuracaoBalanca = BalancaConfigService.Carregar(con.con);
            }
            catch (Exception)
            {
                configuracaoBalanca = ConfiguracaoBalanca.CriarPadraoCompativel();
            }
            finally
            {
                con.FecharConexao();
            }
        }
        /// <summary>
        /// Returns false only for a text of 11 or 14 digits that is neither a known client's phone
        /// in the cache nor a valid CPF/CNPJ. Empty text, text whose digit counts disagree, and
        /// other lengths all pass.
        /// </summary>
        private bool ValidarDocumentoClienteDigitado(bool exibirAviso)
        {
            string documento = txtCpfCliente.Text.Trim();
            if (string.IsNullOrWhiteSpace(documento))
                return true;

            string digitos = DocumentoService.SomenteDigitos(documento);
            if (string.IsNullOrWhiteSpace(digitos) ||
                digitos.Length != documento.Count(char.IsDigit))
            {
                return true;
            }

            if (digitos.Length != 11 && digitos.Length != 14)
                return true;

            // An 11-digit value may be a phone number, so a phone already in the client cache is
            // accepted without document validation.
            if (ClienteExisteComTelefoneNoCache(digitos))
                return true;

            if (DocumentoService.ValidarCpfOuCnpj(digitos))
            {
                // A valid document is written back in formatted form, for example "12345678909" as
                // a formatted CPF.
                txtCpfCliente.Text = DocumentoService.FormatarCpfCnpj(digitos);
                return true;
            }

            if (exibirAviso)
            {
                MensagemBox.Show(
                    DocumentoService.MensagemDocumentoInvalido(digitos),
                    "Documento invalido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtCpfCliente.Focus();
                txtCpfCliente.SelectAll();
            }

            return false;
        }
        /// <summary>
        /// Product search starts at 2 characters. Client search starts at 3. Each keystroke
        /// restarts the debounce timer.
        /// </summary>
        private void TxtProduto_TextChanged(object sender, TextChangedEventArgs e)
        {
            string termo = txtProduto.Text.Trim();
            if (string.IsNullOrEmpty(termo) || termo.Length < 2)
            {
                timerBuscaProdutos.Stop();
                popupProdutos.IsOpen = false;
                return;
            }

            termoProdutoPendente = termo;
            timerBuscaProdutos.Stop();
            timerBuscaProdutos.Start();
        }

        /// <summary>
        /// Typing while a product is already loaded (txtIdProd is set) resets the quantity and the
        /// by-value fields for the next item.
        /// </summary>
        private void TxtProduto_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e.Text) && !string.IsNullOrWhiteSpace(txtIdProd.Text))
                ReiniciarQuantidadeParaNovoProduto();
        }

        /// <summary>
        /// Puts the quantity back to 1 and clears every value calculated by price or by the scale.
        /// The total label is checked for null before it is reset.
        /// </summary>
        private void ReiniciarQuantidadeParaNovoProduto()
        {
            txtQuantidade.Text = "1";
            txtValorDesejadoPeso.Clear();
            subtotalCalculadoPorValor = 0;
            quantidadeCalculadaPorValor = 0;
            balancaNoControle = false;
            ultimoPesoLido = -1;

            if (lblVisorTotalItem != null)
                lblVisorTotalItem.Text = "R$ 0,00";
        }
        private void TimerBuscaProdutos_Tick(object sender, EventArgs e)
        {
            timerBuscaProdutos.Stop();
            AtualizarListaProdutosBusca(termoProdutoPendente);
        }

        /// <summary>
        /// Skips the search if the box text changed since the term was captured. It searches
        /// description and barcode and passes 40 as the last argument.
        /// </summary>
        private void AtualizarListaProdutosBusca(string termo)
        {
            if (termo.Length < 2 || !string.Equals(txtProduto.Text.Trim(), termo, StringComparison.Ordinal))
                return;

            if (dtProdutosGeral.Rows.Count > 0)
            {
                DataView view = CriarViewFiltrada(
                    dtProdutosGeral,
                    row => TextoContem(row, "descricao", termo)
                        || TextoContem(row, "codigo_barras", termo),
                    40);

                if (view.Count > 0)
                {
                    listaProdutosBusca.ItemsSource = view;
                    popupProdutos.IsOpen = true;
                    listaProdutosBusca.Visibility = Visibility.Visible;
                }
                else
                {
                    popupProdutos.IsOpen = false;
                }
            }
        }
        private void TxtProduto_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // When the debounce is still pending, Enter, Up and Down run the search at once. The
            // same key is then handled below against the popup that may have just opened.
            if (!popupProdutos.IsOpen && timerBuscaProdutos.IsEnabled)
            {
                switch (e.Key)
                {
                    case Key.Enter:
                    case Key.Down:
                    case Key.Up:
                        timerBuscaProdutos.Stop();
                        AtualizarListaProdutosBusca(txtProduto.Text.Trim());
                        break;
                }
            }

            if (!popupProdutos.IsOpen) return;

            if (e.Key == Key.Down)
            {
                // Down moves forward and stops at the last row. With no selection (-1), it selects
                // the first row. Up stops at the first row and does nothing when no row is
                // selected.
                if (listaProdutosBusca.SelectedIndex < listaProdutosBusca.Items.Count - 1)
                {
                    listaProdutosBusca.SelectedIndex++;
                    listaProdutosBusca.ScrollIntoView(listaProdutosBusca.SelectedItem);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (listaProdutosBusca.SelectedIndex > 0)
                {
                    listaProdutosBusca.SelectedIndex--;
                    listaProdutosBusca.ScrollIntoView(listaProdutosBusca.SelectedItem);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter is handled only when a row is selected. Otherwise it continues to other
                // handlers.
                if (listaProdutosBusca.SelectedItem != null)
                {
                    ConfirmarProdutoSelecionado();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                popupProdutos.IsOpen = false;
                e.Handled = true;
            }
        }
        private void ListaProdutosBusca_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ConfirmarProdutoSelecionado();
        }
        /// <summary>
        /// Checks lot availability before filling anything. A refused product clears the entry
        /// fields and stops there.
        /// </summary>
        private void ConfirmarProdutoSelecionado()
        {
            if (listaProdutosBusca.SelectedItem != null)
            {
                DataRowView rowSelecionada = (DataRowView)listaProdutosBusca.SelectedItem;
                if (!ValidarDisponibilidadeLote(
                    Convert.ToInt32(rowSelecionada["id"]),
                    Convert.ToString(rowSelecionada["descricao"]) ?? "",
                    null,
                    true))
                {
                    LimparCamposEntrada();
                    return;
                }

                txtIdProd.Text = rowSelecionada["id"].ToString();
                txtProduto.Tag = rowSelecionada["codigo_barras"].ToString();
                timerBuscaProdutos.Stop();
                // The handler is detached while the description is written, so the code-driven
                // change does not start a new search.
                txtProduto.TextChanged -= TxtProduto_TextChanged;
                txtProduto.Text = rowSelecionada["descricao"]?.ToString() ?? string.Empty;
                txtProduto.TextChanged += TxtProduto_TextChanged;
                txtPrecoUnitario.Text = Convert.ToDecimal(rowSelecionada["preco_venda"]).ToString("N2");
                txtEstoque.Text = rowSelecionada["estoque"]?.ToString() ?? "0";
                txtNcm.Text = rowSelecionada["ncm"]?.ToString() ?? string.Empty;
                txtCest.Text = rowSelecionada.Row.Table.Columns.Contains("cest")
                    ? rowSelecionada["cest"]?.ToString() ?? string.Empty
                    : string.Empty;
                txtCfop.Text = rowSelecionada.Row.Table.Columns.Contains("cfop")
                    ? rowSelecionada["cfop"]?.ToString() ?? string.Empty
                    : string.Empty;
                lblVisorProduto.Text = rowSelecionada["descricao"].ToString()?.ToUpper();

                // The unit is stored in upper case, with UN used when the value is null. The
                // quantity reset runs before AtualizarCampoValorDesejadoPeso.
                unidadeSelecionadaAtual = rowSelecionada["unidade"]?.ToString()?.ToUpperInvariant() ?? "UN";
                ReiniciarQuantidadeParaNovoProduto();
                AtualizarCampoValorDesejadoPeso();
                cestSelecionadoAtual = rowSelecionada.Row.Table.Columns.Contains("cest")
                    ? rowSelecionada["cest"]?.ToString() ?? string.Empty
                    : string.Empty;
                icmsOrigemSelecionadoAtual = rowSelecionada.Row.Table.Columns.Contains("icms_origem")
                    ? rowSelecionada["icms_origem"]?.ToString() ?? "0"
                    : "0";
                icmsCsosnSelecionadoAtual = rowSelecionada.Row.Table.Columns.Contains("icms_csosn")
                    ? rowSelecionada["icms_csosn"]?.ToString() ?? "102"
                    : "102";
                // A product counts as allowing discount when the column is missing, the value is
                // NULL, or the value is 1.
                produtoSelecionadoPermiteDesconto = !rowSelecionada.Row.Table.Columns.Contains("permite_desconto") ||
                    rowSelecionada["permite_desconto"] == DBNull.Value ||
                    Convert.ToInt32(rowSelecionada["permite_desconto"]) == 1;

                popupProdutos.IsOpen = false;

                // Runs at Input priority after the current key or click has been processed, so the
                // focus change is not undone by the event still in progress.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    string unidade = rowSelecionada["unidade"]?.ToString()?.ToUpper() ?? "UN";
                    // For KG items the display shows the weighing state and quantity times price.
                    // Since the quantity was just reset to 1, a price of 12,90 shows as 12,90.
                    if (unidade == "KG")
                    {
                        lblVisorProduto.Text = "(PESANDO) " + txtProduto.Text;
                        decimal preco = ParseMoeda(txtPrecoUnitario.Text);
                        decimal qtd = ParseMoeda(txtQuantidade.Text);
                        lblVisorTotalItem.Text = (qtd * preco).ToString("C2");
                        txtQuantidade.Focus();
                        txtQuantidade.SelectAll(); 
                    }
                    else
                    {
                        txtQuantidade.Focus();
                        txtQuantidade.SelectAll(); 
                    }

                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }
}
