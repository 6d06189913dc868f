using System.Windows;

namespace Pdv_2._0
{
    /// <summary>
    /// Visual-tree walk that FrmConfigBalanca and FrmAtualizarPrecosLote call as
    /// EncontrarAncestral&lt;T&gt;(...) (imported for the whole project by a static using in the
    /// project file).
    /// </summary>
    public static class ArvoreVisual
    {
        /// <summary>
        /// The nearest element of type T at or above origem, or null. Content elements such as a
        /// Run inside a TextBlock have no visual parent, so their logical parent is followed.
        /// </summary>
        public static T? EncontrarAncestral<T>(DependencyObject? origem) where T : DependencyObject
            => Services.NavegacaoTecladoService.ObterAncestral<T>(origem);
    }
}
