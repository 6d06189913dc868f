using System.Windows;

namespace Pdv_2._0
{
    /// <summary>
    /// Shown by the login in its place when the licence panel answers BLOQUEADO. The only ways on
    /// are a new login, which checks the licence again, or leaving the program.
    /// </summary>
    public partial class FrmBloqueio : Window
    {
        public FrmBloqueio()
        {
            InitializeComponent();
        }

        private void BtnVoltarLogin_Click(object sender, RoutedEventArgs e)
        {
            var login = new FrmLogin();
            App.PrepararJanelaAntesDeMostrar(login);
            login.Show();
            Close();
        }

        private void BtnSair_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
