/*
 * Window for managing which suppliers are linked to one product, the supplier codes for that
 * product, and manual purchase entries that add stock. Each button handler runs inside Executar,
 * which opens the shared connection, runs the work, turns any exception into a warning box and
 * closes the connection. Handlers that change several tables do so in one transaction on that
 * connection and then call Atualizar. Atualizar reloads the product header, the supplier grid and
 * the lot grid. The supplier combo box, filled once on load, is the source of the supplier id for
 * every action.
 */
using System;
using MySqlConnector;
using System.Data;
using System.Globalization;
using Pdv_2._0.Services;
using System.Windows;
using System.Windows.Controls;

namespace Pdv_2._0;

public partial class FrmProdutoFornecedores : Window
{
    /// <summary>
    /// Fixed pt-BR culture used to parse the quantity and cost boxes, so a comma is the decimal
    /// separator and a dot groups thousands; "1.000,5" reads as 1000.5.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Single connection shared by every handler; Executar opens it before each action and closes
    /// it afterwards.
    /// </summary>
    private readonly Conexao conexao = new();
    private readonly int produtoId;

    public FrmProdutoFornecedores(int produtoId)
    {
        InitializeComponent();
        this.produtoId = produtoId;
        // Supplier list and grids load only once the window is shown, so a database failure
        // appears as a warning box rather than breaking the constructor. The supplier schema check
        // runs before any supplier query.
        Loaded += (_, _) => Executar(() =>
        {
            ProdutoFornecedorService.GarantirEstrutura(conexao.con);
            using var cmd = new MySqlCommand("SELECT id,nome FROM fornecedores ORDER BY nome", conexao.con);
            var tabela = new DataTable();
            using (var reader = cmd.ExecuteReader())
            {
                tabela.Load(reader);
            }
            // Combo items are rows of this table; its SelectedValue is read by
            // FornecedorSelecionado and set from the supplier grid.
            cbFornecedorCompra.ItemsSource = tabela.DefaultView;
            Atualizar();
        });
        Closed += (_, _) => conexao.FecharConexao();
    }

    /// <summary>
    /// Exceptions thrown inside acao, including the validation messages raised by the handlers,
    /// reach the user only through this warning box. The connection is closed whether acao succeeds
    /// or fails.
    /// </summary>
    private void Executar(Action acao)
    {
        try
        {
            conexao.AbrirConexao();
            acao();
        }
        catch (Exception ex)
        {
            MensagemBox.Show(ex.Message, "Fornecedores e compras", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    private int FornecedorSelecionado()
    {
        var valor = cbFornecedorCompra.SelectedValue;
        if (valor == null) throw new InvalidOperationException("Selecione um fornecedor.");
        // A null value means no supplier is chosen, and every write handler stops here before
        // touching the database.
        return Convert.ToInt32(valor);
    }

    /// <summary>
    /// Must run with the connection already open, so it is only called from inside an Executar
    /// action. It throws when the product row is missing.
    /// </summary>
    private void Atualizar()
    {
        decimal saldo;
        using (var cmd = new MySqlCommand("SELECT descricao,estoque,unidade FROM produtos WHERE id=@p", conexao.con))
        {
            cmd.Parameters.AddWithValue("@p", produtoId);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) throw new InvalidOperationException("Produto não encontrado.");
            lblProduto.Text = reader.GetString(0);
            // The product's total stock is also passed to the lot listing below, so the lot query
            // works from the same figure shown in the label.
            saldo = Convert.ToDecimal(reader["estoque"]);
            lblSaldo.Text = $"Estoque total: {saldo:N3} {reader["unidade"]} • Um cadastro, vários fornecedores e entradas.";
        }

        gridFornecedores.ItemsSource = ProdutoFornecedorService.Listar(conexao.con, produtoId).DefaultView;
        var lotes = EstoqueLoteService.Listar(conexao.con, produtoId, saldo);
        gridLotes.ItemsSource = lotes.DefaultView;
    }

    private void Fornecedor_Selecionado(object sender, SelectionChangedEventArgs e)
    {
        // Clicking a supplier row selects the same supplier in the combo and clears the code box,
        // so a code left over from another supplier is not linked by mistake.
        if (gridFornecedores.SelectedItem is not DataRowView linha) return;
        cbFornecedorCompra.SelectedValue = linha["id"];
        txtCodigoFornecedor.Clear();
    }

    private void GravarVinculo(bool principal)
    {
        Executar(() =>
        {
            int fornecedorId = FornecedorSelecionado();
            // If anything below throws, tx is disposed without Commit and the link and
            // principal-supplier change are rolled back together.
            using var tx = conexao.con.BeginTransaction();
            // FOR UPDATE locks the product row for the rest of the transaction and confirms the
            // product still exists before linking.
            using (var prod = new MySqlCommand("SELECT id FROM produtos WHERE id=@p FOR UPDATE", conexao.con, tx))
            {
                prod.Parameters.AddWithValue("@p", produtoId);
                if (prod.ExecuteScalar() == null) throw new InvalidOperationException("Produto não encontrado.");
                ProdutoFornecedorService.Vincular(conexao.con, tx, produtoId, fornecedorId, txtCodigoFornecedor.Text);
                if (principal)
                {
                    using var update = new MySqlCommand("UPDATE produtos SET fornecedor_id=@f WHERE id=@p", conexao.con, tx);
                    update.Parameters.AddWithValue("@f", fornecedorId);
                    update.Parameters.AddWithValue("@p", produtoId);
                    update.ExecuteNonQuery();
                }
                tx.Commit();
            }
            Atualizar();
        });
    }

    private void Adicionar_Click(object sender, RoutedEventArgs e) => GravarVinculo(false);
    private void Principal_Click(object sender, RoutedEventArgs e) => GravarVinculo(true);

    private void RemoverCodigo_Click(object sender, RoutedEventArgs e)
    {
        Executar(() =>
        {
            int fornecedorId = FornecedorSelecionado();
            string codigo = txtCodigoFornecedor.Text.Trim();
            // Only an exact match on product, supplier and trimmed code is deleted; a blank box is
            // rejected rather than matching nothing.
            if (codigo.Length == 0) throw new InvalidOperationException("Informe o código exato que deseja desvincular.");
            using var cmd = new MySqlCommand(
                "DELETE FROM produto_fornecedor_codigos WHERE produto_id=@p AND fornecedor_id=@f AND codigo=@c", conexao.con);
            cmd.Parameters.AddWithValue("@p", produtoId);
            cmd.Parameters.AddWithValue("@f", fornecedorId);
            cmd.Parameters.AddWithValue("@c", codigo);
            // No rows affected means the code was not linked to this product and supplier, which
            // is reported to the user instead of being ignored.
            if (cmd.ExecuteNonQuery() == 0)
                throw new InvalidOperationException("Esse código não está vinculado ao produto e fornecedor selecionados.");
            Atualizar();
        });
    }

    private void Remover_Click(object sender, RoutedEventArgs e)
    {
        Executar(() =>
        {
            int fornecedorId = FornecedorSelecionado();
            using var tx = conexao.con.BeginTransaction();
            using (var principal = new MySqlCommand("SELECT fornecedor_id FROM produtos WHERE id=@p FOR UPDATE", conexao.con, tx))
            {
                principal.Parameters.AddWithValue("@p", produtoId);
                // Removal is refused while this supplier is still the product's principal
                // supplier; a null principal never matches.
                if (Equals(principal.ExecuteScalar(), fornecedorId))
                    throw new InvalidOperationException("Escolha outro fornecedor principal antes de remover este vínculo.");
            }
            using (var lote = new MySqlCommand("SELECT COUNT(*) FROM estoque_lotes WHERE produto_id=@p AND fornecedor_id=@f", conexao.con, tx))
            {
                lote.Parameters.AddWithValue("@p", produtoId);
                lote.Parameters.AddWithValue("@f", fornecedorId);
                // Suppliers with purchase lots for this product are kept, so lot history always
                // points at a linked supplier.
                if (Convert.ToInt32(lote.ExecuteScalar()) > 0)
                    throw new InvalidOperationException("Este fornecedor tem compras registradas e será mantido no histórico do produto.");
            }
            // Codes are deleted before the link itself; both statements run in the same
            // transaction.
            using var remover = new MySqlCommand(@"DELETE FROM produto_fornecedor_codigos WHERE produto_id=@p AND fornecedor_id=@f;
DELETE FROM produto_fornecedores WHERE produto_id=@p AND fornecedor_id=@f;", conexao.con, tx);
            remover.Parameters.AddWithValue("@p", produtoId);
            remover.Parameters.AddWithValue("@f", fornecedorId);
            remover.ExecuteNonQuery();
            tx.Commit();
            Atualizar();
        });
    }

    private void Compra_Click(object sender, RoutedEventArgs e)
    {
        Executar(() =>
        {
            int fornecedorId = FornecedorSelecionado();
            // Quantity must be positive with at most three decimals: "2,5" passes, while "1,2345"
            // rounds to 1.234, differs from the parsed value and is rejected.
            if (!decimal.TryParse(txtQuantidadeCompra.Text, NumberStyles.Number, Cultura, out decimal quantidade) ||
                quantidade <= 0 || quantidade != Math.Round(quantidade, 3))
                throw new InvalidOperationException("Informe a quantidade com até três casas decimais, usando vírgula.");
            if (!decimal.TryParse(txtCustoCompra.Text, NumberStyles.Number, Cultura, out decimal custo) || custo < 0)
                throw new InvalidOperationException("Informe um custo válido, usando vírgula.");
            // Text in the date picker with no SelectedDate means the typed date could not be
            // parsed; an empty box means no expiry date.
            if (!string.IsNullOrWhiteSpace(dpValidadeCompra.Text) && !dpValidadeCompra.SelectedDate.HasValue)
                throw new InvalidOperationException("Confira a data de validade.");
            // Declining the confirmation returns before the transaction starts, so nothing is
            // written.
            if (MensagemBox.Show($"Registrar a compra de {quantidade:N3} unidade(s), a R$ {custo:N2} cada, e somar ao estoque?",
                    "Confirmar compra", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            using var tx = conexao.con.BeginTransaction();
            var entrada = new EntradaCompraLote(fornecedorId, txtNotaCompra.Text.Trim(), txtCodigoFornecedor.Text.Trim(), quantidade,
                custo, txtLoteCompra.Text.Trim(), dpValidadeCompra.SelectedDate);
            // The stock movement, the supplier link with its latest cost and the product update
            // below share tx, so a failure in any of them leaves stock unchanged.
            EstoqueMovimentoService.Movimentar(conexao.con, tx, produtoId, quantidade, false,
                "ENTRADA_COMPRA_MANUAL", "COMPRA_MANUAL", observacao: $"Compra {entrada.Nota}; fornecedor #{fornecedorId}", compra: entrada);
            ProdutoFornecedorService.Vincular(conexao.con, tx, produtoId, fornecedorId, entrada.CodigoFornecedor, custo);

            // The cost price is always replaced by this purchase's unit cost. The principal
            // supplier is set only when the product has none yet.
            using var cmd = new MySqlCommand(@"UPDATE produtos SET preco_custo=@c,fornecedor_id=COALESCE(fornecedor_id,@f) WHERE id=@p", conexao.con, tx);
            cmd.Parameters.AddWithValue("@p", produtoId);
            cmd.Parameters.AddWithValue("@f", fornecedorId);
            cmd.Parameters.AddWithValue("@c", custo);
            cmd.ExecuteNonQuery();
            tx.Commit();
            // The code and cost boxes are left filled after a successful purchase; only the
            // per-purchase fields are cleared.
            txtQuantidadeCompra.Clear();
            txtNotaCompra.Clear();
            txtLoteCompra.Clear();
            dpValidadeCompra.SelectedDate = null;
            Atualizar();
            DashboardAtualizacaoService.SolicitarAtualizacao();
        });
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();
}
