using System.Windows;
using System.Windows.Controls;

namespace Pdv_2._0
{
    /// <summary>
    /// Interaction logic for frmConsultaCest.xaml
    /// </summary>
    public partial class FrmConsultaCest : Window
    {
        /// <summary>
        /// This window has no logic beyond loading its XAML.
        /// </summary>
        public FrmConsultaCest()
        {
            InitializeComponent();
        }
    }
}
