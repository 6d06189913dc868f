/*
 * Lists the registered scale devices, edits their integration settings, and runs connection tests
 * and product-load sends through BalancaIntegracaoService. The grid is filled from the database,
 * and selecting a row copies that record into the editor controls. ObterEditor reads the controls
 * back into a validated BalancaEquipamento. The test and load actions all follow the same order:
 * save the editor, rebuild the object with the stored id, call the async service, log the result,
 * then reload the grid on that id. balancaSelecionadaId ties the editor to a record. preenchendo
 * stops the combo handlers from reacting while the code fills the controls, and each database step
 * opens and closes the one shared connection.
 */
using Pdv_2._0.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Pdv_2._0
{
    public partial class FrmBalancasIntegracao : Window
    {
        /// <summary>
        /// One connection wrapper is shared by every handler; each use opens it and closes it in a
        /// finally block, so no operation leaves it open for the next.
        /// </summary>
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// This is the record the editor belongs to; 0 means a record not yet stored, and that 0 is
        /// what ObterEditor sends as Id on save.
        /// </summary>
        private int balancaSelecionadaId;
        /// <summary>
        /// Set only while NovaBalanca or PreencherEditor write the controls; without it,
        /// CmbFormato_SelectionChanged would overwrite the loaded header and encoding with its
        /// format presets.
        /// </summary>
        private bool preenchendo;

        public FrmBalancasIntegracao()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // These defaults stay in the editor if the load below fails and shows its error
            // instead of filling the form.
            SelecionarComboPorConteudo(cmbFabricante, "GENÉRICA");
            SelecionarComboPorTag(cmbModo, "ETIQUETA");
            SelecionarComboPorTag(cmbFormato, "CSV");
            SelecionarComboPorConteudo(cmbSeparador, ";");
            SelecionarComboPorConteudo(cmbEncoding, "UTF-8");
            CarregarBalancas();
        }

        /// <summary>
        /// selecionarId keeps a just-saved record selected: with ids 3 and 5 listed, selecionarId 5
        /// selects 5, while 9 or 0 falls back to 3; an empty list resets the editor to a new
        /// record.
        /// </summary>
        private void CarregarBalancas(int selecionarId = 0)
        {
            try
            {
                con.AbrirConexao();
                var lista = BalancaIntegracaoService.ListarEquipamentos(con.con);
                gridBalancas.ItemsSource = lista;
                var selecionada = lista.FirstOrDefault(b => b.Id == selecionarId) ?? lista.FirstOrDefault();
                if (selecionada != null)
                {
                    // Setting SelectedItem may also raise SelectionChanged, which fills the editor
                    // too; the explicit call fills it even when no such event fires.
                    gridBalancas.SelectedItem = selecionada;
                    PreencherEditor(selecionada);
                }
                else
                {
                    NovaBalanca();
                }
            }
            catch (System.Exception ex)
            {
                MensagemBox.Show("Não foi possível carregar as balanças: " + ex.Message, "Balanças", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        private void GridBalancas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as after NovaBalanca_Click clears it, is ignored, so the editor
            // keeps whatever was last written there.
            if (gridBalancas.SelectedItem is BalancaEquipamento item)
                PreencherEditor(item);
        }

        private void NovaBalanca_Click(object sender, RoutedEventArgs e)
        {
            // The selection is cleared first so the grid no longer points at the record whose
            // values are about to be replaced.
            gridBalancas.SelectedItem = null;
            NovaBalanca();
        }

        /// <summary>
        /// AtualizarCamposModo runs directly after the flag is cleared, because the flag only
        /// blocks the event handlers and the panels still need updating for the default mode.
        /// </summary>
        private void NovaBalanca()
        {
            preenchendo = true;
            balancaSelecionadaId = 0;
            txtNome.Text = "Balança principal";
            SelecionarComboPorConteudo(cmbFabricante, "GENÉRICA");
            txtModelo.Clear();
            SelecionarComboPorTag(cmbModo, "ETIQUETA");
            chkAtiva.IsChecked = true;
            txtEndereco.Clear();
            txtPortaTcp.Text = "3000";
            // The default folder is built under the machine-wide application data folder, so it
            // does not depend on the logged-in user.
            txtPasta.Text = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "SelviNia Gestor",
                "Cargas Balanca");
            SelecionarComboPorTag(cmbFormato, "CSV");
            SelecionarComboPorConteudo(cmbSeparador, ";");
            SelecionarComboPorConteudo(cmbEncoding, "UTF-8");
            chkCabecalho.IsChecked = true;
            txtTemplate.Clear();
            txtStatus.Text = "Escolha como este equipamento funciona e salve o cadastro.";
            preenchendo = false;
            AtualizarCamposModo();
        }

        /// <summary>
        /// Stored values that match no combo item are placed as typed text by
        /// SelecionarComboPorConteudo, so they survive a later save.
        /// </summary>
        private void PreencherEditor(BalancaEquipamento balanca)
        {
            preenchendo = true;
            balancaSelecionadaId = balanca.Id;
            txtNome.Text = balanca.Nome;
            SelecionarComboPorConteudo(cmbFabricante, balanca.Fabricante);
            txtModelo.Text = balanca.Modelo;
            SelecionarComboPorTag(cmbModo, balanca.ModoTexto);
            chkAtiva.IsChecked = balanca.Ativo;
            txtEndereco.Text = balanca.Ip;
            // A null port shows as an empty box, which ObterEditor reads back as null.
            txtPortaTcp.Text = balanca.Porta?.ToString() ?? "";
            txtPasta.Text = balanca.PastaArquivo;
            SelecionarComboPorTag(cmbFormato, balanca.FormatoArquivo);
            // A stored tab character is shown as the two characters backslash and t, the reverse
            // of InterpretarSeparador.
            SelecionarComboPorConteudo(cmbSeparador, ExibirSeparador(balanca.Separador));
            SelecionarComboPorConteudo(cmbEncoding, balanca.EncodingNome);
            chkCabecalho.IsChecked = balanca.IncluirCabecalho;
            txtTemplate.Text = balanca.TemplateLinha;
            txtStatus.Text = balanca.UltimaSincronizacao.HasValue
                ? $"Última operação: {balanca.UltimaSincronizacao:dd/MM/yyyy HH:mm} — {balanca.UltimaMensagem}"
                : "Este equipamento ainda não possui teste ou sincronização registrada.";
            preenchendo = false;
            AtualizarCamposModo();
        }

        /// <summary>
        /// Builds a fresh object from the controls; a validation failure throws out of here, and
        /// each caller catches it and shows the message.
        /// </summary>
        private BalancaEquipamento ObterEditor()
        {
            // An empty box gives null, while non-numeric text such as "abc" gives -1, so a bad
            // entry is not treated the same as a blank port.
            int? porta = string.IsNullOrWhiteSpace(txtPortaTcp.Text)
                ? (int?)null
                : (int.TryParse(txtPortaTcp.Text, out int portaInformada) ? portaInformada : -1);
            var balanca = new BalancaEquipamento
            {
                Id = balancaSelecionadaId,
                Nome = txtNome.Text.Trim(),
                Fabricante = TextoComboEditavel(cmbFabricante, "GENÉRICA"),
                Modelo = txtModelo.Text.Trim(),
                ModoTexto = TagCombo(cmbModo, "ETIQUETA"),
                Ativo = chkAtiva.IsChecked == true,
                Ip = txtEndereco.Text.Trim(),
                Porta = porta,
                PastaArquivo = txtPasta.Text.Trim(),
                FormatoArquivo = TagCombo(cmbFormato, "CSV"),
                Separador = InterpretarSeparador(TextoComboEditavel(cmbSeparador, ";")),
                IncluirCabecalho = chkCabecalho.IsChecked == true,
                EncodingNome = TextoComboEditavel(cmbEncoding, "UTF-8"),
                TemplateLinha = txtTemplate.Text.Trim()
            };
            // Validation runs before any connection is opened.
            BalancaIntegracaoService.ValidarEquipamento(balanca);
            return balanca;
        }

        /// <summary>
        /// ObterEditor runs outside the try, so invalid input throws before the connection opens;
        /// the returned id is stored so a new record becomes the current one.
        /// </summary>
        private int SalvarEditor(bool mostrarMensagem)
        {
            var balanca = ObterEditor();
            try
            {
                con.AbrirConexao();
                int id = BalancaIntegracaoService.SalvarEquipamento(con.con, balanca);
                balancaSelecionadaId = id;
                if (mostrarMensagem)
                    MensagemBox.Show("Balança salva com sucesso.", "Balanças", MessageBoxButton.OK, MessageBoxImage.Information);
                return id;
            }
            finally { con.FecharConexao(); }
        }

        private void Salvar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int id = SalvarEditor(true);
                // Reloading on the saved id keeps the same record selected after the list is
                // rebuilt.
                CarregarBalancas(id);
            }
            catch (System.Exception ex)
            {
                MensagemBox.Show("Não foi possível salvar a balança: " + ex.Message, "Balanças", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExcluirBalanca_Click(object sender, RoutedEventArgs e)
        {
            // A record not yet stored has nothing to delete.
            if (balancaSelecionadaId <= 0) return;
            if (MensagemBox.Show("Deseja excluir a balança selecionada e seu histórico de sincronização?", "Balanças",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                con.AbrirConexao();
                BalancaIntegracaoService.ExcluirEquipamento(con.con, balancaSelecionadaId);
                // The connection is closed before CarregarBalancas, which opens it again itself;
                // the finally then closes it once more.
                con.FecharConexao();
                // Without an id, the reload selects the first remaining record, or resets to a new
                // one when none are left.
                CarregarBalancas();
            }
            catch (System.Exception ex)
            {
                MensagemBox.Show("Não foi possível excluir a balança: " + ex.Message, "Balanças", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// This is an async void handler, so ExecutarComBotaoAsync catches every exception;
        /// otherwise a failure would escape to the dispatcher.
        /// </summary>
        private async void Testar_Click(object sender, RoutedEventArgs e)
        {
            await ExecutarComBotaoAsync(sender as Button, async () =>
            {
                // Saving first gives the test and its log entry a stored id. The object is then
                // rebuilt, and validated again, because SalvarEditor returns only the id.
                int id = SalvarEditor(false);
                var balanca = ObterEditor(); balanca.Id = id;
                txtStatus.Text = "Testando a configuração...";
                // After each await, WPF resumes on the UI thread, so the status box can be written
                // directly.
                var resultado = await BalancaIntegracaoService.TestarAsync(balanca);
                RegistrarResultado(balanca, "TESTE", resultado);
                txtStatus.Text = resultado.Sucesso ? "SUCESSO: " + resultado.Mensagem : "FALHA: " + resultado.Mensagem;
                // The reload refills the editor through PreencherEditor, which replaces this
                // status text with the stored last-operation line.
                CarregarBalancas(id);
            });
        }

        private async void EnviarCarga_Click(object sender, RoutedEventArgs e)
        {
            await ExecutarComBotaoAsync(sender as Button, async () =>
            {
                int id = SalvarEditor(false);
                var balanca = ObterEditor(); balanca.Id = id;
                // Products are read and the connection is closed before the await, so the
                // connection is not held while the load is being sent.
                List<ProdutoCargaBalanca> produtos;
                try
                {
                    con.AbrirConexao();
                    produtos = BalancaIntegracaoService.CarregarProdutos(con.con);
                }
                finally { con.FecharConexao(); }
                txtStatus.Text = $"Preparando carga com {produtos.Count} produto(s)...";
                var resultado = await BalancaIntegracaoService.EnviarCargaAsync(balanca, produtos);
                RegistrarResultado(balanca, "CARGA_COMPLETA", resultado);
                // The file line is appended only when the service reports a generated file.
                string arquivo = string.IsNullOrWhiteSpace(resultado.ArquivoGerado) ? string.Empty : System.Environment.NewLine + "Arquivo: " + resultado.ArquivoGerado;
                txtStatus.Text = (resultado.Sucesso ? "SUCESSO: " : "FALHA: ") + resultado.Mensagem + arquivo;
                CarregarBalancas(id);
            });
        }

        private async void AtualizarCargaL42_Click(object sender, RoutedEventArgs e)
        {
            await ExecutarComBotaoAsync(sender as Button, async () =>
            {
                int id = SalvarEditor(false);
                var balanca = ObterEditor(); balanca.Id = id;
                // The format check comes after the save, so the edited settings are stored even
                // when this action is then refused.
                if (balanca.FormatoArquivo != "ELGIN_L42_TOLEDO")
                    throw new System.InvalidOperationException("Selecione o perfil Elgin L42DT — importação Toledo para atualizar esta carga.");

                List<ProdutoCargaBalanca> produtos;
                try
                {
                    con.AbrirConexao();
                    produtos = BalancaIntegracaoService.CarregarProdutos(con.con);
                }
                finally { con.FecharConexao(); }

                txtStatus.Text = $"Atualizando TXITENS.TXT com {produtos.Count} produto(s)...";
                var resultado = await BalancaIntegracaoService.EnviarCargaAsync(balanca, produtos);
                // This is logged under its own operation name, separate from CARGA_COMPLETA, so
                // the history shows which button produced each load.
                RegistrarResultado(balanca, "CARGA_MANUAL_L42DT", resultado);

                if (resultado.Sucesso)
                    txtStatus.Text = "SUCESSO: TXITENS.TXT atualizado com os preços atuais. Deixe o Gerenciador L42DT importar a pasta configurada."
                        + (string.IsNullOrWhiteSpace(resultado.ArquivoGerado) ? string.Empty : System.Environment.NewLine + "Arquivo: " + resultado.ArquivoGerado);
                else
                    txtStatus.Text = "FALHA: " + resultado.Mensagem;
                CarregarBalancas(id);
            });
        }

        /// <summary>
        /// An empty session user name is logged as SISTEMA.
        /// </summary>
        private void RegistrarResultado(BalancaEquipamento equipamento, string operacao, ResultadoIntegracaoBalanca resultado)
        {
            try
            {
                con.AbrirConexao();
                BalancaIntegracaoService.RegistrarResultado(con.con, equipamento, operacao, resultado, string.IsNullOrWhiteSpace(Sessao.NomeUsuario) ? "SISTEMA" : Sessao.NomeUsuario);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// The button is disabled while the action runs so repeated clicks cannot start overlapping
        /// saves or sends, and re-enabled in the finally. Any exception, including validation
        /// errors, goes to both the status box and a message box. botao is null when the sender is
        /// not a Button, and then only the toggling is skipped.
        /// </summary>
        private async System.Threading.Tasks.Task ExecutarComBotaoAsync(Button botao, System.Func<System.Threading.Tasks.Task> acao)
        {
            if (botao != null) botao.IsEnabled = false;
            try { await acao(); }
            catch (System.Exception ex)
            {
                txtStatus.Text = "FALHA: " + ex.Message;
                MensagemBox.Show("Não foi possível concluir a operação: " + ex.Message, "Balanças", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { if (botao != null) botao.IsEnabled = true; }
        }

        private void CmbModo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The IsLoaded check skips selection events raised while the window is still being
            // built and the defaults are applied.
            if (!preenchendo && IsLoaded) AtualizarCamposModo();
        }

        /// <summary>
        /// Picking a Toledo or L42 profile turns off the header, clears the template and selects
        /// WINDOWS-1252. Ramuza turns the header on with ';'. Any other format leaves these fields
        /// as they are.
        /// </summary>
        private void CmbFormato_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (preenchendo || !IsLoaded) return;

            string formato = TagCombo(cmbFormato, "CSV");
            if (formato == "TOLEDO_PRECOMGV" || formato == "ELGIN_L42_TOLEDO")
            {
                chkCabecalho.IsChecked = false;
                txtTemplate.Clear();
                SelecionarComboPorConteudo(cmbEncoding, "WINDOWS-1252");
            }
            else if (formato == "RAMUZA_CSV")
            {
                chkCabecalho.IsChecked = true;
                SelecionarComboPorConteudo(cmbSeparador, ";");
            }

            AtualizarCamposModo();
        }

        /// <summary>
        /// Panel visibility by mode: TCP shows address, port, file format and template; SERIAL
        /// shows only the address, labelled as a COM port; ARQUIVO shows folder, file format and
        /// template; ETIQUETA or any unknown tag hides them all.
        /// </summary>
        private void AtualizarCamposModo()
        {
            string modo = TagCombo(cmbModo, "ETIQUETA");
            bool dependeArquivo = modo == "ARQUIVO";
            bool tcp = modo == "TCP";
            bool serial = modo == "SERIAL";

            painelEndereco.Visibility = tcp || serial ? Visibility.Visible : Visibility.Collapsed;
            painelPortaTcp.Visibility = tcp ? Visibility.Visible : Visibility.Collapsed;
            painelPasta.Visibility = dependeArquivo ? Visibility.Visible : Visibility.Collapsed;
            painelArquivo.Visibility = dependeArquivo || tcp ? Visibility.Visible : Visibility.Collapsed;
            painelTemplate.Visibility = dependeArquivo || tcp ? Visibility.Visible : Visibility.Collapsed;

            lblEndereco.Text = serial ? "Porta serial (ex.: COM3)" : "IP ou nome de rede";
            string explicacao = modo switch
            {
                "ARQUIVO" => "O sistema gera uma carga CSV/TXT com PLU, descrição, preço por kg, validade e setor. A pasta pode ser lida pelo software do fabricante.",
                "TCP" => "O sistema abre uma conexão com o IP e a porta informados e envia a carga em linhas. O modelo da linha deve seguir o manual do equipamento.",
                "SERIAL" => "A balança envia o peso ao PDV pela porta COM. Este modo não envia o cadastro de produtos para a balança.",
                _ => "A própria balança imprime a etiqueta. O PDV apenas lê o código de barras; não é necessário enviar cadastro nem testar conexão."
            };

            string formato = TagCombo(cmbFormato, "CSV");
            // The fixed-layout controls are locked only in ARQUIVO mode; in TCP mode a Toledo
            // format leaves separator, header and template editable.
            bool perfilToledo = dependeArquivo && (formato == "TOLEDO_PRECOMGV" || formato == "ELGIN_L42_TOLEDO");
            // The L42 update button appears only when file mode and the Elgin L42 profile are both
            // selected.
            btnAtualizarCargaL42.Visibility = dependeArquivo && formato == "ELGIN_L42_TOLEDO" ? Visibility.Visible : Visibility.Collapsed;
            cmbSeparador.IsEnabled = !perfilToledo;
            chkCabecalho.IsEnabled = !perfilToledo;
            txtTemplate.IsEnabled = !perfilToledo;

            if (dependeArquivo)
            {
                string complemento = formato switch
                {
                    "TOLEDO_PRECOMGV" => " Perfil Toledo: gera PRECOMGV.TXT no padrão oficial de 6 dígitos para PLU e preço, além do sinalizador ARQSOK.TXT. Atualiza preços de itens que já existem no MGV.",
                    "ELGIN_L42_TOLEDO" => " Perfil Elgin L42DT: gera TXITENS.TXT no layout Toledo para importação automática pelo Gerenciador L42DT.",
                    "RAMUZA_CSV" => " Perfil Ramuza: gera uma planilha CSV com PLU, descrição, preço, validade, setor, unidade e EAN para importação pelo software Atena.",
                    _ => " O formato genérico pode ser personalizado com separador, cabeçalho e modelo da linha."
                };

                explicacao += complemento;
            }
            txtExplicacaoModo.Text = explicacao;
        }

        private void ProcurarPasta_Click(object sender, RoutedEventArgs e)
        {
            // This uses the Windows Forms folder dialog. The current path is passed in only if it
            // exists, otherwise the dialog opens with no preset folder.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Selecione a pasta usada pelo programa da balança",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                SelectedPath = System.IO.Directory.Exists(txtPasta.Text.Trim()) ? txtPasta.Text.Trim() : string.Empty
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                txtPasta.Text = dialog.SelectedPath;
        }

        /// <summary>
        /// With no selection, a plain-string item or a null tag, the default is returned.
        /// </summary>
        private static string TagCombo(ComboBox combo, string padrao)
        {
            return combo.SelectedItem is ComboBoxItem item ? item.Tag?.ToString() ?? padrao : padrao;
        }

        /// <summary>
        /// Typed text wins over the selected item, so a custom value such as "|" as separator is
        /// kept; an empty text falls back to the selected item's content, then to the default.
        /// </summary>
        private static string TextoComboEditavel(ComboBox combo, string padrao)
        {
            string texto = combo.Text?.Trim() ?? string.Empty;
            if (texto.Length > 0) return texto;
            return combo.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? padrao : padrao;
        }

        private static void SelecionarComboPorTag(ComboBox combo, string tag)
        {
            // The match ignores case, and an unknown tag falls back to the first item. A stored
            // mode missing from the list therefore shows, and would save as, that first option.
            combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag?.ToString(), tag, System.StringComparison.OrdinalIgnoreCase))
                ?? combo.Items.OfType<ComboBoxItem>().FirstOrDefault();
        }

        private static void SelecionarComboPorConteudo(ComboBox combo, string texto)
        {
            // A value with no matching item goes into Text instead, for example a custom encoding,
            // and TextoComboEditavel reads it back on save.
            var item = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Content?.ToString(), texto, System.StringComparison.OrdinalIgnoreCase));
            if (item != null) combo.SelectedItem = item;
            else combo.Text = texto;
        }

        private static string InterpretarSeparador(string separador)
        {
            // The two typed characters backslash and t become a real tab; any other text passes
            // through unchanged.
            return string.Equals(separador, "\\t", System.StringComparison.Ordinal) ? "\t" : separador;
        }

        private static string ExibirSeparador(string separador)
        {
            return separador == "\t" ? "\\t" : separador;
        }

        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
