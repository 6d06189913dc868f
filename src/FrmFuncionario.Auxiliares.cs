using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    /// <summary>
    /// The HR area a FrmFuncionario window opens in. Todos (0) is the default, used when the
    /// window is opened without an area (FrmSetup), and shows every tab.
    /// </summary>
    public enum ModuloFuncionario
    {
        Todos = 0,
        Cadastro,
        FolhaHolerites,
        TributosBeneficios,
        SaudeOcupacional
    }

    // Formatting, combo and salary helpers that the other FrmFuncionario parts call.
    public partial class FrmFuncionario : Window
    {
        private string Moeda(decimal valor) => valor.ToString("C2", cultura);

        /// <summary>
        /// Selects the ComboBoxItem whose content matches the text, ignoring case. Without a match
        /// nothing is selected and the text itself is shown (editable combos keep it).
        /// </summary>
        private static void SelecionarComboPorTexto(ComboBox combo, string texto)
        {
            if (combo == null) return;
            texto ??= string.Empty;
            foreach (object item in combo.Items)
            {
                string conteudo = item is ComboBoxItem comboItem ? comboItem.Content?.ToString() : item?.ToString();
                if (string.Equals((conteudo ?? string.Empty).Trim(), texto.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            combo.SelectedIndex = -1;
            combo.Text = texto;
        }

        private static void SelecionarComboPorTag(ComboBox combo, string tag)
        {
            if (combo == null) return;
            foreach (object item in combo.Items)
            {
                if (item is ComboBoxItem comboItem &&
                    string.Equals(comboItem.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = comboItem;
                    return;
                }
            }

            combo.SelectedIndex = -1;
        }

        private static string ObterTagCombo(ComboBox combo, string padrao)
        {
            string tag = (combo?.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            return string.IsNullOrWhiteSpace(tag) ? padrao : tag.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Upper-cases, trims and removes accents, so "Comissão" and "BENEFÍCIO" compare as
        /// COMISSAO and BENEFICIO.
        /// </summary>
        private static string NormalizarTipoMovimento(string tipo)
        {
            string texto = (tipo ?? string.Empty).Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
            var resultado = new StringBuilder(texto.Length);
            foreach (char c in texto)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    resultado.Append(c);
            }

            return resultado.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Gives "HH:mm" for "8", "0800", "8:30" or "08:00:00"; blank stays blank. Text that is not
        /// a time of day is returned as typed, so the field validation can point it out.
        /// </summary>
        private static string FormatarHorario(string valor)
        {
            string texto = (valor ?? string.Empty).Trim();
            if (texto.Length == 0) return string.Empty;

            int horas, minutos;
            string[] partes = texto.Split(':');
            if (partes.Length >= 2)
            {
                if (!int.TryParse(partes[0], out horas) || !int.TryParse(partes[1], out minutos)) return texto;
            }
            else
            {
                string digitos = DocumentoService.SomenteDigitos(texto);
                if (digitos.Length == 0 || digitos.Length > 4) return texto;
                if (digitos.Length <= 2)
                {
                    horas = int.Parse(digitos);
                    minutos = 0;
                }
                else
                {
                    horas = int.Parse(digitos[..^2]);
                    minutos = int.Parse(digitos[^2..]);
                }
            }

            if (horas < 0 || horas > 23 || minutos < 0 || minutos > 59) return texto;
            return $"{horas:00}:{minutos:00}";
        }

        /// <summary>
        /// Masks up to 11 digits as 000.000.000-00, partially while the user types.
        /// </summary>
        private static string FormatarCpf(string valor)
        {
            string d = DocumentoService.SomenteDigitos(valor ?? string.Empty);
            return DocumentoService.FormatarCpfCnpjParcial(d.Length > 11 ? d[..11] : d);
        }

        /// <summary>
        /// (00) 0000-0000 for landlines and (00) 00000-0000 for mobiles, partially while typing.
        /// </summary>
        private static string FormatarTelefone(string valor)
        {
            string d = DocumentoService.SomenteDigitos(valor ?? string.Empty);
            if (d.Length > 11) d = d[..11];
            if (d.Length == 0) return string.Empty;
            if (d.Length <= 2) return $"({d}";
            string ddd = d[..2];
            string numero = d[2..];
            if (numero.Length <= 4) return $"({ddd}) {numero}";
            int corte = numero.Length == 9 ? 5 : 4;
            return $"({ddd}) {numero[..corte]}-{numero[corte..]}";
        }

        /// <summary>
        /// Keeps at most 8 digits and adds the hyphen after the fifth.
        /// </summary>
        private static string FormatarCep(string valor)
        {
            string cep = DocumentoService.SomenteDigitos(valor ?? string.Empty);
            if (cep.Length > 8) cep = cep[..8];
            return cep.Length <= 5 ? cep : $"{cep[..5]}-{cep[5..]}";
        }

        /// <summary>
        /// The working days as saved in funcionarios.dias_semana; the combo's placeholder text
        /// means none chosen.
        /// </summary>
        private string DiasSemanaSelecionado()
        {
            string texto = TextoCombo(cbDiasSemana, string.Empty);
            return string.Equals(texto, "Selecione os dias da semana", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : texto;
        }

        /// <summary>
        /// The base salary of the current period: the registered salary for the pay frequency and
        /// salary mode; one-off work paid per day or per hour is multiplied by the quantity.
        /// </summary>
        private decimal ObterSalarioBaseDaCompetencia()
        {
            decimal salarioCadastrado = TryParseValor(txtSalarioBase.Text, out decimal salario) ? salario : 0;
            decimal salarioPeriodo = FolhaCompetenciaService.CalcularSalarioDoPeriodo(
                salarioCadastrado, periodicidadePagamento, modoSalarioBase);

            if (periodicidadePagamento == "AVULSO" && (modoSalarioBase == "DIARIA" || modoSalarioBase == "HORA"))
                salarioPeriodo = Math.Round(salarioPeriodo * QuantidadeAvulso(), 2, MidpointRounding.AwayFromZero);

            return salarioPeriodo;
        }
    }
}
