/*
 * Manages the configuration of an employee time-clock module and shows its punch records with a
 * period summary. On load, the window opens the connection and ensures the database structure
 * exists. It then copies the stored configuration into the form and fills the employee combo with
 * an extra "all employees" row. The connection is then closed before the first refresh. Every
 * database step opens the shared connection and closes it in a finally block. The carregando flag
 * blocks refreshes while loading sets the date pickers and combo, so no query runs against
 * half-set filters.
 */
using Microsoft.Win32;
using MySqlConnector;
using Pdv_2._0.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Pdv_2._0
{
    public partial class FrmPontoFuncionario : Window
    {
        /// <summary>
        /// Shared by every handler; each one opens it around its own work and closes it in finally,
        /// so no connection stays open between user actions.
        /// </summary>
        private readonly Conexao con = new();
        /// <summary>
        /// True only while Window_Loaded is filling the filters; AtualizarRegistros returns at once
        /// while it is set.
        /// </summary>
        private bool carregando;

        public FrmPontoFuncionario()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            carregando = true;
            // Default period is the current month up to today, e.g. on the 17th the range is the
            // 1st to the 17th.
            dtpInicio.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dtpFim.SelectedDate = DateTime.Today;

            try
            {
                con.AbrirConexao();
                // Runs before any read, so the configuration and employee queries below find their
                // tables.
                DatabaseMigrationService.GarantirEstruturaPontoFuncionario(con.con);
                CarregarConfiguracao();

                var funcionarios = PontoFuncionarioService.ListarFuncionarios(con.con);
                // Synthetic first row with id 0; AtualizarRegistros turns id 0 into a null filter
                // meaning no employee restriction.
                var todos = funcionarios.NewRow();
                todos["id"] = 0;
                todos["nome"] = "TODOS OS FUNCIONÁRIOS";
                funcionarios.Rows.InsertAt(todos, 0);

                cbFuncionario.ItemsSource = funcionarios.DefaultView;
                cbFuncionario.DisplayMemberPath = "nome";
                cbFuncionario.SelectedValuePath = "id";
                cbFuncionario.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmPontoFuncionario.Carregar", ex);
                MensagemBox.Show("Não foi possível preparar o painel de ponto:\n" + ex.Message, "Ponto eletrônico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Closing and clearing the flag happen in finally, so the refresh below still runs
                // if loading failed; that refresh opens the connection again itself.
                con.FecharConexao();
                carregando = false;
            }

            AtualizarRegistros();
        }

        private void CarregarConfiguracao()
        {
            var configuracao = PontoFuncionarioService.ObterConfiguracao(con.con);
            txtWifiSsid.Text = configuracao.WifiSsid;
            txtWifiBssid.Text = configuracao.WifiBssid;
            // Invariant culture with up to seven decimals keeps a dot separator, e.g. -23.5505200
            // shows as "-23.55052"; a null coordinate shows as an empty box.
            txtLatitude.Text = configuracao.Latitude?.ToString("0.#######", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            txtLongitude.Text = configuracao.Longitude?.ToString("0.#######", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            txtRaio.Text = configuracao.RaioMetros.ToString(System.Globalization.CultureInfo.InvariantCulture);
            txtTolerancia.Text = configuracao.ToleranciaMinutos.ToString(System.Globalization.CultureInfo.InvariantCulture);
            chkExigirWifi.IsChecked = configuracao.ExigirWifi;
            chkExigirGeo.IsChecked = configuracao.ExigirGeolocalizacao;
            chkModuloAtivo.IsChecked = configuracao.Ativo;
            AtualizarStatusModulo(configuracao.Ativo);
        }

        private void btnSalvarConfiguracao_Click(object sender, RoutedEventArgs e)
        {
            // Both fields must parse as whole numbers, so "12.5" or an empty box stops the save;
            // no range is checked here.
            if (!int.TryParse(txtRaio.Text, out var raio) || !int.TryParse(txtTolerancia.Text, out var tolerancia))
            {
                MensagemBox.Show("Informe raio e tolerância com números válidos.", "Ponto eletrônico", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var latitude = DecimalOpcional(txtLatitude.Text);
            var longitude = DecimalOpcional(txtLongitude.Text);
            // DecimalOpcional returns null both for blank and for unparseable text; this test
            // separates them, so a blank coordinate is saved as null while non-blank text that
            // fails to parse is rejected.
            if ((!string.IsNullOrWhiteSpace(txtLatitude.Text) && latitude == null)
                || (!string.IsNullOrWhiteSpace(txtLongitude.Text) && longitude == null))
            {
                MensagemBox.Show("Latitude ou longitude inválida.", "Ponto eletrônico", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                con.AbrirConexao();
                var configuracao = new PontoFuncionarioService.Configuracao(
                    txtWifiSsid.Text,
                    txtWifiBssid.Text,
                    latitude,
                    longitude,
                    raio,
                    tolerancia,
                    chkExigirWifi.IsChecked == true,
                    chkExigirGeo.IsChecked == true,
                    chkModuloAtivo.IsChecked == true);
                PontoFuncionarioService.SalvarConfiguracao(
                    con.con,
                    configuracao,
                    Pdv_2._0.Sessao.NomeUsuario ?? string.Empty);
                // The status card changes only after the save call returns without throwing.
                AtualizarStatusModulo(configuracao.Ativo);
                MensagemBox.Show("Configuração do ponto salva com sucesso.", "Ponto eletrônico", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmPontoFuncionario.SalvarConfiguracao", ex);
                MensagemBox.Show(ex.Message, "Ponto eletrônico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void AtualizarRegistros()
        {
            // With the flag set, a missing date, or an end before the start, the method returns
            // silently and the grid keeps its previous rows.
            if (carregando || dtpInicio.SelectedDate == null || dtpFim.SelectedDate == null)
                return;
            if (dtpFim.SelectedDate.Value.Date < dtpInicio.SelectedDate.Value.Date)
                return;

            try
            {
                con.AbrirConexao();
                // A null selection counts as 0, the same as the "all employees" row.
                var funcionarioId = cbFuncionario.SelectedValue == null
                    ? 0
                    : Convert.ToInt32(cbFuncionario.SelectedValue);

                // Only positive ids filter; 0 becomes null, which both queries below receive.
                int? filtroFuncionario = funcionarioId > 0 ? funcionarioId : (int?)null;
                var inicio = dtpInicio.SelectedDate.Value.Date;
                var fim = dtpFim.SelectedDate.Value.Date;
                var registros = PontoFuncionarioService.ListarRegistros(con.con, filtroFuncionario, inicio, fim);
                gridRegistros.ItemsSource = registros.DefaultView;

                var resumo = PontoFuncionarioService.ObterResumo(con.con, filtroFuncionario, inicio, fim);
                lblMarcacoes.Text = resumo.Marcacoes.ToString("N0");
                lblDiasApurados.Text = resumo.DiasApurados.ToString("N0");
                lblHoras.Text = FormatarMinutos(resumo.MinutosTrabalhados);
                // Delay and overtime share one label as "delay / extra", each formatted by
                // FormatarMinutos.
                lblAtrasosExtras.Text = $"{FormatarMinutos(resumo.MinutosAtraso)} / {FormatarMinutos(resumo.MinutosExtras)}";
                lblInconsistencias.Text = resumo.Inconsistencias.ToString("N0");
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmPontoFuncionario.AtualizarRegistros", ex);
                MensagemBox.Show("Erro ao consultar as marcações:\n" + ex.Message, "Ponto eletrônico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void AtualizarStatusModulo(bool ativo)
        {
            lblStatusModulo.Text = ativo ? "MÓDULO ATIVO" : "MÓDULO INATIVO";
            lblStatusModulo.Foreground = new SolidColorBrush(
                ativo ? System.Windows.Media.Color.FromRgb(6, 95, 70)
                      : System.Windows.Media.Color.FromRgb(153, 27, 27));
            cardStatusModulo.Background = new SolidColorBrush(
                ativo ? System.Windows.Media.Color.FromRgb(209, 250, 229)
                      : System.Windows.Media.Color.FromRgb(254, 226, 226));
        }

        private void Filtro_Changed(object sender, SelectionChangedEventArgs e)
        {
            AtualizarRegistros();
        }

        private void btnAtualizar_Click(object sender, RoutedEventArgs e)
        {
            AtualizarRegistros();
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Escape closes the window and F5 re-runs the query; marking the key handled keeps it from
        /// being processed further.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }

            if (e.Key == System.Windows.Input.Key.F5)
            {
                AtualizarRegistros();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Trims the text and turns every comma into a dot before an invariant parse, so "-23,55"
        /// gives -23.55. Text holding both separators, such as "1.234,5", becomes "1.234.5" and
        /// fails, returning null.
        /// </summary>
        private static decimal? DecimalOpcional(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return null;

            return decimal.TryParse(
                texto.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var valor)
                ? valor
                : (decimal?)null;
        }

        /// <summary>
        /// Formats a signed minute count as hours and minutes. For example, -135 has an absolute
        /// value of 135, which gives "02:15", and the sign is prefixed to give "-02:15". Hours are
        /// not capped, so 6000 gives "100:00".
        /// </summary>
        private static string FormatarMinutos(int minutos)
        {
            var sinal = minutos < 0 ? -1 : 1;
            var absoluto = Math.Abs(minutos);
            var fim = $"{absoluto / 60:00}:{absoluto % 60:00}";
            return sinal < 0 ? "-" + fim : fim;
        }
    }
}
