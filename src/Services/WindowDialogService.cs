using System.Windows;

namespace Pdv_2._0.Services
{
    public static class WindowDialogService
    {
        /// <summary>
        /// A null window is ignored.
        /// </summary>
        public static void Encerrar(Window? janela, bool resultado)
        {
            if (janela == null)
                return;

            try
            {
                janela.DialogResult = resultado;
            }
            catch (System.InvalidOperationException)
            {
                // Quando a janela foi aberta com Show por um coordenador auxiliar,
                // DialogResult não é suportado. Neste caso encerramos com Close().
                janela.Close();
            }
        }
    }
}
