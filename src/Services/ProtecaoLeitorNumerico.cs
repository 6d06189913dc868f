/*
 * Keeps one run of digit key presses at a time, tied to the box that receives them and timed from
 * the previous accepted digit. A press of D0–D9 or NumPad0–NumPad9 with no modifiers extends the
 * run. Any other key, a modifier, a null box, a different box or a gap over 65 ms ends the run or
 * starts a new one. On the sixth digit of a run the box text is put back to what it held before
 * the run began. From then on the method returns true so the caller can swallow each further
 * press.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Pdv_2._0.Services
{
    // Leitores de codigo de barras podem enviar milhares de digitos rapidamente.
    // Este filtro aceita digitacao manual normal, mas descarta rajadas automaticas.
    internal sealed class ProtecaoLeitorNumerico
    {
        private TextBox? campoRajada;
        private long ultimaTecla;
        private int teclasRapidas;
        private bool descartando;
        private string valorAntesDaRajada = "";

        public bool Bloquear(
            TextBox? campo,
            Key tecla,
            Action? aoIniciar = null,
            Action? aoRestaurar = null)
        {
            if (campo is null)
            {
                campoRajada = null;
                return false;
            }

            bool numerico = tecla is >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9;
            long agora = Environment.TickCount64;
            // The gap is measured from the last accepted digit, because ultimaTecla is only
            // updated on digit presses.
            bool mesmaEntrada = ReferenceEquals(campoRajada, campo)
                && agora - ultimaTecla <= 65;

            // Enter or Tab arriving within the same fast run after the discard began is swallowed
            // too, so it does not act on the restored text.
            if (descartando && mesmaEntrada && tecla is Key.Enter or Key.Tab)
            {
                campoRajada = null;
                return true;
            }

            if (!numerico || Keyboard.Modifiers != ModifierKeys.None)
            {
                campoRajada = null;
                return false;
            }

            if (!mesmaEntrada)
            {
                campoRajada = campo;
                valorAntesDaRajada = campo.Text;
                aoIniciar?.Invoke();
                teclasRapidas = 0;
                descartando = false;
            }

            ultimaTecla = agora;
            teclasRapidas++;
            // This is == rather than >=, so the restore and aoRestaurar run once per run; later
            // digits only return true.
            if (teclasRapidas == 6)
            {
                descartando = true;
                campo.Text = valorAntesDaRajada;
                campo.CaretIndex = campo.Text.Length;
                aoRestaurar?.Invoke();
            }
            return descartando;
        }
    }
}
