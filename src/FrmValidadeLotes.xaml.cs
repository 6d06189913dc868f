/*
 * Lists stock batches that still have a balance, labels each by how its expiry date compares with
 * today and a 30-day window, and lets the user correct the expiry date of one batch.
 * Atualizar_Click loads a DataTable from a join of batches and products into Grade, filtered by
 * the index selected in Filtro. Corrigir_Click reads the selected row and asks for a new date and
 * a reason in a window built in code. It then updates the batch and writes an audit entry in one
 * transaction, and reloads the grid. Both handlers disable the buttons while they work and set
 * them again in finally.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0;

public partial class FrmValidadeLotes : Window
{
    public FrmValidadeLotes() { InitializeComponent(); }

    private async void Corrigir_Click(object sender, RoutedEventArgs e)
    {
        // Only rows whose batch code is non-blank after trimming (the identificado column from the
        // query) can be corrected; other rows stop here with a hint in Resumo.
        if (Grade.SelectedItem is not DataRowView linha
            || !Convert.ToBoolean(linha["identificado"]))
        {
            Resumo.Text = "Selecione um lote identificado para corrigir a validade.";
            return;
        }
        // The permission check runs only after the selection is valid, so no permission prompt
        // appears for an unusable row.
        if (!PermissaoService.Exigir("produtos", "Corrigir validade de lote")) return;

        long id = linha.Row.Field<long>("id");
        // The date captured here is used three times: as the dialog's default, as the concurrency
        // guard in the UPDATE, and in the audit text.
        DateTime? anterior = linha.Row.Field<DateTime?>("validade");
        string produto = Convert.ToString(linha["produto"]) ?? "";
        string lote = Convert.ToString(linha["lote"]) ?? "";
        string dataAnterior = anterior?.ToString("dd/MM/yyyy") ?? "Não informada";
        var azul = AppTemaService.Brush("#0F766E");
        var data = new DatePicker { SelectedDate = anterior, Width = 175, MinHeight = 34,
            FontSize = 14, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 5, 0, 14) };
        var motivo = new TextBox { MaxLength = 200, Height = 76, FontSize = 14,
            Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(0, 6, 0, 12),
            TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var aviso = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Foreground = AppTemaService.Brush("#B45309") };
        var confirmar = new Button { Content = "Salvar correção", IsDefault = true, MinHeight = 36,
            MinWidth = 132, Padding = new Thickness(14, 5, 14, 5), Background = azul,
            Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.SemiBold };
        var cancelar = new Button { Content = "Cancelar", IsCancel = true, MinHeight = 36,
            MinWidth = 92, Margin = new Thickness(0, 0, 8, 0) };
        var acoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        acoes.Children.Add(cancelar); acoes.Children.Add(confirmar);
        var resumo = new StackPanel();
        resumo.Children.Add(new TextBlock { Text = produto, TextWrapping = TextWrapping.Wrap,
            FontSize = 15, FontWeight = FontWeights.SemiBold });
        resumo.Children.Add(new TextBlock { Text = "Lote " + lote + " · Validade atual: " + dataAnterior,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
        var conteudo = new StackPanel { Margin = new Thickness(22) };
        conteudo.Children.Add(new Border { Child = resumo, BorderBrush = azul,
            BorderThickness = new Thickness(3, 1, 1, 1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 16) });
        conteudo.Children.Add(new TextBlock { Text = "Validade correta conforme a embalagem", FontWeight = FontWeights.SemiBold });
        conteudo.Children.Add(data);
        conteudo.Children.Add(new TextBlock { Text = "Motivo da correção", FontWeight = FontWeights.SemiBold });
        conteudo.Children.Add(motivo); conteudo.Children.Add(aviso); conteudo.Children.Add(acoes);
        // IsDefault and IsCancel on the two buttons let Enter trigger the save handler and Escape
        // close the dialog with a non-true result.
        var janela = new Window { Owner = this, Title = "Corrigir validade do lote", Width = 490,
            Content = conteudo, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        confirmar.Click += (_, _) =>
        {
            // The dialog closes with true only if a date is chosen, it differs from the original
            // value, and the reason is non-blank; otherwise the warning is shown in aviso and the
            // dialog stays open.
            if (data.SelectedDate == null || data.SelectedDate == anterior || string.IsNullOrWhiteSpace(motivo.Text))
            { aviso.Text = "Informe uma data diferente da atual e o motivo da correção."; return; }
            janela.DialogResult = true;
        };
        // Cancelling, closing or a null date ends the method before any database work.
        if (janela.ShowDialog() != true || data.SelectedDate is not DateTime nova) return;
        // Both buttons are disabled so neither a second correction nor a reload can start while
        // the update is in flight.
        BotaoCorrigir.IsEnabled = false; BotaoAtualizar.IsEnabled = false;
        try
        {
            var con = new Conexao();
            // The using disposes con.con at the end of the block, while the queries run on the
            // separate connection returned by AbrirConexaoSecundariaAsync.
            using (con.con)
            {
                await using var conexao = await con.AbrirConexaoSecundariaAsync();
                await using var transacao = await conexao.BeginTransactionAsync();
                // MySQL's <=> is null-safe equality, so a batch with no previous date still
                // matches when @anterior is NULL; with saldo>0 the row is updated only if it still
                // has the date and a balance seen when the grid was loaded.
                await using (var atualizar = new MySqlCommand(
                    @"UPDATE estoque_lotes SET validade=@nova
                      WHERE id=@id AND saldo>0 AND validade <=> @anterior", conexao, transacao))
                {
                    atualizar.Parameters.AddWithValue("@id", id);
                    atualizar.Parameters.AddWithValue("@nova", nova.Date);
                    atualizar.Parameters.AddWithValue("@anterior", (object?)anterior ?? DBNull.Value);
                    // Any count other than 1 returns before CommitAsync, so the transaction is
                    // disposed uncommitted, no audit row is kept, the grid is not reloaded, and
                    // finally still re-enables the buttons.
                    if (await atualizar.ExecuteNonQueryAsync() != 1)
                    { MensagemBox.Show("O lote mudou ou ficou sem saldo. Atualize a lista e confira novamente.",
                        "Corrigir validade", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    // The audit insert uses the same transaction, so the correction and its log
                    // entry are committed together or not at all.
                    await using var auditar = new MySqlCommand(
                        @"INSERT INTO logs_sistema (data_hora, usuario, acao, detalhes, nivel)
                          VALUES (NOW(), @usuario, 'CORRECAO_VALIDADE_LOTE', @detalhes, 'INFO')", conexao, transacao);
                    auditar.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                    // Both dates are written as dd/MM/yyyy, with "Não informada" when there was no
                    // previous date, followed by the trimmed reason.
                    auditar.Parameters.AddWithValue("@detalhes", $"Produto: {produto} | Lote: {lote} (ID {id}) | Validade anterior: {dataAnterior} | Nova: {nova:dd/MM/yyyy} | Motivo: {motivo.Text.Trim()}");
                    await auditar.ExecuteNonQueryAsync();
                }
                await transacao.CommitAsync();
            }
            MensagemBox.Show("Validade corrigida e registrada na auditoria.", "Corrigir validade",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Reloads the grid through the other handler; it is async void, so it runs without
            // being awaited and resets the buttons in its own finally.
            Atualizar_Click(sender, e);
        }
        catch (Exception ex) { ErroTecnicoService.Registrar("FrmValidadeLotes.Corrigir", ex); Resumo.Text = "Não foi possível corrigir a validade. Consulte o log técnico."; }
        finally { BotaoCorrigir.IsEnabled = Grade.ItemsSource != null; BotaoAtualizar.IsEnabled = Grade.ItemsSource != null || Filtro.IsEnabled; }
    }

    private async void Atualizar_Click(object sender, RoutedEventArgs e)
    {
        int filtro = Filtro.SelectedIndex;
        Filtro.IsEnabled = false; BotaoAtualizar.IsEnabled = false; BotaoCorrigir.IsEnabled = false;
        Resumo.Text = "Consultando estoque...";
        // Clearing the source first means a failed query leaves ItemsSource null, and finally then
        // keeps Corrigir disabled.
        Grade.ItemsSource = null;
        try
        {
            var con = new Conexao();
            using (con.con)
            {
                await using var conexao = await con.AbrirConexaoSecundariaAsync();
                var hoje = DateTime.Today;
                // For a batch with balance, a date 30 days from today is "A vencer" and 31 days is
                // "Dentro da validade"; identificado trims the code but the displayed lote does
                // not, and ORDER BY puts NULL dates last, then by date, description and id.
                const string sql = @"
SELECT l.id, NULLIF(TRIM(l.lote), '') IS NOT NULL AS identificado,
       p.descricao AS produto, COALESCE(NULLIF(l.lote, ''), 'Não informado') AS lote,
       l.validade, l.saldo, p.unidade,
       CASE WHEN l.validade IS NULL THEN 'Sem validade'
            WHEN l.validade < @hoje THEN 'Vencido'
            WHEN l.validade = @hoje THEN 'Vence hoje'
            WHEN l.validade <= @limite THEN 'A vencer'
            ELSE 'Dentro da validade' END AS situacao
FROM estoque_lotes l
JOIN produtos p ON p.id = l.produto_id
WHERE l.saldo > 0 AND (
       (@filtro = 0 AND l.validade <= @limite)
    OR (@filtro = 1 AND l.validade < @hoje)
    OR (@filtro = 2 AND l.validade IS NULL)
    OR @filtro = 3)
ORDER BY l.validade IS NULL, l.validade, p.descricao, l.id";
                await using var cmd = new MySqlCommand(sql, conexao);
                cmd.Parameters.AddWithValue("@hoje", hoje);
                cmd.Parameters.AddWithValue("@limite", hoje.AddDays(30));
                cmd.Parameters.AddWithValue("@filtro", filtro);
                await using var reader = await cmd.ExecuteReaderAsync();
                var tabela = new DataTable();
                // Load reads the whole reader into the table before the connection is disposed.
                tabela.Load(reader);
                Grade.ItemsSource = tabela.DefaultView;
                Resumo.Text = tabela.Rows.Count == 0
                    ? "Nenhum lote com saldo neste filtro."
                    : $"Lotes encontrados: {tabela.Rows.Count}.";
            }
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("FrmValidadeLotes.Atualizar", ex);
            Resumo.Text = "Não foi possível consultar os lotes. Consulte o log técnico.";
        }
        finally
        {
            // Corrigir is enabled whenever a source is set, even for an empty table;
            // Corrigir_Click itself rejects a missing selection.
            Filtro.IsEnabled = true; BotaoAtualizar.IsEnabled = true; BotaoCorrigir.IsEnabled = Grade.ItemsSource != null;
        }
    }
}
