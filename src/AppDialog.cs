using System.Windows;

namespace Pdv_2._0
{
    /// <summary>
    /// The styled application dialog. It shows through MensagemBox, the program's styled message
    /// box, so both look and answer alike.
    /// </summary>
    public static class AppDialog
    {
        public enum DialogType
        {
            Warning
        }

        public enum DialogButtons
        {
            OK
        }

        public static MessageBoxResult Show(string mensagem, string titulo, DialogType tipo, DialogButtons botoes)
        {
            MessageBoxImage icone = tipo switch
            {
                DialogType.Warning => MessageBoxImage.Warning,
                _ => MessageBoxImage.None
            };
            MessageBoxButton botoesMensagem = botoes switch
            {
                DialogButtons.OK => MessageBoxButton.OK,
                _ => MessageBoxButton.OK
            };
            return MensagemBox.Show(mensagem, titulo, botoesMensagem, icone);
        }
    }
}
