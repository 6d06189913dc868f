/*
 * Turns exceptions into customer-facing Portuguese messages. Mostrar first records the technical
 * details through ErroTecnicoService and then shows a warning box. ObterMensagemCliente compares
 * the lowercased exception message against a fixed sequence of substring checks, and the first
 * match wins. Duplicate-key errors go to ObterMensagemDuplicidade, which parses the "Duplicate
 * entry ... for key ..." text across the inner exception chain and maps the key name to a readable
 * field. Anything unmatched falls back to a generic sentence built from acao.
 */
using System;
using System.Text.RegularExpressions;

namespace Pdv_2._0.Services
{
    public static class MensagemErroService
    {
        public static void Mostrar(string origem, Exception ex, string acao, string titulo = "Nao foi possivel concluir")
        {
            // The error is logged before the box is shown, so it is recorded even if the user
            // leaves the box open.
            ErroTecnicoService.Registrar(origem, ex);
            MensagemBox.Show(ObterMensagemCliente(ex, acao), titulo, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        public static string ObterMensagemCliente(Exception ex, string acao)
        {
            // This lowercased copy is used only for detection. The regexes run on the original
            // text with IgnoreCase, so the extracted names keep their original casing.
            string mensagem = ex.Message.ToLowerInvariant();

            // The order of these checks decides the result when a message fits several of them, so
            // a stock error that also mentions a constraint is still reported as a stock error.
            if (mensagem.Contains("estoque insuficiente"))
            {
                // Example: "Estoque insuficiente para Arroz T.1. Estoque atual: -2, quantidade
                // solicitada: 3" gives produto "Arroz T.1", estoque "-2" and quantidade "3". The
                // lazy product group stops only at a period followed by "Estoque atual". Only the
                // stock group accepts a minus sign.
                Match match = Regex.Match(
                    ex.Message,
                    @"Estoque insuficiente para\s+(?<produto>.+?)\.\s+Estoque atual:\s*(?<estoque>[-\d.,]+),\s*quantidade solicitada:\s*(?<quantidade>[\d.,]+)",
                    RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    return "A operação foi cancelada por falta de estoque.\n\n" +
                           "Produto: " + match.Groups["produto"].Value.Trim() + "\n" +
                           "Estoque disponível: " + match.Groups["estoque"].Value.Trim() + "\n" +
                           "Quantidade solicitada: " + match.Groups["quantidade"].Value.Trim() + "\n\n" +
                           "Confira se o produto foi vinculado corretamente e se a quantidade informada representa uma entrada ou uma saída. Nenhum dado desta tentativa foi gravado.";
                }

                // When the text does not follow the expected pattern, the whole original message
                // is shown instead.
                return "A operação foi cancelada porque um dos produtos não possui estoque suficiente.\n\n" +
                       ex.Message + "\n\nNenhum dado desta tentativa foi gravado.";
            }

            if (mensagem.Contains("o estoque de") &&
                mensagem.Contains("mudou de") &&
                mensagem.Contains("durante a operação"))
            {
                return ex.Message + "\n\n" +
                       "Outro lançamento alterou esse produto enquanto a tela estava aberta. " +
                       "Atualize os dados e confirme novamente. Nenhum dado desta tentativa foi gravado.";
            }

            // Accepts both the accented and unaccented spelling. Only ex.Message is inspected, not
            // inner exceptions.
            if (mensagem.Contains("desse fornecedor já está vinculado") ||
                mensagem.Contains("desse fornecedor ja esta vinculado"))
            {
                Match codigo = Regex.Match(
                    ex.Message,
                    @"código\s+(?<codigo>.+?)\s+desse fornecedor",
                    RegexOptions.IgnoreCase);
                string detalheCodigo = codigo.Success
                    ? "Código do fornecedor em conflito: " + codigo.Groups["codigo"].Value.Trim()
                    : "Existe um código de fornecedor vinculado ao produto errado.";
                // Anchored to the end of the message, with an optional final period. If there is
                // no match, the group value is empty and the product line is left out.
                Match produto = Regex.Match(
                    ex.Message,
                    @"já está vinculado ao\s+(?<produto>.+?)\.?$",
                    RegexOptions.IgnoreCase);
                string detalheProduto = produto.Groups["produto"].Value.Trim();
                string linhaProduto = string.IsNullOrWhiteSpace(detalheProduto)
                    ? ""
                    : "\nProduto que possui o vínculo: " + detalheProduto + "\n";
                return "A importação foi cancelada porque um código deste fornecedor já pertence a outro produto.\n\n" +
                       detalheCodigo + linhaProduto + "\n" +
                       "Pesquise esse produto pelo ID, nome ou código de barras. Depois abra Fornecedores e compras / lotes e remova somente o código incorreto. Nenhum dado desta tentativa foi gravado.";
            }

            if (mensagem.Contains("data too long"))
            {
                if (mensagem.Contains("'cest'") || mensagem.Contains("cest"))
                {
                    return "O CEST informado esta fora do formato esperado.\n\n" +
                           "Confira o campo CEST do produto e tente salvar novamente.\n\n" +
                           "A operacao foi cancelada para proteger o cadastro.";
                }

                return "Algum campo foi preenchido com mais caracteres do que o permitido.\n\n" +
                       "Confira os dados digitados e tente novamente.\n\n" +
                       "A operacao foi cancelada para proteger o cadastro.";
            }

            // The "duplic" fragment also catches Portuguese words such as duplicado or
            // duplicidade.
            if (mensagem.Contains("duplicate entry") || mensagem.Contains("duplic"))
            {
                return ObterMensagemDuplicidade(ex, acao);
            }

            // "connection" matches any message that contains the word, not only connection
            // failures.
            if (mensagem.Contains("unable to connect") ||
                mensagem.Contains("access denied") ||
                mensagem.Contains("connection") ||
                mensagem.Contains("conectar"))
            {
                return "Nao foi possivel acessar o banco de dados neste momento.\n\n" +
                       "Verifique se o servidor esta ligado e se a rede esta conectada. " +
                       "Depois tente novamente.";
            }

            if (mensagem.Contains("unknown column") ||
                mensagem.Contains("doesn't exist") ||
                mensagem.Contains("does not exist"))
            {
                return "O sistema encontrou uma estrutura do banco de dados que precisa ser atualizada.\n\n" +
                       "Feche e abra o sistema novamente. Se continuar, chame o suporte para finalizar a atualizacao.";
            }

            if (mensagem.Contains("foreign key") || mensagem.Contains("constraint"))
            {
                return "Este registro esta vinculado a outras informacoes do sistema.\n\n" +
                       "Confira os cadastros relacionados antes de alterar ou excluir.";
            }

            // acao is inserted as a verb phrase: "salvar o produto" gives "Nao foi possivel salvar
            // o produto agora."
            return "Nao foi possivel " + acao + " agora.\n\n" +
                   "Tente novamente. Se a mensagem aparecer de novo, avise o suporte para verificar o log tecnico.";
        }

        private static string ObterMensagemDuplicidade(Exception ex, string acao)
        {
            // Searches the whole exception chain, because the duplicate-entry text may appear only
            // in an inner exception. Singleline lets the values span line breaks. With no match,
            // valor and chave are empty and campo becomes the generic label.
            Match match = Regex.Match(
                ObterMensagemCompleta(ex),
                @"Duplicate entry\s+'(?<valor>.*?)'\s+for key\s+'(?<chave>.*?)'",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            string valor = match.Success ? match.Groups["valor"].Value.Trim() : string.Empty;
            string chave = match.Success ? match.Groups["chave"].Value.Trim() : string.Empty;
            string campo = TraduzirChaveDuplicada(chave);

            // An acao containing "import" or "nota", in any case, selects the import wording.
            if (acao.Contains("import", StringComparison.OrdinalIgnoreCase) ||
                acao.Contains("nota", StringComparison.OrdinalIgnoreCase))
            {
                string detalhe = string.IsNullOrWhiteSpace(valor)
                    ? "Campo em conflito: " + campo + "."
                    : "Campo em conflito: " + campo + "\nValor repetido: " + valor;
                // Decides whether the conflict is the invoice itself or one of its products.
                string acao_sugerida = EhChaveDaNota(chave)
                    ? "Esta nota fiscal ja foi cadastrada. Consulte o Historico de Notas antes de tentar importa-la novamente."
                    : "Volte a lista de produtos e localize o item correspondente. Na tela de vinculo, escolha o produto que ja existe em vez de Cadastrar como novo. Se forem produtos diferentes, corrija o codigo repetido antes de confirmar.";
                return "A importacao foi cancelada porque o banco encontrou uma informacao que ja esta cadastrada.\n\n" +
                       detalhe + "\n\n" +
                       acao_sugerida + "\n\n" +
                       "Nenhum dado desta tentativa foi gravado.";
            }

            string complemento = string.IsNullOrWhiteSpace(valor) ? campo : campo + ": " + valor;
            return "Nao foi possivel salvar porque esta informacao ja pertence a outro cadastro.\n\n" +
                   complemento + "\n\n" +
                   "Localize o cadastro existente ou informe um valor diferente antes de tentar novamente.";
        }

        /// <summary>
        /// Joins the messages with spaces, from the outermost exception inward.
        /// </summary>
        private static string ObterMensagemCompleta(Exception ex)
        {
            string mensagem = ex.Message;
            Exception atual = ex.InnerException;
            while (atual != null)
            {
                mensagem += " " + atual.Message;
                atual = atual.InnerException;
            }

            return mensagem;
        }

        /// <summary>
        /// The first matching fragment wins, so a key named "produto_fornecedor_cnpj" is reported
        /// as the supplier product code, not as CNPJ. An empty key falls through to the generic
        /// label.
        /// </summary>
        private static string TraduzirChaveDuplicada(string chave)
        {
            string valor = chave.ToLowerInvariant();
            if (EhChaveDaNota(valor))
            {
                return "chave de acesso da nota fiscal";
            }

            if (valor.Contains("codigo_barras") || valor.Contains("barra_unica"))
            {
                return "codigo de barras do produto";
            }

            if (valor.Contains("produto_fornecedor") || valor.Contains("fornecedor_id"))
            {
                return "codigo do produto neste fornecedor";
            }

            if (valor.Contains("cnpj"))
            {
                return "CNPJ";
            }

            if (valor.Contains("cpf"))
            {
                return "CPF";
            }

            if (valor.Contains("documento"))
            {
                return "documento";
            }

            if (valor.Contains("descricao"))
            {
                return "descricao";
            }

            if (valor.Contains("cest"))
            {
                return "CEST";
            }

            if (valor.Contains("plu"))
            {
                return "PLU da balanca";
            }

            if (valor.Contains("numero_nota"))
            {
                return "numero da nota fiscal";
            }

            return "codigo ou identificador unico";
        }

        /// <summary>
        /// Also matches keys reported with a table prefix, as in "notas_entrada.chave".
        /// </summary>
        private static bool EhChaveDaNota(string chave)
        {
            string valor = chave.ToLowerInvariant();
            return valor.Contains("chave_acesso") || valor.Contains("notas_entrada.chave");
        }
    }
}
