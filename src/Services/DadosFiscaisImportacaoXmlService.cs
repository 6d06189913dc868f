/*
 * Builds the default fiscal sale data for a new product, with Cfop, OrigemIcms and Csosn all
 * starting as empty strings.
 */
namespace Pdv_2._0.Services;

public sealed record DadosFiscaisVendaPadrao(
  string Cfop,
  string OrigemIcms,
  string Csosn);

public static class DadosFiscaisImportacaoXmlService {
  public static DadosFiscaisVendaPadrao CriarParaProdutoNovo() =>
    new(string.Empty, string.Empty, string.Empty);
}
