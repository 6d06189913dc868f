/*
 * Keeps per-lot stock balances in MySQL alongside the product's overall stock figure, and records
 * lot movements in estoque_lote_movimentos. GarantirEstrutura creates both tables and must run
 * before the other methods. Registrar is called inside the transaction of a stock change with the
 * stock before and after it. It creates lots for purchases and takes exits from chosen lots or
 * earliest-expiring ones. Returns go back to the lots a sale drew from, and "sem origem" lots
 * absorb any gap between product stock and lot balances. IdentificarSaldo turns stock with no lot
 * code into a named lot, and Listar returns the lots for display.
 */
using System.Data;
using MySqlConnector;
namespace Pdv_2._0.Services;
public static class EstoqueLoteService {
 /// <summary>
 /// Both statements are CREATE TABLE IF NOT EXISTS, so repeated calls leave existing tables and
 /// data untouched.
 /// </summary>
 public static void GarantirEstrutura(MySqlConnection conexao){using var c=new MySqlCommand("""
CREATE TABLE IF NOT EXISTS estoque_lotes (
 id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, produto_id INT NOT NULL,
 fornecedor_id INT NULL, nota VARCHAR(80) NULL, codigo_fornecedor VARCHAR(120) NULL,
 lote VARCHAR(60) NULL, validade DATE NULL, entrada_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
 quantidade_entrada DECIMAL(18,3) NOT NULL, saldo DECIMAL(18,3) NOT NULL,
 custo_unitario DECIMAL(18,6) NULL, origem VARCHAR(40) NOT NULL,
 KEY ix_produto_saldo (produto_id,saldo), KEY ix_fornecedor (fornecedor_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS estoque_lote_movimentos (
 id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, lote_id BIGINT NOT NULL,
 movimento_id BIGINT NOT NULL, quantidade DECIMAL(18,3) NOT NULL,
 id_venda BIGINT NULL, id_item_venda BIGINT NULL,
 KEY ix_lote (lote_id), KEY ix_item (id_item_venda), KEY ix_venda (id_venda)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
""",conexao);c.ExecuteNonQuery();}
 /// <summary>
 /// The sign of atual minus anterior picks the branch: negative is an exit and positive an entry.
 /// All reads and writes use the caller's transaction, so lot changes commit or roll back with the
 /// stock change.
 /// </summary>
 public static void Registrar(MySqlConnection conexao,MySqlTransaction transacao,int produtoId,decimal anterior,
  decimal atual,long movimentoId,long? vendaId,long? itemId,EntradaCompraLote? compra,IReadOnlyList<BaixaLoteVenda>? lotesVenda,string tipo){
  using var comandoControle=new MySqlCommand("SELECT controla_lote_validade FROM produtos WHERE id=@p",conexao,transacao);
  comandoControle.Parameters.AddWithValue("@p",produtoId);
  // A missing product makes ExecuteScalar return null, which Convert.ToBoolean turns into false,
  // so the product is treated as not controlled.
  bool controlado=Convert.ToBoolean(comandoControle.ExecuteScalar());
  // Only these two types restrict automatic consumption to identified, in-date lots.
  bool baixaValida=tipo=="SAIDA_VENDA" || tipo=="SAIDA_RETIRADA_CREDITO";
  decimal variacao=atual-anterior;
  if(controlado && variacao>0){
   // An increase with no purchase but tied to a sale or sale item is a return; it is exempt
   // because quantities go back to the lots the sale used.
   bool retorno=compra is null && (itemId.HasValue || vendaId.HasValue);
   var lotesEntrada=compra?.Lotes
    ?? (compra is null ? Array.Empty<ParcelaLote>() : new[]{new ParcelaLote(compra.Lote,compra.Validade,compra.Quantidade)});
   // For example, a controlled product going from 10 to 15 fails if there is no purchase, if the
   // purchase is only 3, or if any parcel lacks a lot code or validade.
   if(!retorno && (compra is null || compra.Quantidade<variacao || lotesEntrada.Count==0 ||
    lotesEntrada.Any(l=>string.IsNullOrWhiteSpace(l.Lote) || l.Validade is null)))
    throw new InvalidOperationException("Este produto exige lote e validade em toda a quantidade que entra no estoque.");
  }
  using var comandoSaldo=new MySqlCommand("SELECT COALESCE(SUM(saldo),0) FROM estoque_lotes WHERE produto_id=@p",conexao,transacao);
  comandoSaldo.Parameters.AddWithValue("@p",produtoId);
  // A nonzero difference means stock exists outside any lot. For example, anterior 12 with lots
  // summing 10 creates a SALDO_ANTERIOR lot of 2, which is negative if lots exceed stock. This lot
  // gets no movement row.
  decimal lotesAnteriores=anterior-Convert.ToDecimal(comandoSaldo.ExecuteScalar());
  if(lotesAnteriores!=0)Criar(conexao,transacao,produtoId,lotesAnteriores,"SALDO_ANTERIOR",null);
  if(compra is not null){
   if(compra.Quantidade<=0 || compra.Custo<0)throw new InvalidOperationException("A compra precisa ter quantidade positiva e custo não negativo.");
   var lotesParciais=compra.Lotes ?? new[]{new ParcelaLote(compra.Lote,compra.Validade,compra.Quantidade)};
   // The sum is compared exactly: a purchase of 10 split 6+4 passes, but 6+3 throws.
   if(lotesParciais.Count==0 || lotesParciais.Any(p=>p.Quantidade<=0) || lotesParciais.Sum(p=>p.Quantidade)!=compra.Quantidade)
    throw new InvalidOperationException("A soma das quantidades dos lotes deve ser igual à quantidade da compra.");
   foreach(var parcial in lotesParciais){
    // The with-expression keeps the purchase's supplier, note and cost and swaps in this parcel's
    // lot, validade and quantity.
    var loteCompra=compra with{Lote=parcial.Lote,Validade=parcial.Validade,Quantidade=parcial.Quantidade};
    var origemCompra=compra.FornecedorId is null ? "ENTRADA_MANUAL" : "COMPRA";
    long loteCriado=Criar(conexao,transacao,produtoId,parcial.Quantidade,origemCompra,loteCompra);
    RegistrarAlocacao(conexao,transacao,loteCriado,movimentoId,parcial.Quantidade,null,null);
   }
   // Whatever the purchase did not explain is handled below. If variacao is 5 and the purchase is
   // 8, the remaining -3 is taken as an exit.
   variacao-=compra.Quantidade;
  }
  if(variacao<0){
   decimal saida=-variacao;
   if(lotesVenda is not null){
    if(lotesVenda.Sum(l=>l.Quantidade)!=saida || lotesVenda.Any(l=>l.Quantidade<=0))
     throw new InvalidOperationException("As quantidades dos lotes não conferem com a quantidade vendida.");
    // With no sale id the chosen lots are being discarded and must be expired. For a sale they
    // must be in date, or undated when the product is not controlled. Controlled products also
    // need a non-blank lot code.
    bool descarte=vendaId is null;
    // Rows are locked in ascending id order, so concurrent calls take the locks in the same order.
    foreach(var lote in lotesVenda.OrderBy(l=>l.Id)){
     using var comando=new MySqlCommand("""
SELECT saldo FROM estoque_lotes
WHERE id=@l AND produto_id=@p AND
 ((@descarte=1 AND validade<CURRENT_DATE()) OR (@descarte=0 AND
  ((@controle=0 AND validade IS NULL) OR validade>=CURRENT_DATE()) AND
  (@controle=0 OR NULLIF(TRIM(lote), '') IS NOT NULL))) FOR UPDATE
""",conexao,transacao);
     comando.Parameters.AddWithValue("@l",lote.Id); comando.Parameters.AddWithValue("@p",produtoId);
     comando.Parameters.AddWithValue("@descarte",descarte); comando.Parameters.AddWithValue("@controle",controlado);
     // A lot of another product, or one failing the validity filter, returns no row and therefore
     // throws. FOR UPDATE holds the balance until commit.
     if(comando.ExecuteScalar() is not decimal saldoLote || saldoLote<lote.Quantidade)
      throw new InvalidOperationException("O saldo ou a validade do lote selecionado mudou. Confira o lote e tente novamente.");
     AlterarSaldo(conexao,transacao,lote.Id,-lote.Quantidade,movimentoId,vendaId,itemId);
    }
    // The sum check above guarantees the chosen lots cover the whole exit, so the automatic path
    // is skipped.
    return;
   }
   // Dated lots come first, earliest validade first, because false sorts before true. Undated lots
   // follow, then entry time and id break ties.
   using var comandoLotes=new MySqlCommand("""
SELECT id,saldo FROM estoque_lotes WHERE produto_id=@p AND saldo>0
AND (@somenteValidos=0 OR (NULLIF(TRIM(lote), '') IS NOT NULL AND validade>=CURRENT_DATE()))
ORDER BY validade IS NULL,validade,entrada_em,id FOR UPDATE
""",conexao,transacao);
   comandoLotes.Parameters.AddWithValue("@p",produtoId);
   comandoLotes.Parameters.AddWithValue("@somenteValidos",controlado && baixaValida);
   var lotes=new List<(long Id,decimal Saldo)>();
   // Rows are buffered and the reader is closed first, because the connection cannot run the
   // updates while a reader is open.
   using(var leitor=comandoLotes.ExecuteReader())
    while(leitor.Read())lotes.Add((leitor.GetInt64(0),leitor.GetDecimal(1)));
   // For example, an exit of 7 against lots of 5 and 4 takes 5, then 2, and stops.
   foreach(var lote in lotes){var baixa=Math.Min(saida,lote.Saldo);AlterarSaldo(conexao,transacao,lote.Id,-baixa,movimentoId,vendaId,itemId);saida-=baixa;if(saida==0)break;}
   if(saida>0){
    if(controlado && baixaValida)throw new InvalidOperationException("Saldo insuficiente em lotes identificados e dentro da validade.");
    // An uncovered shortfall becomes a lot with negative saldo, so lot balances still sum to
    // product stock.
    long semOrigem=Criar(conexao,transacao,produtoId,-saida,"SAIDA_SEM_ORIGEM",null);
    RegistrarAlocacao(conexao,transacao,semOrigem,movimentoId,-saida,vendaId,itemId);
   }
  } else if(variacao>0){
   decimal entrada=variacao;
   // Net movements per lot for this item, or for the whole sale when itemId is null, that are
   // still negative are quantities not yet returned. Higher lot ids are refilled first.
   if(compra is null && (itemId.HasValue || vendaId.HasValue)){
    using var cancelamentos=new MySqlCommand("""
SELECT m.lote_id,-SUM(m.quantidade) AS pendente
FROM estoque_lote_movimentos m JOIN estoque_lotes l ON l.id=m.lote_id
WHERE l.produto_id=@p AND ((@item IS NOT NULL AND m.id_item_venda=@item)
 OR (@item IS NULL AND m.id_venda=@venda))
GROUP BY m.lote_id HAVING SUM(m.quantidade)<0 ORDER BY m.lote_id DESC
""",conexao,transacao);
    cancelamentos.Parameters.AddWithValue("@p",produtoId);
    cancelamentos.Parameters.AddWithValue("@item",(object?)itemId ?? DBNull.Value);
    cancelamentos.Parameters.AddWithValue("@venda",(object?)vendaId ?? DBNull.Value);
    var retorno=new List<(long LoteId,decimal Pendente)>();
    using(var leitor=cancelamentos.ExecuteReader())
     while(leitor.Read())retorno.Add((leitor.GetInt64(0),leitor.GetDecimal(1)));
    foreach(var item in retorno){
     // Returning 3 when lot 9 is pending 2 and lot 7 is pending 4 puts 2 back in lot 9 and 1 in
     // lot 7. The positive movement rows shrink what later returns find pending.
     decimal quantidade=Math.Min(entrada,item.Pendente);
     AlterarSaldo(conexao,transacao,item.LoteId,quantidade,movimentoId,vendaId,itemId);
     entrada-=quantidade; if(entrada==0) break;
    }
   }
   if(entrada>0){
    // Any entry not matched to an earlier sale lands in a lot with no lot code or validade.
    long loteSemOrigem=Criar(conexao,transacao,produtoId,entrada,"ENTRADA_SEM_ORIGEM",null);
    RegistrarAlocacao(conexao,transacao,loteSemOrigem,movimentoId,entrada,vendaId,itemId);
   }
  }
 }
 /// <summary>
 /// Moves quantity from unidentified stock into a new lot with the given code and validade. It
 /// returns the product stock read at the start, which this method does not change.
 /// </summary>
 public static decimal IdentificarSaldo(MySqlConnection conexao,MySqlTransaction transacao,int produtoId,
  decimal quantidade,string lote,DateTime validade,string motivo){
  using var comandoProduto=new MySqlCommand("SELECT estoque FROM produtos WHERE id=@p FOR UPDATE",conexao,transacao);
  comandoProduto.Parameters.AddWithValue("@p",produtoId);
  object? valor=comandoProduto.ExecuteScalar(); if(valor is null or DBNull)throw new InvalidOperationException("Produto não encontrado.");
  decimal estoqueProduto=Convert.ToDecimal(valor);
  // The third column is true when the lot code is blank. ORDER BY id drains the oldest unnamed
  // lots first.
  using var comandoLotes=new MySqlCommand("""
SELECT id, saldo, NULLIF(TRIM(lote), '') IS NULL
FROM estoque_lotes WHERE produto_id=@p ORDER BY id FOR UPDATE
""",conexao,transacao);
  comandoLotes.Parameters.AddWithValue("@p",produtoId);
  var identificaveis=new List<(long Id,decimal Saldo)>();
  decimal registrado=0,comIdentificacao=0;
  using(var leitor=comandoLotes.ExecuteReader())
   while(leitor.Read()){
    decimal saldo=leitor.GetDecimal(1); registrado+=saldo;
    if(!leitor.GetBoolean(2))comIdentificacao+=Math.Max(0,saldo);
    else if(saldo>0)identificaveis.Add((leitor.GetInt64(0),saldo));
   }
  decimal diferenca=Math.Max(0,estoqueProduto-registrado);
  // Unidentified stock is stock not covered by lots plus positive unnamed lots, capped by stock
  // minus named lots. For example, stock 20 with a named lot of 8 and an unnamed lot of 5 gives
  // registrado 13, diferenca 7 and pendente min(12, 12) = 12.
  decimal pendente=Math.Min(estoqueProduto-comIdentificacao,diferenca+identificaveis.Sum(l=>l.Saldo));
  if(quantidade<=0 || quantidade>pendente)
   throw new InvalidOperationException($"Saldo sem lote disponível para identificação: {Math.Max(0,pendente):0.###}.");
  decimal restante=quantidade;
  // Unnamed lots are debited first, and any remainder comes from the uncovered difference, which
  // has no row to debit. These updates write no movement rows.
  foreach(var semLote in identificaveis){
   decimal baixa=Math.Min(restante,semLote.Saldo);
   using var baixar=new MySqlCommand("UPDATE estoque_lotes SET saldo=saldo-@q WHERE id=@id",conexao,transacao);
   baixar.Parameters.AddWithValue("@q",baixa); baixar.Parameters.AddWithValue("@id",semLote.Id); baixar.ExecuteNonQuery();
    restante-=baixa; if(restante==0)break;
  }
  // The new lot holds the full quantity, so the lot total rises only by the part taken from the
  // uncovered difference.
  long loteCriado=Criar(conexao,transacao,produtoId,quantidade,"IDENTIFICACAO_SALDO",
   new EntradaCompraLote(null,"","",quantidade,null,lote,validade));
  using var log=new MySqlCommand("INSERT INTO logs_sistema (data_hora,usuario,acao,detalhes,nivel)\n" +
   "VALUES (NOW(),@u,'IDENTIFICACAO_SALDO_LOTE',@d,'INFO')",conexao,transacao);
  log.Parameters.AddWithValue("@u",Sessao.NomeUsuario);
  log.Parameters.AddWithValue("@d",$"Produto {produtoId} | Lote {lote} (ID {loteCriado}) | Validade {validade:dd/MM/yyyy} | Quantidade {quantidade:0.###} | Motivo: {motivo}");
  log.ExecuteNonQuery(); return estoqueProduto;
 }
 /// <summary>
 /// The quantity is written as both quantidade_entrada and saldo. Without a purchase, supplier,
 /// note, lot, validade and cost stay NULL, and validade is stored without its time.
 /// </summary>
 private static long Criar(MySqlConnection conexao,MySqlTransaction transacao,int produtoId,decimal quantidade,string origem,EntradaCompraLote? compra){
  using var comando=new MySqlCommand("INSERT INTO estoque_lotes\n(produto_id,fornecedor_id,nota,codigo_fornecedor,lote,validade,quantidade_entrada,saldo,custo_unitario,origem)\nVALUES (@p,@f,@n,@cod,@l,@v,@q,@q,@c,@o)",conexao,transacao);
  comando.Parameters.AddWithValue("@p",produtoId);comando.Parameters.AddWithValue("@f",(object?)compra?.FornecedorId ?? DBNull.Value);
  comando.Parameters.AddWithValue("@n",(object?)compra?.Nota ?? DBNull.Value);comando.Parameters.AddWithValue("@cod",(object?)compra?.CodigoFornecedor ?? DBNull.Value);
  comando.Parameters.AddWithValue("@l",(object?)compra?.Lote ?? DBNull.Value);comando.Parameters.AddWithValue("@v",(object?)compra?.Validade?.Date ?? DBNull.Value);
  comando.Parameters.AddWithValue("@q",quantidade);comando.Parameters.AddWithValue("@c",(object?)compra?.Custo ?? DBNull.Value);
  comando.Parameters.AddWithValue("@o",origem);comando.ExecuteNonQuery();return comando.LastInsertedId;
 }
 /// <summary>
 /// The same signed amount updates saldo and is written as a movement, which keeps per-lot movement
 /// sums in line with balance changes. The return query depends on that.
 /// </summary>
 private static void AlterarSaldo(MySqlConnection conexao,MySqlTransaction transacao,long loteId,decimal quantidade,long movimentoId,long? vendaId,long? itemId){
  using var atualizar=new MySqlCommand("UPDATE estoque_lotes SET saldo=saldo+@q WHERE id=@id",conexao,transacao);
  atualizar.Parameters.AddWithValue("@q",quantidade);atualizar.Parameters.AddWithValue("@id",loteId);atualizar.ExecuteNonQuery();
  RegistrarAlocacao(conexao,transacao,loteId,movimentoId,quantidade,vendaId,itemId);
 }
 /// <summary>
 /// Each row links a lot to the stock movement and, when given, to the sale and sale item. Negative
 /// quantities are exits.
 /// </summary>
 private static void RegistrarAlocacao(MySqlConnection conexao,MySqlTransaction transacao,long loteId,
  long movimentoId,decimal quantidade,long? vendaId,long? itemId){
  using var comando=new MySqlCommand("INSERT INTO estoque_lote_movimentos\n(lote_id,movimento_id,quantidade,id_venda,id_item_venda) VALUES (@l,@m,@q,@v,@i)",conexao,transacao);
  comando.Parameters.AddWithValue("@l",loteId);comando.Parameters.AddWithValue("@m",movimentoId);comando.Parameters.AddWithValue("@q",quantidade);
  comando.Parameters.AddWithValue("@v",(object?)vendaId ?? DBNull.Value);comando.Parameters.AddWithValue("@i",(object?)itemId ?? DBNull.Value);comando.ExecuteNonQuery();
 }
 /// <summary>
 /// Lots with zero balance sort last and the rest earliest validade first. Origin codes not listed
 /// show as Entrada / ajuste.
 /// </summary>
 public static DataTable Listar(MySqlConnection conexao,int produtoId,decimal? estoqueAtual=null){
  using var comando=new MySqlCommand("""
SELECT l.id,l.entrada_em,COALESCE(f.nome,'Origem não identificada') fornecedor,
l.nota,l.lote,l.validade,l.quantidade_entrada,l.saldo,l.custo_unitario,
CASE l.origem WHEN 'COMPRA' THEN 'Compra' WHEN 'SALDO_ANTERIOR' THEN 'Saldo anterior'
WHEN 'SAIDA_SEM_ORIGEM' THEN 'Saída sem estoque' ELSE 'Entrada / ajuste' END origem
FROM estoque_lotes l LEFT JOIN fornecedores f ON f.id=l.fornecedor_id WHERE l.produto_id=@p
ORDER BY l.saldo=0,l.validade IS NULL,l.validade,l.entrada_em,l.id
""",conexao);comando.Parameters.AddWithValue("@p",produtoId);
  var tabela=new DataTable();
  using var leitor=comando.ExecuteReader();
  tabela.Load(leitor);
  if(estoqueAtual is not null){
   decimal somaLotes=tabela.AsEnumerable().Sum(row=>row.Field<decimal>("saldo"));
   if(estoqueAtual.Value!=somaLotes){
    // The columns are rebuilt by name and type only, so the appended row can leave id, dates and
    // other fields empty.
    var resultado=new DataTable();
    foreach(DataColumn coluna in tabela.Columns) resultado.Columns.Add(coluna.ColumnName,coluna.DataType);
    foreach(DataRow linha in tabela.Rows) resultado.Rows.Add(linha.ItemArray);
    var saldo=resultado.NewRow();
    saldo["fornecedor"]="Origem não identificada";
    saldo["origem"]="Saldo anterior";
    // For example, estoqueAtual 15 with lots summing 12 appends a row of 3.
    saldo["quantidade_entrada"]=estoqueAtual.Value-somaLotes;
    saldo["saldo"]=estoqueAtual.Value-somaLotes;
    resultado.Rows.Add(saldo);
    return resultado;
   }
  }
  return tabela;
 }
}
