/*
 * Inserts one row into logs_sistema holding the current session user's name with the given action
 * and details. Any exception is passed to ErroTecnicoService.Registrar and not rethrown, so a
 * failed log write never interrupts the caller.
 */
using System;
using MySqlConnector;

namespace Pdv_2._0
{
    public static class LogService
    {
        public static void RegistrarAcao(string acao, string detalhes)
        {
            Conexao con = null;
            try
            {
                con = new Conexao();
                con.AbrirConexao();

                string sql = "INSERT INTO logs_sistema (usuario, acao, detalhes) VALUES (@usu, @acao, @detalhes)";
                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                {
                    string usuarioLogado = Sessao.NomeUsuario;
                    cmd.Parameters.AddWithValue("@usu", usuarioLogado);
                    cmd.Parameters.AddWithValue("@acao", acao);
                    cmd.Parameters.AddWithValue("@detalhes", detalhes);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Pdv_2._0.Services.ErroTecnicoService.Registrar("LogService.RegistrarAcao", ex);
            }
            finally
            {
                // Null when the Conexao constructor threw, so closing is skipped; otherwise the
                // connection closes even after a failed insert.
                con?.FecharConexao();
            }
        }
    }
}
