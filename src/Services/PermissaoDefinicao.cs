/*
 * Declares a positional record holding three strings: Chave, Nome and Grupo.
 */
using MySqlConnector;
using Pdv_2._0.Properties;

namespace Pdv_2._0.Services;

public sealed record PermissaoDefinicao(string Chave, string Nome, string Grupo);
