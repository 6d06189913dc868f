/*
 * Moves the caret to the end of text boxes that look like money fields when they gain focus, using
 * class handlers registered for every TextBox. Nothing happens until Inicializar runs; later calls
 * return early because of the inicializado flag. Each handler asks DeveTratar, which matches the
 * field's name, lower-cased and with accents removed, against a block list and an indicator list.
 * When that gives no answer, DeveTratar checks whether the text parses as a pt-BR amount. The
 * caret move is queued on the dispatcher so it lands after the default focus and click handling.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Pdv_2._0.Services
{
    /// <summary>
    /// Mantém os campos monetários focados, mas com o cursor no fim do valor.
    /// Assim o usuário não precisa recriar centavos, milhar ou milhão.
    /// </summary>
    public static class CampoMoedaFocusService
    {
        private static bool inicializado;

        private static readonly string[] IndicadoresNome =
        {
            "valor", "dinheiro", "pix", "cartao", "debito", "credito", "desconto",
            "acrescimo", "troco", "salario", "fundo", "custo", "venda", "pago",
            "recebido", "receber", "abater", "maquininha", "taxa"
        };

        private static readonly string[] BloqueiosNome =
        {
            "data", "cpf", "cnpj", "cep", "telefone", "celular", "codigo", "barra",
            "ncm", "cest", "numero", "nota", "dia", "quantidade", "estoque", "parcela",
            "nascimento", "emissao", "validade", "hora"
        };

        public static void Inicializar()
        {
            if (inicializado) return;

            // Passing true for handledEventsToo makes these handlers run even after another
            // handler has marked the event handled.
            EventManager.RegisterClassHandler(
                typeof(TextBox),
                TextBox.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(TextBox_PreviewMouseLeftButtonDown),
                true);

            EventManager.RegisterClassHandler(
                typeof(TextBox),
                TextBox.GotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(TextBox_GotKeyboardFocus),
                true);

            inicializado = true;
        }

        private static void TextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox campo || !DeveTratar(campo)) return;
            // Only the click that brings focus is intercepted; once the field has focus, clicks
            // place the caret normally.
            if (campo.IsKeyboardFocusWithin) return;

            campo.Focus();
            PosicionarNoFimDepoisDosEventos(campo);
            // Marking the press handled stops the default click from placing the caret where the
            // mouse hit.
            e.Handled = true;
        }

        private static void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox campo && DeveTratar(campo))
                PosicionarNoFimDepoisDosEventos(campo);
        }

        private static bool DeveTratar(TextBox campo)
        {
            string nome = Normalizar(campo.Name);

            if (string.IsNullOrWhiteSpace(nome))
                return PareceValorMonetario(campo.Text);

            // Blocked words win over indicators: txtCodigoValor contains codigo and is skipped
            // even though it contains valor. Matching is by substring, so any name that contains
            // these words counts.
            if (BloqueiosNome.Any(nome.Contains))
                return false;

            // A named field with no indicator still qualifies if it is right-aligned and its
            // current text parses as an amount.
            return IndicadoresNome.Any(nome.Contains) ||
                   (campo.HorizontalContentAlignment == System.Windows.HorizontalAlignment.Right &&
                    PareceValorMonetario(campo.Text));
        }

        private static bool PareceValorMonetario(string texto)
        {
            string valor = (texto ?? string.Empty).Trim();
            // Text that is empty, longer than 18 characters or free of digits is rejected before
            // parsing.
            if (valor.Length == 0 || valor.Length > 18) return false;
            if (!valor.Any(char.IsDigit)) return false;

            // R$ is removed regardless of case, so "R$ 1.234,56" parses with pt-BR's point for
            // thousands and comma for decimals.
            valor = valor.Replace("R$", "", StringComparison.OrdinalIgnoreCase).Trim();
            return decimal.TryParse(
                valor,
                NumberStyles.Number,
                CultureInfo.GetCultureInfo("pt-BR"),
                out _);
        }

        private static void PosicionarNoFimDepoisDosEventos(TextBox campo)
        {
            campo.Dispatcher.BeginInvoke(new Action(() =>
            {
                // If focus has moved away before the queued action runs, the caret is left alone.
                if (!campo.IsKeyboardFocusWithin) return;
                int posicao = campo.Text?.Length ?? 0;
                campo.CaretIndex = posicao;
                campo.Select(posicao, 0);
            }), DispatcherPriority.ContextIdle);
        }

        private static string Normalizar(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return string.Empty;
            // FormD splits an accented letter into a base letter and a combining mark, and the
            // loop drops the mark: Cartão becomes cartao.
            string normalizado = texto.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder();

            foreach (char caractere in normalizado)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(caractere) != UnicodeCategory.NonSpacingMark)
                    builder.Append(char.ToLowerInvariant(caractere));
            }

            return builder.ToString();
        }
    }
}
