/*
 * Lists stored incoming-invoice records from a MySQL database in a WPF grid. For the selected
 * record, it either saves the stored XML to a file or renders it as a DANFE PDF with DanfeSharp
 * and opens it. The constructor and the refresh button both call CarregarNotas, which refills a
 * single shared list and rebinds it to the grid. Both actions fetch the XML by access key through
 * BuscarXmlNoBanco. Each query opens the shared connection wrapper and closes it again in a
 * finally block.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Diagnostics;
using DanfeSharp;
using DanfeSharp.Model;

namespace Pdv_2._0
{
    public partial class FrmConsultarNotas : Window
    {
        /// <summary>
        /// One connection wrapper is shared by both queries, and each method opens and closes it
        /// around its own command.
        /// </summary>
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// The same list instance is kept for the window's lifetime; each load clears it and
        /// refills it instead of replacing it.
        /// </summary>
        private List<NotaResumo> listaNotas = new List<NotaResumo>();

        public FrmConsultarNotas()
        {
            InitializeComponent();
            // Loading runs inside the constructor, so a database error message appears before the
            // window is first shown.
            CarregarNotas();
        }

        private void Atualizar_Click(object sender, RoutedEventArgs e)
        {
            CarregarNotas();
        }

        private void CarregarNotas()
        {
            // Clearing first means a refresh replaces the rows instead of appending duplicates.
            listaNotas.Clear();
            try
            {
                con.AbrirConexao();
                // The LEFT JOIN keeps notes that have no matching supplier; their fornecedor
                // column is DBNull, whose ToString gives an empty string. Rows come out newest
                // first.
                string sql = @"SELECT n.chave_acesso, n.numero_nota, n.data_entrada, n.valor_total, f.nome AS fornecedor 
                               FROM notas_entrada n 
                               LEFT JOIN fornecedores f ON n.fornecedor_id = f.id 
                               ORDER BY n.data_entrada DESC";

                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A DBNull date or total makes Convert throw InvalidCastException, which
                        // jumps to the catch. Rows added before that row stay in the list.
                        listaNotas.Add(new NotaResumo
                        {
                            ChaveAcesso = reader["chave_acesso"]?.ToString() ?? string.Empty,
                            NumeroNota = reader["numero_nota"]?.ToString() ?? string.Empty,
                            Fornecedor = reader["fornecedor"]?.ToString() ?? string.Empty,
                            DataEntrada = Convert.ToDateTime(reader["data_entrada"]),
                            ValorTotal = Convert.ToDecimal(reader["valor_total"])
                        });
                    }
                }
                // Resetting to null before assigning the same list forces the grid to re-read it,
                // since List<T> raises no change notifications.
                gridNotas.ItemsSource = null;
                gridNotas.ItemsSource = listaNotas;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar notas: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void ExportarXml_Click(object sender, RoutedEventArgs e)
        {
            // The as cast yields null when no row is selected, which leads to the warning in the
            // else branch.
            var notaSelecionada = gridNotas.SelectedItem as NotaResumo;
            if (notaSelecionada != null)
            {
                string xmlConteudo = BuscarXmlNoBanco(notaSelecionada.ChaveAcesso);
                // An empty result covers three cases: no row, a NULL column, or a query error that
                // BuscarXmlNoBanco already reported, so a failure can show two messages.
                if (string.IsNullOrEmpty(xmlConteudo))
                {
                    MensagemBox.Show("O XML desta nota não foi encontrado no banco de dados.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                saveFileDialog.Filter = "Arquivo XML (*.xml)|*.xml";
                // The access key is suggested as the file name, for example a key K becomes K.xml.
                saveFileDialog.FileName = notaSelecionada.ChaveAcesso + ".xml";
                saveFileDialog.Title = "Salvar XML da Nota Fiscal";

                if (saveFileDialog.ShowDialog() == true)
                {
                    // A write failure such as a denied path is reported by the catch below.
                    try
                    {
                        // Writes the text exactly as stored, overwriting any existing file at the
                        // chosen path.
                        File.WriteAllText(saveFileDialog.FileName, xmlConteudo);
                        MensagemBox.Show("XML exportado com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MensagemBox.Show("Erro ao exportar XML: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                MensagemBox.Show("Selecione uma nota na lista primeiro.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void VisualizarDanfe_Click(object sender, RoutedEventArgs e)
        {
            var notaSelecionada = gridNotas.SelectedItem as NotaResumo;
            if (notaSelecionada != null)
            {
                string xmlConteudo = BuscarXmlNoBanco(notaSelecionada.ChaveAcesso);
                if (string.IsNullOrEmpty(xmlConteudo))
                {
                    MensagemBox.Show("O XML desta nota não foi salvo no banco.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                try
                {
                    // Gera o PDF temporário usando o DanfeSharp
                    string caminhoTemporario = Path.Combine(Path.GetTempPath(), notaSelecionada.ChaveAcesso + ".pdf");
                    
                    // The XML string is parsed into the view model, Gerar builds the document, and
                    // Salvar writes it. The temp file is named by access key, so viewing the same
                    // note again overwrites the earlier PDF.
                    using (var danfe = new DanfeDocumento(DanfeViewModel.CreateFromXmlString(xmlConteudo)))
                    {
                        danfe.Gerar();
                        danfe.Salvar(caminhoTemporario);
                    }

                    // Abre o PDF
                    Process.Start(new ProcessStartInfo(caminhoTemporario) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MensagemBox.Show("Erro ao gerar DANFE: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MensagemBox.Show("Selecione uma nota na lista primeiro.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private string BuscarXmlNoBanco(string chaveAcesso)
        {
            string xml = "";
            try
            {
                con.AbrirConexao();
                // The key is passed as a parameter, and LIMIT 1 takes a single row if the key
                // appears more than once.
                string sql = "SELECT xml_documento FROM notas_entrada WHERE chave_acesso = @chave LIMIT 1";
                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                {
                    cmd.Parameters.AddWithValue("@chave", chaveAcesso);
                    var result = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches and DBNull when the column is
                    // NULL; both leave the result empty.
                    if (result != null && result != DBNull.Value)
                    {
                        xml = result.ToString() ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is shown here and swallowed, so callers see only an empty string and
                // cannot tell it from a missing XML.
                MensagemBox.Show("Erro ao buscar XML no banco: " + ex.Message);
            }
            finally
            {
                con.FecharConexao();
            }
            return xml;
        }
    }

    /// <summary>
    /// This is the row shape bound to the grid. String properties default to empty, so bound cells
    /// never receive null.
    /// </summary>
    public class NotaResumo
    {
        public string ChaveAcesso { get; set; } = string.Empty;
        public string NumeroNota { get; set; } = string.Empty;
        public string Fornecedor { get; set; } = string.Empty;
        public DateTime DataEntrada { get; set; }
        public decimal ValorTotal { get; set; }
    }
}
