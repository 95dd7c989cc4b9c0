/*
 * Handles the point-of-sale cash register in SQL Server: it looks up open register sessions and
 * their movements, builds the closing summary, checks and then undoes the receipt of a sale,
 * records sale receipts with their payment forms, coupons and invoices, opens and closes
 * registers, and posts manual entries. Read-only queries go through fnBanco.execute with the
 * database name, while writes open a SqlConnection from Conexao.ConnectionString and run several
 * commands under one SqlTransaction that is committed only after every step has run.
 * TestaCancelamentoVenda is meant to run before CancelaRecebimentoVenda; the
 * RetornoTesteCancelamento it returns decides whether the coupon is voided or a cancelling invoice
 * is generated. The receipt methods can reuse a caller's connection and transaction, and they run
 * external notifications after the commit. Many write methods report failure as a returned message
 * string, with an empty string meaning success, rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using wsCaixa.Integracoes;
using wsCaixa.Dto;
using static wsCaixa.Banco.GeneraliSIS;
using Functions.Code;
using System.Linq;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Declares no fields, so an instance carries no state between calls; each method either builds
    /// its own connection or works on the connection and transaction passed to it.
    /// </summary>
    public class Caixa_ADO
    {

        /// <summary>
        /// Returns the newest unclosed session of one operator in one branch. When no session is
        /// open, the Caixa comes back with none of its fields set by this method, so callers must
        /// test IdCaixa or another field rather than null.
        /// </summary>
        public Caixa ConsultaCaixaAberto(string stNomeBanco, int idFilial, int idUsuarioCaixa)
        {
            Caixa retorno = new Caixa();

            DataTable dtMovimento = fnBanco.execute(string.Format(@"select top 1 tbCaixaFechamento_id, isnull(tbCaixafechamento_SaldoInicial,0) tbCaixafechamento_SaldoInicial, tbCaixaFechamento_Data 
                                                                  from tbcaixafechamento where tbfiliais_id = {0} and tbCaixaOperador_id = {1} 
                                                                  and tbCaixaFechamento_Fechado = 0 order by tbCaixaFechamento_id desc", idFilial, idUsuarioCaixa), stNomeBanco);

            // The null test covers fnBanco.execute handing back no table at all, and the row count
            // covers an operator with no open session; both leave the empty Caixa as the result.
            if (dtMovimento != null && dtMovimento.Rows.Count > 0)
            {
                retorno.IdCaixa = Convert.ToInt32(dtMovimento.Rows[0]["tbCaixaFechamento_id"]);
                retorno.IdFilial = idFilial;
                // Branch and operator are copied from the arguments rather than read back, since
                // the query already filtered on exactly these two values.
                retorno.IdOperador = idUsuarioCaixa;
                retorno.SaldoInicial = Convert.ToDouble(dtMovimento.Rows[0]["tbCaixafechamento_SaldoInicial"]);
                retorno.DataMovimento = Convert.ToDateTime(dtMovimento.Rows[0]["tbCaixaFechamento_Data"]);
            }

            return retorno;
        }

        /// <summary>
        /// True when any unclosed session exists in the branch, whatever operator owns it. The
        /// branch id arrives as text and is compared as a quoted literal, so SQL Server converts it
        /// to the column type.
        /// </summary>
        public bool ConsultaCaixaFilialAberto(string stNomeBanco, string idFilial)
        {
            // A null id becomes an empty string, and each single quote is doubled so the value
            // stays inside the quoted literal of the query.
            string stIdFilial = (idFilial ?? String.Empty).Replace("'", "''");
            DataTable dtMovimento = fnBanco.execute(string.Format(@"select top 1 tbCaixaFechamento_id from tbcaixafechamento where tbfiliais_id = '{0}' and tbCaixaFechamento_Fechado = 0", stIdFilial), stNomeBanco);

            if (dtMovimento != null && dtMovimento.Rows.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when the operator has an unclosed session in any branch. Unlike the two queries
        /// above, isnull treats a NULL closed flag as open, so rows with no flag also count here.
        /// </summary>
        public bool ConsultaCaixaOperadorAberto(string stNomeBanco, int idUsuarioCaixa)
        {
            DataTable dtMovimento = fnBanco.execute(string.Format(@"select * from tbcaixafechamento where isnull(tbCaixaFechamento_Fechado,0) = 0 and tbCaixaOperador_id = {0}", idUsuarioCaixa), stNomeBanco);

            if (dtMovimento != null && dtMovimento.Rows.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the grid rows for the operator's open session, excluding sangria movements,
        /// ordered by movement id. An empty result comes back as null rather than as an empty
        /// table, so callers must test for null.
        /// </summary>
        public DataTable ConsultaMovimentoCaixa(string stNomeBanco, int idUsuarioCaixa)
        {
            // Status is 'Estorno' for a reversed movement and otherwise credit for operation type
            // 1 and debit for anything else. The fiscal column reports the ECF flag first and
            // otherwise whether a linked sale has an invoice. Card history comes from correlated
            // subqueries, so several card rows make one line: with three rows, first card "X",
            // authorization "7" and NSU "9" it reads "Cartão: X 3x | AUT: 7/NSU: 9". idVenda holds
            // the sale id only for a non-TEF, unreturned, unreversed movement (NULL TEF counts as
            // 1), otherwise 0. DISTINCT removes rows repeated by the cheque and sale joins.
            DataTable dtMovimento = fnBanco.execute(String.Format(@"  select Distinct
                                                                    tbCaixaMovimento.tbCaixaMovimento_id as id,
                                                                    case when tbCaixaMovimento.tbCaixaMovimento_Estornado = 1 then 'Estorno' 
                                                                        else
                                                                        case when tbCaixaOperacoes.tbCaixaOperacoes_tipo  = 1  then 'Crédito' 
                                                                                else 'Débito'
                                                                        end
                                                                    end as [status],
                                                                    case when tbCaixaMovimento_ECF = 1 then 'Emitido ECF'
                                                                        when exists(Select tbPedidovenda.tbPedidoVenda_id from tbPedidoVenda
                                                                                            inner join tbPedidoVendaCaixa on tbPedidoVendaCaixa.tbPedidoVenda_id=tbPedidoVenda.tbPedidoVenda_id
                                                                                    where tbPedidoVendaCaixa.tbCaixaMovimento_id=tbCaixaMovimento.tbCaixaMovimento_id and
                                                                                            tbPedidoVenda.tbNotaFiscal_id is not null) Then 'Gerada NF'
                                                                        else
                                                                        'Não Emitiu'
                                                                    end as [emitidoDocFiscal],
                                                                    tbCaixaOperacoes.tbCaixaOperacoes_descricao as [operacao],
                                                                    tbCaixaMovimento_Documento as [documento],
                                                                    tbCaixaMovimento_valor as [valor],
                                                                    tbCaixaFormas.tbCaixaFormas_Descricao as [forma],
                                                                    case when tbCaixaCheques.tbCaixaCheques_cheque is not null then 'CH :' + convert(varchar(10),tbCaixaCheques.tbCaixaCheques_cheque) + ' Banco: ' +
                                                                                                                                            convert(varchar(20),tbCaixaCheques.tbCaixaCheques_banco) + ' Ag.: ' +
                                                                                                                                            convert(varchar(20),tbCaixaCheques.tbCaixaCheques_agencia)  + ' Bom Para.: ' + convert(varchar(20),tbCaixaCheques.tbCaixaCheques_bompara,3)
                                                                         when exists(Select tbCaixaCCredito.tbCaixaCCredito_id from tbCaixaCCredito 
                                                                                                  where tbCaixaCCredito.tbCaixaMovimento_id=tbCaixaMovimento.tbCaixaMovimento_id)
                                                                              Then 'Cartão: ' + (select top 1 tbCartoes.tbCartoes_descricao from tbCaixaCCredito 
                                                                                                  inner join tbCartoes on tbCartoes.tbCartoes_id=tbCaixaCCredito.tbCartoes_id
                                                                                                  where tbCaixaCCredito.tbCaixaMovimento_id=tbCaixaMovimento.tbCaixaMovimento_id)
                                                                                  + ' ' +
                                                                                  convert( varchar(4), (Select count(*) from tbCaixaCCredito where tbCaixaCCredito.tbCaixaMovimento_id=tbCaixaMovimento.tbCaixaMovimento_id))+ 'x'
                                                                                  + ' ' +
                                                                                  isnull( (select top 1 '| AUT: '+tbCaixaCCredito.tbCaixaCCredito_Autorizacao from tbCaixaCCredito 
                                                                                                  where tbCaixaCCredito.tbCaixaMovimento_id=tbCaixaMovimento.tbCaixaMovimento_id), '')
                                                                                  +
                                                                                  isnull( (select top 1 '/NSU: '+ tbCaixaCCredito.tbCaixaCCredito_NSUTEF from tbCaixaCCredito 
                                                                                                  where tbCaixaCCredito.tbCaixaMovimento_id=tbCaixaMovimento.tbCaixaMovimento_id), '')
	                                                                      else tbCaixaMovimento_historico
		                              
                                                                    end as [historico],
                                                                    tbCaixaOperacoes.tbCaixaOperacoes_cor as cor,
                                                                    case when isnull(tbCaixaOperacoes.tbCaixaOperacoes_Manual,0) = 1 Then 'Sim' else 'Não' end AS manual,
                                                                    tbCaixaMovimento.tbCaixaMovimento_TEF As TEFTag,
                                                                    Case when (isnull(tbCaixaMovimento.tbCaixaMovimento_TEF,1) = 0) and
                                                                            ((Select top 1 tbPedidoDevolucao.tbPedidoVenda_id From tbPedidoDevolucao Where (tbPedidoDevolucao.tbPedidoVenda_id = tbPedidoVendaCaixa.tbPedidoVenda_id)) is null) and
                                                                            (isnull(tbCaixaMovimento.tbCaixaMovimento_Estornado,0) <> 1) then tbPedidoVendaCaixa.tbPedidoVenda_id else
                                                                            0
                                                                    end As idVenda,
                                                                    tbpedidovenda.tbPedidoVenda_Pedido as numPedido
                                                                    from   tbCaixaFechamento 
                                                                    inner join tbCaixaMovimento on tbCaixaMovimento.tbCaixaFechamento_id=tbCaixaFechamento.tbCaixaFechamento_id
                                                                    inner join tbCaixaOperacoes on tbCaixaOperacoes.tbCaixaOperacoes_id = tbCaixaMovimento.tbCaixaOperacoes_id
                                                                    left join tbCaixaFormas on tbCaixaFormas.tbCaixaFormas_id = tbCaixaMovimento.tbCaixaFormas_id
                                                                    left join tbCaixaCheques on tbCaixaCheques.tbCaixaMovimento_id = tbCaixaMovimento.tbCaixaMovimento_id
                                                                    --left join tbCaixaCCredito on tbCaixaCCredito.tbCaixaMovimento_id = tbCaixaMovimento.tbCaixaMovimento_id      
                                                                    --left join tbcartoes on tbcartoes.tbCartoes_id=tbCaixaCCredito.tbCartoes_id
                                                                    left outer join tbPedidoVendaCaixa on (tbPedidoVendaCaixa.tbCaixaMovimento_id = tbCaixaMovimento.tbCaixaMovimento_id)
                                                                    left outer join tbpedidovenda on tbpedidovenda.tbPedidoVenda_id = tbPedidoVendaCaixa.tbPedidoVenda_id
                                                                    where  tbCaixafechamento.tbCaixaOperador_id={0} 
                                                                          and tbCaixaMovimento.tbCaixaMovimento_Sangria = 0
                                                                          and tbCaixaFechamento.tbCaixaFechamento_Fechado = 0
                                                                          order by tbcaixamovimento.tbcaixamovimento_id", idUsuarioCaixa), stNomeBanco);

            // Keeping null for "no movements" is part of the contract; returning the empty table
            // instead would change what callers see.
            if (dtMovimento != null && dtMovimento.Rows.Count > 0)
            {
                return dtMovimento;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Builds the closing summary of the operator's open session in a branch as a list of
        /// (description, value) pairs; the list is empty when the query fails or returns nothing.
        /// </summary>
        public List<FechamentoCaixa> ConsultaFechamentoCaixa(string stNomeBanco, int idUsuarioCaixa, int idFilial)
        {
            List<FechamentoCaixa> retorno = new List<FechamentoCaixa>();

            // The script fills a table variable in order: previous balance, net cash, cash total,
            // then one row per non-cash payment form. Type 0 operations count as negative and
            // reversed movements are skipped. Example: opening balance 100, cash sales of 50 and a
            // cash debit of 20 give 'Entrada Dinheiro Caixa' 30 and 'Total Dinheiro' 130. The
            // opening balance is looked up by operator only, while the sums also filter on the
            // branch. Values are inserted through convert to varchar and stored back into the
            // float column.
            DataTable dtMovimento = fnBanco.execute(String.Format(@"declare @Filial int = {0}
                                                                declare @Caixa Int = {1}
                                                                declare @caixaResp table([Movimento] varchar(300) ,[Valor] float)

                                                                declare @forma varchar(300),
                                                                        @dinheiro money,
                                                                        @valor money,
                                                                        @SaldoCaixa Money,
                                                                        @IDFechamento Bigint,
                                                                        @DTCaixa Datetime

                                                                    select @dtCaixa=tbCaixaFechamento.tbCaixaFechamento_Data,
                                                                            @IDFechamento = tbCaixaFechamento.tbCaixaFechamento_id,
                                                                            @SaldoCaixa   = isnull(tbCaixaFechamento_SaldoInicial,0)
                                                                    from   tbCaixaFechamento
                                                                    where  tbCaixaOperador_id = @Caixa and
                                                                            tbCaixaFechamento_Fechado = 0

                                                                    Set @SaldoCaixa = Isnull(@SaldoCaixa,0)

                                                                    insert into @caixaResp([Movimento],[Valor])
                                                                    values('Saldo Caixa Anterior',convert(varchar(30),@SaldoCaixa))

                                                                    Select @dinheiro =
                                                                        sum(case when tbCaixaOperacoes.tbCaixaOperacoes_tipo=0
                                                                                Then tbcaixaMovimento.tbCaixaMovimento_valor*-1
                                                                                else tbcaixaMovimento.tbCaixaMovimento_valor end)
                                                                    from tbCaixaMovimento
                                                                        inner join tbCaixaFormas on tbcaixaformas.tbCaixaFormas_id=tbCaixaMovimento.tbCaixaFormas_id
                                                                        inner join tbCaixaOperacoes on tbCaixaOperacoes.tbCaixaOperacoes_id=tbCaixaMovimento.tbCaixaOperacoes_id
                                                                        inner join tbCaixaFechamento on tbCaixaFechamento.tbCaixaFechamento_id=tbCaixaMovimento.tbCaixaFechamento_id
                                                                                and tbCaixaFechamento.tbFiliais_id=@Filial
                                                                                and tbCaixaFechamento.tbCaixaOperador_id=@Caixa
                                                                                and tbCaixaFechamento.tbCaixaFechamento_Fechado=0
                                                                    where tbCaixaMovimento.tbCaixaMovimento_Estornado = 0 and
                                                                    tbcaixaformas.tbCaixaFormas_Dinheiro = 1
                                                                    group by tbcaixaformas.tbCaixaFormas_Dinheiro

                                                                    set @dinheiro = isnull(@dinheiro, 0)

                                                                    insert into @caixaResp([Movimento],[Valor])
                                                                    values('Entrada Dinheiro Caixa',convert(varchar(30),@dinheiro))

                                                                    insert into @caixaResp([Movimento],[Valor])
                                                                    values('Total Dinheiro',convert(varchar(30),@dinheiro+@SaldoCaixa))

                                                                    declare itens cursor for
                                                                    Select tbCaixaFormas.tbCaixaFormas_Descricao as [Forma de Pagamento],
                                                                        sum(case when tbCaixaOperacoes.tbCaixaOperacoes_tipo=0
                                                                                Then tbcaixaMovimento.tbCaixaMovimento_valor*-1
                                                                                else tbcaixaMovimento.tbCaixaMovimento_valor end) as [Valor Movimento]
                                                                    from tbCaixaMovimento
                                                                        inner join tbCaixaFormas on tbcaixaformas.tbCaixaFormas_id=tbCaixaMovimento.tbCaixaFormas_id
                                                                        inner join tbCaixaOperacoes on tbCaixaOperacoes.tbCaixaOperacoes_id=tbCaixaMovimento.tbCaixaOperacoes_id
                                                                        inner join tbCaixaFechamento on tbCaixaFechamento.tbCaixaFechamento_id=tbCaixaMovimento.tbCaixaFechamento_id
                                                                                and tbCaixaFechamento.tbFiliais_id=@Filial
                                                                                and tbCaixaFechamento.tbCaixaOperador_id=@Caixa
                                                                                and tbCaixaFechamento.tbCaixaFechamento_Fechado=0
                                                                    where tbCaixaMovimento.tbCaixaMovimento_Estornado = 0 and
                                                                    tbcaixaformas.tbCaixaFormas_Dinheiro = 0
                                                                    group by tbCaixaFormas.tbCaixaFormas_Descricao

                                                                    open itens
                                                                    fetch next from itens into @forma,@valor
                                                                    while (@@FETCH_STATUS = 0) begin
                                                                            insert into @caixaResp([Movimento],[Valor])
                                                                            values(@forma,@valor)
                                                                            fetch next from itens into @forma,@valor
                                                                    end
                                                                    close itens
                                                                    deallocate itens
   
                                                                select * from @caixaResp", idFilial, idUsuarioCaixa), stNomeBanco);

            if (dtMovimento != null && dtMovimento.Rows.Count > 0)
            {
                // Each row of the table variable becomes one FechamentoCaixa, in the order the
                // final select returns them.
                foreach (DataRow row in dtMovimento.Rows)
                {
                    FechamentoCaixa item = new FechamentoCaixa();
                    item.stDescricaoMovimento = row["Movimento"].ToString();
                    item.dbValorMovimento = Convert.ToDouble(row["Valor"]);
                    retorno.Add(item);
                }
            }

            return retorno;
        }

        /// <summary>
        /// Lists operations that are both manual and active; isnull makes a NULL flag count as 0,
        /// so only rows with both flags explicitly 1 are offered.
        /// </summary>
        public List<RegistrosManuais> ConsultaOperacoesCaixaManuais(string stNomeBanco)
        {
            List<RegistrosManuais> retorno = new List<RegistrosManuais>();

            DataTable dt = fnBanco.execute(@"select tbCaixaOperacoes_id, tbCaixaOperacoes_descricao
                                                    from tbcaixaoperacoes where isnull(tbCaixaOperacoes_Manual, 0) = 1 and isnull(tbCaixaOperacoes_ativo,0)= 1", stNomeBanco);

            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    RegistrosManuais item = new RegistrosManuais();
                    // Columns are read by position, so the select list must keep the id first and
                    // the description second.
                    item.IdOperacaoCaixa = Convert.ToInt32(row[0]);
                    item.DescricaoOperacaoCaixa = row[1].ToString();
                    retorno.Add(item);
                }
            }

            return retorno;
        }

        /// <summary>
        /// Reads the first row of tbCaixaSetup into a SetupCaixa. It returns null when the query
        /// yields no table, when there are no rows, or when the sales flag is empty, so an empty
        /// sales flag makes the whole setup count as absent.
        /// </summary>
        public SetupCaixa CarregaSetupCaixa(string stBanco)
        {
            SetupCaixa retorno = new SetupCaixa();

            DataTable dt = new DataTable();

            dt = fnBanco.execute(String.Format(@"select * from tbCaixaSetup"), stBanco);

            // A null table means the query itself produced nothing, which is reported the same way
            // as a missing setup.
            if (dt == null)
                return null;

            if (dt.Rows.Count > 0)
            {
                // DBNull.ToString() yields an empty string, so this test treats a NULL sales flag
                // and an empty one alike.
                if (!dt.Rows[0]["tbCaixaSetup_Vendas"].ToString().Equals(String.Empty))
                {

                    // Each flag is read as text and parsed with Convert.ToInt16: empty text maps
                    // to 0, a value such as "1" becomes 1, and non-numeric text throws
                    // FormatException out of the method.
                    retorno.SetupVenda = !dt.Rows[0]["tbCaixaSetup_Vendas"].ToString().Equals(String.Empty) ? Convert.ToInt16(dt.Rows[0]["tbCaixaSetup_Vendas"].ToString()) : 0;
                    // The column name tbCaixasSetup_CustoZero is spelled this way in the query
                    // results this reads; renaming it here would make the row lookup throw.
                    retorno.SetupCustoZero = !dt.Rows[0]["tbCaixasSetup_CustoZero"].ToString().Equals(String.Empty) ? Convert.ToInt16(dt.Rows[0]["tbCaixasSetup_CustoZero"].ToString()) : 0;
                    retorno.SetupDevolucao = !dt.Rows[0]["tbCaixaSetup_Devolucao"].ToString().Equals(String.Empty) ? Convert.ToInt16(dt.Rows[0]["tbCaixaSetup_Devolucao"].ToString()) : 0;
                    retorno.SetupDoacao = !dt.Rows[0]["tbCaixaSetup_Doacao"].ToString().Equals(String.Empty) ? Convert.ToInt16(dt.Rows[0]["tbCaixaSetup_Doacao"].ToString()) : 0;

                    retorno.SetupRecebimento = !dt.Rows[0]["tbCaixaSetup_Recebimento"].ToString().Equals(String.Empty) ? Convert.ToInt16(dt.Rows[0]["tbCaixaSetup_Recebimento"].ToString()) : 0;



                    return retorno;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the id of a closed session for branch and operator whose date matches stData, or
        /// 0 when none matches. The date is compared as text against the output of dbo.sodata, so
        /// stData must be in the same textual form that function returns.
        /// </summary>
        public int RetornaFechamentoPorData(string stBanco, int idFilial, int idUsuario, string stData)
        {
            // stData is null-guarded and has its single quotes doubled because it is inserted into
            // a quoted literal, while the two numeric ids are formatted in directly.
            DataTable dt = fnBanco.execute(String.Format(@"select top 1 * from tbcaixafechamento where tbfiliais_id = {0} and tbCaixaOperador_id = {1} 
                                                                  and tbCaixaFechamento_Fechado = 1 and dbo.sodata(tbCaixaFechamento_Data) = '{2}' ", idFilial, idUsuario, (stData ?? String.Empty).Replace("'", "''")), stBanco);

            if (dt != null && dt.Rows.Count > 0)
                return Convert.ToInt32(dt.Rows[0]["tbcaixafechamento_id"]);

            return 0;
        }

        /// <summary>
        /// Returns an empty string when there is no pending fiscal memory read, and otherwise a
        /// message naming the day that still needs one. The SQL finds the latest closed session day
        /// before today for the branch; if coupons were issued that day and no PAF items exist for
        /// it, it returns that day as dd/mm/yyyy (style 103), otherwise today's date.
        /// </summary>
        public string ValidaMemoriaFiscalLida(string stBanco, int idFilial)
        {
            // When the branch has no earlier closed session, @Data stays NULL, the exists test
            // finds no coupons, and the script falls through to returning today.
            DataTable dt = fnBanco.execute($@"declare @Data date,
                                                                            @IdFilial int = {idFilial}
                                                                    select top 1 @Data = tbCaixaFechamento_Data from tbcaixafechamento
                                                                    where tbfiliais_id = @IdFilial
                                                                    and tbCaixaFechamento_Fechado = 1
                                                                    and dbo.sodata(tbCaixaFechamento_Data) < dbo.sodata(getdate())
                                                                    order by tbCaixaFechamento_Data desc

                                                                    if exists (select * from tbcupomfiscal where dbo.sodata(tbCupomFiscal_DTEmissao) = @Data and tbFiliais_id = @IdFilial)
                                                                    and (select count(pi.tbPAFItens_id) from fiscal.tbPAFCabec pc join fiscal.tbPAFItens pi on pc.tbPAFCabec_id = pi.tbPAFCabec_id
                                                                                    where pc.tbFiliais_id = @IdFilial and pc.tbPAFCabec_Data = @Data) = 0
                                                                        select Convert(varchar(10),@Data,103)
                                                                    else
                                                                        select Convert(varchar(10),getdate(),103)", stBanco);

            if (dt != null && dt.Rows.Count > 0)
            {
                // The returned text is parsed with Convert.ToDateTime under the current culture,
                // which must read day-first text, and compared with today as short date strings;
                // equality means nothing is pending.
                if (Convert.ToDateTime(dt.Rows[0][0].ToString()).ToShortDateString().Equals(DateTime.Now.ToShortDateString()))
                    return string.Empty;
                else
                {
                    // The day is shown exactly as the SQL formatted it, not re-rendered through
                    // the parsed DateTime.
                    return string.Format("Não foi efetuada a leitura da memória fiscal do dia {0}. Acesse o menu Funções ECF e efetue a leitura da memória fiscal antes de realizar a abertura do movimento.", dt.Rows[0][0].ToString());

                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the VFPe records of an invoice, each with the NSU, authorization, and the
        /// vencimento and administradora columns of the first card row of its movement, aliased
        /// Bandeira and Adquirente. The table from fnBanco.execute is passed through unchecked, so
        /// it may be null.
        /// </summary>
        public DataTable ConsultaNSU_VFPe(string stBanco, string idNF)
        {
            // The invoice id is compared as a quoted literal, hence the null guard and the doubled
            // single quotes.
            string stIdNF = (idNF ?? String.Empty).Replace("'", "''");
            return fnBanco.execute($@"select tbNotaFiscalVFPe_NSU,
                                                            (select top 1 tbCaixaCCredito_NSUTEF from tbcaixaccredito where tbcaixaccredito.tbcaixamovimento_id = tbNotaFiscalVFPe.tbcaixamovimento_id) NSUTEF,
                                                            (select top 1 tbCaixaCCredito_Autorizacao from tbcaixaccredito where tbcaixaccredito.tbcaixamovimento_id = tbNotaFiscalVFPe.tbcaixamovimento_id) Autorizacao,
                                                            (select top 1 tbCaixaCCredito_vencimento from tbcaixaccredito where tbcaixaccredito.tbcaixamovimento_id = tbNotaFiscalVFPe.tbcaixamovimento_id) Bandeira,        
                                                            (select top 1 tbCaixaCCredito_Administradora from tbcaixaccredito where tbcaixaccredito.tbcaixamovimento_id = tbNotaFiscalVFPe.tbcaixamovimento_id) Adquirente
                                                    from tbNotaFiscalVFPe
                                                    where tbnotafiscal_id = '{stIdNF}'", stBanco);
        }

        /// <summary>
        /// Runs the checks that decide whether a received sale may have its receipt cancelled; the
        /// first failing check returns at once with bl_Sucesso false and a message. On success it
        /// only sets flags: bl_GeraNFCancelamento when a cancelling invoice is needed and
        /// bl_CancelaCupom when the sale's coupon is the last one issued. bl_Sucesso is only ever
        /// assigned false here, so a passing result keeps whatever RetornoTesteCancelamento sets by
        /// default.
        /// </summary>
        public RetornoTesteCancelamento TestaCancelamentoVenda(string stBanco, int idPedido, int idUsuario, int idFilial, bool blCancelamentoTEF, string stOperadora, string stUltimoCupom, bool blCancelamentoNF)
        {
            stOperadora = SetupSistema.ConsultaOperadora(stBanco);
            PedidoVenda_ADO venda = new PedidoVenda_ADO();
            var testeCancelamento = new RetornoTesteCancelamento();
            // The TEF block is skipped when the cancellation already comes from the TEF flow,
            // which has its own path in ProcCancelamentoTEF.
            if (!blCancelamentoTEF)
            {
                // Finds a card NSU among the sale's movements that are flagged TEF or carry the
                // approved-transaction history text, but only when TEF is active in the branch
                // setup; {0} is the branch and {1} the order.
                DataTable dtNSU = fnBanco.execute(String.Format(@" Select top 1 tbCaixaCCredito.tbCaixaCCredito_NSUTEF
                                                                        from tbPedidoVendaCaixa
                                                                        inner join tbCaixaMovimento on tbCaixaMovimento.tbCaixaMovimento_id=tbPedidoVendaCaixa.tbCaixaMovimento_id
                                                                            and (tbCaixaMovimento.tbCaixaMovimento_TEF = 1 or tbCaixaMovimento.tbCaixaMovimento_historico='Transacao Aprovada Sitef')
                                                                        inner join tbCaixaCCredito on tbCaixaCCredito.tbCaixaMovimento_id=tbCaixaMovimento.tbCaixaMovimento_id
                                                                        where tbPedidoVendaCaixa.tbPedidoVenda_id={1}
                                                                        and (select isnull(tbSetup.tbSetup_TEFAtivo,0) from tbSetup where tbFiliais_id = {0})=1", idFilial, idPedido), stBanco);

                // The value is tested with Equals against an empty string, so a DBNull NSU is not
                // equal to it and also blocks the cancellation.
                if (dtNSU != null && dtNSU.Rows.Count > 0 && !dtNSU.Rows[0][0].Equals(String.Empty))
                {
                    testeCancelamento.bl_Sucesso = false;
                    testeCancelamento.st_MensagemRetorno = String.Format("Pedido de venda não pode ser cancelado através desta opção pois está vinculado a uma transação TEF. Efetue o cancelamento do recebimento no TEF! (NSU: {0})", dtNSU.Rows[0][0]);
                    return testeCancelamento;
                }
            }

            // Blocks a received sale whose movement already sits in a closed session or is marked
            // as sangria, since those cash figures have been settled.
            if (fnBanco.execute($@"select cm.tbCaixaMovimento_id from tbpedidovenda pv
                                                                    inner join tbpedidovendacaixa pvc on pv.tbpedidovenda_id = pvc.tbPedidoVenda_id
                                                                    inner join tbcaixamovimento cm on pvc.tbCaixaMovimento_id = cm.tbCaixaMovimento_id
                                                                    inner join tbcaixafechamento cf on cm.tbCaixaFechamento_id = cf.tbCaixaFechamento_id
                                                                    where pv.tbpedidovenda_id={idPedido}
                                                                    and isnull(pv.tbPedidoVenda_Recebido,0) = 1
                                                                    and (isnull(cf.tbCaixaFechamento_Fechado, 0) = 1 or isnull(cm.tbCaixaMovimento_Sangria,0) = 1)", stBanco).Rows.Count > 0)
            {
                testeCancelamento.bl_Sucesso = false;
                testeCancelamento.st_MensagemRetorno = "O movimento de caixa deste recebimento já foi encerrado. Efetue a devolução do pedido de venda! ";
                return testeCancelamento;
            }

            // Any recharge row linked to the order blocks cancellation outright.
            DataTable recarga = fnBanco.execute(String.Format("select * from tbpedidovendarecarga where tbPedidoVenda_id = {0}", idPedido), stBanco);

            if (recarga != null && recarga.Rows.Count > 0)
            {
                testeCancelamento.bl_Sucesso = false;
                testeCancelamento.st_MensagemRetorno = "Este pedido está vinculado a um Recarga TEF e não pode ser cancelado!";
                return testeCancelamento;
            }

            // The received flag is boxed and compared with false; only an explicit false blocks
            // here, while a NULL flag is not equal to false and passes on to the later checks.
            if (Convert.ToBoolean(fnBanco.execute(String.Format(@"Select tbPedidoVenda.tbPedidoVenda_Recebido from tbPedidoVenda
                                                                         where tbPedidoVenda.tbPedidoVenda_id = {0}", idPedido), stBanco).Rows[0][0].Equals(false)))
            {
                testeCancelamento.bl_Sucesso = false;
                testeCancelamento.st_MensagemRetorno = "Pedido de venda não foi recebido no caixa. Efetue a exclusão do pedido!";
                return testeCancelamento;
            }

            #region Consulta Pedido de venda
            DataTable dtPedido = venda.ConsultaPedidoCabec(stBanco, idPedido);

            // Orders of modality "3" are sent to the expedition cancellation instead. The
            // comparison is object.Equals against the string "3", so it relies on the column
            // coming back as text.
            if (dtPedido.Rows[0]["tbPedidoVenda_Modalidade"].Equals("3"))
            {
                testeCancelamento.bl_Sucesso = false;
                testeCancelamento.st_MensagemRetorno = "Pedido de expedição não pode ser cancelado pelo caixa. Efetue o processo de cancelamento da expedição!";
                return testeCancelamento;
            }

            // A sale that already has a coupon or an invoice needs a cancelling invoice unless the
            // caller is cancelling through the invoice itself; a later check may clear this flag
            // again.
            if (Convert.ToInt32(dtPedido.Rows[0]["tbCupomFiscal_id"]) > 0 || Convert.ToInt32(dtPedido.Rows[0]["tbNotaFiscal_id"]) > 0)
            {
                if (!blCancelamentoNF)
                {
                    testeCancelamento.bl_GeraNFCancelamento = true;
                }
            }
            #endregion

            #region Consulta títulos do pedido

            // Looks up the first receivable whose document is 'PV' plus the order number and finds
            // any instalment received in a session dated today; such receipts must be reversed
            // first.
            DataTable dtFinanceiro = fnBanco.execute(String.Format(@"select top 1 dbo.sodata(tbCaixaFechamento_Data)
                                                            from tbFINContasRecebidas
                                                            inner join tbCaixaContasRecebidas on tbCaixaContasRecebidas.tbFinContasReceber_id = tbFINContasRecebidas.tbFinContasReceber_id and
                                                                        tbFINContasRecebidas.tbFINContasRecebidas_Parcela = tbCaixaContasRecebidas.tbFINContasRecebidas_Parcela
                                                            inner join tbCaixamovimento on tbCaixamovimento.tbCaixaMovimento_id = tbCaixaContasRecebidas.tbCaixaMovimento_id
                                                            inner join tbCaixaFechamento on tbCaixaFechamento.tbCaixaFechamento_id = tbCaixaMovimento.tbCaixaFechamento_id
                                                            where tbFINContasRecebidas.tbFinContasReceber_id in(
                                                                    select top 1 tbFinContasReceber_id
                                                                    from tbFINContasReceber
                                                                    where tbFinContasReceber_nfiscal = 'PV'+(Select tbPedidoVenda_Pedido from tbPedidoVenda where tbPedidoVenda_id = {0} ))
                                                                        and dbo.sodata(tbCaixaFechamento_Data) = dbo.sodata(getdate())", idPedido), stBanco);

            if (dtFinanceiro != null && dtFinanceiro.Rows.Count > 0)
            {
                testeCancelamento.bl_Sucesso = false;
                testeCancelamento.st_MensagemRetorno = "Este pedido de venda possui títulos recebidos hoje. Estorne o recebimento dos títulos antes de cancelar o recebimento do pedido!";
                return testeCancelamento;
            }
            #endregion

            // Outside the invoice path, a sale tied to an invoice with no cancelling user is
            // rejected. A sale whose invoice is already cancelled drops out of the inner join and
            // continues, keeping the flag set above.
            if (!blCancelamentoNF)
            {
                DataTable dtNF = fnBanco.execute(String.Format(@"Select isnull(tbPedidoVenda.tbNotaFiscal_id,0) from tbPedidoVenda
                                                                    inner join tbNotaFiscal on tbNotaFiscal.tbNotaFiscal_id = tbPedidoVenda.tbNotaFiscal_id					                                                                    
                   		                                                                    and isnull(tbNotaFiscal.tbUsuario_Cancelamento,0)=0
                                                                    where tbPedidovenda.tbPedidoVenda_id={0}", idPedido), stBanco);

                if (dtNF != null && dtNF.Rows.Count > 0)
                {
                    testeCancelamento.bl_Sucesso = false;
                    testeCancelamento.st_MensagemRetorno = "Pedido de venda está vinculado à nota fiscal. Efetue o cancelamento desta nota fiscal!";
                    return testeCancelamento;
                }
            }

            #region Consulta devolução do pedido
            // An existing return record means the goods are already back, so cancelling the
            // receipt would count them twice.
            DataTable dtDevolucao = fnBanco.execute(String.Format(@"Select tbPedidoDevolucao.tbPedidoDevolucao_id from tbPedidoDevolucao
                                                                          where tbPedidoDevolucao.tbPedidoVenda_id={0}", idPedido), stBanco);

            if (dtDevolucao != null && dtDevolucao.Rows.Count > 0)
            {
                testeCancelamento.bl_Sucesso = false;
                testeCancelamento.st_MensagemRetorno = "Pedido de venda já foi devolvido no caixa!";
                return testeCancelamento;
            }
            #endregion

            #region Consulta itens do pedido
            // The items are only checked for presence here; the left join to serials gives one row
            // per serial, so a two-serial item appears twice.
            DataTable dtProdutos = fnBanco.execute(string.Format(@"select pvi.tbEstoqueFicha_id, pvi.tbEstoqueArmazem_id, pvi.tbPedidoVendaItem_Qtde, isnull(Convert(varchar(20),pvs.tbEstoqueSeriais_id), '') tbEstoqueSeriais_id from tbpedidovendaitem pvi
                                                                        left join tbpedidovendaseriais pvs on pvi.tbPedidoVenda_id = pvs.tbPedidoVenda_id
								                                                                           and pvi.tbPedidoVendaItem_Item = pvs.tbPedidoVendaItem_Item
                                                                        where pvi.tbpedidovenda_id = {0}", idPedido), stBanco);

            // A null table means the query failed, and it is reported apart from an order that
            // simply has no items.
            if (dtProdutos == null)
            {
                testeCancelamento.bl_Sucesso = false;
                testeCancelamento.st_MensagemRetorno = "Falha ao carregar os itens do pedido!";
                return testeCancelamento;
            }

            if (dtProdutos.Rows.Count == 0)
            {
                testeCancelamento.bl_Sucesso = false;
                testeCancelamento.st_MensagemRetorno = "Pedido de venda não possui produtos!";
                return testeCancelamento;
            }
            #endregion

            #region Consulta se é último cupom fiscal emitido

            // When the sale's coupon number, zero-padded to six digits (1234 becomes "001234"),
            // equals stUltimoCupom, the coupon can be voided directly, so no cancelling invoice is
            // generated.
            DataTable dtCupom = fnBanco.execute(String.Format(@"select isnull(tbCupomFiscal_NumeroCupom, '') tbCupomFiscal_NumeroCupom from tbcupomfiscal where tbcupomfiscal_id = (select tbcupomfiscal_id from tbpedidovenda where  tbPedidoVenda_id = {0})", idPedido), stBanco);
            if (dtCupom != null && dtCupom.Rows.Count > 0 && String.Format("{0:000000}", Convert.ToInt64(dtCupom.Rows[0][0])).Replace(".", String.Empty).Equals(stUltimoCupom))
            {
                testeCancelamento.bl_CancelaCupom = true;
                testeCancelamento.bl_GeraNFCancelamento = false;
            }
            #endregion

            // The invoice path overrides every earlier setting, so bl_GeraNFCancelamento ends
            // false whenever blCancelamentoNF is true.
            if (blCancelamentoNF)
                testeCancelamento.bl_GeraNFCancelamento = false;

            return testeCancelamento;
        }

        /// <summary>
        /// Método para cancelar o recebimento de uma venda no sistema
        /// </summary>
        /// <param name="stBanco">Banco de dados do cliente no SQL Server</param>
        /// <param name="idPedido">ID do pedido que está recebido para desfazer o recebimento</param>
        /// <param name="idUsuario">ID do usuário que está deletando o recebimento</param>
        /// <param name="idFilial">Filial que está emitindo o cancelamento</param>
        public string CancelaRecebimentoVenda(string stBanco, int idPedido, int idUsuario, int idFilial, string stOperadora, RetornoTesteCancelamento testeCancelamento)
        {
            // Finding the order with a received flag of 0 or NULL means there is nothing to undo.
            // The 1200 argument is passed to an fnBanco.execute overload that takes an extra
            // integer before the database name.
            DataTable dtPedido = fnBanco.execute(String.Format(@"select * from tbpedidovenda where tbpedidovenda_id = {0} and isnull(tbpedidovenda_recebido,0) = 0", idPedido), 1200, stBanco);

            if (dtPedido != null && dtPedido.Rows.Count > 0)
                return "Pedido de venda não está recebido no sistema.";

            PedidoVenda_ADO V = new PedidoVenda_ADO();

            // Orders with any warranty row are sent to the exchange and return module instead; the
            // \r\n sequences are only whitespace inside the SQL text.
            DataTable dtGarantia = fnBanco.execute($"select top 1 *\r\n                                                                            from tbPedidoVendaGarantia with (nolock)\r\n                                                                            where tbPedidoVenda_Id = {idPedido}", stBanco);

            if (dtGarantia != null && dtGarantia.Rows.Count > 0)
            {
                return $"Não foi possível cancelar a venda. Para cancelar pedido com garantia acesse o módulo Loja > Troca e Devolução";
            }

            // Cancels the external warranty contract before any database change. Form types "12"
            // and "15" cancel the billing, types "17", "18" and "19" with a policy go through the
            // policy service, and every other case goes through the API client. These calls run
            // before and outside the transaction below, so a later rollback does not undo them.
            var pedidoGeneralli = V.PedidoVendaGarantiaGenerali(stBanco, idPedido);

            if (pedidoGeneralli != null && pedidoGeneralli.Rows.Count > 0 && pedidoGeneralli.Rows[0]["tbPedidoVendaGarantia_Contrato"].ToString() != "")
            {
                if (pedidoGeneralli.Rows[0]["tbGarantias_TipoForm"].ToString().Equals("12") || pedidoGeneralli.Rows[0]["tbGarantias_TipoForm"].ToString().Equals("15"))
                {
                    Generali general = new Generali();
                    // The billing cancellation returns nothing that is checked here, so the method
                    // goes on even if that external step did not succeed.
                    general.CancelarCobranca(stBanco, idPedido, pedidoGeneralli.Rows[0]["tbPedidoVendaGarantia_Contrato"].ToString());
                }
                else
                {
                    CancelarApolice retorno;

                    if (pedidoGeneralli.Rows[0]["tbPedidoVendaGarantia_Apolice"].ToString() != "")
                    {
                        if (pedidoGeneralli.Rows[0]["tbGarantias_TipoForm"].ToString().Equals("17") ||
                            pedidoGeneralli.Rows[0]["tbGarantias_TipoForm"].ToString().Equals("18") ||
                            pedidoGeneralli.Rows[0]["tbGarantias_TipoForm"].ToString().Equals("19")) //apolice é termo individual
                        {
                            GeneraliSIS generalsis = new GeneraliSIS();

                            retorno = generalsis.CancelarApoliceGenerali(stBanco, idPedido, pedidoGeneralli.Rows[0]["tbPedidoVendaGarantia_Serie"].ToString());
                            // A failed policy cancellation stops the whole method with the
                            // service's message before any local change has been made.
                            if (!retorno.status)
                            {
                                return String.Format("Erro ao cancelar a apólice do pedido. {0}", retorno.message);
                            }
                        }
                        else
                        {
                            AgregueAPI api = new AgregueAPI();
                            var status = api.CancelarApolice(stBanco, idPedido);

                            if (!status.sucesso)
                            {
                                return status.mensagem;
                            }
                        }
                    }
                    else
                    {
                        AgregueAPI api = new AgregueAPI();
                        var status = api.CancelarApolice(stBanco, idPedido);

                        if (!status.sucesso)
                        {
                            return status.mensagem;
                        }
                    }
                }
            }

            // The configured operator decides both the operator-side cancellation just below and
            // the activation cleanup done inside the transaction.
            stOperadora = SetupSistema.ConsultaOperadora(stBanco);

            #region Consulta dados do pedido de venda selecionado
            DataTable dtPedido1 = V.ConsultaPedidoCabec(stBanco, idPedido);

            // Blocks a sale dated today that already carries a return order id, i.e. one that was
            // returned or exchanged; int.Parse expects the header to supply that id as numeric
            // text.
            if (DateTime.Parse(dtPedido1.Rows[0]["tbPedidoVenda_DTPedido"].ToString()).Date == DateTime.Now.Date && int.Parse(dtPedido1.Rows[0]["tbPedidoVenda_IDPedidoDevolucao"].ToString()) != 0)
            {
                return "Não é permitido o cancelamento de NF para vendas que foram Devolvidas ou Trocadas.";
            }
            #endregion

            #region Consulta itens do pedido para devolver ao estoque
            // The items are read before the transaction opens and are used later to post one stock
            // movement per row.
            DataTable dtProdutos = fnBanco.execute(string.Format(@"select pvi.tbEstoqueFicha_id, pvi.tbEstoqueArmazem_id, pvi.tbPedidoVendaItem_Qtde, isnull(Convert(varchar(20),pvs.tbEstoqueSeriais_id), '') tbEstoqueSeriais_id from tbpedidovendaitem pvi
                                                                        left join tbpedidovendaseriais pvs on pvi.tbPedidoVenda_id = pvs.tbPedidoVenda_id
								                                                                           and pvi.tbPedidoVendaItem_Item = pvs.tbPedidoVendaItem_Item
                                                                        where pvi.tbpedidovenda_id = {0}", idPedido), stBanco);
            #endregion

            #region Gera cancelamento dentro da operadora

            // For the operator tested here the cancellation is sent to the operator integration
            // before the local transaction starts, and its outcome is not checked.
            if (stOperadora == "TIM")
            {
                IntegracaoGarteRia integraTIM = new IntegracaoGarteRia();
                integraTIM.EnviaDadosTim(stBanco, idPedido, true, false, false, false);
            }

            #endregion



            // Everything from here to the commit shares one connection and transaction, so a
            // failure in any step rolls back all local changes made in this block.
            using (SqlConnection conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
            {
                conn.Open();
                SqlTransaction trans = conn.BeginTransaction();

                try
                {
                    #region Métodos para cancelar no sistema

                    // This text becomes the history of every reversed movement, telling a plain
                    // sale cancellation apart from a coupon void.
                    string motivoCancelamento = "Cancelamento Venda";

                    // When the test found the sale's coupon to be the last one issued, the coupon
                    // is marked cancelled, and the cancelling-invoice flag is cleared so both are
                    // not done.
                    if (testeCancelamento != null && testeCancelamento.bl_CancelaCupom)
                    {
                        motivoCancelamento = "Cancelamento Cupom Fiscal";
                        testeCancelamento.bl_GeraNFCancelamento = false;

                        #region Proc Inativa CF cancelamento
                        using (SqlCommand cmdCancelaCF = new SqlCommand())
                        {
                            cmdCancelaCF.Connection = conn;
                            cmdCancelaCF.Transaction = trans;
                            cmdCancelaCF.CommandType = CommandType.Text;
                            // Uses the coupon id from the header read before the transaction; only
                            // the cancelled flag is set and the coupon row is kept.
                            cmdCancelaCF.CommandText = String.Format(@"Update tbCupomFiscal with (rowlock)
                                                                            set    tbCupomFiscal.tbCupomFiscal_Cancelado=1                                                                                      
                                                                            where  tbCupomFiscal.tbCupomFiscal_id={0}", dtPedido1.Rows[0]["tbCupomFiscal_id"]);
                            cmdCancelaCF.ExecuteNonQuery();
                        }
                        #endregion    
                    }

                    #region Proc Inativa movimento de caixa
                    using (SqlCommand cmdMovCaixa = new SqlCommand())
                    {
                        cmdMovCaixa.Connection = conn;
                        cmdMovCaixa.Transaction = trans;
                        cmdMovCaixa.CommandType = CommandType.Text;
                        // Marks every movement linked to the order as reversed rather than
                        // deleting it, so the movement rows remain in the session's records.
                        cmdMovCaixa.CommandText = String.Format(@"update tbcaixamovimento set tbCaixaMovimento_Estornado = 1, tbCaixaMovimento_historico = '{1}'
                                                                     where tbcaixamovimento_id in (select tbCaixaMovimento_id from tbpedidovendacaixa where tbPedidoVenda_id = {0})", idPedido, motivoCancelamento);
                        cmdMovCaixa.ExecuteNonQuery();
                    }
                    #endregion

                    #region Proc cancela movimento cartão
                    using (SqlCommand cmdCArtao = new SqlCommand())
                    {
                        cmdCArtao.Connection = conn;
                        cmdCArtao.Transaction = trans;
                        cmdCArtao.CommandType = CommandType.Text;
                        // Card rows of those movements get a cancellation date instead of being
                        // removed.
                        cmdCArtao.CommandText = String.Format(@"Update tbCaixaCCredito set tbCaixaCCredito_DTCancelamento = getdate() 
                                                                  where tbCaixaCCredito.tbCaixaMovimento_id in (select tbCaixaMovimento_id from tbpedidovendacaixa where tbPedidoVenda_id = {0})", idPedido);
                        cmdCArtao.ExecuteNonQuery();
                    }
                    #endregion

                    #region Proc gera NCC de cheques
                    using (SqlCommand cmdCheque = new SqlCommand())
                    {
                        cmdCheque.Connection = conn;
                        cmdCheque.Transaction = trans;
                        cmdCheque.CommandType = CommandType.Text;
                        // Cheque rows of the sale's movements are deleted outright.
                        cmdCheque.CommandText = String.Format(@"Delete from tbCaixaCheques where tbCaixaCheques.tbCaixaMovimento_id in (select tbCaixaMovimento_id from tbpedidovendacaixa where tbPedidoVenda_id = {0})", idPedido);
                        cmdCheque.ExecuteNonQuery();
                    }
                    #endregion

                    #region Proc Inativa os Creditos Usados para gerar esse pedido
                    using (SqlCommand cmdCheque = new SqlCommand())
                    {
                        cmdCheque.Connection = conn;
                        cmdCheque.Transaction = trans;
                        cmdCheque.CommandType = CommandType.Text;
                        // Frees the credit notes that paid this order: clearing the used value and
                        // the new-order link lets them be used again.
                        cmdCheque.CommandText = String.Format(@"Update tbCaixaNCC set tbCaixaNCC_ValorUtilizado=null, tbPedidoVenda_Novo=null where tbPedidoVenda_Novo = {0}", idPedido);
                        cmdCheque.ExecuteNonQuery();
                    }
                    #endregion

                    #region Proc exlcui movimento de caixa do pedido
                    // The PIX orders must be read now, because the query joins through
                    // tbPedidoVendaCaixa, which the next command deletes; after that delete these
                    // movements can no longer be found by order.
                    DataTable dtMovimentoPix = fnBanco.executeComTransacao($@"select cm.tbCaixaMovimento_IntegradorOrder from tbPedidoVendaCaixa pvc
                        join tbCaixaMovimento cm on cm.tbCaixaMovimento_Id = pvc.tbCaixaMovimento_Id
                        where pvc.tbPedidoVenda_Id = {idPedido} and cm.tbCaixaMovimento_Integrador = 'ELNELORPix'", conn, trans, false);

                    using (SqlCommand cmdDelPedCaixa = new SqlCommand())
                    {
                        cmdDelPedCaixa.Connection = conn;
                        cmdDelPedCaixa.Transaction = trans;
                        cmdDelPedCaixa.CommandType = CommandType.Text;
                        // Removes the order-to-movement links. Every earlier step that finds
                        // movements through this table must run before it.
                        cmdDelPedCaixa.CommandText = String.Format(@"Delete from tbPedidoVendaCaixa where tbPedidoVendaCaixa.tbPedidoVenda_id = {0}", idPedido);
                        cmdDelPedCaixa.ExecuteNonQuery();
                    }

                    using (SqlCommand cmdDelVouchIntelli = new SqlCommand())
                    {
                        cmdDelVouchIntelli.Connection = conn;
                        cmdDelVouchIntelli.Transaction = trans;
                        cmdDelVouchIntelli.CommandType = CommandType.Text;
                        cmdDelVouchIntelli.CommandText = String.Format(@"delete from tbVoucherIntelliboxes where tbPedidoVenda_id = {0}", idPedido);
                        cmdDelVouchIntelli.ExecuteNonQuery();
                    }

                    // A stored voucher for this order is released on the voucher side inside the
                    // same transaction, before the company voucher items are freed.
                    var voucher = fnBanco.executeComTransacao($@"select Voucher from tbVoucherPitzi where tbPedidoVenda_Id={idPedido}", conn, trans, false);
                    if (voucher != null && voucher.Rows.Count > 0)
                    {
                        VoucherPitzi pitzi = new VoucherPitzi();
                        pitzi.CancelaUsoVoucher(conn, trans, idPedido.ToString(), idFilial, voucher.Rows[0][0].ToString());
                    }

                    using (SqlCommand cmdDelVouchPitzi = new SqlCommand())
                    {
                        cmdDelVouchPitzi.Connection = conn;
                        cmdDelVouchPitzi.Transaction = trans;
                        cmdDelVouchPitzi.CommandType = CommandType.Text;
                        // Frees company voucher items in two ways: items linked directly to the
                        // order, and items whose code appears as the contract voucher on the
                        // order's plan rows.
                        cmdDelVouchPitzi.CommandText = String.Format(@"update tbVoucherEmpresaItens set tbVoucherEmpresaItens.tbVoucherEmpresaItens_Disponivel=1,
                                                                                                         tbVoucherEmpresaItens.tbPedidoVenda_id=null
                                                                        where tbVoucherEmpresaItens.tbPedidoVenda_id = {0}

                                                                        update tbVoucherEmpresaItens
                                                                        set tbVoucherEmpresaItens_Disponivel = 1,
                                                                        tbPedidoVenda_id = null
                                                                        where tbVoucherEmpresa_CodigoVoucher in (select pvp.tbPedidoVendaPlano_ContratoVoucher
			 	                                                                                 from tbPedidoVendaPlano pvp
                                                                                                                 where pvp.tbPedidoVenda_id = {0}
                                                                                                                 and isnull(pvp.tbPedidoVendaPlano_ContratoVoucher,'') <> '')", idPedido);
                        cmdDelVouchPitzi.ExecuteNonQuery();
                    }

                    using (SqlCommand cmdDelVouchPitzi = new SqlCommand())
                    {
                        cmdDelVouchPitzi.Connection = conn;
                        cmdDelVouchPitzi.Transaction = trans;
                        cmdDelVouchPitzi.CommandType = CommandType.Text;
                        cmdDelVouchPitzi.CommandText = String.Format(@"Delete from tbPedidoVendaRetirada where tbPedidoVenda_id = {0}", idPedido);
                        cmdDelVouchPitzi.ExecuteNonQuery();
                    }


                    using (SqlCommand cmdFinanceiro = new SqlCommand())
                    {
                        cmdFinanceiro.Connection = conn;
                        cmdFinanceiro.Transaction = trans;
                        cmdFinanceiro.CommandType = CommandType.Text;
                        // Matches the documents 'PV' plus the order number, alone or followed by a
                        // non-digit (the '-' appended to the document stands for its end), so a longer
                        // order number that starts with this one is not matched.
                        cmdFinanceiro.CommandText = String.Format(@"Delete from tbFINContasReceber where tbCaixaMovimento_Documento + '-' like 'PV'+ (Select tbPedidoVenda_Pedido from tbPedidoVenda where tbPedidoVenda_id = {0} )+'[^0-9]%'", idPedido);
                        cmdFinanceiro.ExecuteNonQuery();
                    }
                    #endregion

                    // A cancelling invoice is generated with type "3" inside the transaction, so a
                    // later failure also rolls it back.
                    if (testeCancelamento != null && testeCancelamento.bl_GeraNFCancelamento)
                    {
                        Fiscal fiscal = new Fiscal();
                        fiscal.ProcGeraNotaFiscal(conn, trans, "3", idFilial.ToString(), idPedido.ToString(), "0", String.Empty, String.Empty);
                    }

                    using (SqlCommand cmdPedido = new SqlCommand())
                    {
                        cmdPedido.Connection = conn;
                        cmdPedido.Transaction = trans;
                        cmdPedido.CommandType = CommandType.Text;
                        // The invoice id is captured before the update clears tbNotaFiscal_id;
                        // that invoice is then deleted only when its status is 'S', and any other
                        // invoice row stays in place.
                        cmdPedido.CommandText = String.Format($@"declare @idNF bigint
                                                                    select @idNF = tbnotafiscal_id from tbpedidovenda where tbpedidovenda_id = {idPedido}
                                                                    
                                                                    update tbPedidoVenda set tbPedidoVenda_Recebido=0, tbCupomFiscal_id = null, tbNotaFiscal_id  = null where tbPedidoVenda_id = {idPedido}
                                                                    
                                                                    delete from tbnotafiscal where tbnotafiscal_id = @idNF and tbnotafiscal_status = 'S'");
                        cmdPedido.ExecuteNonQuery();
                    }

                    // Each item row posts a stock movement for the cancellation; an item with no
                    // serial passes an empty serial id.
                    foreach (DataRow row in dtProdutos.Rows)
                    {
                        #region Proc gera movimento de estoque
                        Produtos_ADO produto = new Produtos_ADO();
                        produto.ConfirmaMovimentoEstoque(conn, trans, stBanco, idFilial, idUsuario, dtPedido1.Rows[0]["tbPedidoVenda_Pedido"].ToString(), "Cancelamento de Recebimento", true, row["tbEstoqueSeriais_id"].ToString(),
                                                            row["tbEstoqueFicha_id"].ToString(), row["tbPedidoVendaItem_Qtde"].ToString(), row["tbEstoqueArmazem_id"].ToString(), false);
                        #endregion
                    }

                    // Operator-specific cleanup; an operator that matches neither case gets no
                    // cleanup.
                    switch (stOperadora)
                    {
                        case "TIM":
                            #region Proc ativações da TIM
                            using (SqlCommand cmdAtvTIM = new SqlCommand())
                            {
                                cmdAtvTIM.Connection = conn;
                                cmdAtvTIM.Transaction = trans;
                                cmdAtvTIM.CommandType = CommandType.Text;
                                // In T-SQL an IF/ELSE without BEGIN...END covers only the next
                                // statement, so here the if removes the document-center row and
                                // the else deletes only the first validation set; all the later
                                // deletes run in either case.
                                cmdAtvTIM.CommandText = String.Format(@"if not exists(select tbPedidoServico_IDPedidoVenda from tbPedidoServico where tbPedidoServico.tbPedidoServico_IDPedidoVenda = {0})
                                                                                Delete from gctim2.tbDocumentCenter where tbDocumentCenter_IDOrigem = {0} and tbDocumentCenter_Tipo='V'
                                                                                else
                                                                                delete from vendas.tbPedidoServicoValidacaoBioFrame where vendas.tbPedidoServicoValidacaoBioFrame.tbPedidoServico_Id IN 
	                                                                                (Select ps.tbPedidoServico_id from tbPedidoServico ps where ps.tbPedidoServico_IDPedidoVenda = {0})
                                                                                delete from vendas.tbPedidoServicoValidacaoBioFrame where vendas.tbPedidoServicoValidacaoBioFrame.tbPedidoServico_Id IN 
	                                                                                (Select ps.tbPedidoServico_id from tbPedidoServico ps where ps.tbPedidoServico_IDPedidoVendaVinculo = {0})
                                                                                Delete from gctim2.tbDocumentCenter where tbDocumentCenter_IDOrigem  = 
	                                                                                (Select ps.tbPedidoServico_id from tbPedidoServico ps where ps.tbPedidoServico_IDPedidoVenda = {0}) and tbDocumentCenter_Tipo = 'S'
                                                                                Delete from gctim2.tbAtivacoes where tbAtivacoes_IDOrigem = 
	                                                                                (Select ps.tbPedidoServico_id from tbPedidoServico ps where ps.tbPedidoServico_IDPedidoVenda = {0}) and tbAtivacoes_Tipo = 'S' 
                                                                                Delete from gctim2.tbAtivacoes where  tbAtivacoes_IDOrigem = {0} and tbAtivacoes_Tipo = 'V' 
                                                                                Delete from tbPedidoServico where tbPedidoServico_IDPedidoVenda = {0}", idPedido);
                                cmdAtvTIM.ExecuteNonQuery();
                            }
                            #endregion
                            break;

                        case "CLARO":
                            #region Proc ativações da CLARO
                            using (SqlCommand cmdAtvCLARO = new SqlCommand())
                            {
                                cmdAtvCLARO.Connection = conn;
                                cmdAtvCLARO.Transaction = trans;
                                cmdAtvCLARO.CommandType = CommandType.Text;
                                // Deletes the operator's order, tailored-order and protocol rows;
                                // the final if governs only the single activation delete after it.
                                cmdAtvCLARO.CommandText = String.Format(@"delete from gcclaro.tbGCPedidos where  tbgcPedidos_idPedido = {0} and tbgcPedidos_TipoPedido = '0'
                                                                              delete from GCClaro.tbPedidoVendaSobMedida where tbPedidoVenda_id={0}
                                                                              delete from GCClaro.tbPedidosProtocolo where tbGCPedidosProtocolo_idPedido={0} and tbGCPedidosProtocolo_TipoPedido = 0
                                                                              if exists(select tbAtivacoes_id from GCClaro5.tbAtivacoes where tbAtivacoes_IDOrigem = {0} and tbAtivacoes_TipoOrigem = 'V')
	                                                                             delete from GCClaro5.tbAtivacoes where tbAtivacoes_IDOrigem = {0} and tbAtivacoes_TipoOrigem = 'V'", idPedido);
                                cmdAtvCLARO.ExecuteNonQuery();
                            }
                            #endregion
                            break;

                    }

                    // PIX payments must be refunded before the commit; when the branch has no
                    // active PIX setup the exception reaches the outer catch, which rolls
                    // everything back.
                    if (dtMovimentoPix != null && dtMovimentoPix.Rows.Count > 0)
                    {
                        var config = ELNELORPixAPI.SetupELNELORPix.Consultar(conn, trans, idFilial) ?? throw new Exception("Não é possível estornar essa venda pois foi feita via integração PIX. E a mesma se encontra inativa");
                        var estornado = false;
                        foreach (var movimentoPix in dtMovimentoPix.Rows.Cast<DataRow>())
                        {
                            var orderId = movimentoPix.Field<string>("tbCaixaMovimento_IntegradorOrder");
                            estornado = false;
                            var tentativas = 0;
                            Exception ultimaExcessao = null;
                            // Each order gets up to three tries (tentativas 0, 1, 2 pass the
                            // test). An exception is kept as ultimaExcessao and the loop tries
                            // again; any other status also leads to another try.
                            while (tentativas++ < 3)
                            {
                                try
                                {
                                    Transacao cancelamento = ELNELORPixAPI.Cancelar(config, orderId);
                                    // These three statuses count as refunded or in progress.
                                    if (cancelamento.Status == "AGUARDANDO_RETORNO"
                                        || cancelamento.Status == "ESTORNADO"
                                        || cancelamento.Status == "CANCELADO")
                                    {
                                        estornado = true;
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ultimaExcessao = ex;
                                }
                            }
                            // If one order still fails after three tries, the exception rolls back
                            // the local changes, but refunds already done for earlier orders are
                            // not reversed.
                            if (!estornado)
                                throw new Exception("Não foi possível realizar o estorno PIX (ELNELORPix)", ultimaExcessao);
                        }
                    }

                    // The voucher lookup uses its own connection through the database name, not
                    // the open transaction.
                    DataTable dtGeneraliSIS = ConsultaVoucherGenerali(stBanco, idPedido.ToString());
                    GeneraliSIS generalisis = new GeneraliSIS();

                    if (dtGeneraliSIS != null && dtGeneraliSIS.Rows.Count > 0)
                    {
                        try
                        {
                            // Vouchers named other than "GENERALI-SIS" are reversed by one service
                            // and that name by the other; a non-zero return code is turned into an
                            // exception.
                            if (!dtGeneraliSIS.Rows[0]["NomeVoucher"].ToString().Equals("GENERALI-SIS"))
                            {
                                Generali general = new Generali();
                                general.EstornaVoucherGenerali(conn, trans, stBanco, dtGeneraliSIS.Rows[0][0].ToString());
                            }
                            else
                            {
                                ReturnSinistro codeR = generalisis.ReverterVoucher(conn, trans, stBanco, idFilial, dtGeneraliSIS.Rows[0]["NumeroOs"].ToString());
                                if (Int32.Parse(codeR.code) != 0)
                                    throw new ArgumentException(codeR.message);
                            }
                        }
                        catch (Exception ex)
                        {
                            // On voucher failure the transaction is rolled back here, the error is
                            // logged on its own connection, and the raw exception message is
                            // returned without the prefix the outer catch adds.
                            trans.Rollback();
                            trans.Dispose();
                            generalisis.InsertLogVoucherTerceiros(stBanco, dtGeneraliSIS.Rows[0]["NumeroOs"].ToString(), "body", ex.Message, "ReverterVoucher");

                            return ex.Message;
                        }
                    }

                    // From this commit on, every local change of the cancellation is durable.
                    trans.Commit();

                    // Vouchers are restored after the commit; if this throws, the catch below
                    // finds the transaction with no Connection, skips the rollback and returns the
                    // failure text although the cancellation stays committed.
                    Integracoes.TradeIn.RestaurarVouchers(stBanco, idPedido);

                    return string.Empty;
                    #endregion
                }
                catch (Exception ex)
                {
                    // A transaction that is already committed or rolled back has a null
                    // Connection; the test keeps Rollback from throwing inside the catch.
                    if (trans.Connection != null)
                        trans.Rollback();

                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                    return String.Format("Ocorreram problemas para efetuar o cancelamento no sistema: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Cancels a TEF receipt through dbo.SP_CancelamentoTEF by NSU and control code, then
        /// cancels the external warranty billing and restores vouchers. Returns an empty string on
        /// success and the exception message otherwise.
        /// </summary>
        public string ProcCancelamentoTEF(string stBanco, string stNSU, int idFilial, long idPedido, long idUsuario, string stControleTef)
        {
            String stRetorno = String.Empty;

            #region Proc Cancelamento TEF


            using (SqlConnection conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
            {
                conn.Open();
                using (System.Data.SqlClient.SqlTransaction trans = conn.BeginTransaction())
                {
                    try
                    {
                        #region Comando para deletar o pedido no sistema
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = conn;
                            cmd.Transaction = trans;
                            // CommandTimeout is in seconds, so this allows the procedure to run
                            // for a long time.
                            cmd.CommandTimeout = 30000;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "dbo.SP_CancelamentoTEF";
                            cmd.Parameters.Add(new SqlParameter("@idUsuario", idUsuario));
                            cmd.Parameters.Add(new SqlParameter("@NSU", stNSU));
                            cmd.Parameters.Add(new SqlParameter("@ControleTef", stControleTef));
                            cmd.Parameters.Add(new SqlParameter("@IDFilial", idFilial));
                            // Retorno notas fiscais canceladas
                            cmd.Parameters.Add(new SqlParameter("@IDNF", SqlDbType.BigInt));
                            cmd.Parameters["@IDNF"].Direction = ParameterDirection.Output;
                            // Controle de erro na procedure
                            cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 20));
                            cmd.Parameters["@Erro"].Direction = ParameterDirection.Output;
                            cmd.Parameters.Add(new SqlParameter("@MSG", SqlDbType.VarChar, 200));
                            cmd.Parameters["@MSG"].Direction = ParameterDirection.Output;
                            cmd.Parameters.Add(new SqlParameter("@IdPedido", idPedido));
                            // @IdPedido is input and output: the procedure returns the order it
                            // actually cancelled, and that id replaces the argument for the
                            // warranty and voucher steps.
                            cmd.Parameters["@IdPedido"].Direction = ParameterDirection.InputOutput;
                            cmd.ExecuteNonQuery();

                            // "00" is the procedure's success code; any other code becomes an
                            // exception carrying @MSG, which rolls back in the catch.
                            if (!cmd.Parameters["@Erro"].Value.Equals("00"))
                            {
                                throw new ArgumentException(cmd.Parameters["@MSG"].Value.ToString());
                            }

                            idPedido = long.Parse(cmd.Parameters["@IdPedido"].Value.ToString());

                            PedidoVenda_ADO V = new PedidoVenda_ADO();

                            DataTable pedidoGeneralli = V.PedidoVendaGarantiaGenerali(stBanco, idPedido);

                            if (pedidoGeneralli != null && pedidoGeneralli.Rows.Count > 0 && pedidoGeneralli.Rows[0]["tbPedidoVendaGarantia_Contrato"].ToString() != "")
                            {                                
                                Generali general = new Generali();
                                // This external billing call runs before the commit, so a later
                                // rollback does not undo it.
                                general.CancelarCobranca(stBanco, idPedido, pedidoGeneralli.Rows[0]["tbPedidoVendaGarantia_Contrato"].ToString());
                            }
                            
                            trans.Commit();
                            // Closing right after the commit is harmless because the finally block
                            // checks the connection state before closing.
                            conn.Close();
                        }
                        #endregion
                        // Voucher restore runs after the commit and outside the command's using
                        // block; an exception here is caught and returned as the message, and
                        // Rollback is skipped because the transaction is finished.
                        Integracoes.TradeIn.RestaurarVouchers(stBanco, idPedido);
                    }
                    catch (Exception ex)
                    {
                        stRetorno = ex.Message;
                        if (trans.Connection != null)
                            trans.Rollback();
                    }
                    finally
                    {
                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            #endregion

            return stRetorno;
        }

        #region Gravação de recebimentos
        /// <summary>
        /// Records a sale receipt through the single procedure SP_RecebimentoVenda, sending the
        /// payment rows as JSON. A given connection and transaction are reused, otherwise both are
        /// created; the using block disposes the connection in either case, and this method commits
        /// the transaction itself.
        /// </summary>
        public string RecebimentoVendaSimplificado(SqlConnection ConContext, SqlTransaction TranContext, string stBanco, int idPedido, int idUsuarioCaixa, DataTable dtItensRecebimento, int iTipoDocFiscal, int idLoja, string stCpfCliente, string stOrigem, int? idUsuarioLogado)
        {
            var consultaVoucher = Integracoes.TradeIn.ConsultaVoucherValidoPV(stBanco, idPedido);

            // The trade-in voucher check runs before any connection is opened; a failure returns
            // its message at once.
            if (!consultaVoucher.Success) return consultaVoucher.Message;
            string atvoProcGravaRecebimentoVenda = String.Empty;

            using (SqlConnection Conn = ConContext == null ? new System.Data.SqlClient.SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)) : ConContext)
            {
                if (Conn.State == ConnectionState.Closed)
                    Conn.Open();

                SqlTransaction Tran = TranContext == null ? Conn.BeginTransaction() : TranContext;

                try
                {
                    if (!atvoProcGravaRecebimentoVenda.Equals(string.Empty))
                    {
                        Tran.Dispose();
                        Conn.Close();

                        return atvoProcGravaRecebimentoVenda;
                    }
                    string jsonFormasPagamento;
                    // A null payments table is sent as an empty JSON array.
                    if (dtItensRecebimento == null) jsonFormasPagamento = "[]";
                    else
                    {
                        // Adds an "indice" column holding each row's position (as text, since a
                        // DataColumn created without a type holds strings) and decrypts any
                        // pixOrder value before serializing.
                        var temPixOrder = dtItensRecebimento.Columns.Contains("pixOrder");
                        dtItensRecebimento.Columns.Add(new DataColumn("indice"));
                        for (var i = 0; i < dtItensRecebimento.Rows.Count; i++)
                        {
                            var row = dtItensRecebimento.Rows[i];
                            row["indice"] = i;
                            if (temPixOrder && !String.IsNullOrWhiteSpace(row["pixOrder"].ToString()))
                                row["pixOrder"] = CriptografiaBrisaniaWeb.Decriptar(row["pixOrder"].ToString());
                            dtItensRecebimento.AcceptChanges();
                        }
                        // Newtonsoft serializes a DataTable as an array of row objects, so two
                        // payment rows become [{..., "indice":"0"}, {..., "indice":"1"}].
                        jsonFormasPagamento = Newtonsoft.Json.JsonConvert.SerializeObject(dtItensRecebimento);
                    }

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = Conn;
                        cmd.Transaction = Tran;
                        cmd.CommandTimeout = 120;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "SP_RecebimentoVenda";
                        cmd.Parameters.Add(new SqlParameter("@IDPedido", idPedido));
                        cmd.Parameters.Add(new SqlParameter("@IDUsuario", idUsuarioCaixa));
                        cmd.Parameters.Add(new SqlParameter("@IDUsuarioLogado", idUsuarioLogado));
                        cmd.Parameters.Add(new SqlParameter("@Origem", stOrigem));
                        cmd.Parameters.Add(new SqlParameter("@CPF", stCpfCliente));
                        cmd.Parameters.Add(new SqlParameter("@TipoNF", iTipoDocFiscal));
                        cmd.Parameters.Add(new SqlParameter("@JsonFormasPagamento", jsonFormasPagamento));
                        cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 200));
                        cmd.Parameters.Add(new SqlParameter("@Msg", SqlDbType.VarChar, 200));
                        cmd.Parameters["@Erro"].Direction = ParameterDirection.Output;
                        cmd.Parameters["@Msg"].Direction = ParameterDirection.Output;

                        cmd.ExecuteNonQuery();
                        // "00" means success; any other code makes @Msg the method's result.
                        if (!cmd.Parameters["@Erro"].Value.Equals("00"))
                            atvoProcGravaRecebimentoVenda = cmd.Parameters["@Msg"].Value.ToString();
                    }

                    // A procedure error rolls back and returns its message without running the
                    // voucher steps.
                    if (atvoProcGravaRecebimentoVenda != string.Empty)
                    {
                        Tran.Rollback();
                        Tran.Dispose();
                        Conn.Close();

                        return atvoProcGravaRecebimentoVenda;
                    }

                    #region Gera Finaliza movimento do voucher generali
                    // When the order used a third-party voucher it is consumed or updated inside
                    // the same transaction, then the newest movement of the order gets a voucher
                    // history.
                    DataTable dtGeneraliSIS = ConsultaVoucherGenerali(Conn, Tran, idPedido.ToString());
                    GeneraliSIS generalisis = new GeneraliSIS();
                    if (dtGeneraliSIS != null && dtGeneraliSIS.Rows.Count > 0)
                    {
                        DataTable dtChaveCaixa = fnBanco.executeComTransacao($@"select top 1 cm.tbcaixamovimento_id id
                                                                                                         from tbcaixamovimento cm
                                                                                                         join tbpedidovendacaixa pvc on cm.tbCaixaMovimento_id = pvc.tbCaixaMovimento_id
                                                                                                         where pvc.tbPedidoVenda_id = {idPedido}
                                                                                                         order by cm.tbCaixaMovimento_id desc", Conn, Tran, false);

                        String stHistorico = String.Format(@"Recebimento com Voucher Generali {0}", dtGeneraliSIS.Rows[0][0].ToString());
                        try
                        {

                            if (!dtGeneraliSIS.Rows[0]["NomeVoucher"].ToString().Equals("GENERALI-SIS"))
                            {
                                Generali general = new Generali();
                                // The text returned by this consume call is stored in the result
                                // variable, so it becomes the method's return value unless
                                // something later overwrites it.
                                atvoProcGravaRecebimentoVenda = general.ConsomeVoucherGenerali(Conn, Tran, stBanco, idPedido.ToString(), dtGeneraliSIS.Rows[0][0].ToString(), dtGeneraliSIS.Rows[0][1].ToString());
                            }
                            else
                            {
                                ReturnSinistro code = generalisis.AtualizarVoucher(Conn,
                                                                                   Tran,
                                                                                   stBanco,
                                                                                   idLoja,
                                                                                   dtGeneraliSIS.Rows[0]["NumeroOs"].ToString(),
                                                                                   dtGeneraliSIS.Rows[0]["Contrato"].ToString(),
                                                                                   dtGeneraliSIS.Rows[0]["modeloIndenizado"].ToString());
                                // A non-zero return code is turned into an exception so the catch
                                // below rolls back, logs and returns the message.
                                if (Int32.Parse(code.code) != 0)
                                    throw new ArgumentException(code.message);
                            }
                        }
                        catch (Exception ex)
                        {
                            Tran.Rollback();
                            Tran.Dispose();
                            generalisis.InsertLogVoucherTerceiros(stBanco, dtGeneraliSIS.Rows[0]["NumeroOs"].ToString(), "body", ex.Message, "AtualizaVoucher");

                            return ex.Message;
                        }

                        this.AtualizaHistoricoMovimentoCaixa(Conn, Tran, dtChaveCaixa.Rows[0]["id"].ToString(), stHistorico);
                    }
                    #endregion

                    // The receipt is committed before any operator activation or notification
                    // runs.
                    Tran.Commit();

                    try
                    {
                        // Activations run on their own connection after the commit; any exception
                        // is ignored, so a failure here does not affect the result.
                        ProcessaAtivacoesOperadora(stBanco, idPedido, idLoja);
                    }
                    catch(Exception) { }

                    //Envia Gerenciador
                    var operadora = SetupSistema.ConsultaOperadora(stBanco);
                    if (operadora == "TIM")
                    {
                        // Document types 2, 3 and 4 skip this send; the other types send the order
                        // data and the confirmation.
                        if (!iTipoDocFiscal.Equals(2) && !iTipoDocFiscal.Equals(3) && !iTipoDocFiscal.Equals(4))
                        {
                            try
                            {
                                IntegracaoGarteRia integraTIM = new IntegracaoGarteRia();

                                integraTIM.EnviaDadosTim(Conn,
                                                         Tran,
                                                         Convert.ToInt64(idPedido),
                                                         false,
                                                         false);
                            }
                            catch (Exception) { }

                            IntegracaoApiLordeRia integraAPIToutbox = new IntegracaoApiLordeRia();

                            // Unlike the calls around it, this one is not wrapped in its own try,
                            // so an exception reaches the outer catch and becomes the "Generic
                            // Exception" text even though the receipt is committed.
                            integraAPIToutbox.EnviaConfirmacaoToutbox(stBanco,
                                                                      idPedido);
                        }
                        try
                        {
                            IntegracaoApiLordeRia integraAPI = new IntegracaoApiLordeRia();

                            integraAPI.EnviaStatusPagamento(stBanco,
                                                            idPedido,
                                                            idUsuarioCaixa,
                                                            "PAGO");
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception ex)
                {
                    // Rollback only runs while the transaction still has a connection, i.e. before
                    // the commit.
                    if (Tran.Connection != null)
                        Tran.Rollback();
                    atvoProcGravaRecebimentoVenda = "Generic Exception - Caixa.RecebimentoVenda: " + ex.Message;
                }

                if (Conn.State == ConnectionState.Open)
                    Conn.Close();

                return atvoProcGravaRecebimentoVenda;
            }
        }

        /// <summary>
        /// Runs SP_ProcessaAtivacaoOperadora for an order on a new connection without a
        /// transaction, with a 30-second timeout; exceptions go to the caller.
        /// </summary>
        public void ProcessaAtivacoesOperadora(string stBanco, long idPedido, int idFilial)
        {
            using (SqlConnection Conn = new System.Data.SqlClient.SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = Conn;
                    cmd.CommandTimeout = 30;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "SP_ProcessaAtivacaoOperadora";

                    cmd.Parameters.Add(new SqlParameter("@IdPedido", idPedido));
                    cmd.Parameters.Add(new SqlParameter("@IdFilial", idFilial));

                    cmd.ExecuteNonQuery();
                }

                Conn.Close();
            }
        }

        /// <summary>
        /// Records a sale receipt step by step: it sets the client CPF, posts each payment through
        /// SP_FL_GravaRecebimentoVenda with card, voucher and cheque extras, then finalizes the
        /// order, the coupon and the invoice unless blNovoItem is true. Connection and transaction
        /// are reused when passed and created otherwise, and this method commits. Returns an empty
        /// string on success or an error message.
        /// </summary>
        public string RecebimentoVenda(SqlConnection ConContext, SqlTransaction TranContext, string stBanco, int idPedido, int idUsuarioCaixa, DataTable dtItensRecebimento, DataTable dtCupom, DataTable dtItensCupom, int iTipoDocFiscal, int idLoja, string stCpfCliente, bool boNFPaulista, bool blNovoItem)
        {
            string atvoProcGravaRecebimentoVenda = string.Empty;

            using (SqlConnection Conn = ConContext == null ? new System.Data.SqlClient.SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)) : ConContext)
            {
                if (Conn.State == ConnectionState.Closed)
                    Conn.Open();

                SqlTransaction Tran = TranContext == null ? Conn.BeginTransaction() : TranContext;

                try
                {
                    using (SqlCommand cmdCpf = new SqlCommand())
                    {
                        cmdCpf.Connection = Conn;
                        cmdCpf.Transaction = Tran;
                        cmdCpf.CommandType = CommandType.Text;
                        // Creates a client with an empty name when the CPF is not on file, then
                        // links the order to that CPF; both statements run in the receipt
                        // transaction.
                        cmdCpf.CommandText = "if not exists (select tbClientes_CPFCNPJ from tbclientes where tbClientes_CPFCNPJ = @tbClientes_CPFCNPJ) \r\n\t" +
                                                    "insert into tbClientes (tbClientes_CPFCNPJ, tbClientes_Nome) values (@tbClientes_CPFCNPJ, '')\r\n" +
                                              "update tbpedidovenda set tbClientes_CPFCNPJ = @tbClientes_CPFCNPJ where tbpedidovenda_id = @idPedido";
                        cmdCpf.Parameters.Add(new SqlParameter("@tbClientes_CPFCNPJ", stCpfCliente));
                        cmdCpf.Parameters.Add(new SqlParameter("@idPedido", idPedido));
                        cmdCpf.ExecuteNonQuery();
                    }

                    //Adiciona coluna IdCaixaMovimento para os itens de recebimento
                    dtItensRecebimento.Columns.Add(new DataColumn("IdCaixaMovimento", typeof(System.Int64)));

                    #region Proc grava formas de pagamento do recebimento
                    // Each row is one payment. The form's settings decide which extra fields are
                    // read, and only one kind applies per row because the tests form an else-if
                    // chain.
                    foreach (DataRow row in dtItensRecebimento.Rows)
                    {
                        FormaPagamento_ADO formaPagamentoADO = new FormaPagamento_ADO();
                        FormasPagamento formaPagamento = formaPagamentoADO.DadosFormaPagamento(Conn, Tran, Convert.ToInt32(row["idFormaPagamento"]));

                        // Turns a localized value into invariant text: "1.234,56" loses the
                        // thousands dot and swaps the comma, giving "1234.56".
                        string stValor = row["valor"].ToString().Replace(".", String.Empty).Replace(",", ".");
                        string stBancoCheque = String.Empty;
                        string stAgencia = String.Empty;
                        string stCheque = String.Empty;
                        string stBomPara = String.Empty;
                        string stIdCartao = String.Empty;
                        string stNrCartao = String.Empty;
                        string stNSUSitef = String.Empty;
                        string stNSUHost = String.Empty;
                        string stCartaCredito = String.Empty;
                        string stParcelas = String.Empty;
                        string stVoucher = String.Empty;
                        string stAdministradora = String.Empty;
                        string stAutorizacao = String.Empty;
                        string stComprovante = String.Empty;
                        string stCreditoDebito = String.Empty;

                        if (formaPagamento.CartaCredito)
                        {
                            Financeiro_ADO financeiro = new Financeiro_ADO();
                            // A credit-letter payment is resolved to the credit note id the
                            // procedure expects.
                            stCartaCredito = financeiro.ConsultaCartaCredito(Conn, Tran, row["numeroCartaCredito"].ToString()).stIDNCC;
                        }
                        else if (formaPagamento.Cheque)
                        {
                            stBancoCheque = row["banco"].ToString();
                            stAgencia = row["agencia"].ToString();
                            stCheque = row["cheque"].ToString();
                            stBomPara = row["bompara"].ToString();
                        }
                        else if (formaPagamento.Cartao)
                        {
                            // Only an empty string triggers the lookup; a DBNull id is not equal
                            // to it and is passed on as empty text.
                            if (!row["idCartao"].Equals(String.Empty))
                                stIdCartao = row["idCartao"].ToString();
                            else
                                stIdCartao = RetornaCartaoTef(Conn, Tran, row["administradoraCartao"].ToString(), row["bandeiraCartao"].ToString(), row["descricaoCartao"].ToString()).ToString();

                            stNrCartao = row["numeroCartao"].ToString();
                            // Zero instalments is treated as a single payment, so "0" becomes "1".
                            stParcelas = row["parcelasCartao"].ToString().Equals("0") ? "1" : row["parcelasCartao"].ToString();

                            // Two payload shapes are accepted: separate Sitef and host NSUs, or a
                            // single nsuCartao taken as the host NSU.
                            if (dtItensRecebimento.Columns.Contains("nsuSitefCartao"))
                            {
                                stNSUSitef = row["nsuSitefCartao"].ToString();
                                stNSUHost = row["nsuHostCartao"].ToString();
                            }
                            else
                            {
                                stNSUHost = row["nsuCartao"].ToString();
                            }

                            stAutorizacao = row["autorizacaoCartao"].ToString();
                            stAdministradora = row["administradoraCartao"].ToString();
                        }
                        else if (formaPagamento.Voucher)
                        {
                            stVoucher = row["voucher"].ToString();
                        }

                        // Maps the fiscal document type onto the movement's type: 1 stays 1, 2
                        // becomes 3, and every other value, including 3 and 4, becomes 0.
                        int iTipoDocumento = 0;
                        if (iTipoDocFiscal.Equals(1))
                            iTipoDocumento = 1;
                        else if (iTipoDocFiscal.Equals(2))
                            iTipoDocumento = 3;

                        // Fim '0' posts one payment movement; empty optional values are not sent,
                        // so the procedure's defaults apply.
                        ProcGravaRecebimentoVenda(Conn, Tran, '0', idPedido.ToString(), idUsuarioCaixa.ToString(), row["idFormaPagamento"].ToString(), stValor, stBancoCheque, stAgencia, stCheque,
                                                  stBomPara, stIdCartao, stNrCartao, stNSUHost, stCartaCredito, stParcelas, stVoucher, stAdministradora, iTipoDocumento.ToString());

                        if (formaPagamento.Cartao)
                        {
                            // The newest movement of the order is taken as the one just created
                            // for this payment, so this step must come right after the post above.
                            DataTable dtMovimentoCartao = fnBanco.executeComTransacao($@"select top 1 cm.tbcaixamovimento_id id
                                                                                                     from tbcaixamovimento cm with(nolock)
                                                                                                     join tbpedidovendacaixa pvc with(nolock) on cm.tbCaixaMovimento_id = pvc.tbCaixaMovimento_id
                                                                                                     where pvc.tbPedidoVenda_id = {idPedido}
                                                                                                        order by cm.tbCaixaMovimento_id desc", Conn, Tran, false);

                            // The movement id kept on the row is what the VFPe insert reads later;
                            // only card rows get one.
                            row["IdCaixaMovimento"] = dtMovimentoCartao.Rows[0]["id"];

                            string stHistoricoCartao = "Recebimento Cartão";
                            // The TEF flag is compared as the string "1"; any other value or type
                            // keeps the plain card history.
                            if (row["Tef"].Equals("1"))
                                stHistoricoCartao = "Recebimento TEF";

                            if (dtItensRecebimento.Columns.Contains("comprovanteCartao"))
                                stComprovante = row["comprovanteCartao"].ToString();

                            if (dtItensRecebimento.Columns.Contains("Credito"))
                                stCreditoDebito = row["Credito"].ToString();

                            // The brand is sent as "administradora|bandeira", the same code format
                            // RetornaCartaoTef looks up.
                            ProcConfirmaDadosTef(Conn, Tran, dtMovimentoCartao.Rows[0]["id"].ToString(), stNrCartao, stValor, String.Empty, stParcelas, String.Empty, stAutorizacao, stHistoricoCartao,
                                                 row["administradoraCartao"].ToString() + "|" + row["bandeiraCartao"].ToString(), row["descricaoCartao"].ToString(), stNSUHost, stNSUSitef, stComprovante, stCreditoDebito);
                        }

                        // An Intellibox voucher is stored and the newest movement's history names
                        // it; the same pattern follows for the other voucher.
                        if (row.Table.Columns.Contains("VoucherIntelliboxes") && !row["VoucherIntelliboxes"].ToString().Equals(String.Empty))
                        {
                            DataTable dtMovimentoIntelli = fnBanco.executeComTransacao($@"select top 1 cm.tbcaixamovimento_id id from tbcaixamovimento cm
                                                                                                 inner join tbpedidovendacaixa pvc on cm.tbCaixaMovimento_id = pvc.tbCaixaMovimento_id
                                                                                                 where pvc.tbPedidoVenda_id = {idPedido}
                                                                                                 order by cm.tbCaixaMovimento_id desc", Conn, Tran, false);

                            string stHistoricoIntelli = "Recebimento Voucher Intellibox " + row["VoucherIntelliboxes"].ToString();
                            GravaVoucherIntelliboxes(Conn, Tran, idPedido.ToString(), row["VoucherIntelliboxes"].ToString());
                            AtualizaHistoricoMovimentoCaixa(Conn, Tran, dtMovimentoIntelli.Rows[0]["id"].ToString(), stHistoricoIntelli);
                        }

                        if (row.Table.Columns.Contains("VoucherPitzi") && !row["VoucherPitzi"].ToString().Equals(String.Empty))
                        {
                            DataTable dtMovimentoPitzi = fnBanco.executeComTransacao($@"select top 1 cm.tbcaixamovimento_id id
                                                                                                         from tbcaixamovimento cm
                                                                                                         join tbpedidovendacaixa pvc on cm.tbCaixaMovimento_id = pvc.tbCaixaMovimento_id
                                                                                                         where pvc.tbPedidoVenda_id = {idPedido}
                                                                                                         order by cm.tbCaixaMovimento_id desc", Conn, Tran, false);

                            string stHistoricoPitzi = "Recebimento Voucher Pitzi " + row["VoucherPitzi"].ToString();
                            GravaVoucherPitzi(Conn, Tran, stBanco, idPedido.ToString(), idLoja.ToString(), row["VoucherPitzi"].ToString());
                            AtualizaHistoricoMovimentoCaixa(Conn, Tran, dtMovimentoPitzi.Rows[0]["id"].ToString(), stHistoricoPitzi);
                        }
                    }
                    #endregion

                    #region Proc finaliza pedido recebido
                    // When items are added to an already received order, only the new payments are
                    // posted, with no finalization, coupon or invoice.
                    if (!blNovoItem)
                    {
                        // Fim '1' finalizes the order; the payment parameters are skipped for this
                        // call, and the document type is passed as an empty string.
                        ProcGravaRecebimentoVenda(Conn, Tran, '1', idPedido.ToString(), idUsuarioCaixa.ToString(), String.Empty, String.Empty, String.Empty,
                                                  String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty,
                                                  String.Empty, String.Empty, String.Empty);

                        if (dtCupom != null && dtCupom.Rows.Count > 0)
                        {
                            #region Proc gera cupom Fiscal se existir
                            //Gera Cupom Fiscal e Caixa da Nota Fiscal
                            using (SqlCommand cmdCuponsF = new SqlCommand())
                            {
                                cmdCuponsF.Connection = Conn;
                                cmdCuponsF.Transaction = Tran;
                                cmdCuponsF.CommandType = CommandType.Text;
                                // Takes the CPF and branch from the order, inserts the coupon,
                                // returns its id through SCOPE_IDENTITY into @idCupom, copies each
                                // payment form and value of the order to the coupon, flags the
                                // movements as ECF and links the coupon to the order.
                                cmdCuponsF.CommandText =
                                @" declare @idFilial bigint
                                                            declare @CPF_ECF varchar(15)
                                                            select @CPF_ECF = tbclientes_cpfcnpj, @idFilial = tbfiliais_id from tbpedidovenda where tbpedidovenda_id = @idPedido
                                                            Insert into tbCupomFiscal (tbPedidoVenda_id,tbCupomFiscal_DTEmissao,tbCupomFiscal_Desconto,tbCupomFiscal_CPF,tbFiliais_id,tbSetupECF_id, tbCupomFiscal_NumeroCupom, tbCupomFiscal_NFPaulista)
                                                            values(@IDPedido,@dtCupom,0,@CPF_ECF,@IdFilial,@tbSetupECF_ID, @numeroCupom, @tbCupomFiscal_NFPaulista)

                                                            SELECT @idCupom = SCOPE_IDENTITY()

                                                            Insert into tbCupomFiscalCaixa with (rowlock)
                                                            Select @idCupom,       
                                                                    tbCaixaFormas.tbCaixaFormas_Descricao,
	                                                                tbCaixaMovimento.tbCaixaMovimento_valor
                                                            from   tbPedidoVendaCaixa
                                                                    inner join tbCaixaMovimento on tbCaixaMovimento.tbCaixaMovimento_id=tbPedidoVendaCaixa.tbCaixaMovimento_id
                                                                    inner join tbcaixaformas on tbcaixaformas.tbCaixaFormas_id=tbcaixaMovimento.tbcaixaformas_id
                                                            where  tbPedidoVendaCaixa.tbPedidoVenda_id=@idPedido

                                                            UPDATE tbCaixaMovimento
                                                                set    tbCaixaMovimento_ecf = 1
                                                                where  tbCaixaMovimento_id in (Select tbPedidoVendaCaixa.tbCaixaMovimento_id from tbPedidoVendaCaixa where tbPedidoVendaCaixa.tbPedidoVenda_id=@idPedido)
   
                                                            update tbpedidovenda set tbCupomFiscal_id = @idCupom where tbpedidovenda_id = @idPedido";
                                cmdCuponsF.Parameters.Add(new SqlParameter("@IDPedido", idPedido));
                                cmdCuponsF.Parameters.Add(new SqlParameter("@tbCupomFiscal_NFPaulista", boNFPaulista));
                                // The coupon date comes from DataHoraCupom when the column exists,
                                // otherwise the current time as text.
                                if (dtCupom.Columns.Contains("DataHoraCupom"))
                                    cmdCuponsF.Parameters.Add(new SqlParameter("@dtCupom", dtCupom.Rows[0]["DataHoraCupom"]));
                                else
                                    cmdCuponsF.Parameters.Add(new SqlParameter("@dtCupom", DateTime.Now.ToString()));

                                cmdCuponsF.Parameters.Add(new SqlParameter("@tbSetupECF_ID", dtCupom.Rows[0]["idECF"]));
                                cmdCuponsF.Parameters.Add(new SqlParameter("@numeroCupom", dtCupom.Rows[0]["COO"]));
                                cmdCuponsF.Parameters.Add(new SqlParameter("@idCupom", SqlDbType.BigInt)).Value = "";
                                cmdCuponsF.Parameters["@idCupom"].Direction = ParameterDirection.Output;
                                cmdCuponsF.ExecuteNonQuery();

                                //Gera itens do Cupom Fiscal
                                int idCupomFiscal = Convert.ToInt32(cmdCuponsF.Parameters["@idCupom"].Value);
                                // Each item adds its discount to the coupon, whose discount starts
                                // at 0 on insert; items with 2.00 and 3.50 off leave the coupon
                                // with 5.50.
                                foreach (DataRow dr in dtItensCupom.Rows)
                                {
                                    using (SqlCommand cmdItensECF = new SqlCommand())
                                    {
                                        cmdItensECF.Connection = Conn;
                                        cmdItensECF.Transaction = Tran;
                                        cmdItensECF.CommandType = CommandType.Text;
                                        cmdItensECF.CommandText =
                                        @"Insert into tbCupomFiscalItem with (rowlock) (tbCupomFiscal_id,tbCupomFiscalItem_item,tbEstoqueFicha_id,
                                                                                     tbCupomFiscalItem_Descricao,tbCupomFiscalItem_qtde,tbCupomFiscalItem_VlrUnitario,tbCupomFiscalItem_Icms, tbCupomFiscalItem_Desconto)
                                                                              Select @idCupom,@ItemECF,@IDComponente,@Descricao,@Qtde,@Valor,@ICMS,@Desconto

                                                                        update tbcupomfiscal set tbCupomFiscal_Desconto = tbCupomFiscal_Desconto + @Desconto
                                                                        where tbcupomfiscal_id = @idCupom";
                                        cmdItensECF.Parameters.Add(new SqlParameter("@idCupom", idCupomFiscal));
                                        cmdItensECF.Parameters.Add(new SqlParameter("@ItemECF", dr["numItem"]));
                                        cmdItensECF.Parameters.Add(new SqlParameter("@IDComponente", dr["idProduto"]));
                                        cmdItensECF.Parameters.Add(new SqlParameter("@Descricao", dr["descricaoItem"]));
                                        cmdItensECF.Parameters.Add(new SqlParameter("@Qtde", dr["qtde"]));
                                        cmdItensECF.Parameters.Add(new SqlParameter("@Valor", dr["valor"]));
                                        cmdItensECF.Parameters.Add(new SqlParameter("@ICMS", dr["icms"]));
                                        cmdItensECF.Parameters.Add(new SqlParameter("@Desconto", dr["desconto"]));
                                        cmdItensECF.ExecuteNonQuery();
                                    }
                                }
                            }
                            #endregion
                        }

                        #region Proc gera NF se existir
                        // Types 2, 3 and 4 generate an invoice inside the transaction; 3 and 4
                        // then run extra SQL on it.
                        if (iTipoDocFiscal.Equals(2) || iTipoDocFiscal.Equals(3) || iTipoDocFiscal.Equals(4))
                        {
                            //Gera Nota Fiscal

                            Fiscal fiscal = new Fiscal();
                            int idNota = fiscal.ProcGeraNotaFiscal(Conn, Tran, "0", idLoja.ToString(), idPedido.ToString(), "0", String.Empty, String.Empty);

                            string stParamProc = String.Empty;

                            if (iTipoDocFiscal.Equals(3))
                            {
                                // For type 3 the model is set to '65' only when empty, each item's
                                // CFOP is copied from its transaction's in-state CFOP, and items
                                // on 5403 move to an active stock transaction with CFOP 5405 when
                                // one exists.
                                stParamProc = @"update tbnotafiscal set tbnotafiscal_modelo = '65' where tbnotafiscal_id = @idNotaFiscal and isnull(tbnotafiscal_modelo, '') = ''
                                              update tbnotafiscalitem set tbNotaFiscalItem_CFOP = (select tbTransacoes_CFOP_Estado from tbtransacoes where tbTransacoes_id = tbnotafiscalitem.tbTransacoes_id)
                                                where tbnotafiscal_id = @idNotaFiscal
                                            if exists (select * from tbtransacoes where tbTransacoes_CFOP_Estado = '5405' and tbtransacoes_Ativo = 1 and tbTransacoes_Estoque = 1)
                                              update tbnotafiscalitem set tbTransacoes_id = (select top 1 tbTransacoes_id from tbtransacoes where tbTransacoes_CFOP_Estado = '5405' and tbtransacoes_Ativo = 1 and tbTransacoes_Estoque = 1),
                                              tbNotaFiscalItem_CFOP = '5405'
                                              where tbnotafiscal_id = @idNotaFiscal
                                              and tbNotaFiscalItem_CFOP = '5403'";
                            }
                            else if (iTipoDocFiscal.Equals(4))
                            {
                                // For type 4 the model is set to '59' only when empty, then
                                // fiscal.spRecalculaICMSNF recomputes the invoice's ICMS.
                                stParamProc = @"update tbnotafiscal set tbnotafiscal_modelo = '59' where tbnotafiscal_id = @idNotaFiscal and isnull(tbnotafiscal_modelo, '') = ''      exec fiscal.spRecalculaICMSNF @idNotaFiscal";
                            }


                            if (!stParamProc.Equals(String.Empty))
                            {
                                using (SqlCommand cmdViewNFCe = new SqlCommand())
                                {
                                    cmdViewNFCe.Connection = Conn;
                                    cmdViewNFCe.Transaction = Tran;
                                    cmdViewNFCe.CommandType = CommandType.Text;
                                    cmdViewNFCe.CommandText = stParamProc;
                                    cmdViewNFCe.Parameters.Add(new SqlParameter("@idNotaFiscal", idNota));
                                    cmdViewNFCe.ExecuteNonQuery();
                                }
                            }

                            // Each payment row that carries a VFPe NSU is tied to the invoice and
                            // to its movement id; rows without a stored movement id send an empty
                            // string.
                            if (dtItensRecebimento.Columns.Contains("VFPeNSU"))
                            {
                                foreach (DataRow dr in dtItensRecebimento.Rows)
                                {
                                    if (dr["VFPeNSU"].ToString() != "")
                                    {
                                        using (SqlCommand cmdViewRecebimento = new SqlCommand())
                                        {
                                            cmdViewRecebimento.Connection = Conn;
                                            cmdViewRecebimento.Transaction = Tran;
                                            cmdViewRecebimento.CommandType = CommandType.Text;
                                            cmdViewRecebimento.CommandText = "insert into tbnotafiscalvfpe(tbNotaFiscal_Id, tbNotaFiscalVFPe_NSU, tbCaixaMovimento_Id) values (@tbNotaFiscal_Id, @tbNotaFiscalVFPe_NSU, @tbCaixaMovimento_Id)";
                                            cmdViewRecebimento.Parameters.Add(new SqlParameter("@tbNotaFiscal_Id", idNota));
                                            cmdViewRecebimento.Parameters.Add(new SqlParameter("@tbNotaFiscalVFPe_NSU", dr["VFPeNSU"].ToString()));
                                            cmdViewRecebimento.Parameters.Add(new SqlParameter("@tbCaixaMovimento_Id", dr["IdCaixaMovimento"].ToString()));
                                            cmdViewRecebimento.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                        }
                        #endregion
                    }
                    #endregion

                    #region Gera Finaliza movimento do voucher generali
                    // Same voucher completion as in the simplified receipt, run after the
                    // documents so the newest movement of the order gets the voucher history.
                    DataTable dtGeneraliSIS = ConsultaVoucherGenerali(Conn, Tran, idPedido.ToString());
                    GeneraliSIS generalisis = new GeneraliSIS();
                    if (dtGeneraliSIS != null && dtGeneraliSIS.Rows.Count > 0)
                    {
                        DataTable dtChaveCaixa = fnBanco.executeComTransacao($@"select top 1 cm.tbcaixamovimento_id id
                                                                                                         from tbcaixamovimento cm
                                                                                                         join tbpedidovendacaixa pvc on cm.tbCaixaMovimento_id = pvc.tbCaixaMovimento_id
                                                                                                         where pvc.tbPedidoVenda_id = {idPedido}
                                                                                                         order by cm.tbCaixaMovimento_id desc", Conn, Tran, false);

                        String stHistorico = String.Format(@"Recebimento com Voucher Generali {0}", dtGeneraliSIS.Rows[0][0].ToString());
                        try
                        {

                            if (!dtGeneraliSIS.Rows[0]["NomeVoucher"].ToString().Equals("GENERALI-SIS"))
                            {
                                Generali general = new Generali();
                                atvoProcGravaRecebimentoVenda = general.ConsomeVoucherGenerali(Conn, Tran, stBanco, idPedido.ToString(), dtGeneraliSIS.Rows[0][0].ToString(), dtGeneraliSIS.Rows[0][1].ToString());
                            }
                            else
                            {
                                ReturnSinistro code = generalisis.AtualizarVoucher(Conn,
                                                                                   Tran,
                                                                                   stBanco,
                                                                                   idLoja,
                                                                                   dtGeneraliSIS.Rows[0]["NumeroOs"].ToString(),
                                                                                   dtGeneraliSIS.Rows[0]["Contrato"].ToString(),
                                                                                   dtGeneraliSIS.Rows[0]["modeloIndenizado"].ToString());
                                if (Int32.Parse(code.code) != 0)
                                    throw new ArgumentException(code.message);
                            }
                        }
                        catch (Exception ex)
                        {
                            Tran.Rollback();
                            Tran.Dispose();
                            generalisis.InsertLogVoucherTerceiros(stBanco, dtGeneraliSIS.Rows[0]["NumeroOs"].ToString(), "body", ex.Message, "AtualizaVoucher");

                            return ex.Message;
                        }

                        this.AtualizaHistoricoMovimentoCaixa(Conn, Tran, dtChaveCaixa.Rows[0]["id"].ToString(), stHistorico);
                    }
                    #endregion

                    // The receipt, coupon and invoice are committed before any external
                    // notification.
                    Tran.Commit();

                    // These notifications are not wrapped in their own try, so an exception
                    // reaches the outer catch after the commit and becomes the result text.
                    string operadora = SetupSistema.ConsultaOperadora(stBanco);

                    //Envia Gerenciador
                    if (operadora == "TIM")
                    {
                        if (!iTipoDocFiscal.Equals(2) && !iTipoDocFiscal.Equals(3) && !iTipoDocFiscal.Equals(4))
                        {
                            IntegracaoGarteRia integraTIM = new IntegracaoGarteRia();

                            integraTIM.EnviaDadosTim(Conn,
                                                     Tran,
                                                     Convert.ToInt64(idPedido),
                                                     false,
                                                     false);
                        }

                        IntegracaoApiLordeRia integraAPI = new IntegracaoApiLordeRia();

                        integraAPI.EnviaStatusPagamento(stBanco,
                                                        idPedido,
                                                        idUsuarioCaixa,
                                                        "PAGO");
                    }

                    #region Verifica se existe envio de SMS por fidelidade                    
                    // Loyalty SMS: when the order has points and the setup exists, the client's
                    // phone is stripped of hyphens, parentheses and spaces, and it must then have
                    // exactly 11 characters.
                    try
                    {
                        ProgramaFidelidadeBrisania fidelidadeBrisania = new ProgramaFidelidadeBrisania();

                        DataTable dtPedidoPontos = fidelidadeBrisania.ConsultaPedidoPontos(Conn, Tran, idPedido.ToString());
                        if (dtPedidoPontos != null && dtPedidoPontos.Rows.Count > 0)
                        {
                            DataTable dtSms = fidelidadeBrisania.ConsultaSetup(Conn, Tran);
                            if (dtSms != null && dtSms.Rows.Count > 0)
                            {
                                Clientes_ADO cliente = new Clientes_ADO();
                                Cliente CadastroCliente = cliente.ConsultaCliente(Conn, Tran, stCpfCliente);

                                if (CadastroCliente.Celular.Replace("-", "").Replace("(", "").Replace(")", "").Replace(" ", "").Length == 11)
                                {
                                    Zenvia zenviaSMS = new Zenvia();

                                    if (dtSms.Rows[0]["tbSetupProgramaFidelidade_SMSAcumuloPontos"].ToString().Trim() != "")
                                    {
                                        zenviaSMS.EnviaSMS(Conn, Tran, idPedido.ToString(), dtPedidoPontos, idLoja.ToString(), CadastroCliente.Celular.Replace("-", "").Replace("(", "").Replace(")", "").Replace(" ", ""), "ACUMULO PONTOS");
                                    }

                                    // The usage SMS also needs the order to have used more than
                                    // zero points; the accumulation SMS only needs its template
                                    // text.
                                    if (dtSms.Rows[0]["tbSetupProgramaFidelidade_SMSUtilizacaoPontos"].ToString().Trim() != "" && Convert.ToInt32(dtPedidoPontos.Rows[0]["tbPedidoVendaPontos_PontosUtilizados"].ToString()) > 0)
                                    {
                                        zenviaSMS.EnviaSMS(Conn, Tran, idPedido.ToString(), dtPedidoPontos, idLoja.ToString(), CadastroCliente.Celular.Replace("-", "").Replace("(", "").Replace(")", "").Replace(" ", ""), "UTILIZAÇÃO PONTOS");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // After the commit the transaction has no connection, so no rollback
                        // happens; the SMS error only replaces the returned text.
                        if (Tran.Connection != null)
                            Tran.Rollback();
                        atvoProcGravaRecebimentoVenda = "Envio SMS Exception - Caixa.RecebimentoVenda: " + ex.Message;
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    if (Tran.Connection != null)
                        Tran.Rollback();
                    atvoProcGravaRecebimentoVenda = "Generic Exception - Caixa.RecebimentoVenda: " + ex.Message;
                }

                if (Conn.State == ConnectionState.Open)
                    Conn.Close();

                return atvoProcGravaRecebimentoVenda;
            }
        }

        /// <summary>
        /// Calls SP_FL_GravaRecebimentoVenda: Fim '0' posts one payment and Fim '1' finalizes the
        /// order. On an error code it throws ArgumentException with the procedure's message, which
        /// the caller's catch turns into a rollback and a "Generic Exception" result.
        /// </summary>
        private String ProcGravaRecebimentoVenda(SqlConnection Conn, SqlTransaction Tran, char cFim, String stIdPedido, String stIdUsuarioCaixa, String stIdForma, String stValor,
                                                String stBancoCheque, String stAgencia, String stCheque, String stBomPara, String stIdCartao, String stNrCartao, String stNSU,
                                                String stCartaCredito, String stParcelas, String stVoucher, String stAdministradoraCartao, String stITipoDocumento)
        {
            #region Proc Grava recebimento coms simplificado
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = Conn;
                cmd.Transaction = Tran;
                cmd.CommandTimeout = 180;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "SP_FL_GravaRecebimentoVenda";
                cmd.Parameters.Add(new SqlParameter("@Fim", cFim));
                cmd.Parameters.Add(new SqlParameter("@IDPedido", stIdPedido));
                cmd.Parameters.Add(new SqlParameter("@IDUsuario", stIdUsuarioCaixa));
                cmd.Parameters.Add(new SqlParameter("@tbMovimentoCaixa_TipoDocumento", stITipoDocumento));
                // Only the payment call sends form and value; optional fields are added only when
                // not empty, so the procedure's defaults cover the rest.
                if (cFim.Equals('0'))
                {
                    cmd.Parameters.Add(new SqlParameter("@IDForma", stIdForma));
                    cmd.Parameters.Add(new SqlParameter("@Valor", stValor));
                    if (!stBancoCheque.Equals(String.Empty))
                        cmd.Parameters.Add(new SqlParameter("@Banco", stBancoCheque));
                    if (!stAgencia.Equals(String.Empty))
                        cmd.Parameters.Add(new SqlParameter("@Agencia", stAgencia));
                    if (!stCheque.Equals(String.Empty))
                        cmd.Parameters.Add(new SqlParameter("@Cheque", stCheque));
                    if (!stBomPara.Equals(String.Empty))
                        cmd.Parameters.Add(new SqlParameter("@BomPara", stBomPara));
                    if (!stIdCartao.Equals(String.Empty))
                        cmd.Parameters.Add(new SqlParameter("@IDCartao", stIdCartao));
                    if (!stNrCartao.Equals(String.Empty))
                        cmd.Parameters.Add(new SqlParameter("@NRCartao", stNrCartao));
                    if (!stNSU.Equals(String.Empty))
                        cmd.Parameters.Add(new SqlParameter("@NSU", stNSU));
                    if (!stCartaCredito.Equals(String.Empty))
                        cmd.Parameters.Add(new SqlParameter("@CartaCredito", stCartaCredito));
                    if (!stParcelas.Equals(String.Empty))
                        cmd.Parameters.Add(new SqlParameter("@Parcelas", stParcelas));
                    if (!stVoucher.Equals(String.Empty))
                        cmd.Parameters.Add(new SqlParameter("@NumeroVoucher", stVoucher));
                    if (!stAdministradoraCartao.Equals(String.Empty))
                        cmd.Parameters.Add(new SqlParameter("@Administradora", stAdministradoraCartao));
                }
                cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 200));
                cmd.Parameters.Add(new SqlParameter("@Msg", SqlDbType.VarChar, 200));
                cmd.Parameters["@Erro"].Direction = ParameterDirection.Output;
                cmd.Parameters["@Msg"].Direction = ParameterDirection.Output;
                cmd.ExecuteNonQuery();

                if (!cmd.Parameters["@Erro"].Value.Equals("00"))
                    throw new ArgumentException(cmd.Parameters["@Msg"].Value.ToString());
                else
                    return string.Empty;
            }
            #endregion
        }

        /// <summary>
        /// Sends card details for one movement to financeiro.spConfirmaDadosTEF with no error
        /// parameters, so only an exception signals failure.
        /// </summary>
        private void ProcConfirmaDadosTef(SqlConnection Conn, SqlTransaction Tran, String stIdMovimento, String stCartao, String stValor, String stVencimento, String stParcelas,
                                       String stNumero, String stAutorizacao, String stHistorico, String stBandeira, String stNomeCartao, String stNSUHost, String stNSUSitef,
                                        String stComprovanteCartao, String stCreditoDebito)
        {
            #region Proc finaliza movimento TEf
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = Conn;
                cmd.Transaction = Tran;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "financeiro.spConfirmaDadosTEF";
                cmd.Parameters.Add(new SqlParameter("@idMov", stIdMovimento));
                cmd.Parameters.Add(new SqlParameter("@cartao", stCartao));
                cmd.Parameters.Add(new SqlParameter("@valor", stValor));
                cmd.Parameters.Add(new SqlParameter("@vencto", stVencimento));
                cmd.Parameters.Add(new SqlParameter("@parcelas", stParcelas));
                cmd.Parameters.Add(new SqlParameter("@numero", stNumero));
                cmd.Parameters.Add(new SqlParameter("@auto", stAutorizacao));
                cmd.Parameters.Add(new SqlParameter("@Historico", stHistorico));
                cmd.Parameters.Add(new SqlParameter("@Bandeira", stBandeira));
                cmd.Parameters.Add(new SqlParameter("@NSU", stNSUHost));
                cmd.Parameters.Add(new SqlParameter("@NomeCartao", stNomeCartao));
                cmd.Parameters.Add(new SqlParameter("@NSUSitef", stNSUSitef));
                cmd.Parameters.Add(new SqlParameter("@ComprovanteCartao", stComprovanteCartao));
                cmd.Parameters.Add(new SqlParameter("@Credito", stCreditoDebito));
                cmd.ExecuteNonQuery();
            }
            #endregion
        }

        /// <summary>
        /// Resolves a card id by trying in turn the "rede|bandeira" code, the card name, the TEF
        /// view mapping and a fixed list of brand codes. If all give 0, it inserts a card described
        /// "TEF - rede|bandeira" and returns the new id.
        /// </summary>
        private int RetornaCartaoTef(SqlConnection Conn, SqlTransaction Tran, String stRede, String stBandeira, String stNomeCartao)
        {
            int idCartao = 0;

            // Arguments fill {0} name, {1} network and {2} brand, each with single quotes doubled
            // for the literals. A SELECT assignment over no rows leaves @idCartao at 0; for
            // example, a view code that maps to a description with no card row still ends at 0 and
            // leads to the insert below.
            DataTable dt = fnBanco.executeComTransacao(string.Format(@"declare @idCartao bigint = 0
                                                                                declare @NomeCartao varchar(100) = '{0}'
                                                                                declare @Rede varchar(100) = '{1}'
                                                                                declare @Bandeira varchar(100) = '{2}'
                                                                                declare @BuscaCArtao varchar(100) = @Rede + '|' + @Bandeira

                                                                                if exists(select tbCartoes_id from tbCartoes where tbCartoes_Codigo = @BuscaCArtao)
                                                                                    select @idCartao = tbCartoes_id from tbCartoes where tbCartoes_Codigo = @BuscaCArtao
                                                                                else if exists(select tbCartoes_id from tbCartoes where tbCartoes_Descricao = @NomeCartao)
                                                                                    Select @idCartao=tbCartoes_id from tbCartoes where tbCartoes_Descricao = @NomeCartao
                                                                                else if exists(select CodigoTEF from financeiro.vwCartoesTEF where CodigoTEF = @BuscaCArtao) 
                                                                                        Select @idCartao = tbCartoes_id from tbCartoes where tbcartoes_descricao =(select DescricaoDTS from financeiro.vwCartoesTEF where CodigoTEF = @BuscaCArtao)
                                                                                else if (@Bandeira != '')
                                                                                    Select @idCartao = tbCartoes_id from tbCartoes where tbcartoes_descricao =
                                                                                            Case when @Bandeira = '00001' Then 'Visa'
                                                                                                when @Bandeira = '00002' Then 'MasterCard'
                                                                                                when @Bandeira = '00003' Then 'Diners'
                                                                                                when @Bandeira = '00004' Then 'Amex'
                                                                                                when @Bandeira = '00005' Then 'Sollo'
                                                                                                when @Bandeira = '00006' Then 'SideCard'
                                                                                                when @Bandeira = '00007' Then 'Private Label'
                                                                                                when @Bandeira = '00008' Then 'Maestro'
                                                                                                when @Bandeira = '00010' Then 'Fininvest'
                                                                                                when @Bandeira = '00011' Then 'JCB'
                                                                                                when @Bandeira = '00012' Then 'HiperCard'
                                                                                                when @Bandeira = '00013' Then 'Aura'
                                                                                                when @Bandeira = '00014' Then 'Losango'
                                                                                                when @Bandeira = '00015' Then 'Sorocred'
                                                                                            end
                                                                                select @idCartao", (stNomeCartao ?? String.Empty).Replace("'", "''"), (stRede ?? String.Empty).Replace("'", "''"), (stBandeira ?? String.Empty).Replace("'", "''")), Conn, Tran, false);

            if (dt != null && dt.Rows.Count > 0)
            {
                idCartao = Convert.ToInt32(dt.Rows[0][0]);
            }

            // No match in any lookup creates the card, so later receipts with the same network and
            // brand find it by code.
            if (idCartao.Equals(0))
            {
                using (SqlCommand cmdGravaCartao = new SqlCommand())
                {
                    cmdGravaCartao.Connection = Conn;
                    cmdGravaCartao.Transaction = Tran;
                    cmdGravaCartao.CommandType = CommandType.Text;
                    cmdGravaCartao.CommandText = @"Insert into tbCartoes(tbCartoes_descricao, tbcartoes_codigo) select 'TEF - '+@Rede+'|'+@Bandeira, @Rede+'|'+@Bandeira
                                                set @idCartao = SCOPE_IDENTITY()";
                    cmdGravaCartao.Parameters.Add(new SqlParameter("@Rede", stRede));
                    cmdGravaCartao.Parameters.Add(new SqlParameter("@Bandeira", stBandeira));
                    cmdGravaCartao.Parameters.Add(new SqlParameter("@idCartao", SqlDbType.BigInt));
                    cmdGravaCartao.Parameters["@idCartao"].Direction = ParameterDirection.Output;
                    cmdGravaCartao.ExecuteNonQuery();

                    idCartao = Convert.ToInt32(cmdGravaCartao.Parameters["@idCartao"].Value);
                }
            }

            return idCartao;
        }

        /// <summary>
        /// Inserts the Intellibox voucher for the order in the transaction, then sets the voucher
        /// status through a call that does not use the transaction, so a rollback does not undo it.
        /// </summary>
        private void GravaVoucherIntelliboxes(SqlConnection Conn, SqlTransaction Tran, String stIdPedido, String stVoucher)
        {
            using (SqlCommand cmdMaster = new SqlCommand())
            {
                cmdMaster.Connection = Conn;
                cmdMaster.Transaction = Tran;
                cmdMaster.CommandType = CommandType.Text;
                cmdMaster.CommandText = @"INSERT INTO dbo.tbVoucherIntelliboxes(tbVoucherIntelliboxes_Voucher, tbPedidoVenda_id) VALUES (@tbVoucherIntelliboxes_Voucher, @tbPedidoVenda_id);";
                cmdMaster.Parameters.Add(new SqlParameter("@tbPedidoVenda_id", SqlDbType.BigInt)).Value = stIdPedido;
                // ADO.NET cuts input values to the parameter Size, so vouchers longer than 20
                // characters are stored truncated.
                cmdMaster.Parameters.Add(new SqlParameter("@tbVoucherIntelliboxes_Voucher", SqlDbType.VarChar, 20)).Value = stVoucher;
                cmdMaster.ExecuteNonQuery();
            }

            VoucherInteliboxes inteliboxs = new VoucherInteliboxes();
            inteliboxs.SetStatusVoucher(stVoucher);
        }

        /// <summary>
        /// Inserts the voucher link for the order (values cut to 30 characters) and confirms its
        /// use for the store, passing the same connection and transaction.
        /// </summary>
        private void GravaVoucherPitzi(SqlConnection Conn, SqlTransaction Tran, string stBanco, String stIdPedido, String stLojaId, String stVoucher)
        {
            using (SqlCommand cmdMaster = new SqlCommand())
            {
                cmdMaster.Connection = Conn;
                cmdMaster.Transaction = Tran;
                cmdMaster.CommandType = CommandType.Text;
                cmdMaster.CommandText = @"INSERT INTO dbo.tbVoucherPitzi(Voucher, tbPedidoVenda_Id) VALUES (@Voucher, @tbPedidoVenda_id);";
                cmdMaster.Parameters.Add(new SqlParameter("@tbPedidoVenda_id", SqlDbType.BigInt)).Value = stIdPedido;
                cmdMaster.Parameters.Add(new SqlParameter("@Voucher", SqlDbType.VarChar, 30)).Value = stVoucher;
                cmdMaster.ExecuteNonQuery();
            }

            VoucherPitzi pitzi = new VoucherPitzi();
            pitzi.ConfirmaUsoVoucher(Conn, Tran, stLojaId, stVoucher);
        }

        /// <summary>
        /// Returns the top third-party voucher row for an order whose config name contains the LIKE
        /// text, or null when there is none. Callers read column 0 (voucher name), 1 (NumeroOs),
        /// Contrato and modeloIndenizado; the item join can give one row per item, and top 1 keeps
        /// just one.
        /// </summary>
        public DataTable ConsultaVoucherGenerali(String stNomeBanco, String idPedido)
        {
            string stIdPedido = (idPedido ?? String.Empty).Replace("'", "''");
            DataTable dtGeneraliSIS = fnBanco.execute($@"SELECT top 1 c.NomeVoucher, NumeroOs, v.Contrato, Modelo, isnull(f.tbEstoqueFicha_Descricao,'') modeloIndenizado
                                                                  FROM Integracoes.tbVoucherTerceiros v
                                                                  JOIN Integracoes.tbConfigVoucherTerceiros c on c.Id = v.tbConfigVoucherTerceiro_id
                                                                  LEFT JOIN tbPedidoVendaItem i on i.tbPedidoVenda_id = v.tbPedidoVenda_id
                                                                  LEFT JOIN tbEstoqueFicha f on f.tbEstoqueFicha_id = i.tbEstoqueFicha_id
                                                                  LEFT JOIN tbEstoqueGrupo g on g.tbEstoqueGrupo_id = f.tbEstoqueGrupo_id
	                                                                  AND g.tbEstoqueGrupo_Tipo='AP'
                                                                  WHERE v.tbPedidoVenda_id = '{stIdPedido}'
	                                                                  AND c.NomeVoucher LIKE '%GENERALI%'", stNomeBanco);

            if (dtGeneraliSIS != null && dtGeneraliSIS.Rows.Count > 0)
            {
                return dtGeneraliSIS;
            }
            return null;
        }
        /// <summary>
        /// Lists every third-party voucher of an order within the caller's transaction, with
        /// aliased columns code, iIntegracao and idPedido; returns null when none exist.
        /// </summary>
        public DataTable ConsultarVoucherUsed(SqlConnection Conn, SqlTransaction Tran, string idPedido)
        {
            string stIdPedido = (idPedido ?? String.Empty).Replace("'", "''");
            DataTable resp = fnBanco.executeComTransacao($@"SELECT NomeVoucher, 
                                                                                     NumeroOs [code], 
                                                                                     tbConfigVoucherTerceiro_id [iIntegracao],
                                                                                     cpf,
                                                                                     tbPedidoVenda_id [idPedido]
                                                                            FROM Integracoes.tbVoucherTerceiros vt
                                                                                 JOIN Integracoes.tbConfigVoucherTerceiros cvt on cvt.id = vt.tbConfigVoucherTerceiro_id 
                                                                            WHERE tbPedidoVenda_id = '{stIdPedido}'", Conn, Tran, false);

            if (resp != null && resp.Rows.Count > 0)
            {
                return resp;
            }

            return null;
        }
        /// <summary>
        /// Same query as the overload above but run in the caller's transaction, so it sees rows
        /// written earlier in that transaction.
        /// </summary>
        public DataTable ConsultaVoucherGenerali(SqlConnection Conn, SqlTransaction Tran, String idPedido)
        {
            string stIdPedido = (idPedido ?? String.Empty).Replace("'", "''");
            DataTable dtGeneraliSIS = fnBanco.executeComTransacao($@"SELECT top 1 c.NomeVoucher, NumeroOs, v.Contrato, Modelo, isnull(f.tbEstoqueFicha_Descricao,'') modeloIndenizado
                                                                              FROM Integracoes.tbVoucherTerceiros v
                                                                              JOIN Integracoes.tbConfigVoucherTerceiros c on c.Id = v.tbConfigVoucherTerceiro_id
                                                                              LEFT JOIN tbPedidoVendaItem i on i.tbPedidoVenda_id = v.tbPedidoVenda_id
                                                                              LEFT JOIN tbEstoqueFicha f on f.tbEstoqueFicha_id = i.tbEstoqueFicha_id
                                                                              LEFT JOIN tbEstoqueGrupo g on g.tbEstoqueGrupo_id = f.tbEstoqueGrupo_id
	                                                                              AND g.tbEstoqueGrupo_Tipo='AP'
                                                                              WHERE v.tbPedidoVenda_id = '{stIdPedido}'
	                                                                              AND c.NomeVoucher LIKE '%GENERALI%'", Conn, Tran, false);

            if (dtGeneraliSIS != null && dtGeneraliSIS.Rows.Count > 0)
            {
                return dtGeneraliSIS;
            }
            return null;
        }

        /// <summary>
        /// Overwrites the history of one movement; the 70-character parameter size cuts longer
        /// texts, such as a voucher history with a long code.
        /// </summary>
        public void AtualizaHistoricoMovimentoCaixa(SqlConnection Conn, SqlTransaction Tran, String stIdMovimento, String stHistorico)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = Conn;
                cmd.Transaction = Tran;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "update tbcaixamovimento set tbCaixaMovimento_historico = @tbCaixaMovimento_historico where tbcaixamovimento_id = @tbcaixamovimento_id";
                cmd.Parameters.Add(new SqlParameter("@tbcaixamovimento_id", SqlDbType.BigInt)).Value = stIdMovimento;
                cmd.Parameters.Add(new SqlParameter("@tbCaixaMovimento_historico", SqlDbType.VarChar, 70)).Value = stHistorico;
                cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region Gerenciará operações de Caixa
        /// <summary>
        /// Closes the operator's register through SP_FL_FechamentoCaixa with the transfer and pouch
        /// values, and returns a Caixa with the closing id and date on success, or the procedure's
        /// message otherwise.
        /// </summary>
        public Caixa ProcFechamentoCaixa(String stNomeBanco, Int32 idFilial, Int32 idUsuarioCaixa, Double dbValorTransferencia, Double dbValorMalote)
        {
            Caixa carregaFechamento = new Caixa();
            #region Fechamento de Caixa
            using (SqlConnection Conn = new System.Data.SqlClient.SqlConnection(Functions.Code.Conexao.ConnectionString(stNomeBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = Conn;
                        cmd.Transaction = Tran;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "SP_FL_FechamentoCaixa";
                        cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Filial", idFilial));
                        cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Caixa", idUsuarioCaixa));
                        cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Transferencia", dbValorTransferencia));
                        cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Malote", dbValorMalote));
                        cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@idFechamento", System.Data.SqlDbType.BigInt)).Value = "";
                        cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Erro", System.Data.SqlDbType.Bit)).Value = "";
                        cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Msg", System.Data.SqlDbType.VarChar, 200)).Value = "";
                        cmd.Parameters["@idFechamento"].Direction = System.Data.ParameterDirection.Output;
                        cmd.Parameters["@Erro"].Direction = System.Data.ParameterDirection.Output;
                        cmd.Parameters["@Msg"].Direction = System.Data.ParameterDirection.Output;
                        cmd.ExecuteNonQuery();

                        carregaFechamento.Mensagem = cmd.Parameters["@Msg"].Value.ToString();

                        // Only an explicit true in @Erro counts as failure; DBNull or false both
                        // take the success path.
                        if (!(cmd.Parameters["@Erro"].Value is bool blErro && blErro))
                        {
                            // The closing date is read in the same transaction so it comes from
                            // the row the procedure just wrote.
                            DataTable fechamneto = fnBanco.executeComTransacao(String.Format(@"select convert(date,tbCaixaFechamento_Data) data_movimento from tbCaixaFechamento where tbCaixaFechamento_id={0}", cmd.Parameters["@idFechamento"].Value.ToString()), Conn, Tran, false);

                            carregaFechamento.Mensagem = String.Empty;
                            carregaFechamento.IdCaixa = Convert.ToInt32(cmd.Parameters["@idFechamento"].Value);
                            carregaFechamento.DataMovimento = DateTime.Parse(fechamneto.Rows[0][0].ToString());

                            Tran.Commit();
                        }
                        else
                        {
                            Tran.Rollback();
                        }
                    }
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    // Only SqlException is caught; any other exception leaves the method, and
                    // disposing the connection with the transaction still open rolls it back.
                    carregaFechamento.Mensagem = ex.Message;
                    Tran.Rollback();
                }

                Conn.Close();
            }
            #endregion

            return carregaFechamento;
        }

        public Caixa ProcAbreCaixaLoja(String stNomeBanco, Int32 idFilial, Int32 idUsuarioCaixa, Int32 idECF)
        {
            Caixa caixa = new Caixa();
            using (SqlConnection Conn = new System.Data.SqlClient.SqlConnection(Functions.Code.Conexao.ConnectionString(stNomeBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                using (SqlCommand cmd = new SqlCommand())
                {
                    try
                    {
                        cmd.Connection = Conn;
                        cmd.Transaction = Tran;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = String.Format("SP_FL_AbreCaixaLoja");
                        cmd.Parameters.Add(new SqlParameter("@IDFilial", SqlDbType.BigInt)).Value = idFilial;
                        cmd.Parameters.Add(new SqlParameter("@IDCaixa", SqlDbType.BigInt)).Value = idUsuarioCaixa;
                        cmd.Parameters.Add(new SqlParameter("@tbSetupECF_id", SqlDbType.BigInt)).Value = idECF;
                        cmd.Parameters.Add(new SqlParameter("@SaldoCaixa", SqlDbType.Float)).Value = 0;
                        cmd.Parameters.Add(new SqlParameter("@idMovimentoCaixa", SqlDbType.BigInt));
                        cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.Bit)).Value = "";
                        cmd.Parameters.Add(new SqlParameter("@Msg", SqlDbType.VarChar, 500)).Value = "";
                        cmd.Parameters["@SaldoCaixa"].Direction = System.Data.ParameterDirection.Output;
                        cmd.Parameters["@Erro"].Direction = ParameterDirection.Output;
                        cmd.Parameters["@Msg"].Direction = ParameterDirection.Output;
                        cmd.Parameters["@idMovimentoCaixa"].Direction = ParameterDirection.Output;

                        cmd.ExecuteNonQuery();

                        caixa.Mensagem = cmd.Parameters["@Msg"].Value.ToString();
                        // A NULL opening balance from the procedure is reported as 0.
                        caixa.SaldoInicial = cmd.Parameters["@SaldoCaixa"].Value == DBNull.Value ? 0 : Convert.ToDouble(cmd.Parameters["@SaldoCaixa"].Value);
                        caixa.IdFilial = idFilial;
                        caixa.IdOperador = idUsuarioCaixa;
                        // The movement date is the application server's current time, not a value
                        // read back from the database.
                        caixa.DataMovimento = DateTime.Now;

                        if (cmd.Parameters["@idMovimentoCaixa"].Value != DBNull.Value)
                        {
                            caixa.IdCaixa = Convert.ToInt32(cmd.Parameters["@idMovimentoCaixa"].Value);
                            Tran.Commit();
                        }
                        else
                        {
                            Tran.Rollback();
                        }

                        Conn.Close();
                    }
                    catch (Exception ex)
                    {
                        // The catch does not roll back explicitly; closing the connection with the
                        // transaction still pending rolls it back.
                        caixa.Mensagem = ex.Message;
                        Conn.Close();
                    }

                    return caixa;
                }
            }
        }
        #endregion

        #region Extra fiscal
        private void GeraCartaCredito(SqlConnection Conn, SqlTransaction Tran, Double dbValor, Int32 idFilial, String stCpfCliente, Int32 idPedido)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = Conn;
                cmd.Transaction = Tran;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "  declare @PonteiroNCC bigint\r\n" +
                                  "                                        declare @NumeroNCC varchar(12)\r\n\r\n" +

                                  "                                        Select @PonteiroNCC = isnull(tbPonteiros_NCC,0)+1\r\n" +
                                  "                                            from   tbPonteiros\r\n" +
                                  "                                            where  tbFiliais_id = @IDFilial\r\n\r\n" +

                                  "                                            update tbPonteiros\r\n" +
                                  "                                            set    tbPonteiros_NCC = @PonteiroNCC\r\n" +
                                  "                                            where tbFiliais_id = @IDFilial\r\n\r\n" +

                                  "                                        Select @NumeroNCC = RIGHT('0000'+convert(varchar(9),@IDFilial),4) +\r\n" +
                                  "                                        RIGHT('0000000'+convert(varchar(9),@PonteiroNCC),7)\r\n\r\n" +

                                  "                                        Insert into tbCaixaNCC (tbClientes_CPFCNPJ,tbPedidoVenda_id, tbCaixaNCC_ValorCredito, tbCaixaNCC_Numero,TbFiliais_id)\r\n" +
                                  "                                            Select     tbPedidoVenda.tbClientes_CPFCNPJ,\r\n" +
                                  "                                                    tbpedidovenda.tbPedidoVenda_id,\r\n" +
                                  "                                                    @Valor,            \r\n" +
                                  "                                                    @NumeroNCC,\r\n" +
                                  "                                                    @IDFilial\r\n" +
                                  "                                            From       tbPedidoVenda\r\n" +
                                  "                                            where      tbPedidoVenda.tbPedidoVenda_id=@IDPedidoVenda";
                cmd.Parameters.Add(new SqlParameter("@IDFilial", idFilial));
                cmd.Parameters.Add(new SqlParameter("@Valor", dbValor));
                cmd.Parameters.Add(new SqlParameter("@IDPedidoVenda", idPedido));
                cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region Rotinas Manuais
        /// <summary>
        /// Posts a manual register entry through SP_FL_CaixaRegManual; on an error code the
        /// procedure's code and message go into RetornoErro, and any exception becomes code "01"
        /// with a fixed message.
        /// </summary>
        public RetornoErro ProcGravaRegistroManual(String stBanco, Int32 idFilial, String stCaixaOperacoes, String stValor, String stDocumento, String stHistorico, Int32 idCaixaOperador)
        {
            RetornoErro retorno = new RetornoErro();

            #region Rotina para gravar o registro manual
            using (SqlConnection Conn = new System.Data.SqlClient.SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = Conn;
                        cmd.Transaction = Tran;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "SP_FL_CaixaRegManual";
                        cmd.Parameters.Add(new SqlParameter("@idFilial", idFilial));
                        cmd.Parameters.Add(new SqlParameter("@tbCaixaOperacoes_id", stCaixaOperacoes));
                        // The value is turned from "1.234,56" into "1234.56" before it is sent.
                        cmd.Parameters.Add(new SqlParameter("@tbCaixaMovimento_valor", stValor.Replace(".", "").Replace(",", ".")));
                        cmd.Parameters.Add(new SqlParameter("@tbCaixaMovimento_Documento", stDocumento));
                        cmd.Parameters.Add(new SqlParameter("@tbCaixaMovimento_historico", stHistorico));
                        cmd.Parameters.Add(new SqlParameter("@tbCaixaOperador_id", idCaixaOperador));
                        cmd.Parameters.Add(new SqlParameter("@MSG", SqlDbType.VarChar, 200));
                        cmd.Parameters["@MSG"].Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 4));
                        cmd.Parameters["@Erro"].Direction = ParameterDirection.Output;
                        cmd.ExecuteNonQuery();
                        // "00" is success and commits; any other code rolls back and reports it.
                        if (!cmd.Parameters["@Erro"].Value.Equals("00"))
                        {
                            retorno.stErro = cmd.Parameters["@Erro"].Value.ToString();
                            retorno.stMensagemRetorno = cmd.Parameters["@MSG"].Value.ToString();
                            Tran.Rollback();
                        }
                        else
                        {
                            Tran.Commit();
                        }
                    }
                }
                catch
                {
                    retorno.stErro = "01";
                    retorno.stMensagemRetorno = "Erro ao executar a procedure SP_FL_CaixaRegManual. Entre em contato com o suporte!";
                    Tran.Rollback();
                }

                Conn.Close();

            }
            #endregion

            return retorno;
        }

        /// <summary>
        /// Reverses a manual entry through SP_FL_CancelamentoMovimentoManualCaixa and returns an
        /// empty string on success or the procedure's message.
        /// </summary>
        public String ProcEstornoRegistroManual(String stBanco, String stIdMovimento)
        {
            String atvoProcEstornoRegistroManual = String.Empty;

            #region Rotina para gravar o registro manual
            using (SqlConnection Conn = new System.Data.SqlClient.SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = Conn;
                        cmd.Transaction = Tran;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "SP_FL_CancelamentoMovimentoManualCaixa";
                        cmd.Parameters.Add(new SqlParameter("@IDMovimento", stIdMovimento));
                        cmd.Parameters.Add(new SqlParameter("@MSG", SqlDbType.VarChar, 70));
                        cmd.Parameters["@MSG"].Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.Bit));
                        cmd.Parameters["@Erro"].Direction = ParameterDirection.Output;
                        cmd.ExecuteNonQuery();
                        // @Erro is a bit; a NULL value makes Convert.ToBoolean throw, which lands
                        // in the catch below and returns the generic message.
                        if (Convert.ToBoolean(cmd.Parameters["@Erro"].Value))
                        {
                            atvoProcEstornoRegistroManual = cmd.Parameters["@MSG"].Value.ToString();
                            Tran.Rollback();
                        }
                        else
                        {
                            Tran.Commit();
                        }
                    }
                }
                catch
                {
                    atvoProcEstornoRegistroManual = "Erro ao executar a procedure SP_FL_CancelamentoMovimentoManualCaixa. Entre em contato com o suporte!";
                    Tran.Rollback();
                }

                Conn.Close();

            }
            #endregion

            return atvoProcEstornoRegistroManual;
        }
        #endregion
    }
}
