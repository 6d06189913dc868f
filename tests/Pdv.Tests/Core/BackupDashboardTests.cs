/*
 * Checks two services against the shared pdv database. A backup into a new temporary folder must
 * produce a Backup_Gestao_…_teste.sql dump holding the schema and a row inserted just before. The
 * amount received today must grow by exactly the qualifying rows the test inserts. Rows stay
 * behind between tests, so both tests assert on a fresh marker and on a difference rather than on
 * absolute contents.
 */
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Core;

[Collection("banco")]
public class BackupDashboardTests
{
    [Fact]
    public void Backup_GravaODumpDoBancoNaPasta()
    {
        // The random eight-character suffix makes the marker unique, so finding it in the dump
        // proves this backup holds the row just inserted.
        string marca = "Categoria backup " + Guid.NewGuid().ToString("N")[..8];
        BancoFixture.Executar("INSERT INTO categorias (nome) VALUES (@n)", ("@n", marca));
        string pasta = Path.Combine(Path.GetTempPath(), "pdv-backup-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The test server is on this machine, so this computer is the one that backs up.
            Assert.True(BackupService.DeveExecutarBackupAutomaticoNesteComputador());

            BackupResultado resultado = BackupService.GerarBackup(pasta, "teste");

            Assert.True(resultado.Sucesso, resultado.Erro);
            Assert.Equal(pasta, Path.GetDirectoryName(resultado.CaminhoArquivo));
            Assert.Matches(@"^Backup_Gestao_.*_teste\.sql$", Path.GetFileName(resultado.CaminhoArquivo));
            string dump = File.ReadAllText(resultado.CaminhoArquivo);
            Assert.Contains("CREATE TABLE `usuarios`", dump);
            Assert.Contains(marca, dump);
        }
        finally
        {
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
        }
    }

    [Fact]
    public void Dashboard_RecebidoHoje_SomaVendasAVistaLiquidasDeTroco()
    {
        // Taken first because other tests in the collection also write vendas and movimentacoes
        // rows dated today.
        decimal antes = ResumoFinanceiroService.ObterRecebidoVendasHoje();

        BancoFixture.Executar(@"
INSERT INTO vendas (data_venda, valor_total, pago_dinheiro, troco, eh_fiado, status) VALUES (NOW(), 45.00, 50.00, 5.00, 0, 'Concluida');
INSERT INTO vendas (data_venda, valor_total, pago_pix, eh_fiado, status) VALUES (NOW(), 20.00, 20.00, 0, 'Concluida');
INSERT INTO vendas (data_venda, valor_total, pago_cartao, eh_fiado, status) VALUES (NOW(), 30.00, 30.00, 0, 'Cancelada');
INSERT INTO vendas (data_venda, valor_total, eh_fiado, status) VALUES (NOW(), 80.00, 1, 'Concluida');
INSERT INTO vendas (data_venda, valor_total, pago_dinheiro, eh_fiado, status) VALUES (NOW() - INTERVAL 1 DAY, 99.00, 99.00, 0, 'Concluida');
INSERT INTO movimentacoes (data_hora, tipo, valor, origem) VALUES (NOW(), 'Recebimento Fiado', 12.50, 'RECEBIMENTO_FIADO');");

        // Expects 77.50 more than before: 45.00 (50.00 in cash less 5.00 change), plus 20.00 by
        // pix, plus 12.50 fiado received. The cancelled 30.00, the 80.00 fiado sale and
        // yesterday's 99.00 are left out.
        Assert.Equal(antes + 45.00m + 20.00m + 12.50m, ResumoFinanceiroService.ObterRecebidoVendasHoje());
    }
}
