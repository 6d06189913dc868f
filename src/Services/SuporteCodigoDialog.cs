/*
 * Builds a modal WPF prompt entirely in code, shows it, and returns the code that was typed.
 * Solicitar creates a window centred on the owner and lays out a title, a message, a password box
 * and two buttons in a four-row grid. It wires the buttons and Escape to DialogResult and then
 * blocks in ShowDialog. A local variable captured by the Desbloquear handler carries the code out
 * once the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Pdv_2._0.Services
{
    public static class SuporteCodigoDialog
    {
        public static string Solicitar(Window owner, string descricao)
        {
            var janela = new Window
            {
                Title = "Acesso exclusivo do suporte",
                Width = 430,
                Height = 350,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = owner,
                Background = AppTemaService.Brush("#F3F4F6"),
                ShowInTaskbar = false
            };

            var principal = new Border
            {
                Margin = new Thickness(16),
                Padding = new Thickness(18),
                CornerRadius = new CornerRadius(12),
                Background = AppTemaService.Brush("#FFFFFF"),
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };

            var grade = new Grid();
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var titulo = new TextBlock
            {
                Text = "🔒 Recurso protegido",
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = AppTemaService.Brush("#1F2937")
            };

            var mensagem = new TextBlock
            {
                Text = descricao + "\nInforme o código temporário de 8 dígitos gerado no painel do suporte:",
                Margin = new Thickness(0, 8, 0, 12),
                TextWrapping = TextWrapping.Wrap,
                Foreground = AppTemaService.Brush("#475569"),
                FontSize = 13
            };

            // MaxLength caps entry at eight characters, but nothing here checks that they are
            // digits; the returned text is only trimmed.
            var codigoBox = new PasswordBox
            {
                Height = 42,
                MaxLength = 8,
                FontSize = 18,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = AppTemaService.Brush("#F8FAFC"),
                Foreground = AppTemaService.Brush("#111827"),
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };

            var botoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };

            var cancelar = new Button
            {
                Content = "Cancelar",
                Width = 110,
                Height = 40,
                Margin = new Thickness(0, 0, 10, 0),
                Background = AppTemaService.Brush("#F1F5F9"),
                Foreground = AppTemaService.Brush("#334155"),
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };

            // IsDefault makes Enter raise this button's Click, so pressing Enter submits the code
            // the same way clicking does.
            var continuar = new Button
            {
                Content = "Desbloquear",
                Width = 125,
                Height = 40,
                IsDefault = true,
                Background = AppTemaService.Brush("#0EA5E9"),
                Foreground = AppTemaService.Brush("#FFFFFF"),
                BorderBrush = AppTemaService.Brush("#0284C7"),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.Bold
            };

            // The click handler captures this variable. It must be assigned before DialogResult is
            // set, because setting DialogResult closes the window and lets ShowDialog return.
            string codigo = string.Empty;
            continuar.Click += (_, _) =>
            {
                codigo = codigoBox.Password.Trim();
                janela.DialogResult = true;
            };
            cancelar.Click += (_, _) => janela.DialogResult = false;
            // PreviewKeyDown tunnels down from the window, so Escape is caught before the password
            // box sees it; marking it handled stops any further processing of the key.
            janela.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Escape) return;
                janela.DialogResult = false;
                e.Handled = true;
            };

            botoes.Children.Add(cancelar);
            botoes.Children.Add(continuar);
            // Row indexes follow the four Auto row definitions, from top to bottom.
            Grid.SetRow(titulo, 0);
            Grid.SetRow(mensagem, 1);
            Grid.SetRow(codigoBox, 2);
            Grid.SetRow(botoes, 3);
            grade.Children.Add(titulo);
            grade.Children.Add(mensagem);
            grade.Children.Add(codigoBox);
            grade.Children.Add(botoes);
            principal.Child = grade;
            janela.Content = principal;
            // Focus is deferred to ContextIdle priority so it runs after the window has finished
            // loading and rendering. Both the logical focus call and Keyboard.Focus are made so
            // that typing goes straight into the password box.
            janela.Loaded += (_, _) => janela.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                janela.Activate();
                codigoBox.Focus();
                System.Windows.Input.Keyboard.Focus(codigoBox);
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);

            // ShowDialog returns a nullable bool. Closing with the title-bar button, Cancelar or
            // Escape yields false, so every path except Desbloquear returns an empty string.
            return janela.ShowDialog() == true ? codigo : string.Empty;
        }
    }
}
