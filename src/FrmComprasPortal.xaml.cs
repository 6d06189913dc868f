/*
 * Loading fills the order grid from ComprasPortalService.ListarAsync and can reselect an order by
 * number. Selecting a row parses its itens_json into editable ItemOrcamentoCompra rows, kept in
 * step by index with the raw objects in itensOriginais. Saving clones each raw object, overwrites
 * only quantidade and preco_custo, sends the array back and reloads with the same order selected.
 * pedidoSelecionado is the shared state: 0 means no order is open, and in that case saving and
 * deleting do nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    /// <summary>
    /// Purchase orders the remote manager sent (stored by ComprasPortalService.ReceberAsync): the
    /// buyer reviews an order, fills quantities and costs into a local quote and saves it, or
    /// deletes the order. Opened from the remote-manager settings (FrmGestorRemoto).
    /// </summary>
    public partial class FrmComprasPortal : Window
    {
        /// <summary>
        /// These are the rows bound to gridItens. Index i here matches index i of itensOriginais,
        /// because both lists are filled and cleared together.
        /// </summary>
        private readonly ObservableCollection<ItemOrcamentoCompra> itens = new();
        /// <summary>The order's item objects as received, so fields this screen doesn't show survive a save.</summary>
        private readonly List<JsonObject> itensOriginais = new();
        private long pedidoSelecionado;

        public FrmComprasPortal()
        {
            InitializeComponent();
            gridItens.ItemsSource = itens;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e) => await CarregarPedidosAsync();

        private async System.Threading.Tasks.Task CarregarPedidosAsync(long selecionar = 0)
        {
            try
            {
                txtStatus.Text = "Carregando pedidos...";
                DataTable tabela = await ComprasPortalService.ListarAsync();
                gridPedidos.ItemsSource = tabela.DefaultView;
                txtStatus.Text = tabela.Rows.Count == 0
                    ? "Nenhum pedido de compra recebido do Gestor."
                    : $"{tabela.Rows.Count} pedido(s) recebido(s).";
                // After a reload this picks the requested order again. With the default 0, or a
                // number no longer listed, nothing matches and the detail panel is cleared.
                var linha = tabela.DefaultView.Cast<DataRowView>()
                    .FirstOrDefault(r => Convert.ToInt64(r["Pedido"]) == selecionar);
                // Setting SelectedItem on the fresh row raises GridPedidos_SelectionChanged, which
                // reads the items again from the reloaded data.
                if (linha != null)
                    gridPedidos.SelectedItem = linha;
                else
                    LimparPedido();
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Não foi possível carregar os pedidos: " + ex.Message;
            }
        }

        private void LimparPedido()
        {
            pedidoSelecionado = 0;
            txtFornecedor.Clear();
            itens.Clear();
            itensOriginais.Clear();
            AtualizarTotal();
        }

        private async void GridPedidos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridPedidos.SelectedItem is not DataRowView linha)
            {
                LimparPedido();
                return;
            }

            try
            {
                pedidoSelecionado = Convert.ToInt64(linha["Pedido"]);
                txtFornecedor.Text = linha["Fornecedor"]?.ToString() ?? string.Empty;
                itens.Clear();
                itensOriginais.Clear();

                // A null itens_json is read as an empty array. A value that is not a JSON array
                // makes AsArray throw, and the message ends up in txtStatus.
                var lista = JsonNode.Parse(linha["itens_json"]?.ToString() ?? "[]")?.AsArray() ?? new JsonArray();
                foreach (var no in lista)
                {
                    // Non-object entries are skipped before either list grows, which keeps the two
                    // lists aligned.
                    if (no is not JsonObject objeto) continue;
                    itensOriginais.Add(objeto);
                    // Unidade falls back to UN when blank. Each item copies the supplier text
                    // shown when the order was opened.
                    var item = new ItemOrcamentoCompra
                    {
                        Id = LerInt(objeto, "id"),
                        Descricao = LerTexto(objeto, "descricao"),
                        CodigoBarras = LerTexto(objeto, "codigo_barras"),
                        Unidade = string.IsNullOrWhiteSpace(LerTexto(objeto, "unidade")) ? "UN" : LerTexto(objeto, "unidade"),
                        Fornecedor = txtFornecedor.Text
                    };
                    item.Quantidade = LerDecimal(objeto, "quantidade");
                    item.PrecoCusto = LerDecimal(objeto, "preco_custo");
                    itens.Add(item);
                }

                // Items that came without a cost get the product's current purchase cost.
                var semCusto = itens.Where(i => i.PrecoCusto <= 0).Select(i => i.Id).ToList();
                // The cost lookup runs only when some item has a cost at or below zero, so no
                // query is made otherwise.
                if (semCusto.Count > 0)
                    AplicarCustos(await ComprasPortalService.ObterCustosAtuaisAsync(semCusto), apenasSemCusto: true);
                AtualizarTotal();
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Não foi possível abrir o pedido: " + ex.Message;
            }
        }

        private async void CustosAtuais_Click(object sender, RoutedEventArgs e)
        {
            if (itens.Count == 0) return;
            try
            {
                // Unlike the fill done on selection, this replaces every item's cost that the
                // lookup returns, including costs the buyer typed.
                AplicarCustos(await ComprasPortalService.ObterCustosAtuaisAsync(itens.Select(i => i.Id)), apenasSemCusto: false);
                AtualizarTotal();
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Não foi possível buscar os custos: " + ex.Message;
            }
        }

        private void AplicarCustos(Dictionary<int, decimal> custos, bool apenasSemCusto)
        {
            // An item keeps its cost when the dictionary has no entry for its Id. Example with
            // apenasSemCusto and costs {5: 3.20}: item 5 at 0 becomes 3.20, item 7 at 0 stays 0,
            // and item 5 at 2.00 keeps 2.00.
            foreach (var item in itens)
                if ((!apenasSemCusto || item.PrecoCusto <= 0) && custos.TryGetValue(item.Id, out decimal custo))
                    item.PrecoCusto = custo;
        }

        private async void Salvar_Click(object sender, RoutedEventArgs e)
        {
            if (pedidoSelecionado <= 0) return;
            // A cell still being edited is committed first, so the last typed quantity or cost
            // reaches the item before serializing.
            gridItens.CommitEdit(DataGridEditingUnit.Row, true);
            try
            {
                var lista = new JsonArray();
                for (int i = 0; i < itens.Count; i++)
                {
                    // Cloning leaves the received object untouched, so a failed save can be
                    // retried from the same data. Every field other than the two set below goes
                    // back exactly as received.
                    var objeto = (JsonObject)itensOriginais[i].DeepClone();
                    objeto["quantidade"] = itens[i].Quantidade;
                    objeto["preco_custo"] = itens[i].PrecoCusto;
                    lista.Add(objeto);
                }

                await ComprasPortalService.SalvarOrcamentoAsync(pedidoSelecionado, txtFornecedor.Text, lista.ToJsonString());
                Services.LogService.Registrar(Sessao.NomeUsuario, "ORÇAMENTO DE COMPRA",
                    $"Pedido {pedidoSelecionado} | Fornecedor: {txtFornecedor.Text.Trim()} | Total: {itens.Sum(i => i.Subtotal):N2}");
                // pedidoSelecionado can change while the list reloads, because the selection
                // handler rewrites it and LimparPedido sets it to 0. The saved number is therefore
                // kept aside for the status message.
                long pedido = pedidoSelecionado;
                await CarregarPedidosAsync(pedido);
                txtStatus.Text = $"Orçamento do pedido {pedido} salvo.";
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível salvar o orçamento: " + ex.Message, "Compras", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Excluir_Click(object sender, RoutedEventArgs e)
        {
            if (pedidoSelecionado <= 0) return;
            if (MensagemBox.Show($"Excluir o pedido {pedidoSelecionado} recebido do Gestor?", "Compras",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                await ComprasPortalService.ExcluirPedidoAsync(pedidoSelecionado);
                // Reloading with the default 0 matches no row, so the deleted order's details are
                // cleared.
                await CarregarPedidosAsync();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível excluir o pedido: " + ex.Message, "Compras", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Atualizar_Click(object sender, RoutedEventArgs e) => await CarregarPedidosAsync(pedidoSelecionado);

        /// <summary>
        /// The total is recalculated through the dispatcher because, when CellEditEnding fires, the
        /// edited value has not yet been written to the item.
        /// </summary>
        private void GridItens_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
            => Dispatcher.BeginInvoke(new Action(AtualizarTotal));

        private void AtualizarTotal()
            => txtTotal.Text = itens.Count == 0 ? string.Empty : $"Total: {itens.Sum(i => i.Subtotal):C2}";

        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Only a JSON value gives text. A missing key, a JSON null, an object or an array gives an
        /// empty string, which LerInt and LerDecimal turn into 0.
        /// </summary>
        private static string LerTexto(JsonObject objeto, string nome)
            => objeto[nome] is JsonValue valor ? valor.ToString() : string.Empty;

        private static int LerInt(JsonObject objeto, string nome)
            => int.TryParse(LerTexto(objeto, nome), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

        /// <summary>
        /// The invariant culture means "12.5" reads as 12.5 whatever the machine's regional
        /// settings are.
        /// </summary>
        private static decimal LerDecimal(JsonObject objeto, string nome)
            => decimal.TryParse(LerTexto(objeto, nome), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : 0m;
    }
}
