/*
 * Runs the edit, delete and cancel actions of the product window and fills its grid. Editing takes
 * two clicks on the same button: the first unlocks the fields, and the second validates them,
 * checks for a duplicate barcode or scale PLU, and warns when pending receivables reference the
 * product. It then saves the update, the classifications and the main supplier link in one
 * transaction. Deleting turns into deactivation when the product has sales, lots or supplier
 * codes; a real delete with stock on hand first asks for a write-off reason and records it. The
 * handlers share the idSelecionado, con, sql and cmd fields, and the helper queries expect con to
 * be open already.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Input;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmProduto : Window
    {
        #region Buttons

        /// <summary>
        /// The mode is inferred from txtDescricao.IsEnabled. Disabled fields mean this click starts
        /// editing; enabled fields mean this click confirms and saves.
        /// </summary>
        private void Editar_Click(object sender, RoutedEventArgs e)
        {
            // 1. Verifica se tem produto selecionado (se estiver editando a partir da grid)
            if (string.IsNullOrEmpty(idSelecionado))
            {
                // An empty idSelecionado means no product is loaded, so there is nothing to update
                // and the handler stops before touching the database.
                MensagemBox.Show("Selecione um produto para editar!", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 2. Lógica de Habilitar/Desabilitar a edição dos campos
            if (txtDescricao.IsEnabled == false)
            {
                HabilitarCampos();
                // Locking stock here matches the UPDATE below, which has no estoque column, so
                // stock only changes through the separate movement flow, whose button is also
                // disabled.
                txtEstoque.IsReadOnly = true; // Nunca edita estoque aqui
                txtEstoque.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(238, 242, 247));
                btnMovimentarEstoque.IsEnabled = false;
                // Saving during an edit goes through this same Editar button, so Salvar stays off
                // to keep the insert path out of edit mode.
                Salvar.IsEnabled = false;      // Salvar desativado

                txtCodigoBarra.Focus();
                // The caption changes so the operator sees the next click as a confirmation; the
                // branch itself is still chosen by txtDescricao.IsEnabled.
                Editar.Content = "✔️ Confirmar";
                AtualizarBotaoEditarPremiumSeAtivo();
                Cancelar.IsEnabled = true;     // Cancelar liberado
                // Novo and Excluir stay blocked while editing, so only Confirmar or Cancelar can
                // leave this state.
                Novo.IsEnabled = false;        // Novo bloqueado
                Excluir.IsEnabled = false;     // Excluir bloqueado
                RegistrarInicioEdicaoProduto("editar");
            }
            else
            {
                // This runs before validation and before the transaction that calls
                // RegistrarClassificacoesDoProduto.
                ConfirmarClassificacoesPendentesParaSalvar();

                // ValidarProduto returns the parsed prices, stock and minimum through out
                // parameters. On false nothing is written and the fields stay enabled for
                // correction.
                if (!ValidarProduto(out decimal precoCusto, out decimal precoVenda, out decimal estoque, out int estoqueMin)) return;
                if (!ValidarIbsCbs()) return;

                // With neither a barcode nor a PLU, an internal barcode is generated. This happens
                // before CodigoBarraExiste, so the generated code is also checked for duplicates.
                if (string.IsNullOrWhiteSpace(txtCodigoBarra.Text) && string.IsNullOrWhiteSpace(txtPluBalanca.Text))
                    txtCodigoBarra.Text = GerarCodigoBarrasInterno();

                if (CodigoBarraExiste())
                {
                    // The duplicate blocks the save and focus returns to the barcode field,
                    // keeping the form in edit mode.
                    MensagemBox.Show("Este código de barras já está cadastrado em outro produto!", "Código Duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtCodigoBarra.Focus();
                    return;
                }

                if (PluBalancaExiste())
                {
                    MensagemBox.Show("Este PLU de balança já está cadastrado em outro produto!", "PLU Duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtPluBalanca.Focus();
                    return;
                }

                var resultado = MensagemBox.Show(
                    "Deseja realmente salvar as alterações neste produto?",
                    "Confirmar Edição", MessageBoxButton.YesNo, MessageBoxImage.Question);

                // Answering No leaves every field as typed and still in edit mode.
                if (resultado == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The connection opened here serves ObterImpactoProdutoNoFiado and
                        // ProdutoTemAlteracaoHistoricaFiado as well, since both use con.con
                        // without opening it; finally closes it.
                        con.AbrirConexao();
                        // A non-numeric idSelecionado makes Convert.ToInt32 throw, which lands in
                        // the catch below before anything is written.
                        int idProdutoAlterado = Convert.ToInt32(idSelecionado);
                        var impactoFiado = ObterImpactoProdutoNoFiado(idProdutoAlterado);

                        // The && short-circuits, so the field comparison query runs only when at
                        // least one pending receivable exists. For example, 2 pending entries and
                        // a changed description produce a warning naming 2 entries and
                        // "descrição".
                        if (impactoFiado.FiadosPendentes > 0 && ProdutoTemAlteracaoHistoricaFiado(idProdutoAlterado, out string camposAlterados))
                        {
                            var confirmarAlteracao = MensagemBox.Show(
                                $"Este produto aparece em {impactoFiado.FiadosPendentes} fiado(s) pendente(s).\n\n" +
                                $"Produto: {txtDescricao.Text.Trim().ToUpper()}\n\n" +
                                $"Campo(s) alterado(s): {camposAlterados}\n\n" +
                                "A edição é permitida, mas alterações em descrição, código ou unidade podem dificultar conferência do histórico.\n\n" +
                                "Deseja continuar assim mesmo?",
                                "Atenção com o Fiado", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                            // Returning here still runs finally, which closes the connection; the
                            // form stays in edit mode with the typed values.
                            if (confirmarAlteracao == MessageBoxResult.No)
                                return;
                        }

                        // @csosn feeds both icms_csosn and csosn, so those two columns always
                        // receive the same value. Stock is absent from SET, so the estoque value
                        // passed to MontarParametros does not change the stored stock.
                        sql = @"UPDATE produtos SET 
                                codigo_barras=@barra, plu_balanca=@pluBalanca, validade_dias_balanca=@validadeDiasBalanca, setor_balanca=@setorBalanca, descricao=@desc, categoria=@cat, marca=@marca,
                                fornecedor_id=@forn, unidade=@un, preco_custo=@custo,
                                preco_venda=@venda, estoque_minimo=@min, ncm=@ncm, cest=@cest, cfop=@cfop,
                                icms_origem=@origem, icms_csosn=@csosn, cst_icms_normal=@cstIcmsNormal, cst_pis=@pis, cst_cofins=@cofins, pis_aliquota=@pisAliquota, cofins_aliquota=@cofinsAliquota,
                                csosn=@csosn, ativo=@ativo, permite_desconto=@permiteDesconto,
                                controla_lote_validade=@controlaLote,
                                ibs_cbs_cst=@ibsCbsCst, ibs_cbs_class_trib=@ibsCbsClassTrib, ibs_uf_aliquota=@ibsUfAliquota,
                                ibs_mun_aliquota=@ibsMunAliquota, cbs_aliquota=@cbsAliquota,
                                icms_aliquota=@icmsAliquota,
                                icms_aliquota_destino=@icmsAliquotaDestino,
                                icms_aliquota_interestadual=@icmsAliquotaInterestadual,
                                fcp_aliquota_destino=@fcpAliquotaDestino,
                                icms_reducao_base=@icmsReducaoBase,
                                icms_st_base_retida=@icmsStBaseRetida,
                                icms_st_aliquota_retida=@icmsStAliquotaRetida,
                                icms_st_valor_retido=@icmsStValorRetido,
                                fcp_st_base_retida=@fcpStBaseRetida,
                                fcp_st_aliquota_retida=@fcpStAliquotaRetida,
                                fcp_st_valor_retido=@fcpStValorRetido,
                                icms_credito_sn_aliquota=@icmsCreditoSn,
                                gtin_tributavel=@gtinTrib, unidade_tributavel=@unTrib, fator_conversao_tributavel=@fatorTrib,
                                cst_ipi=@cstIpi, ipi_aliquota=@ipiAliquota, codigo_beneficio_fiscal=@cBenef, nve=@nve,
                                informacoes_adicionais_fiscais=@infAdProd
                                WHERE id=@id";

                        // The UPDATE, classification registration and supplier link share one
                        // transaction. If any of them throws before Commit, disposing the
                        // uncommitted transaction rolls all three back.
                        using (var transacao = con.con.BeginTransaction())
                        {
                            cmd = new MySqlCommand(sql, con.con, transacao);
                            // @id is bound from the string idSelecionado; MontarParametros adds
                            // every other parameter the UPDATE references.
                            cmd.Parameters.AddWithValue("@id", idSelecionado);
                        MontarParametros(cmd, precoCusto, precoVenda, estoque, estoqueMin);
                        cmd.ExecuteNonQuery();
                        RegistrarClassificacoesDoProduto(transacao);
                        Pdv_2._0.Services.ProdutoFornecedorService.VincularPrincipal(con.con, transacao, idProdutoAlterado);
                            transacao.Commit();
                        // This and every step after it run after Commit. An exception from here on
                        // is still shown by the catch, but the product changes are already saved.
                        AtualizarCargaAutomaticaL42dt();

                        // The values are read from the form before any clearing, so the cloud sync
                        // receives what was just saved; only the barcode is trimmed.
                        string codBarra = txtCodigoBarra.Text.Trim();
                        string desc = txtDescricao.Text;
                        string nova_ncm = txtNcm.Text;
                        string nova_cest = txtCest.Text;
                        SincronizarComNuvemSilencioso(codBarra, desc, nova_ncm, nova_cest);

                        // The log is written before LimparCampos, so the description and price
                        // come from the form as saved.
                        LogService.Registrar(
                            Sessao.NomeUsuario,
                            "ALTERAR PRODUTO",
                            $"EDITADO: {txtDescricao.Text.ToUpper()} | Novo Preço: {txtVenda.Text} | Estoque preservado pela movimentação separada"
                        );

                        MensagemBox.Show("Produto editado com sucesso!", "Sucesso",
                            MessageBoxButton.OK, MessageBoxImage.None);

                        LimparControleSaidaSemSalvar();

                        // Opened from TelaPrincipal, the window simply closes. Otherwise the grid
                        // and lookup lists are reloaded and the form returns to idle with only
                        // Novo enabled.
                        if (this.Owner is TelaPrincipal)
                        {
                            this.Close();
                        }
                        else
                        {
                            Listar();
                            LimparCampos();
                            CarregarMarcasAutoComplete();
                            ListarCategorias();
                            DesabilitarCampos();

                            Novo.IsEnabled = true;
                            Salvar.IsEnabled = false;
                            Editar.IsEnabled = false;
                            Excluir.IsEnabled = false;
                            Cancelar.IsEnabled = false;
                            // The caption returns to the idle text so the next edit starts from
                            // the unlock branch once fields are disabled.
                            Editar.Content = "✏️ Editar";
                            AtualizarBotaoEditarPremiumSeAtivo();
                        }
                        }
                    }
                    catch (Exception error)
                    {
                        // Any exception, including a rollback, is reported with this context. The
                        // form keeps its edit mode so the operator can retry.
                        MensagemErroService.Mostrar(
                            "FrmProduto.Editar",
                            error,
                            "editar o produto",
                            "Cadastro de Produto");
                    }
                    finally
                    {
                        // finally runs on every path out of the try, including the early return
                        // after the receivables warning.
                        con.FecharConexao();
                    }
                }
            }
        }

        /// <summary>
        /// Deleting follows one order: a pending receivable blocks it, history turns it into
        /// deactivation, and a real delete with stock first records a write-off.
        /// </summary>
        private void Excluir_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(idSelecionado))
            {
                MensagemBox.Show("Selecione um produto na lista primeiro!", "Atenção",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var resultado = MensagemBox.Show(
                "Deseja realmente excluir este produto?",
                "Confirmar Exclusão", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (resultado == MessageBoxResult.Yes)
            {
                try
                {
                    // The connection stays open across the impact query, the link check, the stock
                    // read, the write-off and the final statement, and is closed in finally.
                    con.AbrirConexao();

                    int idProdutoExcluir = Convert.ToInt32(idSelecionado);
                    var impactoFiado = ObterImpactoProdutoNoFiado(idProdutoExcluir);
                    // A single itens_venda row referencing the product is enough to count it as
                    // having history.
                    bool produtoComVendas = impactoFiado.VendasHistoricas > 0;

                    // Lots and supplier codes also count as history. The EXISTS OR EXISTS yields 1
                    // or 0, and |= keeps true once set: with no sales but one lot, the product is
                    // deactivated instead of deleted.
                    using (var chkVinculos = new MySqlCommand(@"SELECT
                        EXISTS(SELECT 1 FROM estoque_lotes WHERE produto_id=@id)
                        OR EXISTS(SELECT 1 FROM produto_fornecedor_codigos WHERE produto_id=@id)", con.con))
                    {
                        chkVinculos.Parameters.AddWithValue("@id", idProdutoExcluir);
                        produtoComVendas |= Convert.ToInt32(chkVinculos.ExecuteScalar()) != 0;
                    }

                    // Pending receivables block both deletion and deactivation, and this check
                    // runs before the history prompt, so no other question is asked.
                    if (impactoFiado.FiadosPendentes > 0)
                    {
                        MensagemBox.Show(
                            $"Este produto aparece em {impactoFiado.FiadosPendentes} fiado(s) pendente(s) e não pode ser excluído agora.\n\n" +
                            "Excluir esse cadastro pode fazer itens sumirem de telas de histórico e dificultar a conferência do fiado.\n\n" +
                            "Se não for mais vender esse item, o melhor é manter o cadastro e apenas parar de usar.",
                            "Produto com Fiado Pendente",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    if (produtoComVendas)
                    {
                        var confirmarDesativacao = MensagemBox.Show(
                            "Este produto possui histórico de vendas, estoque ou vínculos de compra.\n\n" +
                            "Para preservar o histórico, ele será apenas desativado.\n\n" +
                            "Deseja desativar este produto?",
                            "Produto com Histórico",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        // Refusing deactivation ends the action with no changes; there is no
                        // fallback to a real delete.
                        if (confirmarDesativacao == MessageBoxResult.No)
                            return;
                    }

                    // The stock is only used on the hard-delete path, where positive stock must be
                    // written off first.
                    decimal estoqueAtual = ObterEstoqueAtualProduto(idProdutoExcluir);
                    string motivoBaixaEstoque = string.Empty;

                    // For example, stock 5 opens the dialog showing "Baixa: 5,000 | Antes: 5,000 |
                    // Depois: 0,000". An empty reason, from Esc, Cancelar or closing the dialog,
                    // aborts with nothing written.
                    if (!produtoComVendas && estoqueAtual > 0)
                    {
                        motivoBaixaEstoque = SolicitarMotivoBaixaEstoque(
                            txtDescricao.Text.Trim().ToUpper(),
                            estoqueAtual,
                            estoqueAtual,
                            0);

                        if (string.IsNullOrWhiteSpace(motivoBaixaEstoque))
                            return;
                    }

                    if (!produtoComVendas && estoqueAtual > 0)
                    {
                        // The write-off row is inserted before the DELETE, outside any
                        // transaction. It reads the barcode, description and unit from the form
                        // while they still hold this product.
                        RegistrarBaixaEstoque(
                            idProdutoExcluir,
                            estoqueAtual,
                            estoqueAtual,
                            0,
                            "Exclusao do produto: " + motivoBaixaEstoque);
                    }

                    // Deactivation only sets ativo to 0, keeping the row that sales, lots and
                    // supplier codes point to; otherwise the row is removed.
                    sql = produtoComVendas
                        ? "UPDATE produtos SET ativo = 0 WHERE id = @id"
                        : "DELETE FROM produtos WHERE id = @id";

                    cmd = new MySqlCommand(sql, con.con);
                    cmd.Parameters.AddWithValue("@id", idSelecionado);
                    cmd.ExecuteNonQuery();

                    // The log reads the description and code from the form, so it must come before
                    // LimparCampos clears them.
                    LogService.Registrar(
                        Sessao.NomeUsuario,
                        "EXCLUIR",
                        (produtoComVendas
                            ? "PRODUTO DESATIVADO PARA PRESERVAR HISTORICO: "
                            : "PRODUTO DELETADO: ")
                        + txtDescricao.Text + " | Código: " + txtCodigoBarra.Text);

                    MensagemBox.Show(
                        produtoComVendas
                            ? "Produto desativado. O histórico foi preservado."
                            : "Produto excluído com sucesso!",
                        "Sucesso",
                        MessageBoxButton.OK,
                        MessageBoxImage.None);

                    // Listar opens and closes the connection again for its own query; afterwards
                    // the form returns to idle with only Novo enabled.
                    Listar();
                    LimparCampos();
                    DesabilitarCampos();
                    LimparControleSaidaSemSalvar();

                    Novo.IsEnabled = true;
                    Salvar.IsEnabled = false;
                    Editar.IsEnabled = false;
                    Excluir.IsEnabled = false;
                    Cancelar.IsEnabled = false;
                    Editar.Content = "✏️ Editar";
                    AtualizarBotaoEditarPremiumSeAtivo();
                }
                catch (Exception ex)
                {
                    MensagemErroService.Mostrar(
                        "FrmProduto.Excluir",
                        ex,
                        "excluir o produto",
                        "Cadastro de Produto");
                }
                finally
                {
                    con.FecharConexao();
                }
            }
        }

        /// <summary>
        /// Returns two counts in one round trip: the number of sale item rows for the product, and
        /// the number of distinct pending contas_receber entries whose sale contains it. COUNT
        /// DISTINCT means one receivable whose sale lists the product several times counts once.
        /// con.con must already be open.
        /// </summary>
        private (int VendasHistoricas, int FiadosPendentes) ObterImpactoProdutoNoFiado(int idProduto)
        {
            const string sqlImpacto = @"
SELECT
    IFNULL((SELECT COUNT(*) FROM itens_venda WHERE id_produto = @idProduto), 0) AS vendas_historicas,
    IFNULL((SELECT COUNT(DISTINCT c.id)
              FROM contas_receber c
              INNER JOIN itens_venda i ON i.id_venda = c.id_venda
             WHERE c.status = 'Pendente'
               AND i.id_produto = @idProduto), 0) AS fiados_pendentes";

            using (var cmd = new MySqlCommand(sqlImpacto, con.con))
            {
                cmd.Parameters.AddWithValue("@idProduto", idProduto);

                using (var reader = cmd.ExecuteReader())
                {
                    // If no row is returned the result is (0,0); the null checks below also map a
                    // NULL count to 0.
                    if (!reader.Read())
                        return (0, 0);

                    int vendasHistoricas = reader["vendas_historicas"] != DBNull.Value ? Convert.ToInt32(reader["vendas_historicas"]) : 0;
                    int fiadosPendentes = reader["fiados_pendentes"] != DBNull.Value ? Convert.ToInt32(reader["fiados_pendentes"]) : 0;

                    return (vendasHistoricas, fiadosPendentes);
                }
            }
        }

        /// <summary>
        /// Compares the stored barcode, description and unit with the form values after
        /// normalization, ignoring case. It returns false with an empty list when the product row
        /// is missing. A stored "789-1.234" against a typed "7891234" counts as unchanged.
        /// </summary>
        private bool ProdutoTemAlteracaoHistoricaFiado(int idProduto, out string camposAlterados)
        {
            camposAlterados = string.Empty;

            const string sqlAtual = @"
SELECT codigo_barras, descricao, unidade
FROM produtos
WHERE id = @idProduto
LIMIT 1";

            using (var cmd = new MySqlCommand(sqlAtual, con.con))
            {
                cmd.Parameters.AddWithValue("@idProduto", idProduto);

                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return false;

                    var campos = new List<string>();

                    string codigoOriginal = NormalizarCodigoHistorico(reader["codigo_barras"]?.ToString());
                    string codigoAtual = NormalizarCodigoHistorico(txtCodigoBarra.Text);
                    string descricaoOriginal = NormalizarTextoHistorico(reader["descricao"]?.ToString());
                    string descricaoAtual = NormalizarTextoHistorico(txtDescricao.Text);
                    string unidadeOriginal = NormalizarTextoHistorico(reader["unidade"]?.ToString());
                    string unidadeAtual = NormalizarTextoHistorico(cbUnidade.Text);

                    if (!string.Equals(codigoOriginal, codigoAtual, StringComparison.OrdinalIgnoreCase))
                        campos.Add("código");

                    if (!string.Equals(descricaoOriginal, descricaoAtual, StringComparison.OrdinalIgnoreCase))
                        campos.Add("descrição");

                    if (!string.Equals(unidadeOriginal, unidadeAtual, StringComparison.OrdinalIgnoreCase))
                        campos.Add("unidade");

                    // With several differences the names are joined in a fixed order, for example
                    // "código, unidade".
                    camposAlterados = string.Join(", ", campos);
                    return campos.Count > 0;
                }
            }
        }

        /// <summary>
        /// Null becomes empty, then hyphens, dots and spaces are removed, so formatting differences
        /// in a code never register as a change. Trim then only strips other whitespace such as
        /// tabs.
        /// </summary>
        private static string NormalizarCodigoHistorico(string valor)
        {
            return (valor ?? string.Empty)
                .Replace("-", "")
                .Replace(".", "")
                .Replace(" ", "")
                .Trim();
        }

        /// <summary>
        /// Null becomes empty, then the value is trimmed and uppercased with invariant rules, so
        /// "kg " and "KG" compare equal.
        /// </summary>
        private static string NormalizarTextoHistorico(string valor)
        {
            return (valor ?? string.Empty)
                .Trim()
                .ToUpperInvariant();
        }

        /// <summary>
        /// IFNULL covers a NULL stock column, and the null check covers a missing product; both
        /// give 0. A non-positive result skips the write-off.
        /// </summary>
        private decimal ObterEstoqueAtualProduto(int idProduto)
        {
            const string sqlEstoque = "SELECT IFNULL(estoque, 0) FROM produtos WHERE id = @idProduto LIMIT 1";

            using (var cmd = new MySqlCommand(sqlEstoque, con.con))
            {
                cmd.Parameters.AddWithValue("@idProduto", idProduto);
                object resultado = cmd.ExecuteScalar();
                return resultado != null && resultado != DBNull.Value
                    ? Convert.ToDecimal(resultado)
                    : 0;
            }
        }

        /// <summary>
        /// Builds a modal dialog in code that returns the chosen reason. The closures fill motivo
        /// only when Registrar passes validation, so Esc, Cancelar or closing the window all return
        /// an empty string, which the caller treats as abort.
        /// </summary>
        private string SolicitarMotivoBaixaEstoque(string produto, decimal quantidadeBaixada, decimal estoqueAnterior, decimal estoqueAtual)
        {
            string motivo = string.Empty;

            var tela = new Window
            {
                Title = "Registrar Baixa de Estoque",
                Width = 470,
                Height = 390,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = this,
                Background = System.Windows.Media.Brushes.White
            };

            var card = new System.Windows.Controls.Border
            {
                Padding = new Thickness(20),
                Background = System.Windows.Media.Brushes.White
            };

            var panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = "Motivo da baixa",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39)),
                Margin = new Thickness(0, 0, 0, 10)
            });

            panel.Children.Add(new TextBlock
            {
                Text = produto,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 65, 81)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            panel.Children.Add(new TextBlock
            {
                Text = $"Baixa: {quantidadeBaixada:N3} | Antes: {estoqueAnterior:N3} | Depois: {estoqueAtual:N3}",
                FontSize = 13,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)),
                Margin = new Thickness(0, 0, 0, 15)
            });

            var cbMotivo = new ComboBox { Height = 34, FontSize = 14, Margin = new Thickness(0, 0, 0, 10) };
            cbMotivo.Items.Add("Perda / avaria");
            cbMotivo.Items.Add("Produto vencido");
            cbMotivo.Items.Add("Uso interno");
            cbMotivo.Items.Add("Ajuste de inventário");
            cbMotivo.Items.Add("Outro");
            // The first reason is preselected, so confirming without touching the list still
            // yields a reason.
            cbMotivo.SelectedIndex = 0;
            panel.Children.Add(cbMotivo);

            panel.Children.Add(new TextBlock
            {
                Text = "Observação:",
                FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 85, 99)),
                Margin = new Thickness(0, 0, 0, 4)
            });

            var txtObs = new TextBox
            {
                Height = 80,
                FontSize = 14,
                Padding = new Thickness(8),
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                CharacterCasing = CharacterCasing.Upper
            };
            panel.Children.Add(txtObs);

            var botoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };

            var btnCancelar = new Button
            {
                Content = CriarConteudoComAtalho("Cancelar", "ESC"),
                Width = 110,
                Height = 36,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 10, 0)
            };

            var btnConfirmar = new Button
            {
                Content = CriarConteudoComAtalho("Registrar", "F12"),
                Width = 120,
                Height = 36,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(124, 58, 237)),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0)
            };

            btnCancelar.Click += (_, _) => tela.Close();

            btnConfirmar.Click += (_, _) =>
            {
                string texto = cbMotivo.Text.Trim();
                string obs = txtObs.Text.Trim();

                // The reason "Outro" needs an observation. Without one the dialog stays open and
                // focus moves to the observation box.
                if (texto.Equals("Outro", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(obs))
                {
                    MensagemBox.Show(
                        "Informe a observação para o motivo Outro.",
                        "Baixa de Estoque",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    txtObs.Focus();
                    return;
                }

                // The observation is appended after a colon when present, for example "Uso
                // interno: CONSUMO"; otherwise only the list text is used.
                motivo = string.IsNullOrWhiteSpace(obs) ? texto : texto + ": " + obs;
                tela.Close();
            };

            // PreviewKeyDown on the window catches Esc and F12 whichever control has focus. F12
            // raises Click, so it goes through the same validation as the button.
            tela.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    tela.Close();
                }
                else if (e.Key == Key.F12)
                {
                    e.Handled = true;
                    btnConfirmar.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
            };

            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnConfirmar);
            panel.Children.Add(botoes);

            card.Child = panel;
            tela.Content = card;

            // Focus is set on Loaded because before the window is shown the combo box cannot take
            // keyboard focus.
            tela.Loaded += (_, _) => cbMotivo.Focus();
            // ShowDialog blocks until the window closes, so motivo already holds its final value
            // when it is returned.
            tela.ShowDialog();

            return motivo;
        }

        /// <summary>
        /// Inserts one stock write-off row stamped with the server's NOW() and the session user,
        /// then logs it. The barcode, description and unit come from the form, so it must run
        /// before the fields are cleared. It expects con.con to be open and uses no transaction.
        /// </summary>
        private void RegistrarBaixaEstoque(int idProduto, decimal quantidadeBaixada, decimal estoqueAnterior, decimal estoqueAtual, string motivo)
        {
            const string sqlBaixa = @"
INSERT INTO estoque_baixas
    (id_produto, codigo_barras, descricao_produto, unidade, quantidade, estoque_anterior, estoque_atual, motivo, usuario, data_hora)
VALUES
    (@idProduto, @codigo, @descricao, @unidade, @quantidade, @anterior, @atual, @motivo, @usuario, NOW())";

            using (var cmd = new MySqlCommand(sqlBaixa, con.con))
            {
                cmd.Parameters.AddWithValue("@idProduto", idProduto);
                cmd.Parameters.AddWithValue("@codigo", txtCodigoBarra.Text.Trim());
                cmd.Parameters.AddWithValue("@descricao", txtDescricao.Text.Trim().ToUpper());
                cmd.Parameters.AddWithValue("@unidade", cbUnidade.Text);
                cmd.Parameters.AddWithValue("@quantidade", quantidadeBaixada);
                cmd.Parameters.AddWithValue("@anterior", estoqueAnterior);
                cmd.Parameters.AddWithValue("@atual", estoqueAtual);
                cmd.Parameters.AddWithValue("@motivo", motivo);
                cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                cmd.ExecuteNonQuery();

                // The log is written only after ExecuteNonQuery succeeds; a failed insert throws
                // before reaching it.
                LogService.Registrar(
                    Sessao.NomeUsuario,
                    "BAIXA ESTOQUE",
                    $"Produto: {txtDescricao.Text.ToUpper()} | Qtd: {quantidadeBaixada:N3} | Antes: {estoqueAnterior:N3} | Depois: {estoqueAtual:N3} | Motivo: {motivo}"
                );
            }
        }

        /// <summary>
        /// If ConfirmarDescartarAlteracoesProduto returns false, the form stays exactly as it is,
        /// edit mode included.
        /// </summary>
        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmarDescartarAlteracoesProduto())
                return;

            LimparCampos();
            DesabilitarCampos();
            LimparControleSaidaSemSalvar();

            Novo.IsEnabled = true;
            Salvar.IsEnabled = false;
            Editar.IsEnabled = false;
            Excluir.IsEnabled = false;
            Cancelar.IsEnabled = false;
            // Restoring the caption here keeps the button consistent with the disabled fields, so
            // the next click unlocks again.
            Editar.Content = "✏️ Editar";
            AtualizarBotaoEditarPremiumSeAtivo();
        }

        /// <summary>
        /// When ValorDecimalFiscalOuDbNull yields DBNull, 0m is sent instead, so these fiscal
        /// columns receive zero rather than NULL.
        /// </summary>
        private void AdicionarParametroDecimalFiscal(MySqlCommand cmd, string nome, string texto)
        {
            object valor = ValorDecimalFiscalOuDbNull(texto);
            cmd.Parameters.AddWithValue(nome, valor == DBNull.Value ? (object)0m : valor);
        }

        #endregion

        #region "Listar em datagrid"
        /// <summary>
        /// Non-blank search text hands the work to PesquisarProdutos and skips the full list. Only
        /// leading spaces are trimmed, and the null-conditional chain turns a missing box or text
        /// into an empty filter.
        /// </summary>
        private void Listar()
        {
            string filtro = txtBuscar?.Text?.TrimStart() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(filtro))
            {
                PesquisarProdutos(filtro);
                return;
            }

            try
            {
                con.AbrirConexao();
                // The IBS/CBS structure check runs before every full list, ahead of the SELECT p.*
                // that reads those columns.
                Pdv_2._0.Services.DatabaseMigrationService.GarantirEstruturaIbsCbs(con.con);

                // A NULL ativo is shown as active. Units KG, LT, L, MT and M get three decimals in
                // pt_BR format, so 1234.5 becomes "1.234,500"; any other unit is rounded to whole
                // numbers, so the same stock shows as "1.235". Rows are sorted by description.
                sql = @"
                    SELECT
                        p.*,
                        f.nome AS fornecedor_nome,
                        CASE WHEN IFNULL(p.ativo, 1) = 1 THEN 'SIM' ELSE 'NÃO' END AS ativo_formatado,
                        CASE
                            WHEN UPPER(IFNULL(p.unidade, '')) IN ('KG', 'LT', 'L', 'MT', 'M') THEN FORMAT(p.estoque, 3, 'pt_BR')
                            ELSE FORMAT(p.estoque, 0, 'pt_BR')
                        END AS estoque_formatado
                    FROM produtos p
                    LEFT JOIN fornecedores f ON p.fornecedor_id = f.id
                    ORDER BY p.descricao";

                MySqlDataAdapter da = new MySqlDataAdapter(sql, con.con);
                DataTable dt = new DataTable();
                da.Fill(dt);
                // The grid is bound to the view of a fresh DataTable, so each call replaces the
                // whole list rather than merging rows.
                grid.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar(
                    "FrmProduto.Listar",
                    ex,
                    "listar os produtos",
                    "Cadastro de Produto");
            }
            finally { con.FecharConexao(); }
        }
        #endregion
    }
}
