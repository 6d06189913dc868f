/*
 * Reads, writes and styles date text boxes using the pt-BR culture and the dd/MM/yyyy display
 * format. Definir writes a date and puts the caret at the end. Obter parses the text back, trying
 * a fixed list of formats before a looser parse, and FormatarSeValido chains the two to rewrite a
 * valid entry in the display format. TratarTeclaPadrao and PermitirApenasData take the arguments
 * of key and text input events. AbrirCalendario shows a calendar pop-up that writes the picked
 * date back through Definir.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Pdv_2._0.Services
{
    public static class CampoDataService
    {
        private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// Obter tries these in order; ddMMyyyy accepts eight digits with no separators.
        /// </summary>
        private static readonly string[] Formatos = { "dd/MM/yyyy", "d/M/yyyy", "ddMMyyyy" };

        public static void AplicarVisual(TextBox campo)
        {
            bool neon = AppTemaService.TemaNeonAtivo();
            Brush fundo = neon ? AppTemaService.Brush("#202A30") : Brushes.White;
            Brush texto = AppTemaService.Brush(neon ? "#F4F7F6" : "#111827");
            campo.Background = fundo;
            campo.Foreground = texto;
            campo.CaretBrush = texto;
            campo.BorderBrush = AppTemaService.Brush(neon ? "#56666F" : "#CBD5E1");
            campo.SelectionBrush = AppTemaService.Brush(neon ? "#8A5C47" : "#BFDBFE");
            campo.SelectionTextBrush = texto;
        }

        public static void Definir(TextBox campo, DateTime? data)
        {
            // Null clears the field, and the time of day is never shown.
            campo.Text = data?.ToString("dd/MM/yyyy", Cultura) ?? string.Empty;
            campo.CaretIndex = campo.Text.Length;
            campo.Select(campo.Text.Length, 0);
            AplicarVisual(campo);
        }

        public static DateTime? Obter(TextBox campo)
        {
            string texto = (campo.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(texto)) return null;
            // Date drops any time part, so results are at midnight. Text matching none of the
            // formats gets a second, culture-based parse, and null comes back if that also fails.
            if (DateTime.TryParseExact(texto, Formatos, Cultura, DateTimeStyles.None, out DateTime exato))
                return exato.Date;
            return DateTime.TryParse(texto, Cultura, DateTimeStyles.None, out DateTime livre) ? livre.Date : null;
        }

        public static void FocarNoFim(TextBox campo)
        {
            AplicarVisual(campo);
            // Queued at ContextIdle so the caret move runs after pending dispatcher work of higher
            // priority, such as input and rendering.
            campo.Dispatcher.BeginInvoke(new Action(() =>
            {
                campo.CaretIndex = campo.Text.Length;
                campo.Select(campo.Text.Length, 0);
            }), DispatcherPriority.ContextIdle);
        }

        public static void FormatarSeValido(TextBox campo)
        {
            DateTime? data = Obter(campo);
            if (data.HasValue) Definir(campo, data.Value);
        }

        public static void PermitirApenasData(TextCompositionEventArgs e) =>
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '/');

        public static bool TratarTeclaPadrao(TextBox campo, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                FormatarSeValido(campo);
                campo.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
                return true;
            }

            // While Alt is held, WPF reports the key as Key.System with the real key in SystemKey,
            // so both are checked for Down.
            if ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                AbrirCalendario(campo);
                e.Handled = true;
                return true;
            }

            // False means the key was left for normal handling.
            return false;
        }

        public static void AbrirCalendario(TextBox campo)
        {
            DateTime selecionada = Obter(campo) ?? DateTime.Today;
            // The calendar and its border use fixed light colors and do not follow the neon theme.
            var calendario = new System.Windows.Controls.Calendar
            {
                SelectedDate = selecionada,
                DisplayDate = selecionada,
                Background = Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };
            var borda = new Border
            {
                Background = Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6),
                Child = calendario
            };
            // StaysOpen set to false lets the pop-up close when the user clicks outside it; a new
            // pop-up is built on each call.
            var popup = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = campo,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = borda
            };

            // This handler is attached after SelectedDate is set in the initializer, so the
            // starting date does not write back or close the pop-up.
            calendario.SelectedDatesChanged += (_, _) =>
            {
                if (calendario.SelectedDate.HasValue)
                {
                    Definir(campo, calendario.SelectedDate.Value);
                    popup.IsOpen = false;
                    campo.Focus();
                }
            };

            popup.IsOpen = true;
            calendario.Focus();
        }
    }
}
