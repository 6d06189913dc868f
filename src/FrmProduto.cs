using System;

namespace Pdv_2._0
{
    public partial class FrmProduto : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        // FrmProduto.xaml generates this connector (in FrmProduto.g.cs); this hand-written copy would define it twice.
#if FRMPRODUTO_CONNECT_MANUAL
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "11.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 1:
                ((Pdv_2._0.FrmProduto)target).PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.Window_PreviewKeyDown);
                ((Pdv_2._0.FrmProduto)target).Loaded += new System.Windows.RoutedEventHandler(this.Window_Loaded);
                ((Pdv_2._0.FrmProduto)target).Closing += new System.ComponentModel.CancelEventHandler(this.Window_Closing);
                break;
            case 2:
                this.txtCodigoBarra = (System.Windows.Controls.TextBox)target;
                this.txtCodigoBarra.KeyDown += new System.Windows.Input.KeyEventHandler(this.txtCodigoBarra_KeyDown);
                this.txtCodigoBarra.LostFocus += new System.Windows.RoutedEventHandler(this.txtCodigoBarra_LostFocus);
                this.txtCodigoBarra.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.PermitirApenasNumeros);
                break;
            case 3:
                this.txtSugestaoPluBalanca = (System.Windows.Controls.TextBlock)target;
                break;
            case 4:
                this.txtPluBalanca = (System.Windows.Controls.TextBox)target;
                this.txtPluBalanca.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.PermitirApenasNumeros);
                this.txtPluBalanca.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.txtPluBalanca_TextChanged);
                this.txtPluBalanca.LostFocus += new System.Windows.RoutedEventHandler(this.txtPluBalanca_LostFocus);
                break;
            case 5:
                this.txtValidadeDiasBalanca = (System.Windows.Controls.TextBox)target;
                this.txtValidadeDiasBalanca.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.PermitirApenasNumeros);
                break;
            case 6:
                this.txtSetorBalanca = (System.Windows.Controls.TextBox)target;
                break;
            case 7:
                this.txtDescricao = (System.Windows.Controls.TextBox)target;
                break;
            case 8:
                this.txtMarca = (System.Windows.Controls.ComboBox)target;
                this.txtMarca.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_GotKeyboardFocus);
                this.txtMarca.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_LostKeyboardFocus);
                this.txtMarca.KeyUp += new System.Windows.Input.KeyEventHandler(this.ComboPesquisa_KeyUp);
                this.txtMarca.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ComboPesquisa_SelectionChanged);
                break;
            case 9:
                this.NovaMarca = (System.Windows.Controls.Button)target;
                this.NovaMarca.Click += new System.Windows.RoutedEventHandler(this.BtnNovaMarca_Click);
                break;
            case 10:
                this.cbUnidade = (System.Windows.Controls.ComboBox)target;
                this.cbUnidade.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_GotKeyboardFocus);
                this.cbUnidade.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_LostKeyboardFocus);
                this.cbUnidade.KeyUp += new System.Windows.Input.KeyEventHandler(this.ComboPesquisa_KeyUp);
                this.cbUnidade.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cbUnidade_SelectionChanged);
                break;
            case 11:
                this.chkAtivo = (System.Windows.Controls.CheckBox)target;
                break;
            case 12:
                this.chkPermiteDesconto = (System.Windows.Controls.CheckBox)target;
                break;
            case 13:
                this.chkControlarLote = (System.Windows.Controls.CheckBox)target;
                break;
            case 14:
                this.cbCategoria = (System.Windows.Controls.ComboBox)target;
                this.cbCategoria.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cbCategoria_SelectionChanged);
                this.cbCategoria.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_GotKeyboardFocus);
                this.cbCategoria.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_LostKeyboardFocus);
                this.cbCategoria.KeyUp += new System.Windows.Input.KeyEventHandler(this.ComboPesquisa_KeyUp);
                break;
            case 15:
                this.NovaCat = (System.Windows.Controls.Button)target;
                this.NovaCat.Click += new System.Windows.RoutedEventHandler(this.BtnCategoria_Click);
                break;
            case 16:
                this.txtCusto = (System.Windows.Controls.TextBox)target;
                this.txtCusto.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.FormatarMoeda_TextChanged);
                break;
            case 17:
                this.txtVenda = (System.Windows.Controls.TextBox)target;
                this.txtVenda.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.FormatarMoeda_TextChanged);
                break;
            case 18:
                this.txtMargem = (System.Windows.Controls.TextBox)target;
                this.txtMargem.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.txtMargem_TextChanged);
                break;
            case 19:
                this.txtEstoque = (System.Windows.Controls.TextBox)target;
                this.txtEstoque.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.PermitirApenasQuantidade);
                this.txtEstoque.AddHandler(System.Windows.DataObject.PastingEvent, new System.Windows.DataObjectPastingEventHandler(this.BloquearColagemQuantidadeInvalida));
                break;
            case 20:
                this.txtEstmin = (System.Windows.Controls.TextBox)target;
                this.txtEstmin.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.PermitirApenasNumeros);
                this.txtEstmin.AddHandler(System.Windows.DataObject.PastingEvent, new System.Windows.DataObjectPastingEventHandler(this.BloquearColagemNumericaInvalida));
                break;
            case 21:
                this.btnMovimentarEstoque = (System.Windows.Controls.Button)target;
                this.btnMovimentarEstoque.Click += new System.Windows.RoutedEventHandler(this.BtnMovimentarEstoque_Click);
                break;
            case 22:
                this.cbFornecedor = (System.Windows.Controls.ComboBox)target;
                this.cbFornecedor.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_GotKeyboardFocus);
                this.cbFornecedor.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_LostKeyboardFocus);
                this.cbFornecedor.KeyUp += new System.Windows.Input.KeyEventHandler(this.ComboPesquisa_KeyUp);
                this.cbFornecedor.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ComboPesquisa_SelectionChanged);
                break;
            case 23:
                this.NovoForn = (System.Windows.Controls.Button)target;
                this.NovoForn.Click += new System.Windows.RoutedEventHandler(this.BtnFornecedor_Click);
                break;
            case 24:
                System.Windows.Controls.Button NovoFornecedorButton = (System.Windows.Controls.Button)target;
                NovoFornecedorButton.Click += new System.Windows.RoutedEventHandler(this.BtnFornecedoresProduto_Click);
                break;
            case 25:
                this.tabCupomFiscal = (System.Windows.Controls.TabItem)target;
                break;
            case 26:
                this.txtNcm = (System.Windows.Controls.TextBox)target;
                this.txtNcm.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.PermitirApenasNumeros);
                this.txtNcm.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.txtNcm_TextChanged);
                this.txtNcm.LostFocus += new System.Windows.RoutedEventHandler(this.txtNcm_LostFocus);
                break;
            case 27:
                this.BtnProcurarNcm = (System.Windows.Controls.Button)target;
                this.BtnProcurarNcm.Click += new System.Windows.RoutedEventHandler(this.BtnPesquisaNcm_Click);
                break;
            case 28:
                this.txtCest = (System.Windows.Controls.TextBox)target;
                this.txtCest.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.PermitirApenasNumeros);
                break;
            case 29:
                this.btnBuscarCest = (System.Windows.Controls.Button)target;
                this.btnBuscarCest.Click += new System.Windows.RoutedEventHandler(this.btnBuscarCest_Click);
                break;
            case 30:
                this.btnNovoCest = (System.Windows.Controls.Button)target;
                this.btnNovoCest.Click += new System.Windows.RoutedEventHandler(this.BtnNovoCest_Click);
                break;
            case 31:
                this.lblNcmIbpt = (System.Windows.Controls.TextBlock)target;
                break;
            case 32:
                System.Windows.Controls.Label lblCestTemp = (System.Windows.Controls.Label)target;
                lblCestTemp.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.PermitirApenasNumeros);
                break;
            case 33:
                this.cbCsosn = (System.Windows.Controls.ComboBox)target;
                this.cbCsosn.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_GotKeyboardFocus);
                this.cbCsosn.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_LostKeyboardFocus);
                break;
            case 34:
                this.cbOrigem = (System.Windows.Controls.ComboBox)target;
                this.cbOrigem.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_GotKeyboardFocus);
                this.cbOrigem.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_LostKeyboardFocus);
                this.cbOrigem.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.PermitirApenasNumeros);
                break;
            case 35:
                this.cbCfop = (System.Windows.Controls.ComboBox)target;
                this.cbCfop.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_GotKeyboardFocus);
                this.cbCfop.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ComboPesquisa_LostKeyboardFocus);
                this.cbCfop.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.PermitirApenasNumeros);
                break;
            case 36:
                this.tabNfeAvancado = (System.Windows.Controls.TabItem)target;
                break;
            case 37:
                this.lblAvisoNfeAvancado = (System.Windows.Controls.TextBlock)target;
                break;
            case 38:
                this.cbPerfilTributario = (System.Windows.Controls.ComboBox)target;
                break;
            case 39:
                System.Windows.Controls.Button aplicarPerfilButton = (System.Windows.Controls.Button)target;
                aplicarPerfilButton.Click += new System.Windows.RoutedEventHandler(this.AplicarPerfilTributario_Click);
                break;
            case 40:
                System.Windows.Controls.Button salvarPerfilButton = (System.Windows.Controls.Button)target;
                salvarPerfilButton.Click += new System.Windows.RoutedEventHandler(this.SalvarPerfilTributario_Click);
                break;
            case 41:
                this.expIbsCbsNfe = (System.Windows.Controls.Expander)target;
                break;
            case 42:
                this.cbIbsCbsCst = (System.Windows.Controls.ComboBox)target;
                break;
            case 43:
                this.txtIbsCbsClassTrib = (System.Windows.Controls.TextBox)target;
                this.txtIbsCbsClassTrib.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.PermitirApenasNumeros);
                break;
            case 44:
                this.txtIbsUfAliquota = (System.Windows.Controls.TextBox)target;
                break;
            case 45:
                this.txtIbsMunAliquota = (System.Windows.Controls.TextBox)target;
                break;
            case 46:
                this.txtCbsAliquota = (System.Windows.Controls.TextBox)target;
                break;
            case 47:
                this.cbCstIcmsNormal = (System.Windows.Controls.ComboBox)target;
                break;
            case 48:
                this.txtIcmsAliquotaDestino = (System.Windows.Controls.TextBox)target;
                break;
            case 49:
                this.txtIcmsAliquotaInterestadual = (System.Windows.Controls.TextBox)target;
                break;
            case 50:
                this.txtFcpAliquotaDestino = (System.Windows.Controls.TextBox)target;
                break;
            case 51:
                this.txtIcmsAliquota = (System.Windows.Controls.TextBox)target;
                break;
            case 52:
                this.txtIcmsReducaoBase = (System.Windows.Controls.TextBox)target;
                break;
            case 53:
                this.txtIcmsCreditoSn = (System.Windows.Controls.TextBox)target;
                break;
            case 54:
                this.txtIcmsStBaseRetida = (System.Windows.Controls.TextBox)target;
                break;
            case 55:
                this.txtIcmsStAliquotaRetida = (System.Windows.Controls.TextBox)target;
                break;
            case 56:
                this.txtIcmsStValorRetido = (System.Windows.Controls.TextBox)target;
                break;
            case 57:
                this.txtFcpStBaseRetida = (System.Windows.Controls.TextBox)target;
                break;
            case 58:
                this.txtFcpStAliquotaRetida = (System.Windows.Controls.TextBox)target;
                break;
            case 59:
                this.txtFcpStValorRetido = (System.Windows.Controls.TextBox)target;
                break;
            case 60:
                this.cbCstPis = (System.Windows.Controls.ComboBox)target;
                break;
            case 61:
                this.txtPisAliquota = (System.Windows.Controls.TextBox)target;
                break;
            case 62:
                this.cbCstCofins = (System.Windows.Controls.ComboBox)target;
                break;
            case 63:
                this.txtCofinsAliquota = (System.Windows.Controls.TextBox)target;
                break;
            case 64:
                this.txtGtinTributavel = (System.Windows.Controls.TextBox)target;
                break;
            case 65:
                this.txtUnidadeTributavel = (System.Windows.Controls.TextBox)target;
                break;
            case 66:
                this.txtFatorConversaoTributavel = (System.Windows.Controls.TextBox)target;
                break;
            case 67:
                this.cbCstIpi = (System.Windows.Controls.ComboBox)target;
                break;
            case 68:
                this.txtIpiAliquota = (System.Windows.Controls.TextBox)target;
                break;
            case 69:
                this.txtCodigoBeneficioFiscal = (System.Windows.Controls.TextBox)target;
                break;
            case 70:
                this.txtNve = (System.Windows.Controls.TextBox)target;
                break;
            case 71:
                this.txtInformacoesAdicionaisFiscais = (System.Windows.Controls.TextBox)target;
                break;
            case 72:
                this.ImprimirEstoque = (System.Windows.Controls.Button)target;
                this.ImprimirEstoque.Click += new System.Windows.RoutedEventHandler(this.ImprimirEstoque_Click);
                break;
            case 73:
                this.HistoricoBaixas = (System.Windows.Controls.Button)target;
                this.HistoricoBaixas.Click += new System.Windows.RoutedEventHandler(this.HistoricoBaixas_Click);
                break;
            case 74:
                this.AtualizarPrecosLote = (System.Windows.Controls.Button)target;
                this.AtualizarPrecosLote.Click += new System.Windows.RoutedEventHandler(this.AtualizarPrecosLote_Click);
                break;
            case 75:
                this.EstoqueBaixo = (System.Windows.Controls.Button)target;
                this.EstoqueBaixo.Click += new System.Windows.RoutedEventHandler(this.EstoqueBaixo_Click);
                break;
            case 76:
                this.Novo = (System.Windows.Controls.Button)target;
                this.Novo.Click += new System.Windows.RoutedEventHandler(this.Novo_Click);
                break;
            case 77:
                this.Salvar = (System.Windows.Controls.Button)target;
                this.Salvar.Click += new System.Windows.RoutedEventHandler(this.Salvar_Click);
                break;
            case 78:
                this.Editar = (System.Windows.Controls.Button)target;
                this.Editar.Click += new System.Windows.RoutedEventHandler(this.Editar_Click);
                break;
            case 79:
                this.Excluir = (System.Windows.Controls.Button)target;
                this.Excluir.Click += new System.Windows.RoutedEventHandler(this.Excluir_Click);
                break;
            case 80:
                this.Cancelar = (System.Windows.Controls.Button)target;
                this.Cancelar.Click += new System.Windows.RoutedEventHandler(this.Cancelar_Click);
                break;
            case 81:
                this.txtBuscar = (System.Windows.Controls.TextBox)target;
                this.txtBuscar.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.txtBuscar_TextChanged);
                break;
            case 82:
                this.btnImportarProdutos = (System.Windows.Controls.Button)target;
                this.btnImportarProdutos.Click += new System.Windows.RoutedEventHandler(this.BtnImportarProdutos_Click);
                break;
            case 83:
                this.EtiquetasGondola = (System.Windows.Controls.Button)target;
                this.EtiquetasGondola.Click += new System.Windows.RoutedEventHandler(this.EtiquetasGondola_Click);
                break;
            case 84:
                this.grid = (System.Windows.Controls.DataGrid)target;
                this.grid.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.grid_MouseLeftButtonUp);
                this.grid.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.Estoque_MouseDoubleClick);
                break;
            case 85:
                this.painelProgresso = (System.Windows.Controls.Border)target;
                break;
            case 86:
                this.pbSincronizacao = (System.Windows.Controls.ProgressBar)target;
                break;
            case 87:
                this.lblProgresso = (System.Windows.Controls.TextBlock)target;
                break;
            default:
                this._contentLoaded = true;
                break;
            }
        }
#endif
        private static readonly char[] SeparadoresBusca = new char[]
        {
            ' '
        };
        private static readonly global::System.Windows.Media.FontFamily FonteIcones = new global::System.Windows.Media.FontFamily("Segoe MDL2 Assets");
        internal static string NormalizarTexto(string valor)
        {
            return (valor ?? string.Empty).Trim();
        }
        private sealed class SugestaoFiscalProduto
        {
            public bool TemAlgumDado
            {
                get
                {
                    return !string.IsNullOrWhiteSpace(this.Ncm)
                        || !string.IsNullOrWhiteSpace(this.Cest)
                        || !string.IsNullOrWhiteSpace(this.Cfop);
                }
            }

            public string Fonte { get; set; } = string.Empty;
            public string Referencia { get; set; } = string.Empty;
            public string Ncm { get; set; } = string.Empty;
            public string Cest { get; set; } = string.Empty;
            public string Cfop { get; set; } = string.Empty;
            public string Origem { get; set; } = string.Empty;
            public string Csosn { get; set; } = string.Empty;
        }
    }
}
