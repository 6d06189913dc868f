/*
 * Turns an exception from NFC-e emission into a modal window with plain-language text.
 * MostrarErroNfce creates the window and attaches it to the active window when there is one. It
 * then calls Preencher, which classifies ex.Message through InterpretarErro. Preencher also strips
 * local paths from ex.ToString() and fills the text blocks. It builds textoSuporte, the combined
 * text that the copy button puts on the clipboard. InterpretarErro tests the message against an
 * ordered series of known phrases and returns on the first match. It ends with a generic
 * explanation when nothing matches.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace Pdv_2._0
{
    public partial class FrmErroFiscal : Window
    {
        /// <summary>
        /// Stays empty until Preencher runs; BtnCopiar_Click copies whatever it holds.
        /// </summary>
        private string textoSuporte = string.Empty;

        public FrmErroFiscal()
        {
            InitializeComponent();
        }

        public static void MostrarErroNfce(System.Exception ex)
        {
            var telaErro = new FrmErroFiscal();

            // Picks the first visible, active window as owner so the dialog centers over it. If
            // Application.Current is null or no window is active, janelaPai is null and the dialog
            // opens unowned with default placement.
            var janelaPai = System.Windows.Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.IsVisible && w.IsActive);

            if (janelaPai is not null)
            {
                telaErro.Owner = janelaPai;
                telaErro.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            telaErro.Preencher(ex);
            telaErro.ShowDialog();
        }

        /// <summary>
        /// Holds the three texts shown to the user: what happened, how to fix it, and a line meant
        /// for support.
        /// </summary>
        sealed class ErroFiscalInterpretado
        {
            public string Resumo { get; init; } = string.Empty;
            public string ComoResolver { get; init; } = string.Empty;
            public string Suporte { get; init; } = string.Empty;
        }

        private void Preencher(System.Exception ex)
        {
            // Only ex.Message is classified, while the displayed detail uses ex.ToString(), which
            // also carries the stack trace and any inner exceptions.
            string detalheTecnico = SanitizarDetalheTecnico(ex.ToString());
            var erro = InterpretarErro(ex.Message);

            txtResumo.Text = erro.Resumo;
            txtComoResolver.Text = erro.ComoResolver;
            txtSuporte.Text = erro.Suporte;
            txtDetalheTecnico.Text = detalheTecnico;

            var sb = new StringBuilder();
            sb.AppendLine("Erro ao emitir NFC-e");
            sb.AppendLine($"Resumo: {erro.Resumo}");
            sb.AppendLine($"Como resolver: {erro.ComoResolver}");
            sb.AppendLine($"Suporte: {erro.Suporte}");
            sb.AppendLine();
            sb.AppendLine("Detalhe técnico:");
            sb.AppendLine(detalheTecnico);
            textoSuporte = sb.ToString();
        }

        /// <summary>
        /// The checks run in order and the first match wins, so a specific phrase must stay above
        /// any broader phrase it contains. For example, "Rejeição SEFAZ (539)" comes before the
        /// generic "Rejeição SEFAZ" test. Both accented and unaccented spellings are tested because
        /// the comparisons ignore case but not accents.
        /// </summary>
        private static ErroFiscalInterpretado InterpretarErro(string mensagem)
        {
            string campo = Extrair(mensagem, @"'(?:https?://[^']+:)?([A-Za-z][A-Za-z0-9]*)'\s+element is invalid");
            string valor = Extrair(mensagem, @"The value '([^']+)' is invalid");
            // Line and position are read from Portuguese-phrased text such as "na linha 12" and
            // "posição 34"; they only feed the support line.
            string linha = Extrair(mensagem, @"na linha ([0-9]+)");
            string posicao = Extrair(mensagem, @"posição ([0-9]+)");

            if (mensagem.Contains(":nCM", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("'http://www.portalfiscal.inf.br/nfe:nCM'", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = $"Produto com NCM inválido. Valor informado: \"{ValorOuNaoInformado(valor)}\".",
                    ComoResolver = "Abra o cadastro do produto vendido, vá em Dados Fiscais e corrija o NCM. O NCM deve conter apenas números, normalmente com 8 dígitos.",
                    Suporte = MontarSuporte("Campo XML: nCM", valor, linha, posicao)
                };
            }

            // These messages already name the product in readable Portuguese, so the message
            // itself becomes the summary.
            if (mensagem.Contains("NCM inválido no produto", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("NCM invalido no produto", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = mensagem,
                    ComoResolver = "Abra o cadastro do produto informado, vá em Dados Fiscais e corrija o NCM. O NCM deve conter exatamente 8 números.",
                    Suporte = $"NCM inválido no cadastro do produto. Mensagem: {mensagem}"
                };
            }

            if (mensagem.Contains(":CEST", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = $"Produto com CEST inválido. Valor informado: \"{ValorOuNaoInformado(valor)}\".",
                    ComoResolver = "Abra o cadastro do produto vendido e corrija o CEST. Use apenas números, sem pontos, traços ou texto.",
                    Suporte = MontarSuporte("Campo XML: CEST", valor, linha, posicao)
                };
            }

            if (mensagem.Contains("CFOP não informado no produto", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("CFOP nao informado no produto", System.StringComparison.OrdinalIgnoreCase))
            {
                // The product name is taken between the first two double quotes. For example,
                // 'CFOP não informado no produto "Refrigerante 2L"' yields "Refrigerante 2L". With
                // only one quote, fimNome is -1, the name stays empty and the generic sentence is
                // used.
                var inicioNome = mensagem.IndexOf('"');
                var fimNome = inicioNome >= 0 ? mensagem.IndexOf('"', inicioNome + 1) : -1;
                var nomeProduto = fimNome > inicioNome ? mensagem.Substring(inicioNome + 1, fimNome - inicioNome - 1) : string.Empty;

                return new ErroFiscalInterpretado
                {
                    Resumo = string.IsNullOrWhiteSpace(nomeProduto)
                        ? "A NFC-e não foi emitida porque um produto da venda está sem CFOP."
                        : $"A NFC-e não foi emitida porque o produto \"{nomeProduto}\" está sem CFOP.",
                    ComoResolver = "Abra o cadastro do produto e vá em Dados Fiscais → Cupom fiscal (NFC-e) → CFOP Padrão. Selecione o CFOP orientado pelo seu contador, salve o cadastro e tente emitir novamente pela venda já registrada.",
                    Suporte = "Campo CFOP Padrão não preenchido no cadastro do produto."
                };
            }

            if (mensagem.Contains(":CFOP", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = $"Produto com CFOP inválido. Valor informado: \"{ValorOuNaoInformado(valor)}\".",
                    ComoResolver = "Abra o cadastro do produto vendido e confira o CFOP usado na NFC-e. O CFOP deve ser numérico.",
                    Suporte = MontarSuporte("Campo XML: CFOP", valor, linha, posicao)
                };
            }

            if (mensagem.Contains("CFOP inválido no produto", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("CFOP invalido no produto", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = mensagem,
                    ComoResolver = "Abra o cadastro do produto informado e corrija o CFOP. Use apenas 4 números, por exemplo 5102, 5405 ou outro CFOP correto para a operação.",
                    Suporte = $"CFOP inválido no cadastro do produto. Mensagem: {mensagem}"
                };
            }

            if (mensagem.Contains(":cEAN", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains(":cEANTrib", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = "Código de barras do produto inválido para a NFC-e.",
                    ComoResolver = "Abra o cadastro do produto e confira o código de barras. Se o produto não tiver código válido, use a regra configurada pelo suporte para produto sem GTIN.",
                    Suporte = MontarSuporte("Campo XML: cEAN/cEANTrib", valor, linha, posicao)
                };
            }

            if (mensagem.Contains(":IE", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("Inscrição Estadual da empresa", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("Inscricao Estadual da empresa", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = "A Inscrição Estadual da empresa não foi informada ou é inválida.",
                    ComoResolver = "Abra as configurações da empresa, confira a Inscrição Estadual e informe somente os números. Depois tente emitir a NFC-e novamente.",
                    Suporte = MontarSuporte("Campo XML: IE do emitente", valor, linha, posicao)
                };
            }

            if (mensagem.Contains("Origem do ICMS inválida no produto", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("Origem do ICMS invalida no produto", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = mensagem,
                    ComoResolver = "Abra o cadastro do produto informado, vá em Dados Fiscais, selecione a Origem ICMS correta e salve novamente.",
                    Suporte = $"Origem do ICMS ausente ou inválida no cadastro do produto. Mensagem: {mensagem}"
                };
            }

            if (mensagem.Contains("Diretório de Schemas", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("Diretorio de Schemas", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("Pasta de schemas", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = "A pasta de schemas da NFC-e não foi encontrada.",
                    ComoResolver = "Feche o sistema e confira se a pasta NFCE\\Schemas está junto do executável. Se o sistema foi copiado para outra pasta, copie também essa pasta de schemas.",
                    Suporte = "Instalação sem pasta de schemas da NFC-e. Verificar NFCE\\Schemas na pasta do sistema ou C:\\NFCE\\Schemas."
                };
            }

            // Rejection 539 gets its own explanation about numbering; it must be tested before the
            // generic rejection branch below, which would also match it.
            if (mensagem.Contains("Rejeição SEFAZ (539)", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("Rejeicao SEFAZ (539)", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = "A numeração dessa NFC-e já foi usada na SEFAZ.",
                    ComoResolver = "O sistema tentou avançar automaticamente a numeração. Confira no portal da SEFAZ qual foi a última NFC-e autorizada e ajuste a numeração fiscal da empresa antes de tentar novamente.",
                    Suporte = "Rejeição 539: duplicidade de NFC-e. Conferir se a nota anterior foi autorizada na SEFAZ e se a numeração fiscal da empresa está correta."
                };
            }

            if (mensagem.Contains("Rejeição SEFAZ", System.StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("Rejeicao SEFAZ", System.StringComparison.OrdinalIgnoreCase))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = mensagem.Split(System.Environment.NewLine, System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? mensagem,
                    ComoResolver = "Leia a rejeição retornada pela SEFAZ, corrija o cadastro ou a configuração fiscal indicada e tente emitir novamente.",
                    Suporte = $"Rejeição retornada pela SEFAZ. Mensagem completa: {mensagem}"
                };
            }

            // Catch-all for schema errors in fields not handled above: it applies when the regexes
            // found either an element name or a rejected value.
            if (!string.IsNullOrWhiteSpace(campo) || !string.IsNullOrWhiteSpace(valor))
            {
                return new ErroFiscalInterpretado
                {
                    Resumo = $"Existe um campo fiscal inválido na NFC-e. Valor informado: \"{ValorOuNaoInformado(valor)}\".",
                    ComoResolver = "Confira os dados fiscais dos produtos vendidos e as configurações da empresa antes de emitir novamente.",
                    Suporte = MontarSuporte($"Campo XML: {ValorOuNaoInformado(campo)}", valor, linha, posicao)
                };
            }

            // Reached only when no known phrase and no field or value was recognized.
            return new ErroFiscalInterpretado
            {
                Resumo = "O sistema encontrou uma falha ao montar ou enviar a NFC-e.",
                ComoResolver = "Tente novamente. Se continuar, copie o detalhe técnico e envie ao suporte.",
                Suporte = "Erro não reconhecido automaticamente. Envie o detalhe técnico completo ao suporte."
            };
        }

        /// <summary>
        /// Appends only the parts that exist. For example, ("Campo XML: CEST", "12.3", "5", "")
        /// gives "Campo XML: CEST | Valor: 12.3 | Linha/posição XML: 5/não informado". With no
        /// value, line or position, only the field label is returned.
        /// </summary>
        private static string MontarSuporte(string campo, string valor, string linha, string posicao)
        {
            var sb = new StringBuilder(campo);
            if (!string.IsNullOrWhiteSpace(valor))
                sb.Append($" | Valor: {valor}");
            if (!string.IsNullOrWhiteSpace(linha) || !string.IsNullOrWhiteSpace(posicao))
                sb.Append($" | Linha/posição XML: {ValorOuNaoInformado(linha)}/{ValorOuNaoInformado(posicao)}");
            return sb.ToString();
        }

        private static string Extrair(string texto, string padrao)
        {
            // Singleline lets "." cross newlines, so a pattern can match in a multi-line message.
            // Only the first match is used, and every pattern passed in has its capture in group
            // 1.
            var match = Regex.Match(texto, padrao, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
        }

        private static string ValorOuNaoInformado(string valor)
            => string.IsNullOrWhiteSpace(valor) ? "não informado" : valor;

        private static string SanitizarDetalheTecnico(string detalhe)
        {
            if (string.IsNullOrWhiteSpace(detalhe))
                return string.Empty;

            var mascarado = Regex.Replace(
                detalhe,
                @"\s+in\s+[A-Za-z]:\\.*?\\([^\\\r\n]+\.cs):line\s+([0-9]+)",
                " em $1:linha $2",
                RegexOptions.IgnoreCase);

            mascarado = Regex.Replace(
                mascarado,
                @"[A-Za-z]:\\[^\r\n]+",
                "[caminho local ocultado]",
                RegexOptions.IgnoreCase);

            return mascarado;
        }

        private void BtnCopiar_Click(object sender, RoutedEventArgs e)
        {
            // Copies the same summary and masked detail shown on screen, as built by Preencher.
            System.Windows.Clipboard.SetText(textoSuporte);
            MensagemBox.Show(
                "Informações copiadas. Agora é só colar e enviar ao suporte.",
                "Copiado",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Closing the modal window lets ShowDialog in MostrarErroNfce return.
            Close();
        }
    }
}
