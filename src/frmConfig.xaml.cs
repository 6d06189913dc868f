/*
 * Lets the user edit card-machine operators and their debit and credit fees for 1x to 6x
 * installments. On load it opens the connection, ensures the schema, lists the operators through
 * OperadoraCartaoService and selects one, or clears the form for a new entry when there are none.
 * Choosing an operator copies its values into the fee boxes. Saving parses and checks every fee,
 * then updates or inserts a row depending on operadoraSelecionadaId, and reloads the list with the
 * saved row selected. The fee boxes reformat themselves as digits are typed, with formatandoTaxa
 * stopping the handler from re-entering itself.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Pdv_2._0
{
    public partial class FrmConfig : Window
    {
        /// <summary>
        /// One connection wrapper shared by every method; each method opens it and closes it again
        /// in a finally block.
        /// </summary>
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Null means the form holds a new operator, so saving inserts; otherwise saving updates
        /// the row with this id.
        /// </summary>
        private int? operadoraSelecionadaId;
        /// <summary>
        /// Holds the last loaded list; it is the combo box's ItemsSource and is searched with Find
        /// when choosing the selection.
        /// </summary>
        private System.Collections.Generic.List<OperadoraCartao> operadoras = new System.Collections.Generic.List<OperadoraCartao>();
        /// <summary>
        /// Set while Taxa_TextChanged rewrites a box's Text, because that assignment raises
        /// TextChanged again and would otherwise recurse.
        /// </summary>
        private bool formatandoTaxa;

        public FrmConfig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// CarregarOperadoras has no catch of its own, so its errors arrive here after its finally
        /// has closed the connection, and they are shown instead of escaping the window.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                CarregarOperadoras();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar operadoras: " + ex.Message, "Erro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Chooses the selection in this order: selecionarId if given, else the operator marked
        /// Padrao, else the first one, else nothing. For example, an empty table leaves
        /// SelectedItem null and resets the form for a new entry.
        /// </summary>
        private void CarregarOperadoras(int? selecionarId = null)
        {
            try
            {
                con.AbrirConexao();
                GarantirEstruturaConfiguracoes();

                operadoras = OperadoraCartaoService.Listar(con.con, false);
                cbOperadora.ItemsSource = operadoras;
                // If selecionarId is not in the list, Find returns null and the form falls into
                // new-entry mode below.
                cbOperadora.SelectedItem = selecionarId.HasValue
                    ? operadoras.Find(operadora => operadora.Id == selecionarId.Value)
                    : operadoras.Find(operadora => operadora.Padrao) ?? (operadoras.Count > 0 ? operadoras[0] : null);

                // Calls the button handler directly so the fields are cleared, the id is nulled
                // and the next save inserts.
                if (cbOperadora.SelectedItem == null)
                    BtnNova_Click(this, new RoutedEventArgs());
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// The pattern check ignores a null selection, such as the one BtnNova_Click sets, so
        /// clearing the combo does not refill the fields. Fees are formatted here with the current
        /// culture.
        /// </summary>
        private void CbOperadora_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(cbOperadora.SelectedItem is OperadoraCartao operadora)) return;
            operadoraSelecionadaId = operadora.Id;
            txtNomeOperadora.Text = operadora.Nome;
            txtTaxaDebito.Text = operadora.TaxaDebito.ToString("N2");
            txtTaxaCredito.Text = operadora.TaxaCredito1x.ToString("N2");
            txtTaxaCredito2x.Text = operadora.TaxaCredito2x.ToString("N2");
            txtTaxaCredito3x.Text = operadora.TaxaCredito3x.ToString("N2");
            txtTaxaCredito4x.Text = operadora.TaxaCredito4x.ToString("N2");
            txtTaxaCredito5x.Text = operadora.TaxaCredito5x.ToString("N2");
            txtTaxaCredito6x.Text = operadora.TaxaCredito6x.ToString("N2");
            chkRepassarTaxaCartao.IsChecked = operadora.RepassarTaxa;
        }

        private void BtnNova_Click(object sender, RoutedEventArgs e)
        {
            operadoraSelecionadaId = null;
            // Clearing the selection raises SelectionChanged, which returns at once because the
            // item is null.
            cbOperadora.SelectedItem = null;
            txtNomeOperadora.Text = string.Empty;
            foreach (var taxa in new[] { txtTaxaDebito, txtTaxaCredito, txtTaxaCredito2x, txtTaxaCredito3x, txtTaxaCredito4x, txtTaxaCredito5x, txtTaxaCredito6x })
                taxa.Text = "0,00";
            chkRepassarTaxaCartao.IsChecked = false;
            txtNomeOperadora.Focus();
        }
        /// <summary>
        /// Reads the single configuracoes row with id 1 into the fee boxes. If the row is missing,
        /// the boxes are left as they were.
        /// </summary>
        private void CarregarConfiguracoes()
        {
            try
            {
                con.AbrirConexao();
                GarantirEstruturaConfiguracoes();

                using (MySqlCommand cmd = new MySqlCommand("SELECT taxa_credito, taxa_debito,\n                                      taxa_credito_2x, taxa_credito_3x, taxa_credito_4x,\n                                      taxa_credito_5x, taxa_credito_6x, repassar_taxa_cartao\n                               FROM configuracoes\n                               WHERE id = 1", con.con))
                using (MySqlDataReader leitor = cmd.ExecuteReader())
                {
                    if (leitor.Read())
                    {
                        // Credit 1x is read first because it is the fallback for every installment
                        // column. For example, with taxa_credito 3.00 and taxa_credito_4x NULL,
                        // the 4x box shows 3.00 formatted as N2.
                        decimal taxaCredito = LerDecimal(leitor, "taxa_credito");
                        txtTaxaDebito.Text = LerDecimal(leitor, "taxa_debito").ToString("N2");
                        txtTaxaCredito.Text = taxaCredito.ToString("N2");
                        txtTaxaCredito2x.Text = LerDecimal(leitor, "taxa_credito_2x", taxaCredito).ToString("N2");
                        txtTaxaCredito3x.Text = LerDecimal(leitor, "taxa_credito_3x", taxaCredito).ToString("N2");
                        txtTaxaCredito4x.Text = LerDecimal(leitor, "taxa_credito_4x", taxaCredito).ToString("N2");
                        txtTaxaCredito5x.Text = LerDecimal(leitor, "taxa_credito_5x", taxaCredito).ToString("N2");
                        txtTaxaCredito6x.Text = LerDecimal(leitor, "taxa_credito_6x", taxaCredito).ToString("N2");
                        chkRepassarTaxaCartao.IsChecked = LerBooleano(leitor, "repassar_taxa_cartao");
                    }
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar taxas: " + ex.Message, "Erro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Every field is validated before the connection opens. Bad input throws
        /// InvalidOperationException, which is caught below and shown, and nothing is written.
        /// </summary>
        private void SalvarConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The name is trimmed and upper-cased with invariant rules, so " loja a " is saved
                // as "LOJA A".
                var nome = (txtNomeOperadora.Text ?? string.Empty).Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(nome)) throw new InvalidOperationException("Informe o nome da maquininha ou operadora.");
                decimal taxaDebito = ParseTaxa(txtTaxaDebito, "Debito");
                decimal taxaCredito = ParseTaxa(txtTaxaCredito, "Credito 1x");
                decimal taxaCredito2x = ParseTaxa(txtTaxaCredito2x, "Credito 2x");
                decimal taxaCredito3x = ParseTaxa(txtTaxaCredito3x, "Credito 3x");
                decimal taxaCredito4x = ParseTaxa(txtTaxaCredito4x, "Credito 4x");
                decimal taxaCredito5x = ParseTaxa(txtTaxaCredito5x, "Credito 5x");
                decimal taxaCredito6x = ParseTaxa(txtTaxaCredito6x, "Credito 6x");
                con.AbrirConexao();
                GarantirEstruturaConfiguracoes();
                OperadoraCartaoService.GarantirEstrutura(con.con);

                // The update also sets ativa=1, so saving an operator makes it active again.
                const string updateOperadora = @"UPDATE operadoras_cartao SET
 nome=@nome,taxa_debito=@deb,taxa_credito_1x=@cre1,taxa_credito_2x=@cre2,taxa_credito_3x=@cre3,
 taxa_credito_4x=@cre4,taxa_credito_5x=@cre5,taxa_credito_6x=@cre6,repassar_taxa=@repassar,ativa=1 WHERE id=@id";
                // The aggregate COUNT(*) makes this SELECT return exactly one row even on an empty
                // table. padrao is 1 only when the table had no rows, so the first operator
                // becomes the default.
                const string insertOperadora = @"
INSERT INTO operadoras_cartao
 (nome,taxa_debito,taxa_credito_1x,taxa_credito_2x,taxa_credito_3x,taxa_credito_4x,taxa_credito_5x,taxa_credito_6x,repassar_taxa,padrao)
SELECT @nome,@deb,@cre1,@cre2,@cre3,@cre4,@cre5,@cre6,@repassar,IF(COUNT(*)=0,1,0) FROM operadoras_cartao";
                using (MySqlCommand maquininha = new MySqlCommand(operadoraSelecionadaId.HasValue
                    ? updateOperadora
                    : insertOperadora, con.con))
                {
                    maquininha.Parameters.AddWithValue("@nome", nome);
                    // @id is bound in both cases; the insert text never refers to it, so 0 is only
                    // a filler value.
                    maquininha.Parameters.AddWithValue("@id", operadoraSelecionadaId ?? 0);
                    maquininha.Parameters.AddWithValue("@deb", taxaDebito);
                    maquininha.Parameters.AddWithValue("@cre1", taxaCredito);
                    maquininha.Parameters.AddWithValue("@cre2", taxaCredito2x);
                    maquininha.Parameters.AddWithValue("@cre3", taxaCredito3x);
                    maquininha.Parameters.AddWithValue("@cre4", taxaCredito4x);
                    maquininha.Parameters.AddWithValue("@cre5", taxaCredito5x);
                    maquininha.Parameters.AddWithValue("@cre6", taxaCredito6x);
                    // IsChecked is a nullable bool; only true maps to 1, while false and null both
                    // map to 0.
                    maquininha.Parameters.AddWithValue("@repassar", chkRepassarTaxaCartao.IsChecked == true ? 1 : 0);
                    maquininha.ExecuteNonQuery();
                    // A new row's id comes from the insert's LastInsertedId and is used to
                    // reselect that row after the reload.
                    int id = operadoraSelecionadaId ?? (int)maquininha.LastInsertedId;

                    MensagemBox.Show("Maquininha e taxas salvas com sucesso!", "Sucesso");
                    // The connection is closed before CarregarOperadoras, which opens it itself;
                    // the outer finally then closes it once more.
                    con.FecharConexao();
                    CarregarOperadoras(id);
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao salvar: " + ex.Message, "Erro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        private void txtTaxas_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that has a non-digit, so separators cannot be typed;
            // Taxa_TextChanged inserts the comma itself.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        /// <summary>
        /// Reads the box's digits as hundredths that shift left as each digit arrives. For example,
        /// typing 5 into "12,34" gives "12,345", digits 12345, last four 2345, value 23.45, shown
        /// as "23,45".
        /// </summary>
        private void Taxa_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (formatandoTaxa || !(sender is TextBox taxaTextBox)) return;
            try
            {
                formatandoTaxa = true;
                string digitos = new string((taxaTextBox.Text ?? string.Empty).Where(char.IsDigit).ToArray());
                // Keeping only the last four digits caps the value at 99,99, which fits the
                // below-100 rule checked on save.
                if (digitos.Length > 4) digitos = digitos.Substring(digitos.Length - 4);
                decimal valor = string.IsNullOrEmpty(digitos)
                    ? 0
                    : decimal.Parse(digitos, CultureInfo.InvariantCulture) / 100m;
                taxaTextBox.Text = valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
                // Moves the caret to the end after the text is replaced, so the next digit is
                // appended on the right.
                taxaTextBox.CaretIndex = taxaTextBox.Text.Length;
            }
            finally { formatandoTaxa = false; }
        }

        private void Taxa_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Selects everything on focus so the first keystroke replaces the whole value.
            if (sender is TextBox taxaTextBox) taxaTextBox.SelectAll();
        }

        /// <summary>
        /// On leaving a box, empty text becomes 0,00, a value from 0 to below 100 is reformatted,
        /// and anything else brings a warning and a reset.
        /// </summary>
        private void Taxa_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox taxaTextBox)) return;

            string texto = (taxaTextBox.Text ?? string.Empty).Replace("%", string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(texto))
            {
                taxaTextBox.Text = "0,00";
                return;
            }

            if (TentarLerTaxa(texto, out decimal valor) && valor >= 0m && valor < 100m)
            {
                taxaTextBox.Text = valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
            }
            else
            {
                MensagemBox.Show("Informe uma taxa entre 0,00% e 99,99%.", "Taxa inválida",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                taxaTextBox.Text = "0,00";
                // Focus is pulled back to the box so the user corrects the value before moving on.
                taxaTextBox.Focus();
                taxaTextBox.SelectAll();
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Every step can be repeated safely: add the base structure, add the column if missing,
        /// seed row 1 if absent, and fill NULL installment fees from credit 1x.
        /// </summary>
        private void GarantirEstruturaConfiguracoes()
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con);
            DatabaseMigrationService.GarantirColuna(con.con, "configuracoes", "repassar_taxa_cartao",
                "TINYINT(1) NOT NULL DEFAULT 0");

            // WHERE NOT EXISTS seeds the row only when id 1 is absent and leaves an existing row
            // untouched.
            using (MySqlCommand criar = new MySqlCommand(@"INSERT INTO configuracoes (id, taxa_credito, taxa_debito, nome_loja)
                                SELECT 1, 3.00, 1.50, 'Minha Loja'
                                WHERE NOT EXISTS (SELECT 1 FROM configuracoes WHERE id = 1)", con.con))
                criar.ExecuteNonQuery();

            // IFNULL keeps values that are already set. For example, with taxa_credito 3.00, a
            // NULL 2x becomes 3.00 while a 3x of 3.50 stays 3.50.
            using (MySqlCommand parcelas = new MySqlCommand(@"UPDATE configuracoes SET
                                    taxa_credito_2x = IFNULL(taxa_credito_2x, taxa_credito),
                                    taxa_credito_3x = IFNULL(taxa_credito_3x, taxa_credito),
                                    taxa_credito_4x = IFNULL(taxa_credito_4x, taxa_credito),
                                    taxa_credito_5x = IFNULL(taxa_credito_5x, taxa_credito),
                                    taxa_credito_6x = IFNULL(taxa_credito_6x, taxa_credito)
                                 WHERE id = 1", con.con))
                parcelas.ExecuteNonQuery();
        }

        private static decimal LerDecimal(MySqlDataReader reader, string coluna, decimal padrao = 0m)
        {
            object valor = reader[coluna];
            // A database NULL gives padrao; any other value goes through Convert.ToDecimal.
            return valor == DBNull.Value ? padrao : Convert.ToDecimal(valor);
        }

        private static bool LerBooleano(MySqlDataReader reader, string coluna)
        {
            object valor = reader[coluna];
            // A NULL column reads as false.
            return valor != DBNull.Value && Convert.ToBoolean(valor);
        }

        /// <summary>
        /// Strips "%" and accepts 0 up to but not including 100. A parse failure and an
        /// out-of-range value both throw, with the field name in the message for the save error
        /// box.
        /// </summary>
        private static decimal ParseTaxa(TextBox campo, string nomeCampo)
        {
            if (TentarLerTaxa((campo.Text ?? "").Replace("%", "").Trim(), out decimal valor))
            {
                if (valor < 0m || valor >= 100m)
                    throw new InvalidOperationException($"A taxa de {nomeCampo} deve estar entre 0,00 e 99,99.");
                return valor;
            }
            throw new InvalidOperationException($"Informe uma taxa valida para {nomeCampo}.");
        }

        /// <summary>
        /// Picks the culture from the separators present. "2,5" has only a comma and is read as
        /// pt-BR, giving 2.5. "2.5" has only a period and is read as invariant, also giving 2.5.
        /// </summary>
        private static bool TentarLerTaxa(string texto, out decimal valor)
        {
            // The "%" is stripped and the text trimmed here as well, so callers may pass raw box
            // text.
            texto = texto.Trim().Replace("%", string.Empty);
            bool virgula = texto.Contains(',');
            bool ponto = texto.Contains('.');

            if (virgula && !ponto)
                return decimal.TryParse(texto, NumberStyles.Number,
                    CultureInfo.GetCultureInfo("pt-BR"), out valor);

            if (ponto && !virgula)
                return decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out valor);

            // Reached when the text has both separators or neither, and read as pt-BR, where the
            // period groups thousands. For example, "1.234,56" gives 1234.56 and "3" gives 3.
            return decimal.TryParse(texto, NumberStyles.Number,
                CultureInfo.GetCultureInfo("pt-BR"), out valor);
        }
    }
}
