/*
 * Restyles the product form's text boxes and buttons in code. It builds WPF ControlTemplates from
 * FrameworkElementFactory trees, picks colours, sizes and shadows for each button by its Name, and
 * swaps button content for an icon glyph, a label and a superscript shortcut.
 * AplicarTemplatesPremiumProdutos replaces the templates. AplicarBotoesPremiumProdutos applies
 * colours and sizes, hooks IsEnabledChanged so the same styling runs again whenever a button's
 * enabled state flips, and then rebuilds the content of a fixed list of named buttons. Content is
 * rebuilt only while AppTemaService.TemaNeonAtivo() returns true, and the Editar button's width,
 * label and tooltip follow whether it is judged to be in confirmation mode.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmProduto : Window
    {
        // ===================== PREMIUM ÁGUA MARINHA PRODUTOS =====================
        private void AplicarTemplatesPremiumProdutos()
        {
            // Each template is built once per call and the same instance is shared by every
            // matching control; the 8 passed here is the corner radius of the button border.
            var templateCampo = CriarTemplateCampoPremium();
            var templateBotao = CriarTemplateBotaoPremium(8);

            // Campos do formulário: TextBox já usa o ControlTemplateAguaMarinhaTextBox do tema.
            // No Produtos isso somia com o texto/cursor, então aplicamos template visível só nos TextBox simples,
            // excetuando os TextBox internos do ComboBox para não quebrar a lista suspensa.
            foreach (var txt in Pdv_2._0.Services.AppTemaService.EnumerarDescendentes<System.Windows.Controls.TextBox>(this))
            {
                // EstaDentroDeComboBox starts at the TextBox's parent and walks up, so any TextBox
                // placed by a ComboBox's own template keeps its original template.
                if (EstaDentroDeComboBox(txt))
                    continue;

                txt.Template = templateCampo;
            }

            // Botões editáveis da tela recebem template próprio; botões do menu do tema não são alcançados aqui.
            foreach (var btn in Pdv_2._0.Services.AppTemaService.EnumerarDescendentes<System.Windows.Controls.Button>(this))
            {
                // Buttons whose Tag equals this marker are skipped here and again in
                // AplicarBotoesPremiumProdutos, so both passes touch the same set of buttons.
                if (Equals(btn.Tag, "__CONTROLE_JANELA__"))
                    continue;

                // The DatePicker check tests the button itself and every visual ancestor, so the
                // DatePicker's internal button keeps its own template.
                if (EstaDentroDeDatePicker(btn))
                    continue;

                btn.Template = templateBotao;
            }
        }

        /// <summary>
        /// Builds a TextBox template: a rounded Border that follows the TextBox's Background,
        /// BorderBrush and BorderThickness and hosts a ScrollViewer named PART_ContentHost, the
        /// part name a WPF TextBox looks for to place its editable text.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate CriarTemplateCampoPremium()
        {
            var bordaFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            bordaFactory.Name = "Bd";
            bordaFactory.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(5));
            bordaFactory.SetValue(System.Windows.FrameworkElement.SnapsToDevicePixelsProperty, true);
            // TemplatedParent bindings make the Border track later changes to these TextBox
            // properties instead of copying their values once.
            bordaFactory.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            bordaFactory.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            bordaFactory.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

            var scrollFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer));
            scrollFactory.Name = "PART_ContentHost";
            // The 5,2,5,2 margin keeps the text away from the rounded corners.
            scrollFactory.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(5, 2, 5, 2));
            bordaFactory.AppendChild(scrollFactory);

            var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.TextBox));
            template.VisualTree = bordaFactory;

            // A disabled TextBox is shown at 72% opacity rather than with different colours.
            var gatilhoDesativado = new System.Windows.Trigger { Property = System.Windows.UIElement.IsEnabledProperty, Value = false };
            gatilhoDesativado.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, 0.72));
            template.Triggers.Add(gatilhoDesativado);

            return template;
        }

        /// <summary>
        /// Builds a Button template: a Border with corner radius raio around a centred
        /// ContentPresenter. Unlike the TextBox template it also binds Padding, so the Padding
        /// values set in AjustarDimensoesBotaoPremium inset each button's content.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate CriarTemplateBotaoPremium(double raio)
        {
            var bordaFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            bordaFactory.Name = "Bd";
            bordaFactory.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(raio));
            bordaFactory.SetValue(System.Windows.FrameworkElement.SnapsToDevicePixelsProperty, true);
            bordaFactory.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            bordaFactory.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            bordaFactory.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            bordaFactory.SetBinding(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

            var conteudoFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            // TemplateBindingExtension values on the factory pass the button's Content and
            // ContentTemplate through to the presenter.
            conteudoFactory.SetValue(System.Windows.Controls.ContentPresenter.ContentProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.ContentControl.ContentProperty));
            conteudoFactory.SetValue(System.Windows.Controls.ContentPresenter.ContentTemplateProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.ContentControl.ContentTemplateProperty));
            conteudoFactory.SetValue(System.Windows.Controls.ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            conteudoFactory.SetValue(System.Windows.Controls.ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            // With RecognizesAccessKey, an underscore in string content acts as an access key, as
            // it does in the standard Button template.
            conteudoFactory.SetValue(System.Windows.Controls.ContentPresenter.RecognizesAccessKeyProperty, true);
            bordaFactory.AppendChild(conteudoFactory);

            var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            template.VisualTree = bordaFactory;

            // Hover opacity is the only trigger here; there is no pressed or disabled trigger, so
            // the disabled look comes from the colours and shadow set in
            // AplicarBotaoPremiumProduto.
            var gatilhoMouse = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            gatilhoMouse.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, 0.92));
            template.Triggers.Add(gatilhoMouse);

            return template;
        }

        // ===================== PREMIUM BOTÕES PRODUTOS =====================
        private void AplicarBotoesPremiumProdutos()
        {
            // Uses the same exclusions as the template pass: the window-control tag and anything
            // inside a DatePicker.
            foreach (var botao in Pdv_2._0.Services.AppTemaService.EnumerarDescendentes<System.Windows.Controls.Button>(this))
            {
                if (Equals(botao.Tag, "__CONTROLE_JANELA__"))
                    continue;

                if (EstaDentroDeDatePicker(botao))
                    continue;

                AplicarBotaoPremiumProduto(botao);
                // Removing the handler before adding it keeps exactly one subscription per button
                // even when this method runs more than once.
                botao.IsEnabledChanged -= BotaoPremiumProduto_IsEnabledChanged;
                botao.IsEnabledChanged += BotaoPremiumProduto_IsEnabledChanged;
            }
            // Content is rebuilt only after every button has its final FontSize, FontWeight and
            // Foreground, because the content builders copy those values into new TextBlocks.
            AtualizarConteudosBotoesPremium();
            AtualizarTextosBotoesPremium();
            ForcarVisualBotaoImprimirEstoque();
        }

        /// <summary>
        /// Returns true when origem is itself a DatePicker or has one anywhere above it in the
        /// visual tree; VisualTreeHelper.GetParent returns null at the root, which ends the loop
        /// with false.
        /// </summary>
        private static bool EstaDentroDeDatePicker(System.Windows.DependencyObject origem)
        {
            System.Windows.DependencyObject atual = origem;
            while (atual != null)
            {
                if (atual is System.Windows.Controls.DatePicker)
                    return true;

                atual = System.Windows.Media.VisualTreeHelper.GetParent(atual);
            }

            return false;
        }

        /// <summary>
        /// Starts from the parent of origem, so passing a ComboBox itself returns false unless
        /// another ComboBox sits above it.
        /// </summary>
        private static bool EstaDentroDeComboBox(System.Windows.DependencyObject origem)
        {
            System.Windows.DependencyObject atual = System.Windows.Media.VisualTreeHelper.GetParent(origem);
            while (atual != null)
            {
                if (atual is System.Windows.Controls.ComboBox)
                    return true;

                atual = System.Windows.Media.VisualTreeHelper.GetParent(atual);
            }

            return false;
        }

        /// <summary>
        /// Restyles only the button whose IsEnabled changed. Its foreground and border colours
        /// depend on IsEnabled, and the rebuilt content copies the new Foreground, so the content
        /// must be rebuilt after the colours.
        /// </summary>
        private void BotaoPremiumProduto_IsEnabledChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button botao)
            {
                AplicarBotaoPremiumProduto(botao);
                AtualizarConteudoBotaoPremium(botao);
                AtualizarTextoBotaoPremium(botao);
            }
        }

        /// <summary>
        /// Uses the full check, which also reads form state, so Editar can switch to its
        /// confirmation look before its label contains Confirmar.
        /// </summary>
        private void AtualizarBotaoEditarPremiumSeAtivo()
        {
            bool confirmandoEdicao = BotaoEditarEstaEmConfirmacao();

            // Sets 140 or 118 directly; AjustarDimensoesBotaoPremium assigns 126 or 118 instead
            // whenever it runs for this button, so whichever call runs last sets the width.
            Editar.Width = confirmandoEdicao ? 140 : 118;
            DefinirConteudoBotaoEditar(Editar, confirmandoEdicao);
            Editar.ToolTip = confirmandoEdicao ? "Confirmar a edição do produto (F4)" : "Editar produto selecionado (F4)";
        }

        private static void DefinirConteudoBotaoEditar(System.Windows.Controls.Button botao, bool confirmandoEdicao)
        {
            // In confirmation mode the label contains Confirmar, the word both confirmation checks
            // search for. Font size, weight and foreground are copied from the button at this
            // moment so the label matches the button's current style.
            var conteudo = CriarConteudoComAtalho(confirmandoEdicao ? "✔ Confirmar" : "✏ Editar", "F4");
            conteudo.FontSize = botao.FontSize;
            conteudo.FontWeight = botao.FontWeight;
            conteudo.Foreground = botao.Foreground;
            botao.Content = conteudo;
        }

        /// <summary>
        /// Applies cursor, alignment, size, colours and shadow from the button's Name and
        /// IsEnabled. It runs for each eligible button at setup and again from the IsEnabledChanged
        /// handler.
        /// </summary>
        private void AplicarBotaoPremiumProduto(System.Windows.Controls.Button botao)
        {
            var (corPrincipal, corBorda, corTexto, contorno) = ObterCoresBotaoProduto(botao);
            bool habilitado = botao.IsEnabled;

            botao.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            botao.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            botao.Cursor = Cursors.Hand;
            botao.FontWeight = FontWeights.Bold;
            AjustarDimensoesBotaoPremium(botao);

            // Every case of ObterCoresBotaoProduto returns contorno as false, so Background is the
            // main colour, Foreground is white and the border is 1 wide; the outline values take
            // effect only if a case returns true.
            botao.Background = contorno ? Cor("#30383C") : Cor(corPrincipal);
            botao.Foreground = contorno ? Cor(habilitado ? corTexto : "#8F9CA0") : System.Windows.Media.Brushes.White;
            // When the button is disabled, only the border colour and the shadow change here; the
            // background keeps the button's main colour.
            botao.BorderBrush = Cor(habilitado ? corBorda : "#5B686D");
            botao.BorderThickness = contorno ? new System.Windows.Thickness(1.5) : new System.Windows.Thickness(1);
            // Opacity is reset to 1, so a disabled button is not faded and the weaker shadow below
            // is the remaining disabled cue.
            botao.Opacity = 1.0;

            // A new DropShadowEffect is created on every call: enabled buttons get opacity 0.24,
            // blur 12 and depth 3; disabled buttons get 0.10, 6 and 1.
            botao.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = habilitado ? 0.24 : 0.10,
                BlurRadius = habilitado ? 12 : 6,
                ShadowDepth = habilitado ? 3 : 1
            };
            // Runs after all the values above are assigned, so anything it sets is not overwritten
            // by this method.
            Pdv_2._0.Services.AppTemaService.AplicarEstadoAcesoBotao(botao);
        }

        /// <summary>
        /// Maps a button Name to main, border and text colour strings plus an outline flag; a null
        /// Name is treated as empty and falls to the default case. All three colours are equal in
        /// every case, and unlisted names such as EstoqueBaixo get the same colours as Novo.
        /// </summary>
        private static (string corPrincipal, string corBorda, string corTexto, bool contorno) ObterCoresBotaoProduto(System.Windows.Controls.Button botao)
        {
            string nome = botao.Name ?? string.Empty;
            switch (nome)
            {
                case "ImprimirEstoque":
                    return ("#0F6EA3", "#0F6EA3", "#0F6EA3", false);

                case "HistoricoBaixas":
                    return ("#8B5CF6", "#8B5CF6", "#8B5CF6", false);

                case "btnMovimentarEstoque":
                    return ("#0F8A72", "#0F8A72", "#0F8A72", false);

                case "Novo":
                    return ("#3B82F6", "#3B82F6", "#3B82F6", false);

                case "Salvar":
                    return ("#10B981", "#10B981", "#10B981", false);

                case "Editar":
                    return ("#F59E0B", "#F59E0B", "#F59E0B", false);

                case "Excluir":
                    return ("#EF4444", "#EF4444", "#EF4444", false);

                case "Cancelar":
                    return ("#EF4444", "#EF4444", "#EF4444", false);

                case "btnVarinha":
                    return ("#3B82F6", "#3B82F6", "#3B82F6", false);

                case "NovaCat":
                case "NovoForn":
                case "NovaMarca":
                case "btnNovoCest":
                    return ("#10B981", "#10B981", "#10B981", false);

                case "BtnProcurarNcm":
                case "btnBuscarCest":
                    return ("#3B82F6", "#3B82F6", "#3B82F6", false);

                default:
                    return ("#3B82F6", "#3B82F6", "#3B82F6", false);
            }
        }

        /// <summary>
        /// Restyles only the first TextBlock whose text contains the title, ignoring case; a null
        /// Text counts as empty, and the break stops the loop after the first match.
        /// </summary>
        private void AtualizarTituloPremiumProdutos()
        {
            // O título interno ainda fica dentro do conteúdo; isso apenas deixa o destaque premium com o mesmo padrão dos outros temas.
            foreach (System.Windows.Controls.TextBlock txt in Pdv_2._0.Services.AppTemaService.EnumerarDescendentes<System.Windows.Controls.TextBlock>(this))
            {
                string textoAtual = txt.Text ?? string.Empty;
                if (!textoAtual.Contains("Cadastro de Produtos", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Clearing Inlines removes the original text. The title is then rebuilt as a
                // coloured glyph run followed by the title run, and the title run inherits the new
                // Foreground.
                txt.Inlines.Clear();
                txt.Foreground = Cor("#F3F7F7");
                txt.Inlines.Add(new System.Windows.Documents.Run("▱") { Foreground = Cor("#F18420"), FontWeight = FontWeights.Black });
                txt.Inlines.Add(new System.Windows.Documents.Run("  Cadastro de Produtos"));
                break;
            }
        }

        /// <summary>
        /// Sets Height to altura when it is unset (NaN) and otherwise never shrinks it: Height 30
        /// with altura 34 becomes 34, while Height 40 stays 40. MinHeight is raised to at least
        /// altura in the same way.
        /// </summary>
        private static void DefinirAlturaControle(System.Windows.FrameworkElement controle, double altura)
        {
            controle.Height = double.IsNaN(controle.Height) ? altura : Math.Max(controle.Height, altura);
            controle.MinHeight = Math.Max(controle.MinHeight, altura);
        }

        /// <summary>
        /// Sizes each button by its Name. ClearValue removes a locally set Width so the button
        /// sizes to its content, while the fixed 118 width keeps the main action buttons the same
        /// size.
        /// </summary>
        private static void AjustarDimensoesBotaoPremium(System.Windows.Controls.Button botao)
        {
            string nome = botao.Name ?? string.Empty;

            switch (nome)
            {
                case "ImprimirEstoque":
                    botao.ClearValue(System.Windows.FrameworkElement.WidthProperty);
                    ConfigurarBotaoAcaoPremium(botao, new System.Windows.Thickness(0, 2, 8, 2));
                    break;

                case "HistoricoBaixas":
                    botao.ClearValue(System.Windows.FrameworkElement.WidthProperty);
                    ConfigurarBotaoAcaoPremium(botao, new System.Windows.Thickness(0, 2, 12, 2));
                    break;

                case "btnMovimentarEstoque":
                    botao.ClearValue(System.Windows.FrameworkElement.WidthProperty);
                    // Height and MinHeight are both 36, so layout cannot shrink this button; the 9
                    // top margin is a fixed offset.
                    botao.Height = 36;
                    botao.MinHeight = 36;
                    botao.Padding = new System.Windows.Thickness(12, 0, 12, 0);
                    botao.FontSize = 12;
                    botao.Margin = new System.Windows.Thickness(0, 9, 0, 0);
                    break;

                case "Novo":
                case "Salvar":
                case "Excluir":
                    // Padronização visual do Produtos: largura igual à do Salvar.
                    botao.Width = 118;
                    ConfigurarBotaoAcaoPremium(botao, new System.Windows.Thickness(0, 2, 8, 2));
                    break;

                case "Editar":
                    // Editar continua do tamanho padrão, mas recebe visual de confirmação quando a edição está ativa.
                    botao.Width = BotaoEditarEstaEmConfirmacaoStatic(botao) ? 126 : 118;
                    ConfigurarBotaoAcaoPremium(botao, new System.Windows.Thickness(0, 2, 8, 2));
                    break;

                case "Cancelar":
                    // Comportamento exato do Salvar/Excluir: mesma largura base e mesma área clicável.
                    botao.Width = 118;
                    ConfigurarBotaoAcaoPremium(botao, new System.Windows.Thickness(0, 2, 0, 2));
                    break;

                case "NovaCat":
                case "NovoForn":
                case "NovaMarca":
                case "btnNovoCest":
                case "BtnProcurarNcm":
                case "btnBuscarCest":
                    // These buttons size their width to content, have a fixed height of 30, lose
                    // any MinWidth and padding, and use FontSize 16 for their glyph.
                    botao.ClearValue(System.Windows.FrameworkElement.WidthProperty);
                    botao.Height = 30;
                    botao.ClearValue(System.Windows.FrameworkElement.MinWidthProperty);
                    botao.Padding = new System.Windows.Thickness(0);
                    botao.FontSize = 16;
                    break;

                case "btnVarinha":
                    botao.ClearValue(System.Windows.FrameworkElement.WidthProperty);
                    botao.Height = 30;
                    botao.MinHeight = 30;
                    botao.MinWidth = 94;
                    botao.Padding = new System.Windows.Thickness(10, 2, 10, 2);
                    botao.FontSize = 12;
                    break;

                default:
                    // Any other button only loses a locally set MinHeight; its other sizes stay as
                    // they were.
                    botao.ClearValue(System.Windows.FrameworkElement.MinHeightProperty);
                    break;
            }
        }

        /// <summary>
        /// Sizing shared by the main action buttons: 34 high, 12 of side padding and 13 point text,
        /// with only the margin differing per button.
        /// </summary>
        private static void ConfigurarBotaoAcaoPremium(System.Windows.Controls.Button botao, System.Windows.Thickness margem)
        {
            botao.Height = 34;
            botao.MinHeight = 34;
            botao.Padding = new System.Windows.Thickness(12, 0, 12, 0);
            botao.FontSize = 13;
            botao.Margin = margem;
        }

        /// <summary>
        /// btnVarinha is not in this list, but the IsEnabledChanged handler can still reach its
        /// case in AtualizarConteudoBotaoPremium.
        /// </summary>
        private void AtualizarConteudosBotoesPremium()
        {
            AtualizarConteudoBotaoPremium(ImprimirEstoque);
            AtualizarConteudoBotaoPremium(HistoricoBaixas);
            AtualizarConteudoBotaoPremium(btnMovimentarEstoque);
            AtualizarConteudoBotaoPremium(EstoqueBaixo);
            AtualizarConteudoBotaoPremium(Novo);
            AtualizarConteudoBotaoPremium(Salvar);
            AtualizarConteudoBotaoPremium(Editar);
            AtualizarConteudoBotaoPremium(Excluir);
            AtualizarConteudoBotaoPremium(Cancelar);
            AtualizarConteudoBotaoPremium(NovaMarca);
            AtualizarConteudoBotaoPremium(NovaCat);
            AtualizarConteudoBotaoPremium(NovoForn);
            AtualizarConteudoBotaoPremium(btnNovoCest);
            AtualizarConteudoBotaoPremium(BtnProcurarNcm);
            AtualizarConteudoBotaoPremium(btnBuscarCest);
        }

        private void AtualizarConteudoBotaoPremium(System.Windows.Controls.Button botao)
        {
            // Does nothing unless the theme check returns true. The null check lets callers pass
            // named fields that might not be set.
            if (!Pdv_2._0.Services.AppTemaService.TemaNeonAtivo() || botao == null)
                return;

            // Overwrites any existing Tag with this marker. This also happens for buttons such as
            // EstoqueBaixo that have no content case below, so they keep their current content but
            // still get the tag and tooltip.
            botao.Tag = "PRESERVAR_ATALHO_VISUAL";
            botao.ToolTip = ObterTooltipAtalhoProduto(botao);

            string nome = botao.Name ?? string.Empty;
            switch (nome)
            {
                case "ImprimirEstoque":
                    DefinirConteudoBotaoPremium(botao, "\uE749", "Imprimir", 18);
                    break;

                case "HistoricoBaixas":
                    DefinirConteudoBotaoPremium(botao, "\uE81C", "Histórico Estoque", 18);
                    break;

                case "btnMovimentarEstoque":
                    DefinirConteudoBotaoPremium(botao, "\uE8D5", "Movimentar Estoque", 18);
                    break;

                case "Novo":
                    DefinirConteudoBotaoPremium(botao, "\uE710", "Novo", 18);
                    break;

                case "Salvar":
                    DefinirConteudoBotaoPremium(botao, "\uE74E", "Salvar", 18);
                    break;

                case "Editar":
                    // Editar's label depends on form state, so it uses the full confirmation check
                    // rather than a fixed label.
                    DefinirConteudoBotaoEditar(botao, BotaoEditarEstaEmConfirmacao());
                    break;

                case "Excluir":
                    DefinirConteudoBotaoPremium(botao, "\uE74D", "Excluir", 18);
                    break;

                case "Cancelar":
                    DefinirConteudoBotaoPremium(botao, "\uE711", "Cancelar", 18);
                    break;

                case "btnVarinha":
                    DefinirConteudoBotaoSugerirPremium(botao);
                    break;

                case "NovaCat":
                case "NovoForn":
                case "NovaMarca":
                case "btnNovoCest":
                    DefinirConteudoBotaoIconePremium(botao, "\uE710", 20);
                    break;

                case "BtnProcurarNcm":
                case "btnBuscarCest":
                    DefinirConteudoBotaoIconePremium(botao, "\uE721", 18);
                    break;
            }
        }

        /// <summary>
        /// Returns true when the label already contains Confirmar, or when idSelecionado is not
        /// blank, txtDescricao is enabled and Novo is disabled; this code treats that second
        /// combination as confirmation mode too.
        /// </summary>
        private bool BotaoEditarEstaEmConfirmacao()
        {
            string texto = ObterTextoBotao(Editar);
            return texto.Contains("Confirmar", StringComparison.OrdinalIgnoreCase) ||
                   (!string.IsNullOrWhiteSpace(idSelecionado) && txtDescricao.IsEnabled && !Novo.IsEnabled);
        }

        /// <summary>
        /// Text-only variant callable from the static sizing code; it looks only at the label and
        /// not at the form state.
        /// </summary>
        private static bool BotaoEditarEstaEmConfirmacaoStatic(System.Windows.Controls.Button botao)
        {
            return ObterTextoBotao(botao).Contains("Confirmar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns button content into text: a string is returned as it is; a DependencyObject yields
        /// the non-blank Text of the TextBlocks returned by EnumerarDescendentes, joined by single
        /// spaces; anything else uses ToString; null content gives an empty string.
        /// </summary>
        private static string ObterTextoBotao(System.Windows.Controls.Button botao)
        {
            if (botao.Content is string txt)
                return txt;

            if (botao.Content is System.Windows.DependencyObject dependencia)
            {
                return string.Join(" ", Pdv_2._0.Services.AppTemaService.EnumerarDescendentes<System.Windows.Controls.TextBlock>(dependencia)
                    .Select(t => t.Text)
                    .Where(t => !string.IsNullOrWhiteSpace(t)));
            }

            return botao.Content?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Builds a horizontal stack of an icon glyph and a label. The button must be styled first,
        /// because size, weight and foreground are copied at build time and do not follow later
        /// changes.
        /// </summary>
        private static void DefinirConteudoBotaoPremium(System.Windows.Controls.Button botao, string icone, string texto, double tamanhoIcone)
        {
            string atalho = ObterAtalhoVisualProduto(botao.Name);

            var stack = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            var txtIcone = new System.Windows.Controls.TextBlock
            {
                Text = icone,
                FontFamily = FonteIcones,
                FontSize = tamanhoIcone,
                FontWeight = FontWeights.Bold,
                Foreground = botao.Foreground,
                Margin = new System.Windows.Thickness(0, 0, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            stack.Children.Add(txtIcone);

            var txtTexto = new System.Windows.Controls.TextBlock
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = botao.FontSize,
                FontWeight = botao.FontWeight,
                Foreground = botao.Foreground,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            txtTexto.Inlines.Add(new System.Windows.Documents.Run(texto));

            // Buttons with no mapped shortcut get no superscript run.
            if (!string.IsNullOrWhiteSpace(atalho))
            {
                txtTexto.Inlines.Add(new System.Windows.Documents.Run(" " + atalho)
                {
                    FontSize = Math.Max(8, botao.FontSize - 6),
                    FontWeight = FontWeights.Bold,
                    Foreground = botao.Foreground,
                    BaselineAlignment = System.Windows.BaselineAlignment.Superscript
                });
            }

            stack.Children.Add(txtTexto);
            botao.Content = stack;
        }

        /// <summary>
        /// Same layout as DefinirConteudoBotaoPremium, but with a fixed symbol drawn in Segoe UI
        /// Symbol, a fixed Sugerir label and a fixed 8 point F6 superscript instead of the shortcut
        /// lookup.
        /// </summary>
        private static void DefinirConteudoBotaoSugerirPremium(System.Windows.Controls.Button botao)
        {
            var stack = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "✦",
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol"),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = botao.Foreground,
                Margin = new System.Windows.Thickness(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            var txt = new System.Windows.Controls.TextBlock
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = botao.FontSize,
                FontWeight = botao.FontWeight,
                Foreground = botao.Foreground,
                TextAlignment = System.Windows.TextAlignment.Center
            };
            txt.Inlines.Add(new System.Windows.Documents.Run("Sugerir"));
            txt.Inlines.Add(new System.Windows.Documents.Run(" F6")
            {
                FontSize = 8,
                FontWeight = FontWeights.Bold,
                Foreground = botao.Foreground,
                BaselineAlignment = System.Windows.BaselineAlignment.Superscript
            });
            stack.Children.Add(txt);

            botao.Content = stack;
        }

        /// <summary>
        /// Icon-only content for the small buttons. With no label, ObterTextoBotao returns just the
        /// glyph text for these buttons.
        /// </summary>
        private static void DefinirConteudoBotaoIconePremium(System.Windows.Controls.Button botao, string icone, double tamanhoIcone)
        {
            botao.Content = new System.Windows.Controls.TextBlock
            {
                Text = icone,
                FontFamily = FonteIcones,
                FontSize = tamanhoIcone,
                FontWeight = FontWeights.Bold,
                Foreground = botao.Foreground,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Gives the superscript shortcut label for each button Name. A null or unlisted Name falls
        /// to the discard and yields an empty string, so DefinirConteudoBotaoPremium adds no
        /// superscript.
        /// </summary>
        private static string ObterAtalhoVisualProduto(string? nome)
        {
            return nome switch
            {
                "ImprimirEstoque" => "Ctrl+P",
                "HistoricoBaixas" => "Ctrl+H",
                "btnMovimentarEstoque" => "Ctrl+M",
                "EstoqueBaixo" => "F7",
                "Novo" => "F2",
                "Salvar" => "F3",
                "Editar" => "F4",
                "Excluir" => "DEL",
                "Cancelar" => "ESC",
                "btnVarinha" => "F6",
                _ => string.Empty
            };
        }
    }
}
