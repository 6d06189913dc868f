/*
 * Loads products matching a search into editable ProdutoPrecoLote rows, lets callers change code,
 * texts, cost and sale price one by one or by percentage, then validates and writes every changed
 * row in one MySQL transaction. Each row keeps a snapshot of the values it was loaded with (the
 * *Atual properties) beside the edited values. Alterado compares the two, and Salvar compares the
 * snapshot with the locked database row to reject edits saved meanwhile on another computer. The
 * expected order is Pesquisar, edits, optionally Validar and ObterImpactosHistoricos, then Salvar,
 * which on commit calls ConfirmarSalvamento so the saved values become the new snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MySqlConnector;

namespace Pdv_2._0.Services;

/// <summary>
/// Edição conferida de custo e preço de venda em múltiplos produtos.
/// </summary>
public sealed class ProdutoPrecoLote : INotifyPropertyChanged
{
    /// <summary>
    /// Edited values bound to the screen; setters go through DefinirTexto or compare first, so
    /// change events fire only on real changes.
    /// </summary>
    private string codigo = string.Empty;
    private string descricao = string.Empty;
    private string categoria = string.Empty;
    private string marca = string.Empty;
    private string unidade = string.Empty;
    /// <summary>
    /// Edited prices; Criar stores them already rounded to two places.
    /// </summary>
    private decimal novoCusto;
    private decimal novoPrecoVenda;
    /// <summary>
    /// Selection flag only; it takes no part in Alterado, and ConfirmarSalvamento leaves it as it
    /// is.
    /// </summary>
    private bool selecionado;

    public int Id { get; init; }
    /// <summary>
    /// Snapshot of the row as loaded by Pesquisar or as last saved; only Criar and
    /// ConfirmarSalvamento set it, and Salvar compares it with the locked database row to detect
    /// edits saved by another computer.
    /// </summary>
    public string CodigoAtual { get; private set; } = string.Empty;
    public string DescricaoAtual { get; private set; } = string.Empty;
    public string CategoriaAtual { get; private set; } = string.Empty;
    public string MarcaAtual { get; private set; } = string.Empty;
    public string UnidadeAtual { get; private set; } = string.Empty;
    public decimal CustoAtual { get; private set; }
    public decimal PrecoVendaAtual { get; private set; }

    public string Codigo
    {
        get => codigo;
        set => DefinirTexto(ref codigo, value);
    }
    public string Descricao
    {
        get => descricao;
        set => DefinirTexto(ref descricao, value);
    }
    public string Categoria
    {
        get => categoria;
        set => DefinirTexto(ref categoria, value);
    }
    public string Marca
    {
        get => marca;
        set => DefinirTexto(ref marca, value);
    }
    public string Unidade
    {
        get => unidade;
        set => DefinirTexto(ref unidade, value);
    }
    public decimal NovoCusto
    {
        get => novoCusto;
        set
        {
            // An equal value returns early so no event fires; otherwise Alterado and
            // MargemNegativa are announced too, because both read this value.
            if (novoCusto == value) return;
            novoCusto = value;
            NotificarAlteracao();
            NotificarAlteracao(nameof(Alterado));
            NotificarAlteracao(nameof(MargemNegativa));
        }
    }
    public decimal NovoPrecoVenda
    {
        get => novoPrecoVenda;
        set
        {
            if (novoPrecoVenda == value) return;
            novoPrecoVenda = value;
            NotificarAlteracao();
            NotificarAlteracao(nameof(Alterado));
            NotificarAlteracao(nameof(MargemNegativa));
        }
    }
    public bool Selecionado
    {
        get => selecionado;
        set
        {
            if (selecionado == value) return;
            selecionado = value;
            NotificarAlteracao();
        }
    }
    /// <summary>
    /// Texts compare trimmed and case-insensitive, so editing "arroz " to "ARROZ" does not count as
    /// a change; prices compare after rounding to two places, so 10.004 against 10.00 is unchanged.
    /// </summary>
    public bool Alterado =>
        !MesmoTexto(Codigo, CodigoAtual) || !MesmoTexto(Descricao, DescricaoAtual) ||
        !MesmoTexto(Categoria, CategoriaAtual) || !MesmoTexto(Marca, MarcaAtual) ||
        !MesmoTexto(Unidade, UnidadeAtual) ||
        Math.Round(NovoCusto, 2) != Math.Round(CustoAtual, 2) ||
        Math.Round(NovoPrecoVenda, 2) != Math.Round(PrecoVendaAtual, 2);
    /// <summary>
    /// True when code, description or unit differs from the snapshot; category, brand and prices
    /// are left out, and this flag selects which rows ObterImpactosHistoricos checks.
    /// </summary>
    public bool IdentificacaoAlterada =>
        !MesmoTexto(Codigo, CodigoAtual) || !MesmoTexto(Descricao, DescricaoAtual) ||
        !MesmoTexto(Unidade, UnidadeAtual);
    /// <summary>
    /// Cost 10.00 with price 8.00 gives true; a zero cost always gives false, whatever the price.
    /// </summary>
    public bool MargemNegativa => NovoCusto > 0 && NovoPrecoVenda < NovoCusto;

    /// <summary>
    /// Sets the backing fields directly in the initializer, so no events are raised; edited and
    /// snapshot values start equal, so Alterado begins false. Null texts become empty, and
    /// Math.Round without a mode rounds halves to even.
    /// </summary>
    public static ProdutoPrecoLote Criar(int id, string codigo, string descricao, string categoria,
                                         string marca, string unidade, decimal custo, decimal precoVenda) =>
        new()
        {
            Id = id,
            codigo = codigo ?? string.Empty,
            descricao = descricao ?? string.Empty,
            categoria = categoria ?? string.Empty,
            marca = marca ?? string.Empty,
            unidade = unidade ?? string.Empty,
            CodigoAtual = codigo ?? string.Empty,
            DescricaoAtual = descricao ?? string.Empty,
            CategoriaAtual = categoria ?? string.Empty,
            MarcaAtual = marca ?? string.Empty,
            UnidadeAtual = unidade ?? string.Empty,
            CustoAtual = Math.Round(custo, 2),
            PrecoVendaAtual = Math.Round(precoVenda, 2),
            novoCusto = Math.Round(custo, 2),
            novoPrecoVenda = Math.Round(precoVenda, 2)
        };

    /// <summary>
    /// Always starts from the snapshot, not from the current edit, so applying 10% twice still
    /// gives 10% over the loaded value. Example: percentual -10 gives fator 0.90, and a price of
    /// 4.95 becomes 4.455, rounded away from zero to 4.46.
    /// </summary>
    public void AplicarPercentual(decimal percentual, bool aplicarCusto, bool aplicarVenda)
    {
        decimal fator = 1m + percentual / 100m;
        if (aplicarCusto)
            NovoCusto = Math.Round(CustoAtual * fator, 2, MidpointRounding.AwayFromZero);
        if (aplicarVenda)
            NovoPrecoVenda = Math.Round(PrecoVendaAtual * fator, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Promove a edição já gravada no banco para a tela (padroniza igual ao UPDATE),
    /// sem perder a seleção nem deixar o produto marcado como alterado.
    /// </summary>
    public void ConfirmarSalvamento()
    {
        // Applies the same trim and uppercase that Salvar used in its UPDATE (the code is only
        // trimmed), writing the backing fields so no events fire halfway through.
        codigo = Codigo.Trim();
        descricao = Descricao.Trim().ToUpperInvariant();
        categoria = Categoria.Trim().ToUpperInvariant();
        marca = Marca.Trim().ToUpperInvariant();
        unidade = Unidade.Trim().ToUpperInvariant();
        // Copying the normalized edits into the snapshot makes Alterado false and keeps a later
        // Salvar's concurrency check in line with what the database now holds.
        CodigoAtual = codigo;
        DescricaoAtual = descricao;
        CategoriaAtual = categoria;
        MarcaAtual = marca;
        UnidadeAtual = unidade;
        novoCusto = Math.Round(NovoCusto, 2, MidpointRounding.AwayFromZero);
        novoPrecoVenda = Math.Round(NovoPrecoVenda, 2, MidpointRounding.AwayFromZero);
        CustoAtual = novoCusto;
        PrecoVendaAtual = novoPrecoVenda;

        // Events are raised together after all state is consistent, so handlers reading several
        // properties see the final values.
        NotificarAlteracao(nameof(CustoAtual));
        NotificarAlteracao(nameof(PrecoVendaAtual));
        NotificarAlteracao(nameof(NovoCusto));
        NotificarAlteracao(nameof(NovoPrecoVenda));
        NotificarAlteracao(nameof(Codigo));
        NotificarAlteracao(nameof(Descricao));
        NotificarAlteracao(nameof(Categoria));
        NotificarAlteracao(nameof(Marca));
        NotificarAlteracao(nameof(Unidade));
        NotificarAlteracao(nameof(Alterado));
        NotificarAlteracao(nameof(IdentificacaoAlterada));
        NotificarAlteracao(nameof(MargemNegativa));
    }
    /// <summary>
    /// Null becomes empty. The ordinal comparison means a case-only edit still stores the value and
    /// raises events, even though Alterado may stay false for it. CallerMemberName supplies the
    /// name of the calling property.
    /// </summary>
    private void DefinirTexto(ref string campo, string valor,
                              [CallerMemberName] string? propriedade = null)
    {
        valor ??= string.Empty;
        if (string.Equals(campo, valor, StringComparison.Ordinal)) return;
        campo = valor;
        NotificarAlteracao(propriedade);
        NotificarAlteracao(nameof(Alterado));
        NotificarAlteracao(nameof(IdentificacaoAlterada));
    }

    /// <summary>
    /// Treats null as empty and ignores surrounding spaces and letter case; shared by Alterado and
    /// IdentificacaoAlterada.
    /// </summary>
    private static bool MesmoTexto(string? primeiro, string? segundo) =>
        string.Equals((primeiro ?? string.Empty).Trim(), (segundo ?? string.Empty).Trim(),
            StringComparison.OrdinalIgnoreCase);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void NotificarAlteracao([CallerMemberName] string? propriedade = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propriedade));
}

/// <summary>Impacto histórico de renomear um produto.</summary>
public sealed record ImpactoProdutoLote(string Descricao, int FiadosPendentes);

public static class AtualizacaoPrecoLoteService
{
    /// <summary>
    /// Upper bound that Validar enforces for both cost and sale price.
    /// </summary>
    public const decimal ValorMaximo = 99999999.99m;

    public static List<ProdutoPrecoLote> Pesquisar(MySqlConnection conexao, string filtro, bool somenteAtivos)
    {
        // A term shorter than two characters after trimming returns an empty list without touching
        // the database.
        string termo = (filtro ?? string.Empty).Trim();
        if (termo.Length < 2)
            return [];

        // Each word becomes one condition group matching in description, category, brand or
        // barcode, and groups are joined with AND. Example: "arroz 5kg" needs "%arroz%" and
        // "%5kg%" each to match in one of those columns. Only the index goes into the SQL text;
        // the words are bound as parameters.
        string[] palavras = termo.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string condicaoPalavras = string.Join(
            " AND ",
            palavras.Select((_, indice) =>
                $"""
                (
                    p.descricao LIKE @palavra{indice}
                    OR IFNULL(p.categoria, '') LIKE @palavra{indice}
                    OR IFNULL(p.marca, '') LIKE @palavra{indice}
                    OR IFNULL(p.codigo_barras, '') LIKE @palavra{indice})
                """));

        using MySqlCommand comando = new(
            $"""
            SELECT
                p.id,
                IFNULL(p.codigo_barras, '') AS codigo_barras,
                p.descricao,
                IFNULL(p.categoria, '') AS categoria,
                IFNULL(p.marca, '') AS marca,
                IFNULL(p.unidade, 'UN') AS unidade,
                IFNULL(p.preco_custo, 0) AS preco_custo,
                IFNULL(p.preco_venda, 0) AS preco_venda
            FROM produtos p
            WHERE {condicaoPalavras}
              AND (@somenteAtivos = 0 OR IFNULL(p.ativo, 1) = 1)
            ORDER BY p.descricao
            LIMIT 1000
            """,
            conexao);

        // Zero disables the active filter; a null ativo column counts as active. Results are
        // ordered by description and capped at 1000 rows.
        comando.Parameters.AddWithValue("@somenteAtivos", somenteAtivos ? 1 : 0);
        for (int i = 0; i < palavras.Length; i++)
            comando.Parameters.AddWithValue($"@palavra{i}", "%" + palavras[i] + "%");

        List<ProdutoPrecoLote> produtos = [];
        using MySqlDataReader leitor = comando.ExecuteReader();
        // Null columns are already replaced in SQL, unit by "UN" and prices by 0, and Criar makes
        // each row's snapshot equal to its edits.
        while (leitor.Read())
            produtos.Add(ProdutoPrecoLote.Criar(
                Convert.ToInt32(leitor["id"]),
                leitor["codigo_barras"]?.ToString() ?? string.Empty,
                leitor["descricao"]?.ToString() ?? string.Empty,
                leitor["categoria"]?.ToString() ?? string.Empty,
                leitor["marca"]?.ToString() ?? string.Empty,
                leitor["unidade"]?.ToString() ?? "UN",
                Convert.ToDecimal(leitor["preco_custo"]),
                Convert.ToDecimal(leitor["preco_venda"])));
        return produtos;
    }

    /// <summary>
    /// Only changed rows are checked, and all problems are collected instead of stopping at the
    /// first. Rows with a blank description are named by id, such as "Produto #15".
    /// </summary>
    public static IReadOnlyList<string> Validar(IEnumerable<ProdutoPrecoLote> produtos)
    {
        List<string> avisos = [];
        foreach (ProdutoPrecoLote produto in produtos.Where(p => p.Alterado))
        {
            string referencia = string.IsNullOrWhiteSpace(produto.Descricao)
                ? $"Produto #{produto.Id}"
                : produto.Descricao.Trim();
            if (string.IsNullOrWhiteSpace(produto.Descricao))
                avisos.Add($"{referencia}: a descrição é obrigatória.");
            else if (produto.Descricao.Trim().Length > 120)
                avisos.Add($"{referencia}: a descrição aceita no máximo 120 caracteres.");
            if (produto.Codigo.Trim().Length > 50)
                avisos.Add($"{referencia}: o código aceita no máximo 50 caracteres.");
            // A code may be added to a product without one, but an existing code may not be
            // cleared.
            if (!string.IsNullOrWhiteSpace(produto.CodigoAtual) && string.IsNullOrWhiteSpace(produto.Codigo))
                avisos.Add($"{referencia}: o código existente não pode ser apagado.");
            if (produto.Categoria.Trim().Length > 30)
                avisos.Add($"{referencia}: a categoria aceita no máximo 30 caracteres.");
            if (produto.Marca.Trim().Length > 30)
                avisos.Add($"{referencia}: a marca aceita no máximo 30 caracteres.");
            if (string.IsNullOrWhiteSpace(produto.Unidade))
                avisos.Add($"{referencia}: a unidade é obrigatória.");
            else if (produto.Unidade.Trim().Length > 20)
                avisos.Add($"{referencia}: a unidade aceita no máximo 20 caracteres.");
            // The range is 0 to ValorMaximo inclusive; the message formats the limit with the
            // current culture's currency.
            if (produto.NovoCusto < 0 || produto.NovoCusto > ValorMaximo)
                avisos.Add($"{referencia}: custo deve ficar entre R$ 0,00 e {ValorMaximo:C2}.");
            if (produto.NovoPrecoVenda < 0 || produto.NovoPrecoVenda > ValorMaximo)
                avisos.Add($"{referencia}: preço de venda deve ficar entre R$ 0,00 e {ValorMaximo:C2}.");
        }
        return avisos;
    }

    /// <summary>
    /// Runs one count per product whose code, description or unit changed, returning how many
    /// distinct pending receivables come from sales that include that product. Uses DescricaoAtual,
    /// so each entry names the product as stored before the change. Products with no such
    /// receivables still appear with a count of zero.
    /// </summary>
    public static IReadOnlyList<ImpactoProdutoLote> ObterImpactosHistoricos(
        MySqlConnection conexao,
        IEnumerable<ProdutoPrecoLote> produtos)
    {
        List<ImpactoProdutoLote> impactos = [];
        foreach (ProdutoPrecoLote produto in produtos.Where(p => p.IdentificacaoAlterada))
        {
            using MySqlCommand comando = new(
                """
                SELECT COUNT(DISTINCT cr.id)
                FROM contas_receber cr
                INNER JOIN itens_venda iv ON iv.id_venda = cr.id_venda
                WHERE iv.id_produto = @idProduto
                  AND cr.status = 'Pendente'
                """,
                conexao);
            comando.Parameters.AddWithValue("@idProduto", produto.Id);
            // COUNT returns one row, so the result is a number even when no receivable matches.
            int fiadosPendentes = Convert.ToInt32(comando.ExecuteScalar() ?? 0);
            impactos.Add(new ImpactoProdutoLote(produto.DescricaoAtual, fiadosPendentes));
        }
        return impactos;
    }

    /// <summary>
    /// Returns how many products were written. Validation failures throw with at most the first
    /// five messages, one per line, before any transaction is opened; with no changed rows it
    /// returns 0 without touching the database.
    /// </summary>
    public static int Salvar(
        MySqlConnection conexao,
        IEnumerable<ProdutoPrecoLote> produtos,
        string usuario)
    {
        List<ProdutoPrecoLote> alterados = produtos.Where(p => p.Alterado).ToList();
        IReadOnlyList<string> avisos = Validar(alterados);
        if (avisos.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, avisos.Take(5)));
        if (alterados.Count == 0)
            return 0;

        using MySqlTransaction transacao = conexao.BeginTransaction();
        // A failure on any product rolls back the whole batch, so either all changed rows are
        // saved or none is.
        try
        {
            foreach (ProdutoPrecoLote produto in alterados)
            {
                // Proteção otimista: 2 PCs podem abrir o lote ao mesmo tempo.
                string codigoBanco, descricaoBanco, categoriaBanco, marcaBanco, unidadeBanco;
                decimal custoBanco, vendaBanco;
                // FOR UPDATE locks the row until commit or rollback, so another session cannot
                // change it between this check and the UPDATE.
                using (MySqlCommand conferencia = new(
                    """
                    SELECT IFNULL(codigo_barras, '') AS codigo_barras,
                           descricao,
                           IFNULL(categoria, '') AS categoria,
                           IFNULL(marca, '') AS marca,
                           IFNULL(unidade, 'UN') AS unidade,
                           IFNULL(preco_custo, 0) AS preco_custo,
                           IFNULL(preco_venda, 0) AS preco_venda
                    FROM produtos
                    WHERE id = @id
                    FOR UPDATE
                    """,
                    conexao,
                    transacao))
                {
                    conferencia.Parameters.AddWithValue("@id", produto.Id);
                    using MySqlDataReader leitor = conferencia.ExecuteReader();
                    // A product deleted since the search aborts the batch.
                    if (!leitor.Read())
                        throw new InvalidOperationException($"O produto '{produto.Descricao}' não existe mais.");
                    codigoBanco = leitor["codigo_barras"]?.ToString() ?? string.Empty;
                    descricaoBanco = leitor["descricao"]?.ToString() ?? produto.Descricao;
                    categoriaBanco = leitor["categoria"]?.ToString() ?? string.Empty;
                    marcaBanco = leitor["marca"]?.ToString() ?? string.Empty;
                    unidadeBanco = leitor["unidade"]?.ToString() ?? string.Empty;
                    custoBanco = Math.Round(Convert.ToDecimal(leitor["preco_custo"]), 2);
                    vendaBanco = Math.Round(Convert.ToDecimal(leitor["preco_venda"]), 2);
                }
                // Any difference between the locked row and the snapshot taken at search time
                // means another computer saved first; the batch is aborted rather than overwrite
                // that edit.
                if (!MesmoTexto(codigoBanco, produto.CodigoAtual) ||
                    !MesmoTexto(descricaoBanco, produto.DescricaoAtual) ||
                    !MesmoTexto(categoriaBanco, produto.CategoriaAtual) ||
                    !MesmoTexto(marcaBanco, produto.MarcaAtual) ||
                    !MesmoTexto(unidadeBanco, produto.UnidadeAtual) ||
                    custoBanco != produto.CustoAtual || vendaBanco != produto.PrecoVendaAtual)
                    throw new InvalidOperationException(
                        $"O cadastro de '{descricaoBanco}' foi alterado em outro computador. Pesquise novamente antes de salvar.");

                // Same normalization as ConfirmarSalvamento, so the saved values and the refreshed
                // snapshot match.
                string codigoNormalizado = produto.Codigo.Trim();
                string descricaoNormalizada = produto.Descricao.Trim().ToUpperInvariant();
                string categoriaNormalizada = produto.Categoria.Trim().ToUpperInvariant();
                string marcaNormalizada = produto.Marca.Trim().ToUpperInvariant();
                string unidadeNormalizada = produto.Unidade.Trim().ToUpperInvariant();
                decimal novoCustoNormalizado = Math.Round(produto.NovoCusto, 2, MidpointRounding.AwayFromZero);
                decimal novoPrecoVendaNormalizado = Math.Round(produto.NovoPrecoVenda, 2, MidpointRounding.AwayFromZero);

                // Code uniqueness is checked only for non-empty codes, excluding the product
                // itself, so several products may keep an empty code.
                if (!string.IsNullOrWhiteSpace(codigoNormalizado))
                {
                    using MySqlCommand codigoCmd = new(
                        """
                        SELECT descricao
                        FROM produtos
                        WHERE codigo_barras = @codigo AND id <> @id
                        LIMIT 1
                        """,
                        conexao,
                        transacao);
                    codigoCmd.Parameters.AddWithValue("@codigo", codigoNormalizado);
                    codigoCmd.Parameters.AddWithValue("@id", produto.Id);
                    object? codigoUsado = codigoCmd.ExecuteScalar();
                    if (codigoUsado != null && codigoUsado != DBNull.Value)
                        throw new InvalidOperationException(
                            $"O código '{codigoNormalizado}' já pertence ao produto '{codigoUsado}'.");
                }

                using MySqlCommand atualizar = new(
                    """
                    UPDATE produtos
                    SET codigo_barras = @novoCodigo,
                        descricao = @novaDescricao,
                        categoria = @novaCategoria,
                        marca = @novaMarca,
                        unidade = @novaUnidade,
                        preco_custo = @novoCusto,
                        preco_venda = @novaVenda
                    WHERE id = @id
                    """,
                    conexao,
                    transacao);
                atualizar.Parameters.AddWithValue("@novoCodigo", codigoNormalizado);
                atualizar.Parameters.AddWithValue("@novaDescricao", descricaoNormalizada);
                atualizar.Parameters.AddWithValue("@novaCategoria", categoriaNormalizada);
                atualizar.Parameters.AddWithValue("@novaMarca", marcaNormalizada);
                atualizar.Parameters.AddWithValue("@novaUnidade", unidadeNormalizada);
                atualizar.Parameters.AddWithValue("@novoCusto", novoCustoNormalizado);
                atualizar.Parameters.AddWithValue("@novaVenda", novoPrecoVendaNormalizado);
                atualizar.Parameters.AddWithValue("@id", produto.Id);
                // Anything other than exactly one affected row aborts the batch.
                if (atualizar.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException($"Não foi possível atualizar '{descricaoBanco}'.");

                using MySqlCommand log = new(
                    """
                    INSERT INTO logs_sistema (data_hora, usuario, acao, detalhes, nivel)
                    VALUES (NOW(), @usuario, 'PRECO EM LOTE', @detalhes, 'INFO')
                    """,
                    conexao,
                    transacao);
                // A blank user is logged as "USUARIO".
                log.Parameters.AddWithValue("@usuario", string.IsNullOrWhiteSpace(usuario) ? "USUARIO" : usuario.Trim());
                // The log records previous values read from the locked row next to the new
                // normalized values.
                log.Parameters.AddWithValue(
                    "@detalhes",
                    MontarDetalhesLog(
                        produto.Id,
                        codigoBanco, codigoNormalizado,
                        descricaoBanco, descricaoNormalizada,
                        categoriaBanco, categoriaNormalizada,
                        marcaBanco, marcaNormalizada,
                        unidadeBanco, unidadeNormalizada,
                        custoBanco, novoCustoNormalizado,
                        vendaBanco, novoPrecoVendaNormalizado));
                log.ExecuteNonQuery();
            }

            // Snapshots are refreshed only after commit, so after a rollback the screen still
            // holds the user's edits and their Alterado flags.
            transacao.Commit();
            foreach (ProdutoPrecoLote produto in alterados)
                produto.ConfirmarSalvamento();
            return alterados.Count;
        }
        catch
        {
            // Rollback then rethrow keeps the original exception for the caller.
            transacao.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Builds one line such as "Produto #7 ARROZ | Venda: &lt;old&gt; -&gt; &lt;new&gt;", listing
    /// only fields that differ; prices use the C2 format of the current culture. Case-only text
    /// changes are not listed because MesmoTexto ignores case.
    /// </summary>
    private static string MontarDetalhesLog(
        int id,
        string codigoAnterior, string novoCodigo,
        string descricaoAnterior, string novaDescricao,
        string categoriaAnterior, string novaCategoria,
        string marcaAnterior, string novaMarca,
        string unidadeAnterior, string novaUnidade,
        decimal custoAnterior, decimal novoCusto,
        decimal vendaAnterior, decimal novaVenda)
    {
        List<string> mudancas = [];
        AdicionarMudanca(mudancas, "Código", codigoAnterior, novoCodigo);
        AdicionarMudanca(mudancas, "Descrição", descricaoAnterior, novaDescricao);
        AdicionarMudanca(mudancas, "Categoria", categoriaAnterior, novaCategoria);
        AdicionarMudanca(mudancas, "Marca", marcaAnterior, novaMarca);
        AdicionarMudanca(mudancas, "Unidade", unidadeAnterior, novaUnidade);
        if (custoAnterior != novoCusto)
            mudancas.Add($"Custo: {custoAnterior:C2} -> {novoCusto:C2}");
        if (vendaAnterior != novaVenda)
            mudancas.Add($"Venda: {vendaAnterior:C2} -> {novaVenda:C2}");
        return $"Produto #{id} {descricaoAnterior} | {string.Join(" | ", mudancas)}";
    }

    /// <summary>
    /// Appends "campo: 'old' -&gt; 'new'" only when the texts differ after trimming and ignoring
    /// case.
    /// </summary>
    private static void AdicionarMudanca(List<string> mudancas, string campo, string? anterior, string? atual)
    {
        if (!MesmoTexto(anterior, atual))
            mudancas.Add($"{campo}: '{anterior}' -> '{atual}'");
    }

    /// <summary>
    /// Same rule as ProdutoPrecoLote's comparison, so the concurrency check and Alterado agree on
    /// what counts as equal.
    /// </summary>
    private static bool MesmoTexto(string? primeiro, string? segundo) =>
        string.Equals((primeiro ?? string.Empty).Trim(), (segundo ?? string.Empty).Trim(),
            StringComparison.OrdinalIgnoreCase);
}
