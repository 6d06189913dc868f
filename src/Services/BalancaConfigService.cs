using System;
using System.Collections.Generic;
using MySqlConnector;

namespace Pdv_2._0.Services;

// Scale label and serial settings. Tables balanca_configuracao and balanca_layout come from
// DatabaseMigrationService.GarantirEstruturaBalanca.

/// <summary>What the value field of a scale label holds. Preco is the default.</summary>
public enum TipoConteudoEtiquetaBalanca
{
    Preco = 0,
    Peso
}

/// <summary>General scale settings (row id=1 of balanca_configuracao) plus the label layouts.</summary>
public sealed class ConfiguracaoBalanca
{
    public bool EtiquetaAtiva { get; set; } = true;
    public bool FallbackIdLegado { get; set; } = true;
    public bool SerialAtiva { get; set; } = true;
    public string PortaSerial { get; set; } = "COM3";
    public int BaudRate { get; set; } = 9600;
    /// <summary>A System.IO.Ports.Parity name.</summary>
    public string Paridade { get; set; } = "None";
    public int DataBits { get; set; } = 8;
    /// <summary>A System.IO.Ports.StopBits name.</summary>
    public string StopBits { get; set; } = "One";
    public string ProtocoloSerial { get; set; } = BalancaSerialProtocoloService.ContinuoCincoDigitos;
    public List<LayoutEtiquetaBalanca> Layouts { get; set; } = new();

    /// <summary>
    /// The same defaults the database gets on its first start: the settings row and the seeded
    /// layout 29PPPPVVVVVVD (price, check digit on).
    /// </summary>
    public static ConfiguracaoBalanca CriarPadraoCompativel() => new()
    {
        Layouts = new List<LayoutEtiquetaBalanca>
        {
            new()
            {
                Nome = "Etiqueta balança (29PPPPVVVVVVD)",
                Ativo = true,
                Prefixos = "29",
                TamanhoCodigo = 13,
                ProdutoInicio = 3,
                ProdutoTamanho = 4,
                TipoConteudo = TipoConteudoEtiquetaBalanca.Preco,
                ValorInicio = 7,
                ValorTamanho = 6,
                CasasDecimais = 2,
                ValidarDigitoVerificador = true,
                Prioridade = 100
            }
        }
    };
}

public static class BalancaConfigService
{
    /// <summary>Row id=1 (defaults when absent) and every layout, ordered by priority.</summary>
    public static ConfiguracaoBalanca Carregar(MySqlConnection conexao)
    {
        var configuracao = new ConfiguracaoBalanca();
        using (var cmd = new MySqlCommand(
            @"SELECT etiqueta_ativa, fallback_id_legado, serial_ativa, porta_serial, baud_rate,
                     paridade, data_bits, stop_bits, protocolo_serial
              FROM balanca_configuracao WHERE id = 1", conexao))
        using (var reader = cmd.ExecuteReader())
        {
            if (reader.Read())
            {
                configuracao.EtiquetaAtiva = Convert.ToBoolean(reader["etiqueta_ativa"]);
                configuracao.FallbackIdLegado = Convert.ToBoolean(reader["fallback_id_legado"]);
                configuracao.SerialAtiva = Convert.ToBoolean(reader["serial_ativa"]);
                configuracao.PortaSerial = Convert.ToString(reader["porta_serial"]) ?? "COM3";
                configuracao.BaudRate = Convert.ToInt32(reader["baud_rate"]);
                configuracao.Paridade = Convert.ToString(reader["paridade"]) ?? "None";
                configuracao.DataBits = Convert.ToInt32(reader["data_bits"]);
                configuracao.StopBits = Convert.ToString(reader["stop_bits"]) ?? "One";
                configuracao.ProtocoloSerial = Convert.ToString(reader["protocolo_serial"]) ?? BalancaSerialProtocoloService.ContinuoCincoDigitos;
            }
        }

        using (var cmd = new MySqlCommand(
            @"SELECT id, nome, ativo, prefixos, tamanho_codigo, produto_inicio, produto_tamanho,
                     tipo_conteudo, valor_inicio, valor_tamanho, casas_decimais, validar_dv, prioridade
              FROM balanca_layout ORDER BY prioridade, id", conexao))
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                configuracao.Layouts.Add(new LayoutEtiquetaBalanca
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Nome = Convert.ToString(reader["nome"]) ?? string.Empty,
                    Ativo = Convert.ToBoolean(reader["ativo"]),
                    Prefixos = Convert.ToString(reader["prefixos"]) ?? string.Empty,
                    TamanhoCodigo = Convert.ToInt32(reader["tamanho_codigo"]),
                    ProdutoInicio = Convert.ToInt32(reader["produto_inicio"]),
                    ProdutoTamanho = Convert.ToInt32(reader["produto_tamanho"]),
                    TipoConteudoTexto = Convert.ToString(reader["tipo_conteudo"]) ?? "PRECO",
                    ValorInicio = Convert.ToInt32(reader["valor_inicio"]),
                    ValorTamanho = Convert.ToInt32(reader["valor_tamanho"]),
                    CasasDecimais = Convert.ToInt32(reader["casas_decimais"]),
                    ValidarDigitoVerificador = Convert.ToBoolean(reader["validar_dv"]),
                    Prioridade = Convert.ToInt32(reader["prioridade"])
                });
            }
        }

        return configuracao;
    }

    /// <summary>Writes the general settings to row id=1 (creating it when absent). Layouts are untouched.</summary>
    public static void SalvarGeral(MySqlConnection conexao, ConfiguracaoBalanca configuracao)
    {
        using var cmd = new MySqlCommand(
            @"INSERT INTO balanca_configuracao
                (id, etiqueta_ativa, fallback_id_legado, serial_ativa, porta_serial, baud_rate, paridade, data_bits, stop_bits, protocolo_serial)
              VALUES (1, @etiqueta, @fallback, @serial, @porta, @baud, @paridade, @dataBits, @stopBits, @protocolo)
              ON DUPLICATE KEY UPDATE
                etiqueta_ativa = VALUES(etiqueta_ativa), fallback_id_legado = VALUES(fallback_id_legado),
                serial_ativa = VALUES(serial_ativa), porta_serial = VALUES(porta_serial),
                baud_rate = VALUES(baud_rate), paridade = VALUES(paridade), data_bits = VALUES(data_bits),
                stop_bits = VALUES(stop_bits), protocolo_serial = VALUES(protocolo_serial)", conexao);
        cmd.Parameters.AddWithValue("@etiqueta", configuracao.EtiquetaAtiva);
        cmd.Parameters.AddWithValue("@fallback", configuracao.FallbackIdLegado);
        cmd.Parameters.AddWithValue("@serial", configuracao.SerialAtiva);
        cmd.Parameters.AddWithValue("@porta", configuracao.PortaSerial ?? string.Empty);
        cmd.Parameters.AddWithValue("@baud", configuracao.BaudRate);
        cmd.Parameters.AddWithValue("@paridade", configuracao.Paridade ?? "None");
        cmd.Parameters.AddWithValue("@dataBits", configuracao.DataBits);
        cmd.Parameters.AddWithValue("@stopBits", configuracao.StopBits ?? "One");
        cmd.Parameters.AddWithValue("@protocolo", configuracao.ProtocoloSerial ?? BalancaSerialProtocoloService.ContinuoCincoDigitos);
        cmd.ExecuteNonQuery();
    }

    /// <summary>INSERT when Id is 0, else UPDATE. Returns the layout id.</summary>
    public static int SalvarLayout(MySqlConnection conexao, LayoutEtiquetaBalanca layout)
    {
        string sql = layout.Id == 0
            ? @"INSERT INTO balanca_layout
                  (nome, ativo, prefixos, tamanho_codigo, produto_inicio, produto_tamanho,
                   tipo_conteudo, valor_inicio, valor_tamanho, casas_decimais, validar_dv, prioridade)
                VALUES (@nome, @ativo, @prefixos, @tamanho, @produtoInicio, @produtoTamanho,
                   @tipo, @valorInicio, @valorTamanho, @casas, @dv, @prioridade)"
            : @"UPDATE balanca_layout SET nome = @nome, ativo = @ativo, prefixos = @prefixos,
                   tamanho_codigo = @tamanho, produto_inicio = @produtoInicio, produto_tamanho = @produtoTamanho,
                   tipo_conteudo = @tipo, valor_inicio = @valorInicio, valor_tamanho = @valorTamanho,
                   casas_decimais = @casas, validar_dv = @dv, prioridade = @prioridade
                WHERE id = @id";

        using var cmd = new MySqlCommand(sql, conexao);
        cmd.Parameters.AddWithValue("@id", layout.Id);
        cmd.Parameters.AddWithValue("@nome", layout.Nome ?? string.Empty);
        cmd.Parameters.AddWithValue("@ativo", layout.Ativo);
        cmd.Parameters.AddWithValue("@prefixos", layout.Prefixos ?? string.Empty);
        cmd.Parameters.AddWithValue("@tamanho", layout.TamanhoCodigo);
        cmd.Parameters.AddWithValue("@produtoInicio", layout.ProdutoInicio);
        cmd.Parameters.AddWithValue("@produtoTamanho", layout.ProdutoTamanho);
        cmd.Parameters.AddWithValue("@tipo", layout.TipoConteudoTexto);
        cmd.Parameters.AddWithValue("@valorInicio", layout.ValorInicio);
        cmd.Parameters.AddWithValue("@valorTamanho", layout.ValorTamanho);
        cmd.Parameters.AddWithValue("@casas", layout.CasasDecimais);
        cmd.Parameters.AddWithValue("@dv", layout.ValidarDigitoVerificador);
        cmd.Parameters.AddWithValue("@prioridade", layout.Prioridade);
        cmd.ExecuteNonQuery();

        return layout.Id == 0 ? (int)cmd.LastInsertedId : layout.Id;
    }

    public static void ExcluirLayout(MySqlConnection conexao, int id)
    {
        using var cmd = new MySqlCommand("DELETE FROM balanca_layout WHERE id = @id", conexao);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }
}
