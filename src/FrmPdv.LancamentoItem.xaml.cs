/*
 * Handles item entry in the point-of-sale window. A scanned code is looked up first in the cached
 * product table, then read as a scale label, then searched in the database. The lookup fills the
 * entry fields and several selected-product fields, such as unit, CEST, ICMS and the value-driven
 * quantity and subtotal, and Lancar_Click reads them back to validate stock and add or merge a row
 * in the carrinho DataTable. Each cart change ends in AtualizarTotalVenda, which recomputes the
 * total and cancels PIX or card confirmations tied to an old total. ConfigurarCarrinho must run
 * before any item is launched, because it creates carrinho.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using System.Net.Http;
using System.Data;
using System.Drawing.Printing;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System; 
using System.Data;
using System.Linq;
using System.Security.Cryptography;


using Newtonsoft.Json;
using Microsoft.Win32; 
using QRCoder;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        /// <summary>
        /// Builds a detached, filtered copy of a table: the schema is cloned and matching rows are
        /// imported in their original order until limite rows are taken. Edits made through the
        /// returned view do not reach origem.
        /// </summary>
        private static DataView CriarViewFiltrada(
            DataTable origem,
            Func<DataRow, bool> filtro,
            int limite = int.MaxValue)
        {
            // Clone copies columns and constraints but no rows, so imported rows keep the source
            // column layout.
            DataTable resultado = origem.Clone();

            foreach (DataRow row in origem.Rows)
            {
                if (!filtro(row))
                {
                    continue;
                }

                // ImportRow copies the values into the new table, because a DataRow cannot belong
                // to two tables at once.
                resultado.ImportRow(row);

                // The limit is checked after the import, so a limite of zero or less still yields
                // one row when any row matches; with limite 20 and 300 matches, only the first 20
                // are kept.
                if (resultado.Rows.Count >= limite)
                {
                    break;
                }
            }

            return resultado.DefaultView;
        }

        /// <summary>
        /// Case-insensitive substring test on one column. A missing column counts as no match, so
        /// one filter can run over tables with different schemas. A DBNull value becomes an empty
        /// string, and an empty termo matches every row that has the column.
        /// </summary>
        private static bool TextoContem(DataRow row, string coluna, string termo)
        {
            if (!row.Table.Columns.Contains(coluna))
            {
                return false;
            }

            string valor = row[coluna]?.ToString() ?? string.Empty;
            return valor.IndexOf(termo, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Compares only the SomenteDigitos forms of the term and the column value. A term that is
        /// blank after that step matches nothing, unlike TextoContem, so input with letters or
        /// punctuation only does not list every row.
        /// </summary>
        private static bool DigitosContem(DataRow row, string coluna, string termo)
        {
            if (!row.Table.Columns.Contains(coluna))
            {
                return false;
            }

            string termoDigitos = DocumentoService.SomenteDigitos(termo);
            if (string.IsNullOrWhiteSpace(termoDigitos))
            {
                return false;
            }

            string valorDigitos = DocumentoService.SomenteDigitos(row[coluna]?.ToString() ?? string.Empty);
            return valorDigitos.Contains(termoDigitos, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Full-equality test on the normalized phone, not a substring test, against the cached
        /// client table; an empty cache returns false before any normalization.
        /// </summary>
        private bool ClienteExisteComTelefoneNoCache(string telefoneDigitado)
        {
            if (dtClientesGeral.Rows.Count == 0)
            {
                return false;
            }

            string telefone = DocumentoService.SomenteDigitos(telefoneDigitado);
            return dtClientesGeral.AsEnumerable().Any(row =>
                row.Table.Columns.Contains("telefone") &&
                DocumentoService.SomenteDigitos(row["telefone"]?.ToString() ?? string.Empty) == telefone);
        }

        /// <summary>
        /// A DBNull permite_desconto counts as allowing discount, and only an explicit false makes
        /// this true. This matches how PreencherCamposProduto and BuscarProduto treat a null flag.
        /// </summary>
        private bool CarrinhoPossuiProdutoSemDesconto()
        {
            if (!carrinho.Columns.Contains("permite_desconto"))
            {
                return false;
            }

            return carrinho.AsEnumerable().Any(row =>
                row["permite_desconto"] != DBNull.Value &&
                !Convert.ToBoolean(row["permite_desconto"]));
        }

        // =====================================================================
        // RELÓGIO DE BRASÍLIA EM TEMPO REAL (SUBSTITUI O RELÓGIO DO WINDOWS)
        // =====================================================================
        private void IniciarRelogio()
        {
            // Ticks once per second, so the seconds label moves at the clock's own pace.
            timerRelogio.Interval = TimeSpan.FromSeconds(1);
            // Removing the handler before adding it keeps repeated calls from attaching it twice,
            // which would refresh the labels twice per tick.
            timerRelogio.Tick -= TimerRelogio_Tick;
            timerRelogio.Tick += TimerRelogio_Tick;

            // Refreshes right away so the labels are not empty during the first second before the
            // timer fires.
            AtualizarRelogio();
            timerRelogio.Start();
        }

        private void TimerRelogio_Tick(object? sender, EventArgs e)
        {
            AtualizarRelogio();
        }

        private void AtualizarRelogio()
        {
            // Reads the machine's local clock through DateTime.Now; the pt-BR culture only affects
            // the wording of the date.
            DateTime agora = DateTime.Now;
            System.Globalization.CultureInfo culture = new("pt-BR");

            // pt-BR day names are lowercase and 'de' is quoted as literal text, so the first
            // character is upper-cased by hand, turning a weekday name such as segunda-feira into
            // Segunda-feira.
            string dataExtenso = agora.ToString("dddd, dd 'de' MMMM", culture);
            lblData.Text = char.ToUpper(dataExtenso[0]) + dataExtenso[1..];
            lblHora.Text = agora.ToString("HH:mm:ss");
        }

        // =====================================================================
        // CONFIGURAÇÃO DO CARRINHO
        // =====================================================================
        private void ConfigurarCarrinho()
        {
            // Replaces carrinho with a new empty table on each call. Other methods refer to these
            // columns by name, and AtualizarTotalVenda reads "subtotal" with Field<decimal>, so
            // renaming a column or retyping it breaks them.
            carrinho = new DataTable();
            carrinho.Columns.Add("item", typeof(int));
            carrinho.Columns.Add("id", typeof(int)); 
            carrinho.Columns.Add("codigo_barras", typeof(string));
            carrinho.Columns.Add("descricao", typeof(string));
            // Decimal rather than int so weighed items can hold fractional kilograms, for example
            // 0.750.
            carrinho.Columns.Add("qtd", typeof(decimal));
            // Lancar_Click keeps this at or below qtd when it merges more units into an existing
            // row.
            carrinho.Columns.Add("qtd_credito", typeof(decimal));
            carrinho.Columns.Add("preco_venda", typeof(decimal));
            carrinho.Columns.Add("desconto_item", typeof(decimal));
            carrinho.Columns.Add("acrescimo_item", typeof(decimal));
            carrinho.Columns.Add("subtotal", typeof(decimal));
            // Marks rows whose subtotal came from a value-driven amount (scale label or desired
            // value) rather than from qty times price; Lancar_Click uses it to decide how merged
            // rows are recomputed.
            carrinho.Columns.Add("subtotal_calculado_por_valor", typeof(bool));
            
            // Campos Fiscais
            carrinho.Columns.Add("unidade", typeof(string));
            carrinho.Columns.Add("ncm", typeof(string));
            carrinho.Columns.Add("cest", typeof(string)); 
            carrinho.Columns.Add("cfop", typeof(string));
            carrinho.Columns.Add("estoque", typeof(decimal));
            carrinho.Columns.Add("icms_origem", typeof(string));
            carrinho.Columns.Add("icms_csosn", typeof(string));
            // Read by CarrinhoPossuiProdutoSemDesconto to find items that block discounts.
            carrinho.Columns.Add("permite_desconto", typeof(bool));

            // Binding to DefaultView makes rows added later appear in the grid with no rebinding.
            gridCarrinho.ItemsSource = carrinho.DefaultView;
        }

        // =====================================================================
        // CARREGA DADOS DA EMPRESA DO BANCO DE DADOS
        // =====================================================================
        private void CarregarDadosEmpresa()
        {
            // Loads the store header fields from the first config_fiscal row. When there is no row
            // or the query fails, only nomeLoja is replaced, with a placeholder, and the other
            // store fields keep their earlier values. The finally block closes the shared
            // connection on every path.
            try
            {
                con.AbrirConexao();
                // LIMIT 1 has no ORDER BY, so when the table has several rows SQL does not define
                // which one is read.
                string sql = "SELECT nome_fantasia, cnpj, inscricao_estadual, logradouro, numero, bairro, cidade, uf FROM config_fiscal LIMIT 1";

                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                {
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            nomeLoja = dr["nome_fantasia"]?.ToString()?.ToUpper() ?? "NOME NÃO CADASTRADO";
                            cnpjLoja = dr["cnpj"]?.ToString() ?? "";
                            ieLoja = dr["inscricao_estadual"]?.ToString() ?? "";
                            // Address pieces are joined by interpolation, so a null column shows
                            // as an empty gap between the separators.
                            enderecoLoja = $"{dr["logradouro"]}, {dr["numero"]} - {dr["bairro"]}";
                            cidadeUfLoja = $"{dr["cidade"]} / {dr["uf"]}";
                        }
                        else
                        {
                            nomeLoja = "CADASTRE OS DADOS DA EMPRESA";
                        }
                    }
                }
            }           
            catch (Exception)
            {
                nomeLoja = "ERRO DE CONEXÃO";
            }
            finally
            {
                con.FecharConexao();
            }
        }

        // =====================================================================
        // VALIDA SE O CAIXA ESTÁ ABERTO PARA O OPERADOR
        // =====================================================================
        private bool VerificarCaixa()
        {
            // Checks that the logged-in user has an open cash register and, when there is none,
            // asks for one to be opened. It returns false only when the opening dialog is not
            // confirmed, and in that case it first closes the window. Every other path, including
            // the error path, returns true.
            try
            {
                con.AbrirConexao();
                // ORDER BY id DESC picks the most recent register when more than one is open for
                // the user.
                string sql = "SELECT id FROM caixa WHERE status = 'Aberto' AND usuario_id = @idUser ORDER BY id DESC LIMIT 1";

                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                {
                    cmd.Parameters.AddWithValue("@idUser", Sessao.IdUsuario);
                    object? resultado = cmd.ExecuteScalar();
                    
                    // ExecuteScalar returns null when the query finds no row, which here means no
                    // open register.
                    if (resultado == null)
                    {
                        MensagemBox.Show("O seu caixa está fechado!\n\nPor favor, informe o saldo inicial para abrir o caixa e começar a vender.", "Caixa Fechado", MessageBoxButton.OK, MessageBoxImage.Warning);

                        // Offers the opening value of the user's most recent register, whatever
                        // its status, as the suggested starting balance; it stays 0 when the user
                        // has none or the value is null.
                        decimal ultimoSaldo = 0;
                        using (MySqlCommand cmdUlt = new MySqlCommand("SELECT valor_inicial FROM caixa WHERE usuario_id = @idUser ORDER BY id DESC LIMIT 1", con.con))
                        {
                            cmdUlt.Parameters.AddWithValue("@idUser", Sessao.IdUsuario);
                            object? valor = cmdUlt.ExecuteScalar();
                            if (valor != null && valor != DBNull.Value)
                            {
                                ultimoSaldo = Convert.ToDecimal(valor);
                            }
                        }

                        // The shared connection stays open while this modal dialog is shown,
                        // because FecharConexao runs only in the finally block afterwards.
                        FrmAberturaCaixa abrirCaixa = new FrmAberturaCaixa(ultimoSaldo)
                        {
                            Owner = this,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                        };

                        // ShowDialog returns a nullable bool, so cancelling and closing the dialog
                        // both count as not confirmed.
                        if (abrirCaixa.ShowDialog() != true)
                        {
                            Close(); 
                            return false;
                        }
                        else
                        {
                            txtCodigoBarra.Focus();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao validar caixa: " + ex.Message, "Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
            return true;
        }
        
        /// <summary>
        /// Same query as VerificarCaixa, but returns only the id. A result of 0 stands for both no
        /// open register and a database error, so callers cannot tell the two apart.
        /// </summary>
        private int ObterIdCaixaAberto()
        {
            try
            {
                con.AbrirConexao();
                string sql = "SELECT id FROM caixa WHERE status = 'Aberto' AND usuario_id = @idUser ORDER BY id DESC LIMIT 1";
                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                {
                    cmd.Parameters.AddWithValue("@idUser", Sessao.IdUsuario);
                    object? resultado = cmd.ExecuteScalar();
                    return (resultado != null) ? Convert.ToInt32(resultado) : 0;
                }
            }
            catch
            {
                return 0;
            }
            finally
            {
                con.FecharConexao();
            }
        }
        /// <summary>
        /// Resolves the scanned text to a product in three stages and stops at the first hit:
        /// cache, scale label, database. A label that yields a value launches the item with the
        /// quantity computed from it. Items sold in KG wait for the weight, other units launch at
        /// once, and an unknown code opens the product search with the text typed.
        /// </summary>
        private void BuscarProduto()
        {
            string codigoBipado = txtCodigoBarra.Text.Trim();
            if (string.IsNullOrWhiteSpace(codigoBipado))
            {
                return;
            }

            // These locals carry the result of whichever stage matched into the final launch step.
            bool encontrou = false;
            bool etiquetaBalancaInformaValor = false;
            decimal etiquetaBalancaValor = 0m;
            TipoConteudoEtiquetaBalanca etiquetaBalancaTipo = TipoConteudoEtiquetaBalanca.Preco;
            string unidadeBipada = "UN";

            // =====================================================================
            // PASSO 1: TENTA BUSCAR NA TABELA DE CACHE (Velocidade da Luz ⚡)
            // =====================================================================
            DataRow? encontradoNoCache = dtProdutosGeral.AsEnumerable()
                .FirstOrDefault(row => string.Equals(row["codigo_barras"]?.ToString(), codigoBipado, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(row["id"]?.ToString(), codigoBipado, StringComparison.OrdinalIgnoreCase));

            // A cache hit on barcode or id skips label parsing, so a code equal to a registered
            // barcode never gets read as a scale label.
            if (encontradoNoCache != null)
            {
                PreencherCamposProduto(encontradoNoCache);
                // The upper-cased unit only drives the KG branch below; PreencherCamposProduto
                // already stored unidadeSelecionadaAtual as it appears in the row.
                unidadeBipada = encontradoNoCache["unidade"]?.ToString()?.ToUpper() ?? "UN";
                encontrou = true;
            }
            // =====================================================================
            // PASSO 2: TENTA INTERPRETAR COMO ETIQUETA DE BALANÇA
            // =====================================================================
            else if (configuracaoBalanca.EtiquetaAtiva)
            {
                // Label parsing runs only when it is enabled and the cache missed.
                ResultadoEtiquetaBalanca etiqueta = EtiquetaBalancaService.Interpretar(
                    codigoBipado,
                    configuracaoBalanca.Layouts);

                // A code that fits a label layout but fails validation stops here, and the text
                // stays selected for a rescan. A code that fits no layout falls through to the
                // database lookup.
                if (etiqueta.Reconhecida && !etiqueta.Valida)
                {
                    MensagemBox.Show(etiqueta.Erro, "Etiqueta de Balança Inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtCodigoBarra.Focus();
                    txtCodigoBarra.SelectAll();
                    return;
                }

                if (etiqueta.Valida)
                {
                    // Searches the cache by PLU, comparing the normalized stored PLU with the
                    // label PLU exactly.
                    DataRow? produtoEtiqueta = dtProdutosGeral.AsEnumerable()
                        .FirstOrDefault(row => row.Table.Columns.Contains("plu_balanca")
                            && row["plu_balanca"] != DBNull.Value
                            && string.Equals(
                                EtiquetaBalancaService.NormalizarPlu(row["plu_balanca"]?.ToString()),
                                etiqueta.Plu,
                                StringComparison.Ordinal));

                    // Falls back to the database, which compares PLUs numerically, when the cached
                    // PLU text did not match.
                    produtoEtiqueta ??= BuscarProdutoBalancaNoBanco(etiqueta.Plu);

                    // Legacy mode: matches a product that has no PLU set and whose id equals the
                    // label PLU text.
                    if (produtoEtiqueta == null && configuracaoBalanca.FallbackIdLegado)
                    {
                        produtoEtiqueta = dtProdutosGeral.AsEnumerable()
                            .FirstOrDefault(row => (!row.Table.Columns.Contains("plu_balanca")
                                    || row["plu_balanca"] == DBNull.Value
                                    || string.IsNullOrWhiteSpace(row["plu_balanca"]?.ToString()))
                                && string.Equals(row["id"]?.ToString(), etiqueta.Plu, StringComparison.OrdinalIgnoreCase));
                    }

                    if (produtoEtiqueta != null)
                    {
                        PreencherCamposProduto(produtoEtiqueta);
                        unidadeBipada = produtoEtiqueta["unidade"]?.ToString()?.ToUpperInvariant() ?? "UN";

                        // Label values are read as weight or price per kilogram, so any unit other
                        // than KG is refused and the entry is cleared.
                        if (!string.Equals(unidadeBipada, "KG", StringComparison.OrdinalIgnoreCase))
                        {
                            MensagemBox.Show("O produto encontrado pela etiqueta não está cadastrado com a unidade KG.",
                                "Produto da Balança", MessageBoxButton.OK, MessageBoxImage.Warning);
                            LimparCamposEntrada();
                            return;
                        }

                        // Keeps the label value and its kind (price or weight) for the quantity
                        // calculation in the final step.
                        etiquetaBalancaValor = etiqueta.ValorCampo;
                        etiquetaBalancaTipo = etiqueta.TipoConteudo;
                        encontrou = true;
                        etiquetaBalancaInformaValor = true;
                    }
                    else
                    {
                        // A valid label with no matching product does not open the product search,
                        // unlike an unknown plain code.
                        MensagemBox.Show($"Nenhum produto ativo foi encontrado para o PLU {etiqueta.Plu}.",
                            "Produto da Balança", MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtCodigoBarra.Focus();
                        txtCodigoBarra.SelectAll();
                        return;
                    }
                }
            }

            // Reached when the cache missed and no label was used, either because labels are
            // disabled or the code fits no layout. A valid label either returns above or sets
            // encontrou.
            if (!encontrou)
            {
                try
                {
                    con.AbrirConexao();
                    // COALESCE prefers csosn over icms_csosn, and a blank value counts as missing
                    // in both. Only active products are read, and a NULL ativo counts as active.
                    string sql = "SELECT id, codigo_barras, descricao, preco_venda, estoque, ncm, cest, cfop, unidade, icms_origem, COALESCE(NULLIF(TRIM(csosn), ''), NULLIF(TRIM(icms_csosn), ''), '') AS icms_csosn, permite_desconto " +
                                 "FROM produtos WHERE (id = @cod OR codigo_barras = @cod) AND IFNULL(ativo, 1) = 1 LIMIT 1";
                    MySqlCommand cmd = new MySqlCommand(sql, con.con);
                    cmd.Parameters.AddWithValue("@cod", codigoBipado);
                    
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            txtIdProd.Text = dr["id"].ToString();
                            txtProduto.Tag = dr["codigo_barras"].ToString();
                            txtProduto.Text = dr["descricao"].ToString();
                            txtPrecoUnitario.Text = Convert.ToDecimal(dr["preco_venda"]).ToString("N2");
                            txtEstoque.Text = dr["estoque"].ToString();
                            
                            txtNcm.Text = dr["ncm"].ToString();
                            txtCest.Text = dr["cest"].ToString();
                            txtCfop.Text = dr["cfop"].ToString();
                            
                            // Atualiza o visor grande
                            lblVisorProduto.Text = dr["descricao"].ToString()?.ToUpper();
                            // A NULL permite_desconto or a value of 1 allows discount; any other
                            // number blocks it.
                            produtoSelecionadoPermiteDesconto = dr["permite_desconto"] == DBNull.Value || Convert.ToInt32(dr["permite_desconto"]) == 1;

                            // Unlike the cache path, the unit is stored upper-cased in
                            // unidadeSelecionadaAtual as well.
                            unidadeBipada = dr["unidade"]?.ToString()?.ToUpper() ?? "UN";
                            unidadeSelecionadaAtual = unidadeBipada;
                            AtualizarCampoValorDesejadoPeso();
                            cestSelecionadoAtual = dr["cest"]?.ToString() ?? "";
                            icmsOrigemSelecionadoAtual = dr["icms_origem"]?.ToString() ?? "0";
                            icmsCsosnSelecionadoAtual = dr["icms_csosn"]?.ToString() ?? "102";
                            
                            encontrou = true;
                        }
                    }
                }
                finally
                {
                    // There is no catch here, so a database error reaches the caller after the
                    // connection is closed.
                    con.FecharConexao();
                }
            }

            // =====================================================================
            // PASSO FINAL: A MÁGICA (PREENCHE OS CAMPOS E LANÇA DIRETO)
            // =====================================================================
            if (encontrou)
            {
                // Lot availability is checked only when the id parses as an int; a failed check
                // clears the entry.
                if (int.TryParse(txtIdProd.Text, out int idParaValidar) && !ValidarDisponibilidadeLote(idParaValidar, txtProduto.Text ?? "", null, true))
                {
                    LimparCamposEntrada();
                    return;
                }

                // Unit price read back from the N2 text; it is used both for label quantities and
                // for the preview totals below.
                decimal precoUnitarioBalanca = ParseMoeda(txtPrecoUnitario.Text);
                if (etiquetaBalancaInformaValor)
                {
                    if (precoUnitarioBalanca <= 0)
                    {
                        MensagemBox.Show("O produto da balança precisa ter preço de venda maior que zero.",
                            "Produto da Balança", MessageBoxButton.OK, MessageBoxImage.Warning);
                        LimparCamposEntrada();
                        return;
                    }

                    // For a price label the quantity is value divided by price: 12.50 at 25.00 per
                    // kg gives 0.5 kg and keeps 12.50 as the subtotal. For a weight label the
                    // subtotal is rounded: 0.750 kg at 19.90 gives 14.925, which becomes 14.93.
                    decimal quantidadeBalanca = etiquetaBalancaTipo == TipoConteudoEtiquetaBalanca.Preco
                        ? etiquetaBalancaValor / precoUnitarioBalanca
                        : etiquetaBalancaValor;
                    decimal subtotalBalanca = etiquetaBalancaTipo == TipoConteudoEtiquetaBalanca.Preco
                        ? etiquetaBalancaValor
                        : Math.Round(quantidadeBalanca * precoUnitarioBalanca, 2, MidpointRounding.AwayFromZero);

                    txtQuantidade.Text = quantidadeBalanca.ToString("N3");
                    lblVisorTotalItem.Text = subtotalBalanca.ToString("C2");
                    // The unrounded quantity and the label subtotal are kept so Lancar_Click can
                    // use the label amount rather than recomputing it from the N3 text.
                    quantidadeCalculadaPorValor = quantidadeBalanca;
                    subtotalCalculadoPorValor = subtotalBalanca;

                    // Launches at once with null sender and args; Lancar_Click uses neither.
                    Lancar_Click(null, null);
                    return;
                }

                // A KG item found without a label is not launched: the barcode field is cleared
                // for the next scan and focus moves to the quantity field for weighing.
                if (unidadeBipada == "KG")
                {
                    // 🛑 NÃO LANÇA AUTO
                    txtCodigoBarra.Clear(); // Libera o leitor para o próximo produto
                    lblVisorProduto.Text = "(PESANDO) " + txtProduto.Text;

                    decimal qtdAtual = ParseMoeda(txtQuantidade.Text);
                    // Preview total for whatever quantity is already in the field, before the
                    // weight arrives.
                    lblVisorTotalItem.Text = (qtdAtual * precoUnitarioBalanca).ToString("C2");

                    // Libera a próxima leitura de balança (que agora trará o peso real)
                    ultimoPesoLido = -1;

                    // Prepara a interface para a pesagem, mas sem travar o foco principal
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        txtQuantidade.Focus();
                        txtQuantidade.SelectAll();
                    }), DispatcherPriority.Input);
                }
                else
                {
                    // When the scale controls the quantity field, a unit item is forced to 1 so it
                    // does not launch with the last weight shown there.
                    if (balancaNoControle)
                    {
                        txtQuantidade.Text = "1";
                    }

                    // Para unidades, recalcula o total na tela imediatamente antes do lançamento,
                    // para garantir que o campo de valor preencha de verdade.
                    lblVisorTotalItem.Text = (ParseMoeda(txtQuantidade.Text) * precoUnitarioBalanca).ToString("C2");
                    Lancar_Click(null, null);
                }
            }
            else
            {
                // SE NÃO ENCONTRAR NO BANCO, ABRE A PESQUISA COM A PALAVRA DIGITADA!
                AbrirTelaPesquisaProduto(codigoBipado);
            }
        }

        /// <summary>
        /// Fills the entry fields and selected-product fields from a cached or database row. The
        /// id, codigo_barras, descricao, preco_venda, estoque, ncm, cfop and unidade columns must
        /// exist, while cest, ICMS and permite_desconto are optional and get defaults. A DBNull
        /// preco_venda makes Convert.ToDecimal throw.
        /// </summary>
        private void PreencherCamposProduto(DataRow dr)
        {
            txtIdProd.Text = dr["id"].ToString();
            txtProduto.Tag = dr["codigo_barras"].ToString();
            txtProduto.Text = dr["descricao"].ToString();
            txtPrecoUnitario.Text = Convert.ToDecimal(dr["preco_venda"]).ToString("N2");
            txtEstoque.Text = dr["estoque"].ToString();

            txtNcm.Text = dr["ncm"].ToString();
            txtCest.Text = dr.Table.Columns.Contains("cest") ? dr["cest"].ToString() : "";
            txtCfop.Text = dr["cfop"].ToString();
            lblVisorProduto.Text = dr["descricao"].ToString()?.ToUpper();
            // The unit is stored as it appears in the row, with no case change.
            unidadeSelecionadaAtual = dr["unidade"]?.ToString() ?? "UN";
            AtualizarCampoValorDesejadoPeso();

            cestSelecionadoAtual = dr.Table.Columns.Contains("cest") ? dr["cest"]?.ToString() ?? "" : "";
            icmsOrigemSelecionadoAtual = dr.Table.Columns.Contains("icms_origem") ? dr["icms_origem"]?.ToString() ?? "0" : "0";
            icmsCsosnSelecionadoAtual = dr.Table.Columns.Contains("icms_csosn") ? dr["icms_csosn"]?.ToString() ?? "102" : "102";
            // A missing column, a NULL or a value of 1 allows discount; Convert.ToInt32 also
            // accepts a bool column, where true becomes 1.
            produtoSelecionadoPermiteDesconto = !dr.Table.Columns.Contains("permite_desconto") ||
                                                dr["permite_desconto"] == DBNull.Value ||
                                                Convert.ToInt32(dr["permite_desconto"]) == 1;
        }

        /// <summary>
        /// Looks up an active product by numeric PLU on its own secondary connection, so the shared
        /// connection's state is left alone. PLUs are compared as numbers, so a stored "00123"
        /// matches 123. Non-numeric input and any database error both return null, which the caller
        /// treats as not found.
        /// </summary>
        private DataRow? BuscarProdutoBalancaNoBanco(string plu)
        {
            if (!ulong.TryParse(plu, out ulong pluNumerico))
            {
                return null;
            }

            try
            {
                using MySqlConnection connection = con.CriarConexaoSecundaria();
                connection.Open();

                // REGEXP keeps only purely numeric PLUs before the CAST, so text PLUs cannot
                // convert to 0 and match by accident.
                const string sql = @"
SELECT id, codigo_barras, plu_balanca, descricao, preco_venda, estoque,
       ncm, cest, cfop, unidade, icms_origem, COALESCE(NULLIF(TRIM(csosn), ''), NULLIF(TRIM(icms_csosn), ''), '') AS icms_csosn, permite_desconto
FROM produtos
WHERE IFNULL(ativo, 1) = 1
  AND TRIM(IFNULL(plu_balanca, '')) REGEXP '^[0-9]+$'
  AND CAST(TRIM(plu_balanca) AS UNSIGNED) = @plu
LIMIT 1";

                using MySqlCommand command = new MySqlCommand(sql, connection);
                command.Parameters.AddWithValue("@plu", pluNumerico);

                using var adapter = new MySqlDataAdapter(command);
                DataTable resultado = new DataTable();
                adapter.Fill(resultado);

                // The returned row belongs to the local DataTable, so it stays readable after the
                // connection and adapter are disposed.
                return resultado.Rows.Count > 0 ? resultado.Rows[0] : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Adds the selected product to the cart, or merges it into the row that already holds that
        /// product id, once stock is confirmed. At the end it clears the one-shot value-driven
        /// state, refreshes the total and clears the entry fields.
        /// </summary>
        private void Lancar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtIdProd.Text))
            {
                return;
            }

            // Any pending desired-value entry is settled first; a false result cancels the launch.
            if (!PrepararValorDesejadoPendenteParaLancamento())
            {
                return;
            }

            decimal qtd = ParseMoeda(txtQuantidade.Text);
            // A zero, negative or unparsable quantity becomes 1.
            if (qtd <= 0) qtd = 1;

            decimal prc = ParseMoeda(txtPrecoUnitario.Text);

            string idProdutoLocal = txtIdProd.Text;
            if (!int.TryParse(idProdutoLocal, out int idProduto))
            {
                MensagemBox.Show("Produto inválido. Pesquise o item novamente.", "Estoque", MessageBoxButton.OK, MessageBoxImage.Warning);
                LimparCamposEntrada();
                return;
            }

            decimal quantidadeJaNoCarrinho = ObterQuantidadeRetiradaCarrinho(idProduto, null);
            // Stock is validated for the total of this product in the sale: 2 already in the cart
            // plus 3 new asks for 5. The sum is rounded to three decimals to match weight
            // precision.
            decimal quantidadeTotalSolicitada = Math.Round(quantidadeJaNoCarrinho + qtd, 3);

            // Valida a quantidade total desse produto na venda,
            // somando o que já está no carrinho com a nova quantidade.
            if (!ValidarEstoqueProdutoParaRetirada(
                idProduto,
                txtProduto.Text,
                unidadeSelecionadaAtual,
                quantidadeTotalSolicitada,
                out decimal estoqueAtualizadoParaExibicao,
                true))
            {
                txtQuantidade.Focus();
                txtQuantidade.SelectAll();
                return;
            }

            // The value-driven subtotal is kept only while the quantity still matches the computed
            // one within the N3 rounding step. For example, 10.00 at 29.90 gives 0.33444…, shown
            // as 0.334, and the difference of 0.00044 keeps 10.00 instead of 9.99. If the operator
            // edits the quantity, the line falls back to qty times price.
            bool subtotalPorValor = subtotalCalculadoPorValor > 0
                && quantidadeCalculadaPorValor > 0
                && Math.Abs(qtd - quantidadeCalculadaPorValor) <= 0.0005m;
            decimal subtotalLinha = subtotalPorValor
                ? subtotalCalculadoPorValor
                : Math.Round(qtd * prc, 2, MidpointRounding.AwayFromZero);

            // Rows are matched by product id text, so scanning the same product again raises the
            // quantity of the existing row and keeps its item number.
            DataRow? linhaExistente = carrinho.AsEnumerable()
                .FirstOrDefault(r => r["id"].ToString() == idProdutoLocal);

            if (linhaExistente != null)
            {
                decimal qtdExistente = Convert.ToDecimal(linhaExistente["qtd"]);
                decimal novaQtd = qtdExistente + qtd;
                linhaExistente["qtd"] = novaQtd;

                decimal qtdCreditoExistente = linhaExistente.Table.Columns.Contains("qtd_credito") && linhaExistente["qtd_credito"] != DBNull.Value
                    ? Convert.ToDecimal(linhaExistente["qtd_credito"])
                    : 0m;
                // Caps the credit quantity at the new quantity.
                if (qtdCreditoExistente > novaQtd)
                {
                    linhaExistente["qtd_credito"] = novaQtd;
                }

                decimal descExistente = Convert.ToDecimal(linhaExistente["desconto_item"]);
                decimal acrExistente = Convert.ToDecimal(linhaExistente["acrescimo_item"]);
                // Value-driven launches add their subtotal to the row's current one. Other
                // launches recompute the whole line from the new quantity and the current unit
                // price, keeping the row's discount and surcharge: 2 plus 1 at 5.00 with 1.00 off
                // gives 14.00.
                linhaExistente["subtotal"] = subtotalPorValor
                    ? Math.Round(Convert.ToDecimal(linhaExistente["subtotal"]) + subtotalLinha, 2, MidpointRounding.AwayFromZero)
                    : Math.Round((novaQtd * prc) - descExistente + acrExistente, 2, MidpointRounding.AwayFromZero);
                // Once a row has a value-driven part, the flag stays true.
                linhaExistente["subtotal_calculado_por_valor"] =
                    Convert.ToBoolean(linhaExistente["subtotal_calculado_por_valor"]) || subtotalPorValor;
                linhaExistente["estoque"] = estoqueAtualizadoParaExibicao;
            }
            else
            {
                DataRow novaLinha = carrinho.NewRow();
                // Item numbers follow the row count, so the first item is 1.
                novaLinha["item"] = carrinho.Rows.Count + 1;
                novaLinha["id"] = idProdutoLocal;
                // Falls back to the scanned text when no barcode was stored in the Tag.
                novaLinha["codigo_barras"] = txtProduto.Tag?.ToString() ?? txtCodigoBarra.Text;
                novaLinha["descricao"] = txtProduto.Text;
                novaLinha["qtd"] = qtd;
                novaLinha["qtd_credito"] = 0m;
                novaLinha["preco_venda"] = prc;
                novaLinha["desconto_item"] = 0;
                novaLinha["acrescimo_item"] = 0;
                novaLinha["subtotal"] = subtotalLinha;
                novaLinha["subtotal_calculado_por_valor"] = subtotalPorValor;

                novaLinha["unidade"] = unidadeSelecionadaAtual;
                novaLinha["ncm"] = txtNcm.Text;
                novaLinha["cest"] = cestSelecionadoAtual;
                novaLinha["cfop"] = txtCfop.Text;
                novaLinha["estoque"] = estoqueAtualizadoParaExibicao;
                novaLinha["icms_origem"] = icmsOrigemSelecionadoAtual;
                novaLinha["icms_csosn"] = icmsCsosnSelecionadoAtual;
                novaLinha["permite_desconto"] = produtoSelecionadoPermiteDesconto;
                carrinho.Rows.Add(novaLinha);
            }

            // Clears the value-driven state so the next item is computed from its own quantity and
            // price.
            subtotalCalculadoPorValor = 0m;
            quantidadeCalculadaPorValor = 0m;
            AtualizarTotalVenda();
            LimparCamposEntrada();
        }

        /// <summary>
        /// Sums the cart subtotals, then applies discount and surcharge, with the trade-in credit
        /// taking the discount field when it is present, and floors the result at zero. When the
        /// total moves by a cent or more and PIX or card had been confirmed, those confirmations
        /// and any card-fee surcharge are cleared. It ends by writing the total label and updating
        /// the change.
        /// </summary>
        private void AtualizarTotalVenda()
        {
            // The previous total is read back from the label so the change test below can compare
            // it with the new one.
            decimal totalAntes = ParseMoeda(lblTotalVenda.Text);
            decimal totalBruto = 0;

            if (carrinho.Rows.Count > 0)
            {
                // Field<decimal> throws on DBNull, so every cart row must carry a subtotal, as
                // Lancar_Click sets on each row it adds.
                totalBruto = carrinho.AsEnumerable().Sum(r => r.Field<decimal>("subtotal"));
            }

            decimal desc = ParseMoeda(txtDesconto.Text);
            decimal acr = ParseMoeda(txtAcrescimo.Text);

            // Trade-in credit fills the discount, capped at gross total plus surcharge: a credit
            // of 50.00 on a 30.00 sale applies 30.00. The TextChanged handler is detached and
            // aplicandoCreditoTroca is set so writing the field does not run this recalculation
            // again.
            if (creditoTrocaAtual != null && !aplicandoCreditoTroca)
            {
                creditoTrocaAplicado = Math.Min(creditoTrocaAtual.Valor, Math.Max(0m, totalBruto + acr));
                aplicandoCreditoTroca = true;
                txtDesconto.TextChanged -= Moeda_TextChanged;
                txtDesconto.Text = creditoTrocaAplicado.ToString("N2");
                txtDesconto.TextChanged += Moeda_TextChanged;
                aplicandoCreditoTroca = false;
                desc = creditoTrocaAplicado;
                AtualizarAvisoCreditoTroca();
            }

            decimal totalDepois = totalBruto - desc + acr;
            if (totalDepois < 0) totalDepois = 0;

            // Differences under one cent do not count as a change in the total.
            bool totalMudou = Math.Abs(totalDepois - totalAntes) >= 0.01m;
            bool houvePixConfirmado = ParseMoeda(txtPix.Text) > 0 || !string.IsNullOrWhiteSpace(tipoPixUsado);
            bool houveCartaoConfirmado =
                ParseMoeda(txtValorCartao.Text) > 0 ||
                cartoesUsados.Any(c => c.ValorBruto > 0) ||
                valorLiquidoRecebido > 0 ||
                !string.IsNullOrWhiteSpace(tipoCartaoUsado);

            // totalAntes above zero keeps the first item of a sale from cancelling anything. The
            // two flags stop reentry and let callers keep payments during planned recalculations.
            if (totalMudou && totalAntes > 0 && !preservandoPagamentosDuranteRecalculo && !invalidandoPagamentosPorAlteracaoTotal && (houvePixConfirmado || houveCartaoConfirmado))
            {
                invalidandoPagamentosPorAlteracaoTotal = true;
                try
                {
                    // A taxa do cartão depende do valor bruto. Se o total mudou, a taxa anterior
                    // não pode permanecer como acréscimo da nova venda (ex.: subir 2,73 para 2,74).
                    if (acrescimoTaxaCartaoAplicado > 0m)
                    {
                        // Removes only the card-fee share from the surcharge, floored at zero,
                        // then recomputes the total without it.
                        acr = Math.Max(0m, acr - acrescimoTaxaCartaoAplicado);
                        acrescimoTaxaCartaoAplicado = 0m;
                        txtAcrescimo.TextChanged -= Moeda_TextChanged;
                        txtAcrescimo.Text = acr.ToString("N2");
                        txtAcrescimo.TextChanged += Moeda_TextChanged;
                        totalDepois = Math.Max(0m, totalBruto - desc + acr);
                    }

                    // Qualquer confirmacao anterior ficou vinculada ao total antigo. Ela precisa
                    // ser desfeita para impedir cobranca com PIX/cartao de um valor diferente.
                    txtPix.TextChanged -= Moeda_TextChanged;
                    txtValorCartao.TextChanged -= Moeda_TextChanged;
                    txtPix.Text = "0,00";
                    txtValorCartao.Text = "0,00";
                    txtPix.TextChanged += Moeda_TextChanged;
                    txtValorCartao.TextChanged += Moeda_TextChanged;
                    tipoPixUsado = string.Empty;
                    pixCobrancaAutomatica = false;
                    tipoCartaoUsado = string.Empty;
                    cartoesUsados.Clear();
                    valorLiquidoRecebido = 0m;
                    AtualizarIndicadorPix();
                    // Builds the payment name for the message from the two confirmation flags.
                    string formaInvalidada = houvePixConfirmado && houveCartaoConfirmado ? "PIX e cartao" : houvePixConfirmado ? "PIX" : "cartao";
                    MensagemBox.Show(
                        $"O total da venda foi alterado. A confirmacao anterior de {formaInvalidada} foi cancelada.\n\nConfirme o pagamento novamente com o novo total de {totalDepois:C2}.",
                        "Pagamento precisa ser confirmado novamente",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                finally
                {
                    // Cleared in finally so an exception cannot leave the guard set and block
                    // later invalidations.
                    invalidandoPagamentosPorAlteracaoTotal = false;
                }
            }

            // The label is written before the change is recalculated, and the next call reads it
            // back as totalAntes.
            lblTotalVenda.Text = totalDepois.ToString("C2");
            CalcularTrocoUnificado();
        }
    }
}
