/*
 * Writes one INFO row to logs_sistema, using the database server's clock through NOW() and
 * parameterized values. Each call opens its own Conexao. A failure is passed to ErroTecnicoService
 * and is not rethrown, so logging never interrupts the caller.
 */
using System;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    public static class LogService
    {
        public static void Registrar(string nomeUsuario, string acao, string detalhes)
        {
            Conexao conexao = new Conexao();
            try
            {
                conexao.AbrirConexao();
                string sql = "INSERT INTO logs_sistema (data_hora, usuario, acao, detalhes, nivel) VALUES (NOW(), @usu, @acao, @det, 'INFO')";
                using (var cmd = new MySqlCommand(sql, conexao.con))
                {
                    cmd.Parameters.AddWithValue("@usu", nomeUsuario);
                    cmd.Parameters.AddWithValue("@acao", acao);
                    cmd.Parameters.AddWithValue("@det", detalhes);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("LogService.Registrar", ex);
            }
            finally
            {
                // This runs even when AbrirConexao itself failed.
                conexao.FecharConexao();
            }
        }
    }
}
