/*
 * Lists the newest closed cash register of each user together with that user's next-shift float,
 * totals those floats, and lets the operator add to or withdraw from the selected user's float.
 * CarregarFundos fills the grid from one query and restores the selection by register id; each
 * selection change runs AtualizarDetalhesSelecao, which fills the labels and enables the input,
 * while LimparDetalhesSelecao disables it. ManejarFundo re-reads the chosen row inside a
 * transaction under a row lock, checks that it is still the user's newest closed register, writes
 * the new float to usuarios, commits, logs and reloads. Every reload that ManejarFundo triggers
 * runs only after its transaction has been rolled back or committed.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySqlConnector;

namespace Pdv_2._0;

public partial class FrmGerenciaFundos : Window
{
    /// <summary>
    /// One connection object shared by both database methods; each opens it before its queries and
    /// closes it in its finally block.
    /// </summary>
    private readonly Conexao con = new Conexao();

    public FrmGerenciaFundos()
    {
        // The details are cleared before the first load so the amount box and both buttons start
        // disabled, and stay disabled if the load fails or returns no rows.
        InitializeComponent();
        LimparDetalhesSelecao();
        CarregarFundos();
    }

    /// <summary>
    /// Under the neon theme, the operator text in the second grid column gets a light foreground.
    /// The new style is based on the column's existing ElementStyle, so the setters it already had
    /// are kept.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (Pdv_2._0.Services.AppTemaService.TemaNeonAtivo())
        {
            if (gridFundos.Columns[1] is DataGridTextColumn colunaOperador)
            {
                var estiloBase = new Style(typeof(TextBlock), colunaOperador.ElementStyle);
                estiloBase.Setters.Add(new Setter(
                    TextBlock.ForegroundProperty,
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(214, 226, 230))));
                colunaOperador.ElementStyle = estiloBase;
            }
        }

        gridFundos.Focus();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When Alt is held the key arrives as Key.System and the real key is in SystemKey, so both
        // forms are handled.
        var tecla = e.Key == Key.System ? e.SystemKey : e.Key;
        if (tecla == Key.F2)
        {
            e.Handled = true;
            // F2 only moves to the amount box while a row is selected, because that is the only
            // time the box is enabled.
            if (txtValorAcao.IsEnabled)
            {
                txtValorAcao.Focus();
                txtValorAcao.SelectAll();
            }
        }
        else if (tecla == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    /// <summary>
    /// With no id given, the id of the currently selected row is used, so a plain refresh keeps the
    /// same operator selected when that register is still listed.
    /// </summary>
    private void CarregarFundos(int? idCaixaParaReselecao = null)
    {
        try
        {
            if (idCaixaParaReselecao == null && gridFundos.SelectedItem is DataRowView caixaAtual)
            {
                idCaixaParaReselecao = Convert.ToInt32(caixaAtual["id"]);
            }

            con.AbrirConexao();
            // For each user, only the register with the highest id among the closed ones is kept.
            // It is joined to the user's name and next-shift float, with a null float read as 0.
            const string Sql = @"
                    SELECT 
                        c.id, 
                        c.data_fechamento, 
                        u.nome as operador, 
                        c.valor_final, 
                        c.usuario_id,
                        IFNULL(u.fundo_caixa, 0) as fundo_proximo_turno
                    FROM caixa c
                    INNER JOIN usuarios u ON c.usuario_id = u.id
                    WHERE c.id IN (
                        SELECT MAX(id) 
                        FROM caixa 
                        WHERE status = 'Fechado' 
                        GROUP BY usuario_id
                    )
                    ORDER BY u.nome ASC";

            var adapter = new MySqlDataAdapter(Sql, con.con);
            var dt = new DataTable();
            adapter.Fill(dt);

            gridFundos.ItemsSource = dt.DefaultView;

            // Sums the floats shown in the grid and formats the total with the current culture's
            // currency format; for example, 100 and 50.5 give 150.50.
            var total = 0m;
            foreach (DataRow row in dt.Rows)
            {
                total += Convert.ToDecimal(row["fundo_proximo_turno"]);
            }

            lblTotalAcumulado.Text = total.ToString("C2");

            // An empty result leaves the grid empty and the details cleared, since nothing can be
            // selected.
            if (dt.Rows.Count == 0)
            {
                LimparDetalhesSelecao();
                return;
            }

            DataRowView? linhaSelecionada = null;
            if (idCaixaParaReselecao != null)
            {
                // Looks for the remembered register id in the new rows. It is missing when that
                // user has since closed a newer register, and in that case the first row is
                // selected instead.
                foreach (DataRowView item in dt.DefaultView)
                {
                    if (Convert.ToInt32(item["id"]) == idCaixaParaReselecao.Value)
                    {
                        linhaSelecionada = item;
                        break;
                    }
                }
            }

            if (linhaSelecionada != null)
            {
                // Setting the selection raises SelectionChanged, which fills the details panel for
                // that row.
                gridFundos.SelectedItem = linhaSelecionada;
            }
            else
            {
                gridFundos.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            LimparDetalhesSelecao();
            MensagemBox.Show("Erro ao carregar lista de fundos:\n" + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Adds the typed amount to the selected user's next-shift float when isAdicao is true, and
    /// withdraws it otherwise. Only usuarios.fundo_caixa is written; the register row and its
    /// closing value are only read.
    /// </summary>
    private void ManejarFundo(bool isAdicao)
    {
        if (gridFundos.SelectedItem is not DataRowView caixaAtual)
        {
            MensagemBox.Show("Você precisa selecionar um operador na lista primeiro.", "Selecione um caixa", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!TentarLerValorDaOperacao(out var valorManejo))
        {
            MensagemBox.Show("Informe um valor válido maior que zero para realizar a operação.", "Valor inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtValorAcao.Focus();
            return;
        }

        var idCaixa = Convert.ToInt32(caixaAtual["id"]);
        var idUsuario = Convert.ToInt32(caixaAtual["usuario_id"]);
        // The name is only for the confirmation text; it is replaced by the database value once
        // the row has been re-read.
        var operador = caixaAtual["operador"]?.ToString()?.Trim().ToUpper() ?? "-";
        var acao = isAdicao ? "ADICIONAR" : "RECOLHER";
        var confirmacao = MensagemBox.Show(
            $"Confirma a operação abaixo?\n\nAção: {acao}\nValor: {valorManejo:C2}\nOperador: {operador}\nCaixa base: Nº {idCaixa}\n\nEsta alteração atualiza apenas o fundo do próximo turno e preserva o fechamento anterior.",
            "Confirmação",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // The dialog offers only Yes and No, so anything other than No continues.
        if (confirmacao == MessageBoxResult.No)
        {
            return;
        }

        try
        {
            con.AbrirConexao();

            using var transacao = con.con.BeginTransaction();
            // Tells the catch block below whether the commit has already happened, which decides
            // between rolling back and only warning.
            var confirmado = false;
            try
            {
                // The row comes back only if the register still belongs to the user, is closed,
                // and is still that user's highest closed id. FOR UPDATE keeps the rows it reads
                // locked until commit or rollback, so a concurrent adjustment waits instead of
                // starting from the same old float.
                const string SqlSelect = @"
                        SELECT
                            c.id,
                            c.data_fechamento,
                            c.valor_final,
                            u.nome as operador,
                            IFNULL(u.fundo_caixa, 0) as fundo_caixa
                        FROM caixa c
                        INNER JOIN usuarios u ON u.id = c.usuario_id
                        WHERE c.id = @idCaixa
                          AND c.usuario_id = @idUsuario
                          AND c.status = 'Fechado'
                          AND c.id = (
                              SELECT MAX(c2.id)
                              FROM caixa c2
                              WHERE c2.usuario_id = @idUsuario
                                AND c2.status = 'Fechado'
                          )
                        LIMIT 1
                        FOR UPDATE";

                decimal valorAnterior;
                decimal valorFechamento;
                DateTime dataFechamento;
                using (var cmdSelect = new MySqlCommand(SqlSelect, con.con, transacao))
                {
                    cmdSelect.Parameters.AddWithValue("@idCaixa", idCaixa);
                    cmdSelect.Parameters.AddWithValue("@idUsuario", idUsuario);
                    using var reader = cmdSelect.ExecuteReader();
                    // No row means the grid is stale. The reload starts from the selected, now
                    // outdated, id and falls back to the first row when that id is gone.
                    if (!reader.Read())
                    {
                        transacao.Rollback();
                        MensagemBox.Show(
                            "O caixa selecionado não é mais a última gaveta fechada desse operador.\nAtualize a lista e tente novamente.",
                            "Lista desatualizada",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        CarregarFundos();
                        return;
                    }

                    operador = reader["operador"]?.ToString()?.Trim().ToUpper() ?? operador;
                    valorFechamento = Convert.ToDecimal(reader["valor_final"]);
                    // The float is taken from this locked read, not from the grid, so the
                    // arithmetic below uses the current stored value.
                    valorAnterior = Convert.ToDecimal(reader["fundo_caixa"]);
                    dataFechamento = Convert.ToDateTime(reader["data_fechamento"]);
                }

                // A withdrawal larger than the stored float is rejected; for example, with 50.00
                // stored, withdrawing 80.00 is denied and withdrawing 50.00 leaves 0. Additions
                // have no upper check. The reload shows the float as it currently stands.
                if (!isAdicao && valorManejo > valorAnterior)
                {
                    transacao.Rollback();
                    MensagemBox.Show(
                        $"Operação negada.\nVocê tentou recolher {valorManejo:C2}, mas só existem {valorAnterior:C2} configurados para o próximo turno desse operador.",
                        "Saldo insuficiente",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    txtValorAcao.Focus();
                    CarregarFundos(idCaixa);
                    return;
                }

                // Example: a stored float of 50.00 becomes 75.00 after adding 25.00, and 30.00
                // after withdrawing 20.00.
                var novoValor = isAdicao ? valorAnterior + valorManejo : valorAnterior - valorManejo;

                const string SqlUpdate = "UPDATE usuarios SET fundo_caixa = @novoSaldo WHERE id = @idUsuario";
                using (var cmdUpdate = new MySqlCommand(SqlUpdate, con.con, transacao))
                {
                    cmdUpdate.Parameters.AddWithValue("@novoSaldo", novoValor);
                    cmdUpdate.Parameters.AddWithValue("@idUsuario", idUsuario);
                    var linhasAfetadas = cmdUpdate.ExecuteNonQuery();
                    // An update that reports no affected rows is treated as a failure, and the
                    // transaction is rolled back.
                    if (linhasAfetadas == 0)
                    {
                        transacao.Rollback();
                        MensagemBox.Show("Não foi possível atualizar o fundo do operador selecionado.", "Atualização interrompida", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // The commit comes before logging and the success message, so an error in either
                // of those cannot undo the saved float.
                transacao.Commit();
                confirmado = true;

                Pdv_2._0.Services.LogService.Registrar(
                    Sessao.NomeUsuario,
                    "GESTAO_FUNDOS",
                    $"{acao} {valorManejo:C2} para o próximo turno de {operador}. Caixa base: {idCaixa} fechado em {dataFechamento:dd/MM/yyyy HH:mm}. Último fechamento preservado em {valorFechamento:C2}. Fundo anterior do próximo turno: {valorAnterior:C2}. Novo fundo configurado: {novoValor:C2}.");

                MensagemBox.Show(
                    "Fundo do próximo turno atualizado com sucesso!\nO fechamento anterior permaneceu inalterado.",
                    "Concluído",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Clearing the box raises TextChanged, which leaves it empty. The reload then
                // keeps this register selected and shows the new float and total.
                txtValorAcao.Text = "";
                CarregarFundos(idCaixa);
            }
            catch (Exception ex)
            {
                // Any failure after BeginTransaction lands here; only failures before the commit
                // roll back, later ones (logging or the reload) leave the saved balance in place.
                if (!confirmado)
                {
                    transacao.Rollback();
                    MensagemBox.Show("Houve uma falha ao tentar atualizar o banco de dados. A operação foi cancelada.\n\n" + ex.Message, "Erro na transação", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MensagemBox.Show("O novo fundo foi salvo, mas houve uma falha ao concluir a operação.\n\n" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures to open the connection or begin the transaction, as well as any
            // exception thrown by a rollback inside the inner catch.
            MensagemBox.Show("Erro de conexão:\n" + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            con.FecharConexao();
        }
    }

    private void btnAtualizar_Click(object sender, RoutedEventArgs e)
    {
        CarregarFundos();
    }

    private void btnAdicionar_Click(object sender, RoutedEventArgs e)
    {
        ManejarFundo(true);
    }

    private void btnRemover_Click(object sender, RoutedEventArgs e)
    {
        ManejarFundo(false);
    }

    private void txtValorAcao_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The handler detaches itself while it rewrites Text, because setting Text raises
        // TextChanged again.
        txtValorAcao.TextChanged -= txtValorAcao_TextChanged;
        // Works as a cents mask: every non-digit is dropped and the digits are read as cents.
        // Typing 1, 2 and 5 gives 125, which shows as 1.25 in the current currency format.
        var valorDigitado = System.Text.RegularExpressions.Regex.Replace(txtValorAcao.Text, @"[^\d]", "");
        if (decimal.TryParse(valorDigitado, out var numero))
        {
            txtValorAcao.Text = (numero / 100).ToString("C2");
            // Puts the caret after the last character so the next digit is appended to the end.
            txtValorAcao.SelectionStart = txtValorAcao.Text.Length;
        }
        else
        {
            // When nothing but non-digits remains, for example after deleting everything, the box
            // is emptied.
            txtValorAcao.Text = "";
        }

        txtValorAcao.TextChanged += txtValorAcao_TextChanged;
    }

    private void gridFundos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clears the amount so a value typed for one operator cannot be applied to another.
        txtValorAcao.Text = "";
        AtualizarDetalhesSelecao();
    }

    private bool TentarLerValorDaOperacao(out decimal valorManejo)
    {
        // Reverses the mask by removing the currency symbol and the dot and comma separators,
        // leaving whole cents; for example, "R$ 1.234,56" becomes 123456, which is 1234.56. This
        // matches only text shaped like the mask's output with those separators.
        var textoLimpo = txtValorAcao.Text.Replace("R$", "").Replace(".", "").Replace(",", "").Trim();
        // Empty, unparsable or zero input returns false, so ManejarFundo never receives an amount
        // of zero or less.
        if (decimal.TryParse(textoLimpo, out var valorCentavos) && valorCentavos > 0)
        {
            valorManejo = valorCentavos / 100;
            return true;
        }

        valorManejo = 0;
        return false;
    }

    /// <summary>
    /// Reads only the values already loaded into the selected grid row and makes no database call.
    /// The float shown here can therefore lag behind the database until the next reload.
    /// </summary>
    private void AtualizarDetalhesSelecao()
    {
        if (gridFundos.SelectedItem is not DataRowView caixaAtual)
        {
            LimparDetalhesSelecao();
            return;
        }

        var idCaixa = Convert.ToInt32(caixaAtual["id"]);
        var operador = caixaAtual["operador"]?.ToString()?.Trim().ToUpper() ?? "-";
        var dataFechamento = Convert.ToDateTime(caixaAtual["data_fechamento"]);
        var ultimoFechamento = Convert.ToDecimal(caixaAtual["valor_final"]);
        var fundoProximoTurno = Convert.ToDecimal(caixaAtual["fundo_proximo_turno"]);

        lblOperadorSelecionado.Text = operador;
        lblCaixaBaseSelecionado.Text = $"Caixa base: Nº {idCaixa}";
        lblDataFechamentoSelecionado.Text = $"Último fechamento: {dataFechamento:dd/MM/yyyy HH:mm}";
        lblUltimoFechamento.Text = ultimoFechamento.ToString("C2");
        lblFundoConfigurado.Text = fundoProximoTurno.ToString("C2");

        // A selected row is the only case in which the amount box and both buttons are enabled.
        txtValorAcao.IsEnabled = true;
        btnAdicionar.IsEnabled = true;
        btnRemover.IsEnabled = true;
        txtValorAcao.Focus();
    }

    /// <summary>
    /// Resets the panel to its placeholders and disables the amount box and both buttons, so the
    /// buttons cannot start ManejarFundo while nothing is selected.
    /// </summary>
    private void LimparDetalhesSelecao()
    {
        lblOperadorSelecionado.Text = "SELECIONE UM OPERADOR";
        lblCaixaBaseSelecionado.Text = "Caixa base: -";
        lblDataFechamentoSelecionado.Text = "Último fechamento: -";
        lblUltimoFechamento.Text = "R$ 0,00";
        lblFundoConfigurado.Text = "R$ 0,00";
        txtValorAcao.Text = "";
        txtValorAcao.IsEnabled = false;
        btnAdicionar.IsEnabled = false;
        btnRemover.IsEnabled = false;
    }
}
