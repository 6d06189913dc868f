/*
 * Nested helper classes of the point-of-sale window handle three interactions: checking a product
 * credit quantity typed into a dialog, registering a delivery from the current sale, and applying
 * a scale reading to the quantity field. DialogoEntrega keeps references to its popup controls and
 * to the FrmPdv instance. It reads the sale's client, total and cart from that window, stores the
 * delivery through the delivery service, and writes pending-delivery state back onto the window.
 * LeituraBalanca takes a weight in kilograms and updates the window's quantity and item-total
 * display, tracking whether the scale currently controls the quantity.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MySqlConnector;
using QRCoder;
using Newtonsoft.Json;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
private sealed partial class DialogoCreditoQuantidade
{
/// <summary>
/// Parsing first uses the current culture with thousands separators disallowed, then falls back to
/// pt-BR after turning dots into commas, so "1.5" becomes "1,5" = 1.5. The value is rounded to 3
/// decimals and floored when usaDecimal is false (2.7 becomes 2), then must lie between 0 and
/// quantidadeVendida. On any failure the field is refocused and selected and the dialog stays open;
/// only a valid value sets quantidadeInformada and confirmado.
/// </summary>
internal void BtnConfirmar_Click(object sender, RoutedEventArgs e){if(!decimal.TryParse(txtQuantidadeCredito.Text,System.Globalization.NumberStyles.Number&~System.Globalization.NumberStyles.AllowThousands,System.Globalization.CultureInfo.CurrentCulture,out decimal quantidade)&&!decimal.TryParse(txtQuantidadeCredito.Text.Replace(".", ","),System.Globalization.NumberStyles.Number,new System.Globalization.CultureInfo("pt-BR"),out quantidade)){
MensagemBox.Show("Informe uma quantidade válida.","Crédito de Produto",MessageBoxButton.OK,MessageBoxImage.Warning);
txtQuantidadeCredito.Focus();txtQuantidadeCredito.SelectAll();return;}quantidade=Math.Round(quantidade,3);if(!usaDecimal){quantidade=Math.Floor(quantidade);}if(quantidade<0m||quantidade>quantidadeVendida){MensagemBox.Show($"A quantidade em crédito deve ficar entre 0 e {FormatarQuantidadePorUnidade(quantidadeVendida,unidade)} {unidade}.","Crédito de Produto",MessageBoxButton.OK,MessageBoxImage.Warning);
txtQuantidadeCredito.Focus();txtQuantidadeCredito.SelectAll();return;}quantidadeInformada=quantidade;confirmado=true;janela.Close();}
/// <summary>
/// Enter and Return raise the confirm button's Click so keyboard confirmation runs the same
/// validation, while Escape closes without setting confirmado. Alt-modified keys arrive as
/// Key.System, so SystemKey is read instead.
/// </summary>
internal void Janela_PreviewKeyDown(object sender, KeyEventArgs e){var tecla=e.Key==Key.System?e.SystemKey:e.Key;if(tecla==Key.Enter||tecla==Key.Return){btnConfirmar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));e.Handled=true;return;}if(tecla==Key.Escape){janela.Close();e.Handled=true;}}
internal void Janela_Loaded(object sender, RoutedEventArgs e){txtQuantidadeCredito.Focus();txtQuantidadeCredito.SelectAll();}}
private sealed class DialogoEntrega
{
public Window popup;
public ComboBox cbCobranca;
public TextBlock lblFormaReceber;
public ComboBox cbPag;
public TextBlock lblTrocoPara;
public TextBox txtTrocoPara;
public FrmPdv pdv;
public TextBox txtEnd;
public TextBox txtWhats;
public TextBox txtTaxa;
/// <summary>
/// Gives an input its base look and switches to a 2px orange border while it has keyboard focus,
/// restoring the 1px grey border when focus leaves.
/// </summary>
internal void EstilizarCampo(Control campo){campo.Background=Brush("#F4F7F6");campo.Foreground=Brush("#192226");campo.BorderBrush=Brush("#718085");campo.BorderThickness=new Thickness(1);campo.FontFamily=popup.FontFamily;campo.FontSize=13.5;campo.FocusVisualStyle=null;campo.GotKeyboardFocus+=(_,_)=>{campo.BorderBrush=Brush("#F18420");campo.BorderThickness=new Thickness(2);};campo.LostKeyboardFocus+=(_,_)=>{campo.BorderBrush=Brush("#718085");campo.BorderThickness=new Thickness(1);};}
/// <summary>
/// The payment-method combo appears only when the charge combo is at index 1, and the change field
/// appears only when, in addition, payment index 0 is selected; every other case collapses them.
/// </summary>
internal void AtualizarCamposPagamento(){bool receber=cbCobranca.SelectedIndex==1;lblFormaReceber.Visibility=receber?Visibility.Visible:Visibility.Collapsed;cbPag.Visibility=receber?Visibility.Visible:Visibility.Collapsed;bool mostrarTroco=receber&&cbPag.SelectedIndex==0;lblTrocoPara.Visibility=mostrarTroco?Visibility.Visible:Visibility.Collapsed;txtTrocoPara.Visibility=mostrarTroco?Visibility.Visible:Visibility.Collapsed;}
internal void CbCobranca_SelectionChanged(object sender, SelectionChangedEventArgs e){AtualizarCamposPagamento();}
internal void CbPag_SelectionChanged(object sender, SelectionChangedEventArgs e){AtualizarCamposPagamento();}
internal void BtnCancelar_Click(object s, RoutedEventArgs ev){popup.Close();}
internal void Popup_PreviewKeyDown(object sender, KeyEventArgs ev){if(ev.Key==Key.Escape){ev.Handled=true;popup.Close();}}
internal void BtnRegistrar_Click(object s, RoutedEventArgs ev)
{
// The label text "CONSUMIDOR FINAL" counts as no client. An empty address becomes "A combinar /
// Retirada", a filled one is uppercased, and an empty phone becomes "Não informado".
var cliente=pdv.lblNomeCliente.Text!="CONSUMIDOR FINAL"?pdv.lblNomeCliente.Text:"Cliente (Não Informado)";var endereco=string.IsNullOrWhiteSpace(txtEnd.Text)?"A combinar / Retirada":txtEnd.Text.ToUpper();var telefone=string.IsNullOrWhiteSpace(txtWhats.Text)?"Não informado":txtWhats.Text;bool cobrar=cbCobranca.SelectedIndex==1;
// Registration needs an identified client: a positive id and a label other than the default.
if(pdv.idClienteSelecionado<=0||pdv.lblNomeCliente.Text=="CONSUMIDOR FINAL"){MensagemBox.Show("Identifique o cliente no PDV antes de registrar a entrega.","Cliente obrigatório",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
// Charging at delivery is refused when the till already holds a payment. Change is parsed only
// when charging with payment index 0, and the text appends it only when it is above zero.
if(cobrar&&pdv.PossuiPagamentoInformadoNoCaixa()){MensagemBox.Show("Já existe pagamento informado nesta venda. Para marcar como 'Receber no cliente', primeiro zere o dinheiro e cancele ou estorne qualquer operação de Cartão/Pix.\n\nIsso evita cobrar o cliente novamente na entrega.","Pagamento já iniciado",MessageBoxButton.OK,MessageBoxImage.Error);return;}var troco=cobrar&&cbPag.SelectedIndex==0?FrmPdv.ParseMoeda(txtTrocoPara.Text):0m;var pagamento=cobrar?$"RECEBER NO CLIENTE · {cbPag.Text}{(troco>0?$" · TROCO PARA {troco:C2}":string.Empty)}":"PAGO NO CAIXA · AGUARDANDO FINALIZAÇÃO";
var taxa=FrmPdv.ParseMoeda(txtTaxa.Text);
// The total is the sale label plus the fee, for example 50.00 + 5.00 = 55.00.
var total=FrmPdv.ParseMoeda(pdv.lblTotalVenda.Text)+taxa;
try{
var entrega=new Services.EntregaNova{IdCaixaOrigem=pdv.ObterIdCaixaAberto(),IdCliente=pdv.idClienteSelecionado>0?pdv.idClienteSelecionado:null,Cliente=cliente,Endereco=endereco,Telefone=telefone,Pagamento=pagamento,CobrarNaEntrega=cobrar,TrocoPara=troco>0?troco:null,Taxa=taxa,Total=total,ItensResumo=Services.EntregaService.CriarResumoItens(pdv.carrinho)};
// An exception here or in any later step lands in the catch, which shows the message and leaves
// the popup open.
long id=Services.EntregaService.Registrar(entrega);
// From here the window keeps the delivery id and charge flag, adds the fee to its total, and keeps
// a cart copy for the WhatsApp message that is sent once the sale is finished.
pdv.entregaPendenteId=id;
pdv.entregaCobrarNoCliente=cobrar;
pdv.AplicarTaxaEntregaNoTotal(taxa);
pdv.entregaWhatsAppPendente=new EntregaWhatsAppPendente{EntregaId=id,Cliente=cliente,Endereco=endereco,Telefone=telefone,Taxa=taxa,Total=total,Pagamento=pagamento,Itens=pdv.carrinho.Copy()};
pdv.AtualizarIndicadorEntregaPendente();
pdv.MostrarMensagemSucessoRapida($"Entrega #{id} registrada. Finalize a venda para enviar pelo WhatsApp.");
popup.Close();
}
catch(Exception ex){MensagemBox.Show("Não foi possível registrar a entrega.\n\n"+ex.Message,"Central de Entregas",MessageBoxButton.OK,MessageBoxImage.Error);}}
internal void FocarTaxa(object s, RoutedEventArgs ev){txtTaxa.Focus();txtTaxa.SelectAll();}
internal void FocarEndereco(object s, RoutedEventArgs ev){txtEnd.Focus();}}
private sealed class LeituraBalanca
{
public FrmPdv pdv;
public decimal pesoQuilo;
/// <summary>
/// A reading applies only when the quantity box lacks keyboard focus or the display starts with
/// "(PESANDO)", and never when the item was entered by value. A positive weight writes three
/// decimals and previews weight × unit price, e.g. 0.250 × 20.00 = R$ 5,00. Zero or negative resets
/// the quantity to 1 and ultimoPesoLido to -1, but only if balancaNoControle was set, so a manually
/// typed quantity survives an empty scale.
/// </summary>
internal void AplicarPeso(){bool modoPesando=(pdv.lblVisorProduto.Text?.StartsWith("(PESANDO)")==true);bool produtoLancadoPorValor=(pdv.subtotalCalculadoPorValor>0m&&pdv.quantidadeCalculadaPorValor>0m);if(((!pdv.txtQuantidade.IsKeyboardFocused)|modoPesando)&&!produtoLancadoPorValor){
if(pesoQuilo>0m){pdv.txtQuantidade.Text=pesoQuilo.ToString("0.000");pdv.balancaNoControle=true;if(!string.IsNullOrEmpty(pdv.txtPrecoUnitario.Text)){decimal precoAtual=FrmPdv.ParseMoeda(pdv.txtPrecoUnitario.Text);if(pdv.lblVisorTotalItem!=null)pdv.lblVisorTotalItem.Text=(pesoQuilo*precoAtual).ToString("C2");}}else{if(pdv.balancaNoControle){pdv.txtQuantidade.Text="1";pdv.balancaNoControle=false;pdv.ultimoPesoLido=-1m;if(string.IsNullOrEmpty(pdv.txtIdProd.Text)&&pdv.lblVisorTotalItem!=null)pdv.lblVisorTotalItem.Text="R$ 0,00";}}}
}}
enum ResolucaoProdutoPendente
{
Voltar,
Adicionar,
Descartar
}


    }
}
