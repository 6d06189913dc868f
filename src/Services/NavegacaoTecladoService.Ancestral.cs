using System.Windows;
using System.Windows.Media;

namespace Pdv_2._0.Services;

internal static partial class NavegacaoTecladoService
{
    /// <summary>The nearest ancestor of type T in the visual (or logical) tree, or null.</summary>
    internal static T? ObterAncestral<T>(DependencyObject? origem) where T : DependencyObject
    {
        DependencyObject? atual = origem;
        while (atual != null)
        {
            if (atual is T encontrado)
                return encontrado;
            atual = atual is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(atual) ?? LogicalTreeHelper.GetParent(atual)
                : LogicalTreeHelper.GetParent(atual);
        }
        return null;
    }
}
