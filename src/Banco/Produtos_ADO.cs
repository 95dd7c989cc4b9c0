/*
 * Reads and writes the product and stock data behind a point-of-sale service. It builds SQL text
 * and runs it through fnBanco.execute or fnBanco.executeComTransacao against the database named by
 * the caller, or through SqlCommand on a connection and transaction the caller supplies. The read
 * methods turn the first row, or every row, of a DataTable into Produtos or ProdutoEquivalente
 * objects, strings or tables. They report an empty or missing result with an empty string, a blank
 * object or null rather than an exception. ConfirmaMovimentoEstoque is the public write path: it
 * validates with ValidaPermiteMovimento, then uses the private helpers on the same Conn and Tran,
 * so the caller owns commit and rollback. Values placed into SQL text are ints or pass through
 * TextoSql or NumeroSql.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Web;
using System.Web.Services;

namespace wsCaixa.Banco
{
    /// <summary>
    /// The class has no fields. Every method works only from its arguments and the database, so
    /// calls share no state through the object.
    /// </summary>
    public class Produtos_ADO
    {
        /// <summary>
        /// Builds the full product list for one filial from one of two sources, chosen by
        /// setup.ConsultaHomologacao(stNomeBanco). One source is the pafecf5.fnPesquisaMercadoria
        /// function, whose rows lack several fields that are then filled with fixed values. The
        /// other is the stock tables joined per filial. Every Produtos field is set as a string.
        /// The result is an empty list, never null, when the query returns null or no rows.
        /// </summary>
        public List<Produtos> RetornaTodosProdutos(int i_IdFilial, string stNomeBanco)
        {
            List<Produtos> lista = new List<Produtos>();
            DataTable dtDados = new DataTable();
            // Setup is built from the filial id before the branch, and only its
            // ConsultaHomologacao result is used here.
            Setup setup = new Setup(i_IdFilial);

            if (setup.ConsultaHomologacao(stNomeBanco))
            {
                // i_IdFilial is an int, so it goes into the call without quoting. Every column
                // read below (Codigo, Descricao, Unidade, Aliquota, Valor Unitario, Saldo Atual,
                // ST, IAT, IPPT, NCM, CEST) must exist in the function's result, or the DataRow
                // indexer throws.
                dtDados = fnBanco.execute(string.Format("select * from pafecf5.fnPesquisaMercadoria({0})", i_IdFilial), stNomeBanco);

                if (dtDados != null && dtDados.Rows.Count > 0)
                {
                    foreach (DataRow linha in dtDados.Rows)
                    {
                        Produtos produto = new Produtos();
                        // The function supplies no internal id, so every product from this branch
                        // gets "0" as st_IdProduto. Descricao also fills st_CodComercial. The
                        // discount limit 100, ICMS base 100, group type AC and the flag strings
                        // are constants, not values read from the row.
                        produto.st_IdProduto = "0";
                        produto.st_Referencia = linha["Codigo"].ToString();
                        produto.st_Descricao = linha["Descricao"].ToString();
                        produto.st_CodComercial = linha["Descricao"].ToString();
                        produto.st_Unidade = linha["Unidade"].ToString();
                        produto.st_DescricaoGrupo = string.Empty;
                        produto.st_LimiteDesconto = "100";
                        produto.st_MoveEstoque = "false";
                        produto.st_usaDescto = "true";
                        produto.st_UsaECF = "true";
                        produto.st_ICMSPadrao = linha["Aliquota"].ToString();
                        produto.st_PercBaseICMS = "100";
                        // Price and balance are copied as the function's text with no
                        // reformatting, unlike the four-decimal price in the other branch.
                        produto.st_PrecoTabela = linha["Valor Unitario"].ToString();
                        produto.st_SaldoAtual = linha["Saldo Atual"].ToString();
                        produto.st_CST = linha["ST"].ToString();
                        produto.st_TemSerial = "false";
                        produto.st_TipoGrupo = "AC";
                        // This branch reads IAT and IPPT from the row, while the other branch sets
                        // them empty. st_EditaValor is set only in the other branch and here keeps
                        // whatever Produtos starts it with.
                        produto.st_IAT = linha["IAT"].ToString();
                        produto.st_IPPT = linha["IPPT"].ToString();
                        produto.st_NCM = linha["NCM"].ToString();
                        produto.st_Cest = linha["CEST"].ToString();
                        lista.Add(produto);
                    }
                }
            }
            else
            {
                // Returns one row per active product that has a tbEstoqueFichaFilial row for the
                // filial. The inner joins drop products lacking a group or a tax situation, while
                // category, subgroup and family are optional. LimiteDesconto is 0 when the group
                // does not use discounts. Otherwise it is the first positive percentage among
                // category, subgroup and family, falling back to the group limit. For example,
                // usaDescto 1, category 0 and subgroup 15 give 15.
                dtDados = fnBanco.execute(string.Format(@"select
                        ef.tbestoqueficha_id as tbestoqueficha_id,
                        ef.tbEstoqueFicha_Referencia as tbEstoqueFicha_Referencia,
                        ef.tbEstoqueFicha_Descricao as tbEstoqueFicha_Descricao,
                        ef.tbEstoqueFicha_CodComercial as tbEstoqueFicha_CodComercial,
                        ef.tbEstoqueFicha_Unidade as tbEstoqueFicha_Unidade,
                        eg.tbEstoqueGrupo_Descricao as tbEstoqueGrupo_Descricao,
                        case when isnull(eg.tbEstoqueGrupo_usaDescto,0) = 0 Then 0 
                                when isnull(ec.tbEstoqueCategoria_PercDesconto,0) > 0 Then ec.tbEstoqueCategoria_PercDesconto
                                when isnull(esg.tbEstoqueSubGrupo_PercDesconto,0) > 0 Then esg.tbEstoqueSubGrupo_PercDesconto
                                when isnull(efm.tbEstoqueFamilia_PercDesconto,0) > 0 Then efm.tbEstoqueFamilia_PercDesconto
                                else isnull(eg.tbEstoqueGrupo_LimiteDesconto,0)
                        end as LimiteDesconto,
                        eg.tbEstoqueGrupo_MoveEstoque as tbEstoqueGrupo_MoveEstoque,
                        eg.tbEstoqueGrupo_usaDescto as tbEstoqueGrupo_usaDescto,
                        eg.tbEstoqueGrupo_UsaECF as tbEstoqueGrupo_UsaECF,
                        case when (Select isnull(tbSetup.tbSetup_Simples,0) from tbSetup where tbSetup.tbFiliais_id={0})=1 Then 'II'
                                when st.tbSituacaoTributaria_STributaria in ('5', '6') Then 'FF'
                                when st.tbSituacaoTributaria_STributaria in ('4') Then 'II'
                                when st.tbSituacaoTributaria_STributaria in ('3') Then 'N'
                                when isnull(eff.tbEstoqueFichaFilial_ICMSPadrao,0) = 0 Then 'II'
                                else left(convert(varchar(4),RIGHT('00' + convert(varchar(5),convert(float,isnull(eff.tbEstoqueFichaFilial_ICMSPadrao,0))),2))+'00',4)
                        end as tbEstoqueFichaFilial_ICMSPadrao,
                        eff.tbEstoqueFichaFilial_PercBaseICMS as tbEstoqueFichaFilial_PercBaseICMS,
                        isnull(eff.tbEstoqueFichaFilial_PrecoTabela,0) as tbEstoqueFichaFilial_PrecoTabela,
                        isnull((select tbEstoqueFilial_SaldoAtual
                                from tbestoquefilial efilial
                                where efilial.tbEstoqueFicha_id = ef.tbEstoqueFicha_id 
                                and efilial.tbFiliais_id = {0}
                                and tbEstoqueArmazem_id = (select top 1 tbEstoqueArmazem_id
                                                            from tbestoquearmazem
                                                            where tbEstoqueArmazem_Vendas = 1 
                                                            and tbEstoqueArmazem_Ativo = 1)),0) as tbEstoqueFilial_SaldoAtual,
                        st.tbSituacaoTributaria_Codigo as tbSituacaoTributaria_Codigo,
                        isnull(ef.tbestoqueficha_serial, 0) as tbestoqueficha_serial,
                        isnull(eg.tbestoquegrupo_Tipo, '') as tbestoquegrupo_Tipo,
                        isnull(ef.tbEstoqueficha_Cest, '') tbEstoqueficha_Cest,
                        isnull(ef.tbEstoqueficha_NBM, '') tbEstoqueficha_NBM,
                        isnull(eg.tbestoqueGrupo_EditarValorVenda, 0) tbestoqueGrupo_EditarValorVenda
                    from tbestoqueficha ef
                    join tbestoquefichafilial eff on ef.tbestoqueficha_id = eff.tbEstoqueFicha_id
                    join tbestoquegrupo eg on ef.tbEstoqueGrupo_id = eg.tbEstoqueGrupo_id
                    join tbsituacaotributaria st on eff.tbSituacaoTributaria_id = st.tbSituacaoTributaria_ID
                    left join tbEstoqueCategoria ec on ec.tbEstoqueCategoria_id = ef.tbEstoqueCategoria_id
                    left join tbEstoqueSubGrupo esg on esg.tbEstoqueSubGrupo_id = ef.tbEstoqueSubGrupo_id
                    left join tbestoquefamilias efm on efm.tbEstoqueFamilia_id = ef.tbEstoqueFamilia_id
                    where ef.tbEstoqueFicha_ativo = 1
                    and eff.tbFiliais_id = {0}", i_IdFilial), stNomeBanco);

                if (dtDados != null && dtDados.Rows.Count > 0)
                {
                    foreach (DataRow linha in dtDados.Rows)
                    {
                        Produtos produto = new Produtos();
                        // Here st_IdProduto is the real tbestoqueficha_id, the same id that
                        // RetornaEquivalentes returns as st_IdFicha.
                        produto.st_IdProduto = linha["tbestoqueficha_id"].ToString();
                        produto.st_Referencia = linha["tbEstoqueFicha_Referencia"].ToString();
                        produto.st_Descricao = linha["tbEstoqueFicha_Descricao"].ToString();
                        produto.st_CodComercial = linha["tbEstoqueFicha_CodComercial"].ToString();
                        produto.st_Unidade = linha["tbEstoqueFicha_Unidade"].ToString();
                        produto.st_DescricaoGrupo = linha["tbEstoqueGrupo_Descricao"].ToString();
                        produto.st_LimiteDesconto = linha["LimiteDesconto"].ToString();
                        // MoveEstoque, usaDescto, UsaECF and PercBaseICMS are not wrapped in
                        // isnull in the query, so a null column becomes an empty string here
                        // through DBNull.ToString.
                        produto.st_MoveEstoque = linha["tbEstoqueGrupo_MoveEstoque"].ToString();
                        produto.st_usaDescto = linha["tbEstoqueGrupo_usaDescto"].ToString();
                        produto.st_UsaECF = linha["tbEstoqueGrupo_UsaECF"].ToString();
                        // The ICMS code is computed in SQL. It is II when the filial's
                        // tbSetup_Simples is 1, FF for tax situation 5 or 6, II for 4, N for 3,
                        // and II for a zero rate. Otherwise it is the rate as two digits followed
                        // by 00: a rate of 18 gives 0018, whose right two characters are 18,
                        // giving 1800; a rate of 7 gives 0700.
                        produto.st_ICMSPadrao = linha["tbEstoqueFichaFilial_ICMSPadrao"].ToString();
                        produto.st_PercBaseICMS = linha["tbEstoqueFichaFilial_PercBaseICMS"].ToString();
                        produto.st_PrecoTabela = string.Format("{0:0.0000}", Convert.ToDouble(linha["tbEstoqueFichaFilial_PrecoTabela"].ToString()));
                        // The balance comes from the product's tbestoquefilial row in the
                        // warehouse picked by top 1 among active sales warehouses, or 0 when no
                        // such row exists. The subquery has no order by, so when several sales
                        // warehouses are active the server decides which one is used.
                        produto.st_SaldoAtual = linha["tbEstoqueFilial_SaldoAtual"].ToString();
                        produto.st_CST = linha["tbSituacaoTributaria_Codigo"].ToString();
                        // These come as the ToString text of the column values, unlike the fixed
                        // "false" and "AC" strings of the other branch.
                        produto.st_TemSerial = linha["tbestoqueficha_serial"].ToString();
                        produto.st_TipoGrupo = linha["tbestoquegrupo_Tipo"].ToString();
                        produto.st_IAT = string.Empty;
                        produto.st_IPPT = string.Empty;
                        // The NCM text comes from the tbEstoqueficha_NBM column and CEST from
                        // tbEstoqueficha_Cest; the query turns null into an empty string for both.
                        produto.st_NCM = linha["tbEstoqueficha_NBM"].ToString();
                        produto.st_Cest = linha["tbEstoqueficha_Cest"].ToString();
                        produto.st_EditaValor = linha["tbestoqueGrupo_EditarValorVenda"].ToString();
                        lista.Add(produto);
                    }
                }
            }

            return lista;
        }

        /// <summary>
        /// Loads every row of tbEstoqueFichaEquivalentes, with no filial or product filter, pairing
        /// an alternative commercial code with the tbEstoqueFicha_id it points to. An empty list
        /// comes back when there are no rows or the table is null.
        /// </summary>
        public List<ProdutoEquivalente> RetornaEquivalentes(string stNomeBanco)
        {
            List<ProdutoEquivalente> lista = new List<ProdutoEquivalente>();
            // codigoEquivalente and idFicha are the aliases that the indexers below depend on.
            DataTable dtDados = fnBanco.execute("select e.tbEstoqueEquivalentes_CodComercial codigoEquivalente, e.tbEstoqueFicha_id idFicha from tbEstoqueFichaEquivalentes e", stNomeBanco);

            if (dtDados != null && dtDados.Rows.Count > 0)
            {
                foreach (DataRow linha in dtDados.Rows)
                {
                    ProdutoEquivalente equivalente = new ProdutoEquivalente();
                    equivalente.st_CodigoEquivalente = linha["codigoEquivalente"].ToString();
                    equivalente.st_IdFicha = linha["idFicha"].ToString();
                    lista.Add(equivalente);
                }
            }

            return lista;
        }

        /// <summary>
        /// Returns the balance text of one product in one filial for the first active sales
        /// warehouse, or an empty string when there is no such row. NumeroSql turns a non-numeric
        /// id into the literal null. The condition tbestoqueficha_id = null then matches nothing,
        /// so an id of "abc" yields an empty string rather than a SQL error.
        /// </summary>
        public string RetornaSaldoProdutoId(string stNomeBanco, string stIdFilial, string stIdFicha)
        {
            DataTable dtDados = fnBanco.execute(string.Format(@"  select top 1 tbEstoqueFilial_SaldoAtual 
                    from tbestoquefilial where 
                    tbestoqueficha_id = {0}
                    and tbestoquearmazem_id = (select top 1 tbEstoqueArmazem_id from tbestoquearmazem where tbEstoqueArmazem_Ativo = 1 and tbEstoqueArmazem_Vendas = 1)
                    and tbfiliais_id = {1}", NumeroSql(stIdFicha), NumeroSql(stIdFilial)), stNomeBanco);

            // Only the first row is read, and top 1 already limits the query to one.
            if (dtDados != null && dtDados.Rows.Count > 0)
                return dtDados.Rows[0]["tbEstoqueFilial_SaldoAtual"].ToString();

            return string.Empty;
        }

        /// <summary>
        /// Returns the message chosen by the batch. An empty string means the serial or RFID may be
        /// sold. An empty string also comes back when fnBanco.execute returns null or no rows.
        /// </summary>
        public string VerificaSerialDisponivelVenda(string stNomeBanco, int idFilial, string stSerial, string stReferencia)
        {
            // One T-SQL batch looks the code up both as a serial in tbEstoqueSeriais and as an
            // RFID in tbEstoqueRFID, then selects one message. The checks run in a fixed order and
            // the first match decides. The order is: unknown code; wrong reference; serial
            // available in the filial's sales warehouse (any warehouse when none is active); RFID
            // available in the filial; no entry in this filial; serial available in another
            // warehouse; pending invoice; unreceived order; and finally already written off.
            DataTable dtDados = fnBanco.execute(string.Format(@"declare @serial varchar(50) = '{0}',
                          @idFilial bigint = {1},
                          @idArmazem bigint,
                          @Msg varchar(100),
                          @ID Bigint,
                          @IDRfid Bigint,
                          @Referencia varchar(100) = '{2}'

                  select top 1 @idArmazem =  ea.tbEstoqueArmazem_id from tbEstoqueArmazem ea where ea.tbEstoqueArmazem_Ativo = 1 and ea.tbEstoqueArmazem_Vendas = 1

                  if not EXISTS(select * from tbEstoqueSeriais sr where sr.tbEstoqueSeriais_Serial = @serial) and 
                     not Exists(select * from tbEstoqueRFID er where er.CodigoRFID = @serial)
                     set @Msg = 'Serial/RFID informado não consta no sistema!'
                  else Begin
                      Select @id = tbEstoqueSeriais_id from tbestoqueseriais where tbestoqueseriais_serial = @Serial
                      Select @idRfid = Id from tbEstoqueRFID where CodigoRFID = @Serial
                      if (isnull((select tbestoqueficha_id from tbestoqueseriais where tbEstoqueSeriais_id = @id), 0) != 
                          isnull((select tbestoqueficha_id from tbestoqueficha where tbestoqueficha_referencia = @Referencia), -1)) and
                          (isnull((select tbestoqueficha_id from tbEstoqueRFID where Id = @idRfid), 0) != 
                          isnull((select tbestoqueficha_id from tbestoqueficha where tbestoqueficha_referencia = @Referencia), -1))
                          set @MSG = 'O serial/RFID ' + @serial + ' não pertence à referência ' + @Referencia + '!' 
                      else
                      if isnull( (Select tbEstoqueSeriaisFilial_disponivel from tbEstoqueSeriaisFilial
                                  where tbfiliais_id = @idFilial and tbEstoqueSeriais_id = @ID                   
                                  and tbestoqueseriaisfilial_disponivel=1
                                  and (isnull(@idArmazem,0)=0 or tbEstoqueArmazem_id=@idArmazem)), 0)=1
                                  Select @MSG = ''
                      else
                      if isnull( (select e.Disponivel from tbEstoqueRFID e where e.tbFiliais_id = @idFilial 
                                  and e.Disponivel = 1 and e.Id = @IDRfid), 0)=1
                                  Select @MSG = ''
                      else    
                      if not exists(Select tbestoqueseriais_id from tbEstoqueSeriaisFilial 
                                    where tbfiliais_id = @idFilial and tbEstoqueSeriais_id = @id)
                         and not exists (Select e.Id from tbEstoqueRFID e
                                         where e.tbFiliais_id = @idFilial and e.Id = @idRfid)
                          Set @MSG = 'Este serial/RFID não possui nenhuma entrada registrada nesta loja!'
                      else
                      if exists(Select tbestoqueseriais_id from tbEstoqueSeriaisFilial 
                                where tbfiliais_id = @idFilial and tbEstoqueSeriais_id = @id and tbEstoqueSeriaisFilial_disponivel = 1)
                          Set @MSG = 'Este serial está disponível em outro depósito. Solicite ao responsável a transferência de armazém!'
                      else
                      if EXISTS(select tbestoqueseriais_id from tbNotaFiscalItemSerial
                                inner join tbnotafiscal on tbnotafiscal.tbNotaFiscal_id=tbNotaFiscalItemSerial.tbNotaFiscal_id
                                where tbEstoqueSeriais_id = @ID and tbnotafiscal_status = 'S')
                          Set @MSG = 'Serial está bloqueado, pois está aguardando emissão de Nota Fiscal!'
                      else        
                      if EXISTS(select nr.RFID_Id from tbNotaFiscalItemRFID nr
                                join tbnotafiscal n on n.tbNotaFiscal_id = nr.tbNotaFiscal_Id
                                where n.tbNotaFiscal_Status = 'S' and nr.RFID_Id = @idRfid)
                          Set @MSG = 'RFID está bloqueado, pois está aguardando emissão de Nota Fiscal!'
                      else        
                      if Exists(Select tbEstoqueSeriais_id from tbPedidoVendaSeriais
                                inner join tbpedidovenda on tbPedidoVenda.tbPedidoVenda_id=tbPedidoVendaSeriais.tbPedidoVenda_id
                                where tbEstoqueSeriais_id = @id and tbPedidoVenda.tbPedidoVenda_Recebido=0)
                          Set @MSG = 'Serial está bloqueado, pois está aguardando confirmação de recebimento de pedido no caixa!'
                      else 
                      if Exists(select pr.RFID_Id from tbPedidoVendaItemRFID pr
                                join tbpedidovenda p on p.tbPedidoVenda_id = pr.tbPedidoVenda_id
                                where p.tbPedidoVenda_Recebido = 0 and pr.RFID_Id = @idRfid)
                          Set @MSG = 'RFID está bloqueado, pois está aguardando confirmação de recebimento de pedido no caixa!'
                      else
                          Set @MSG = 'Este serial/RFID já foi baixado no sistema por venda ou movimento manual!'
                  end        
                  select @MSG", TextoSql(stSerial), idFilial, TextoSql(stReferencia)), stNomeBanco);

            // The isnull defaults differ, 0 for the scanned item's product and -1 for the
            // reference's product, so a missing reference never matches a missing item. Both the
            // serial side and the RFID side must differ to fail the reference step. A serial of
            // product 10 checked against a reference of product 10 passes even when no RFID
            // exists. Rows[0][0] is the single unnamed column produced by select @MSG.
            if (dtDados != null && dtDados.Rows.Count > 0)
                return dtDados.Rows[0][0].ToString();

            return string.Empty;
        }

        public string ConsultaRFID(string stNomeBanco, string stReferencia)
        {
            // stReferencia is compared with CodigoRFID, and the result is the reference of the
            // product the RFID is linked to, or an empty string when the code is unknown. Only the
            // first row is read.
            DataTable dtDados = fnBanco.execute(string.Format(@"select ef.tbEstoqueFicha_Referencia from tbEstoqueRFID  er
                  join tbestoqueficha ef on ef.tbEstoqueFicha_id = er.tbEstoqueFicha_id
                  where er.CodigoRFID = '{0}'", TextoSql(stReferencia)), stNomeBanco);

            if (dtDados != null && dtDados.Rows.Count > 0)
                return dtDados.Rows[0][0].ToString();

            return string.Empty;
        }

        public string RetornaIDSerial(string stBanco, string stSerial)
        {
            // Looks the serial up by its text and returns its id as a string, from the first row
            // only, or an empty string when the serial does not exist.
            DataTable dtDados = fnBanco.execute(string.Format("select tbestoqueseriais_id from tbestoqueseriais where tbestoqueseriais_serial = '{0}'", TextoSql(stSerial)), stBanco);

            if (dtDados != null && dtDados.Rows.Count > 0)
                return dtDados.Rows[0]["tbestoqueseriais_id"].ToString();

            return string.Empty;
        }

        public DataTable EstoqueSeriaisFilialDisponivel(string stBanco, string stSerial)
        {
            DataTable dtDados = new DataTable();
            // Returns every tbEstoqueSeriaisFilial row where this serial is marked available,
            // across all filiais and warehouses. When there are none it returns null, not an empty
            // table, so callers must test for null before reading Rows.
            dtDados = fnBanco.execute(string.Format(@"select tbEstoqueSeriaisFilial.* from tbEstoqueSeriais
                        inner join tbEstoqueSeriaisFilial on tbEstoqueSeriaisFilial.tbEstoqueSeriais_id = tbEstoqueSeriais.tbEstoqueSeriais_id
                        where tbEstoqueSeriais_Serial = '{0}' and tbEstoqueSeriaisFilial.tbEstoqueSeriaisFilial_disponivel = 1", TextoSql(stSerial)), stBanco);

            if (dtDados != null && dtDados.Rows.Count > 0)
                return dtDados;

            return null;
        }

        /// <summary>
        /// Looks up one product by reference in one filial. It returns null only when
        /// fnBanco.execute returns null. When the query runs but finds nothing, it returns a
        /// Produtos whose six fields set here are empty strings, so an empty st_IdProduto marks a
        /// reference that was not found. Other Produtos fields keep their defaults in both cases.
        /// </summary>
        public Produtos RetornaDadosProduto(string stBanco, int idFilial, string stReferencia)
        {
            // Unlike RetornaTodosProdutos, ICMSPadrao here is the raw numeric rate, with 0 for
            // null, not the coded II/FF/1800 form. custoPadrao is the filial's average cost in the
            // first active sales warehouse. It falls back to tbEstoqueFicha_CustoPadrao when the
            // left join finds no such stock row or the average cost is null.
            DataTable dtDados = fnBanco.execute(string.Format(@"select    ef.tbestoqueficha_id as tbestoqueficha_id,
                            ef.tbEstoqueFicha_Referencia as tbEstoqueFicha_Referencia,
                            ef.tbEstoqueFicha_Descricao as tbEstoqueFicha_Descricao,
                            ef.tbEstoqueFicha_CodComercial as tbEstoqueFicha_CodComercial,
                            isnull(eff.tbEstoqueFichaFilial_ICMSPadrao, 0) tbEstoqueFichaFilial_ICMSPadrao,
                            isnull(efilial.tbEstoqueFilial_CustoMedio,ef.tbEstoqueFicha_CustoPadrao) custoPadrao
                    from tbestoqueficha ef
                    inner join tbestoquefichafilial eff on ef.tbestoqueficha_id = eff.tbEstoqueFicha_id
                    left join tbestoquefilial efilial on ef.tbestoqueficha_id = efilial.tbEstoqueFicha_id
                                                       and eff.tbFiliais_id = efilial.tbFiliais_id
                                                       and efilial.tbEstoqueArmazem_id = (select top 1 tbEstoqueArmazem_id from tbestoquearmazem 
                                                           where tbEstoqueArmazem_Vendas = 1 and tbEstoqueArmazem_Ativo = 1)
                    where eff.tbFiliais_id = {0}
                    and ef.tbEstoqueFicha_Referencia = '{1}'", idFilial, TextoSql(stReferencia)), stBanco);

            if (dtDados != null)
            {
                Produtos produto = new Produtos();

                if (dtDados.Rows.Count > 0)
                {
                    // If the reference appears on more than one row, only the first returned row
                    // is used.
                    produto.st_IdProduto = dtDados.Rows[0]["tbestoqueficha_id"].ToString();
                    produto.st_Referencia = dtDados.Rows[0]["tbEstoqueFicha_Referencia"].ToString();
                    produto.st_Descricao = dtDados.Rows[0]["tbEstoqueFicha_Descricao"].ToString();
                    produto.st_CodComercial = dtDados.Rows[0]["tbEstoqueFicha_CodComercial"].ToString();
                    produto.st_ICMSPadrao = dtDados.Rows[0]["tbEstoqueFichaFilial_ICMSPadrao"].ToString();
                    produto.st_CustoPadrao = dtDados.Rows[0]["custoPadrao"].ToString();
                }
                else
                {
                    produto.st_IdProduto = string.Empty;
                    produto.st_Referencia = string.Empty;
                    produto.st_Descricao = string.Empty;
                    produto.st_CodComercial = string.Empty;
                    produto.st_ICMSPadrao = string.Empty;
                    produto.st_CustoPadrao = string.Empty;
                }

                return produto;
            }

            return null;
        }

        /// <summary>
        /// Same query, null handling and mapping as the overload above, but run through
        /// fnBanco.executeComTransacao on the caller's Conn and Tran. This lets the lookup take
        /// part in a transaction the caller already holds open.
        /// </summary>
        public Produtos RetornaDadosProduto(SqlConnection Conn, SqlTransaction Tran, int idFilial, string stReferencia)
        {
            DataTable dtDados = fnBanco.executeComTransacao(string.Format(@"select    ef.tbestoqueficha_id as tbestoqueficha_id,
                                      ef.tbEstoqueFicha_Referencia as tbEstoqueFicha_Referencia,
                                      ef.tbEstoqueFicha_Descricao as tbEstoqueFicha_Descricao,
                                      ef.tbEstoqueFicha_CodComercial as tbEstoqueFicha_CodComercial,
                                      isnull(eff.tbEstoqueFichaFilial_ICMSPadrao, 0) tbEstoqueFichaFilial_ICMSPadrao,
                                      isnull(efilial.tbEstoqueFilial_CustoMedio,ef.tbEstoqueFicha_CustoPadrao) custoPadrao
                              from tbestoqueficha ef
                              inner join tbestoquefichafilial eff on ef.tbestoqueficha_id = eff.tbEstoqueFicha_id
                              left join tbestoquefilial efilial on ef.tbestoqueficha_id = efilial.tbEstoqueFicha_id
                                                                 and eff.tbFiliais_id = efilial.tbFiliais_id
                                                                 and efilial.tbEstoqueArmazem_id = (select top 1 tbEstoqueArmazem_id from tbestoquearmazem 
                                                                     where tbEstoqueArmazem_Vendas = 1 and tbEstoqueArmazem_Ativo = 1)
                              where eff.tbFiliais_id = {0}
                              and ef.tbEstoqueFicha_Referencia = '{1}'", idFilial, TextoSql(stReferencia)), Conn, Tran, false);

            if (dtDados != null)
            {
                Produtos produto = new Produtos();

                if (dtDados.Rows.Count > 0)
                {
                    produto.st_IdProduto = dtDados.Rows[0]["tbestoqueficha_id"].ToString();
                    produto.st_Referencia = dtDados.Rows[0]["tbEstoqueFicha_Referencia"].ToString();
                    produto.st_Descricao = dtDados.Rows[0]["tbEstoqueFicha_Descricao"].ToString();
                    produto.st_CodComercial = dtDados.Rows[0]["tbEstoqueFicha_CodComercial"].ToString();
                    produto.st_ICMSPadrao = dtDados.Rows[0]["tbEstoqueFichaFilial_ICMSPadrao"].ToString();
                    produto.st_CustoPadrao = dtDados.Rows[0]["custoPadrao"].ToString();
                }
                else
                {
                    produto.st_IdProduto = string.Empty;
                    produto.st_Referencia = string.Empty;
                    produto.st_Descricao = string.Empty;
                    produto.st_CodComercial = string.Empty;
                    produto.st_ICMSPadrao = string.Empty;
                    produto.st_CustoPadrao = string.Empty;
                }

                return produto;
            }

            return null;
        }

        public DataTable RetornaProdutosGrupoEstoque(string stBanco, long idGrupo, int idFilial)
        {
            // Lists the products of one stock group with their standard price rounded to two
            // places and their balance summed over every warehouse row. idFilial 0 makes the
            // filial condition true for every row, so balances of all filiais are summed. The
            // having clause keeps only positive totals: rows of 3 and -1 give 2 and the product is
            // listed, while 2 and -2 give 0 and it is dropped. The table is returned without the
            // null checks the other methods make.
            return fnBanco.execute(string.Format(@"select ef.tbestoqueficha_referencia Referencia,
                           ef.tbestoqueficha_descricao Descricao,
                           round(isnull(ef.tbEstoqueFicha_PrecoPadrao,0),2) Valor,
                           sum(isnull(eff.tbEstoqueFilial_SaldoAtual,0)) Quantidade
                    from tbestoqueficha ef
                    join tbestoquefilial eff on ef.tbestoqueficha_id = eff.tbestoqueficha_id
                    where (eff.tbfiliais_id = {1} or {1} = 0)
                    and ef.tbestoquegrupo_id = {0}
                    group by ef.tbestoqueficha_referencia, ef.tbestoqueficha_descricao,isnull(ef.tbEstoqueFicha_PrecoPadrao,0)
                    having sum(isnull(eff.tbEstoqueFilial_SaldoAtual,0)) > 0", idGrupo, idFilial), stBanco);
        }

        /// <summary>
        /// Records one stock movement of a product, with or without a serial, in filial idLoja and
        /// warehouse stArmazemDestino. boTipoMovimento true adds stQtdItem to the balance and false
        /// subtracts it. An empty string is returned both on success and when the product's group
        /// does not move stock; a refused movement returns the validation message. In those two
        /// early returns nothing is written. Writes use Conn and Tran, while several reads use
        /// stBanco through fnBanco.execute, so the reads only match the writes when stBanco names
        /// the database Conn is connected to.
        /// </summary>
        public string ConfirmaMovimentoEstoque(SqlConnection Conn, SqlTransaction Tran, string stBanco, int idLoja, int idUsuario, string stNumDocumento, string stHistorico, bool boTipoMovimento, string stIDSerial, string stIDproduto, string stQtdItem, string stArmazemDestino, bool blDisponibilizaSerial)
        {
            Grupo grupo = new Grupo();
            // The Grupo is loaded from stIDproduto converted with Convert.ToInt32, which throws on
            // a non-numeric id before any validation runs.
            grupo.CarregaDadosGrupo(stBanco, Convert.ToInt32(stIDproduto));

            if (!grupo.MovimentaEstoque)
                return string.Empty;

            // Validation comes before any write, so a refused movement leaves the transaction
            // untouched.
            string mensagem = ValidaPermiteMovimento(stBanco, stIDSerial, stIDproduto, stQtdItem, stArmazemDestino, idLoja.ToString(), boTipoMovimento);
            if (!mensagem.Equals(string.Empty))
                return mensagem;

            // For entries, saldoAnterior is set in the branches below. For exits it is read once,
            // at the shared step after the branches.
            int saldoAnterior = 0;
            int saldoNovo = 0;
            int quantidade = 0;

            if (!stIDSerial.Equals(string.Empty))
            {
                // A serial movement first appends a row to tbEstoqueSeriaisMovto with the same
                // history text, for entries and exits alike.
                GravaHistoricoSerial(Conn, Tran, idUsuario, idLoja, stIDSerial, stHistorico);

                if (boTipoMovimento)
                {
                    // On entry, a serial with no tbEstoqueSeriaisFilial row for this filial and
                    // warehouse gets one, inserted as available. An existing row is made available
                    // again only when blDisponibilizaSerial is true; otherwise it is left as it
                    // is.
                    if (!existeSerialFilialDeposito(stBanco, idLoja, Convert.ToInt16(stArmazemDestino), Convert.ToInt32(stIDSerial)))
                        insereSerialFilialDeposito(Conn, Tran, idLoja, Convert.ToInt16(stArmazemDestino), Convert.ToInt32(stIDSerial));
                    else if (blDisponibilizaSerial)
                        atualizaSerialDisponivel(Conn, Tran, idLoja, Convert.ToInt16(stArmazemDestino), Convert.ToInt32(stIDSerial));

                    // A missing tbEstoqueFilial row is created with balance 0, so the later UPDATE
                    // in ajustaSaldoEstoqueFilial has a row to change, and saldoAnterior starts
                    // from 0.
                    if (!existeProdutoFilialDeposito(stBanco, idLoja, Convert.ToInt32(stIDproduto), Convert.ToInt16(stArmazemDestino)))
                    {
                        InsereProdutoFilial(Conn, Tran, idLoja, Convert.ToInt16(stArmazemDestino), Convert.ToInt32(stIDproduto));
                        saldoAnterior = 0;
                    }
                    else
                    {
                        saldoAnterior = retornaSaldoProdutoEstoqueFilial(stBanco, idLoja, Convert.ToInt16(stArmazemDestino), Convert.ToInt32(stIDproduto));
                    }
                }
                else
                {
                    // On exit, the serial is marked unavailable in every available row of this
                    // filial, not only in stArmazemDestino.
                    retiraSaldoSerial(Conn, Tran, idLoja, Convert.ToInt32(stIDSerial));
                }
            }
            else if (boTipoMovimento)
            {
                // An entry without a serial needs the same stock-row creation. An exit without a
                // serial needs no preparation here.
                if (!existeProdutoFilialDeposito(stBanco, idLoja, Convert.ToInt32(stIDproduto), Convert.ToInt32(stArmazemDestino)))
                {
                    InsereProdutoFilial(Conn, Tran, idLoja, Convert.ToInt16(stArmazemDestino), Convert.ToInt32(stIDproduto));
                    saldoAnterior = 0;
                }
                else
                {
                    saldoAnterior = retornaSaldoProdutoEstoqueFilial(stBanco, idLoja, Convert.ToInt16(stArmazemDestino), Convert.ToInt32(stIDproduto));
                }
            }

            // stQtdItem must parse as an int. ValidaPermiteMovimento has already converted it for
            // exits, but for entries this is the first conversion.
            quantidade = Convert.ToInt32(stQtdItem);

            // retornaSaldoProdutoEstoqueFilial gives 0 when the stock row is missing and -1 when
            // the table is null, and that value becomes the exit's starting balance.
            if (!boTipoMovimento)
                saldoAnterior = retornaSaldoProdutoEstoqueFilial(stBanco, idLoja, Convert.ToInt32(stArmazemDestino), Convert.ToInt32(stIDproduto));

            // The average cost is read inside Tran, so a row just inserted by InsereProdutoFilial
            // is visible and supplies its zero cost.
            string custoMedio = retornaCustoMedio(Conn, Tran, idLoja, Convert.ToInt32(stArmazemDestino), Convert.ToInt32(stIDproduto));

            // The movement record is written before the balance update. It computes the same new
            // balance from saldoAnterior and quantidade as the lines below.
            GravaMovimentoEstoque(Conn, Tran, saldoAnterior, idLoja, stIDproduto, stArmazemDestino, stHistorico, custoMedio, stNumDocumento, stIDSerial, idUsuario, boTipoMovimento, quantidade);

            // Example: saldoAnterior 5 and quantidade 2 give 7 on entry and 3 on exit. No lower
            // bound is applied here; exits above the free balance were already refused by
            // ValidaPermiteMovimento.
            if (boTipoMovimento)
                saldoNovo = saldoAnterior + quantidade;
            else
                saldoNovo = saldoAnterior - quantidade;

            // The new balance overwrites tbEstoqueFilial_SaldoAtual as an absolute value rather
            // than adding a difference.
            ajustaSaldoEstoqueFilial(Conn, Tran, idLoja, Convert.ToInt32(stArmazemDestino), saldoNovo, Convert.ToInt32(stIDproduto));

            return string.Empty;
        }

        /// <summary>
        /// Inserts one tbEstoqueMovimento row holding the server's getdate() as movement date, the
        /// entry flag, quantity, previous and resulting balance, history, unit cost and document.
        /// Product and warehouse ids are passed as the strings received, leaving SQL Server to
        /// convert them.
        /// </summary>
        private void GravaMovimentoEstoque(SqlConnection Conn, SqlTransaction Tran, int iSaldoAnterior, int idLoja, string stEstoqueFichaid, string stdArmazemm, string stHistorico, string stCustoMedio, string stNumDocumento, string stIDSerial, int idUsuario, bool boTipoMovimento, int itQtd)
        {
            string sql = @"INSERT INTO tbEstoqueMovimento(tbFiliais_id,tbEstoqueFicha_id,tbEstoqueArmazem_id,tbEstoqueMovimento_DTMovto,tbUsuarios_id,tbEstoqueMovimento_Entrada,tbEstoqueMovimento_Qtde,
                                tbEstoqueMovimento_SaldoAnterior,tbEstoqueMovimento_SaldoAtual,tbEstoqueMovimento_Historico,tbEstoqueMovimento_CustoUnitario,tbEstoqueMovimento_Documento,
                                tbEstoqueSeriais_id)
                VALUES(@ptbFiliais_id,@ptbEstoqueFicha_id,@ptbEstoqueArmazem_id,getdate(),@ptbUsuarios_id,@PtbEstoqueMovimento_entrada,@ptbestoqueMovimento_Qtde,@tbEstoqueMovimento_SaldoAnterior,
                        @tbEstoqueFilial_SaldoAtual,@ptbEstoqueMovimento_Hst,@CustoMedio,@ptbEstoqueMovimento_Docto,@tbEstoqueSeriais_id)";

            using (SqlCommand comando = new SqlCommand())
            {
                comando.Connection = Conn;
                comando.Transaction = Tran;
                comando.CommandType = CommandType.Text;
                comando.CommandText = sql;
                comando.Parameters.AddWithValue("@ptbFiliais_id", idLoja);
                comando.Parameters.AddWithValue("@ptbEstoqueFicha_id", stEstoqueFichaid);
                comando.Parameters.AddWithValue("@ptbEstoqueArmazem_id", stdArmazemm);
                comando.Parameters.AddWithValue("@ptbUsuarios_id", idUsuario);
                comando.Parameters.AddWithValue("@PtbEstoqueMovimento_entrada", boTipoMovimento);
                comando.Parameters.AddWithValue("@ptbestoqueMovimento_Qtde", itQtd);
                comando.Parameters.AddWithValue("@tbEstoqueMovimento_SaldoAnterior", iSaldoAnterior);

                if (boTipoMovimento)
                    comando.Parameters.AddWithValue("@tbEstoqueFilial_SaldoAtual", iSaldoAnterior + itQtd);
                else
                    comando.Parameters.AddWithValue("@tbEstoqueFilial_SaldoAtual", iSaldoAnterior - itQtd);

                comando.Parameters.AddWithValue("@ptbEstoqueMovimento_Hst", stHistorico);
                // The cost text is parsed in the current culture and reformatted with "n", which
                // gives two decimals and group separators. The points are then removed and commas
                // turned into points. Under pt-BR a cost of 1234.5 formats as 1.234,50, then
                // becomes 1234,50, then 1234.50.
                comando.Parameters.AddWithValue("@CustoMedio", Convert.ToDouble(stCustoMedio).ToString("n").Replace(".", string.Empty).Replace(",", "."));
                comando.Parameters.AddWithValue("@ptbEstoqueMovimento_Docto", stNumDocumento);

                // An empty serial id stores SQL NULL in tbEstoqueSeriais_id rather than an empty
                // string.
                if (stIDSerial.Equals(string.Empty))
                    comando.Parameters.AddWithValue("@tbEstoqueSeriais_id", DBNull.Value);
                else
                    comando.Parameters.AddWithValue("@tbEstoqueSeriais_id", stIDSerial);

                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Appends one row to tbEstoqueSeriaisMovto with the user, filial, serial, history text and
        /// server time. Existing rows are never updated.
        /// </summary>
        private void GravaHistoricoSerial(SqlConnection Conn, SqlTransaction Tran, int idUsuario, int idLoja, string stSerialID, string stHistorico)
        {
            string sql = @"INSERT INTO tbEstoqueSeriaisMovto (tbUsuarios_id,tbFiliais_id,tbEstoqueSeriais_id,tbEstoqueSeriaisMovto_Historico, tbEstoqueSeriaisMovto_Data)
                    VALUES(@UserID,@FilialID,@SerialID,@Historico,getdate())";

            using (SqlCommand comando = new SqlCommand())
            {
                comando.Connection = Conn;
                comando.Transaction = Tran;
                comando.CommandType = CommandType.Text;
                comando.CommandText = sql;
                comando.Parameters.AddWithValue("@UserID", idUsuario);
                comando.Parameters.AddWithValue("@FilialID", idLoja);
                comando.Parameters.AddWithValue("@SerialID", stSerialID);
                comando.Parameters.AddWithValue("@Historico", stHistorico);
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// True when the serial has any tbEstoqueSeriaisFilial row for this filial and warehouse,
        /// available or not. ConfirmaMovimentoEstoque uses this to choose between inserting a row
        /// and making an existing one available.
        /// </summary>
        private bool existeSerialFilialDeposito(string stBanco, int idFilial, int idDeposito, int idSerial)
        {
            DataTable dtDados = new DataTable();
            dtDados = fnBanco.execute(string.Format(@"Select tbestoqueseriais_id
                        from tbEstoqueSeriaisFilial
                        where tbfiliais_id={0}
                            and tbEstoqueSeriais_id={1}
                            and tbEstoqueArmazem_id={2}", idFilial, idSerial, idDeposito), stBanco);

            if (dtDados != null && dtDados.Rows.Count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Creates the serial's filial and warehouse row already marked available, with its entry
        /// time from getDate() and no last-movement date.
        /// </summary>
        private void insereSerialFilialDeposito(SqlConnection Conn, SqlTransaction Tran, int idFilial, int idDeposito, int idSerial)
        {
            string sql = @"INSERT INTO tbEstoqueSeriaisFilial(tbEstoqueSeriais_id, tbFiliais_id, tbEstoqueArmazem_id, tbEstoqueSeriaisFilial_disponivel, tbEstoqueSeriais_Entrada, tbEstoqueSeriais_UltMovimento)
                    VALUES (@idSerial, @idFilial, @idDeposito, 1, getDate(), null)";

            using (SqlCommand comando = new SqlCommand())
            {
                comando.Connection = Conn;
                comando.Transaction = Tran;
                comando.CommandType = CommandType.Text;
                comando.CommandText = sql;
                comando.Parameters.AddWithValue("@idSerial", idSerial);
                comando.Parameters.AddWithValue("@idFilial", idFilial);
                comando.Parameters.AddWithValue("@idDeposito", idDeposito);
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Makes the serial available only in the given filial and warehouse; its rows in other
        /// warehouses are not touched.
        /// </summary>
        private void atualizaSerialDisponivel(SqlConnection Conn, SqlTransaction Tran, int idFilial, int idDeposito, int idSerial)
        {
            string sql = @"UPDATE tbEstoqueSeriaisFilial
                        SET tbEstoqueSeriaisFilial_disponivel=1
                    WHERE tbEstoqueSeriais_id=@idSerial
                        AND tbFiliais_id=@idFilial
                        AND tbEstoqueArmazem_id=@idDeposito";

            using (SqlCommand comando = new SqlCommand())
            {
                comando.Connection = Conn;
                comando.Transaction = Tran;
                comando.CommandType = CommandType.Text;
                comando.CommandText = sql;
                comando.Parameters.AddWithValue("@idSerial", idSerial);
                comando.Parameters.AddWithValue("@idFilial", idFilial);
                comando.Parameters.AddWithValue("@idDeposito", idDeposito);
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates a tbEstoqueFilial row with balance and average cost 0. ConfirmaMovimentoEstoque
        /// calls it only after existeProdutoFilialDeposito has returned false.
        /// </summary>
        private void InsereProdutoFilial(SqlConnection Conn, SqlTransaction Tran, int idFilial, int idDeposito, int idProduto)
        {
            string sql = @"INSERT INTO tbEstoqueFilial(tbFiliais_id,tbEstoqueArmazem_id,tbestoqueFicha_id, tbEstoqueFilial_SaldoAtual, tbEstoqueFilial_CustoMedio)
               VALUES(@idFilial,@tbEstoqueArmazem_id,@tbEstoqueFicha_id, 0, 0)";

            using (SqlCommand comando = new SqlCommand())
            {
                comando.Connection = Conn;
                comando.Transaction = Tran;
                comando.CommandType = CommandType.Text;
                comando.CommandText = sql;
                comando.Parameters.AddWithValue("@idFilial", idFilial);
                comando.Parameters.AddWithValue("@tbEstoqueArmazem_id", idDeposito);
                comando.Parameters.AddWithValue("@tbEstoqueFicha_id", idProduto);
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The placeholders are out of textual order: {1} is the product, {0} the filial and {2}
        /// the warehouse, matching the argument order idFilial, idProduto, idDeposito. The read
        /// uses nolock, and a row counts only when its first column is not empty.
        /// </summary>
        private bool existeProdutoFilialDeposito(string stBanco, int idFilial, int idProduto, int idDeposito)
        {
            DataTable dtDados = new DataTable();
            dtDados = fnBanco.execute(string.Format(@"select tbEstoqueficha_id
                        from tbEstoqueFilial with(nolock)
                        where tbEstoqueFicha_id={1}
                            and tbFiliais_id={0}
                            and tbEstoqueArmazem_id={2}", idFilial, idProduto, idDeposito), stBanco);

            if (dtDados != null && dtDados.Rows.Count > 0 && !dtDados.Rows[0][0].ToString().Equals(string.Empty))
                return true;

            return false;
        }

        /// <summary>
        /// Returns the stored balance as an int: 0 when no row exists for this filial, warehouse
        /// and product, and -1 only when fnBanco.execute returns null. With several matching rows
        /// the first is used. Convert.ToInt32 on the text needs a value written as a whole number,
        /// otherwise it throws.
        /// </summary>
        public int retornaSaldoProdutoEstoqueFilial(string stBanco, int idLoja, int idArmazem, int idProduto)
        {
            DataTable dtDados = new DataTable();
            dtDados = fnBanco.execute(string.Format(@"select
                            isnull(tbEstoqueFilial_SaldoAtual,0) Saldo
                        from tbEstoqueFilial efl with(nolock)
                        where tbFiliais_id={0}
                            and tbEstoqueArmazem_id={1}
                            and tbEstoqueFicha_id={2}", idLoja, idArmazem, idProduto), stBanco);

            if (dtDados != null)
            {
                if (dtDados.Rows.Count > 0)
                    return Convert.ToInt32(dtDados.Rows[0][0].ToString());

                return 0;
            }

            return -1;
        }

        /// <summary>
        /// Marks the serial unavailable in every available row of the filial, whatever the
        /// warehouse. Rows already unavailable are left alone, and matching no row raises no error.
        /// </summary>
        private void retiraSaldoSerial(SqlConnection Conn, SqlTransaction Tran, int idLoja, int idSerial)
        {
            string sql = @"UPDATE tbEstoqueSeriaisFilial
                            SET tbEstoqueSeriaisFilial_disponivel=0
                        WHERE tbEstoqueSeriais_id=@idSerial
                            AND tbEstoqueSeriaisFilial_disponivel=1
                            AND tbFiliais_id=@idFilial";

            using (SqlCommand comando = new SqlCommand())
            {
                comando.Connection = Conn;
                comando.Transaction = Tran;
                comando.CommandType = CommandType.Text;
                comando.CommandText = sql;
                comando.Parameters.AddWithValue("@idSerial", idSerial);
                comando.Parameters.AddWithValue("@idFilial", idLoja);
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets the balance to iSaldo on the row for this filial, warehouse and product. When that
        /// row does not exist the UPDATE changes nothing and raises no error, which is why
        /// ConfirmaMovimentoEstoque creates the row first on entries.
        /// </summary>
        private void ajustaSaldoEstoqueFilial(SqlConnection Conn, SqlTransaction Tran, int idLoja, int iArmazem, int iSaldo, int idProduto)
        {
            string sql = @"UPDATE tbEstoqueFilial
                SET tbEstoqueFilial_SaldoAtual = @Saldo
              WHERE tbFiliais_id=@idFilial
                AND tbEstoqueArmazem_id=@idArmazem
                AND tbEstoqueFicha_id=@idProduto";

            using (SqlCommand comando = new SqlCommand())
            {
                comando.Connection = Conn;
                comando.Transaction = Tran;
                comando.CommandType = CommandType.Text;
                comando.CommandText = sql;
                comando.Parameters.AddWithValue("@idFilial", idLoja);
                comando.Parameters.AddWithValue("@idProduto", idProduto);
                comando.Parameters.AddWithValue("@idArmazem", iArmazem);
                comando.Parameters.AddWithValue("@Saldo", iSaldo);
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the average cost inside the caller's transaction. It returns 0 when the column is
        /// null and an empty string when no stock row exists.
        /// </summary>
        private string retornaCustoMedio(SqlConnection Conn, SqlTransaction Tran, int idLoja, int iArmazem, int idProduto)
        {
            DataTable dtDados = fnBanco.executeComTransacao(string.Format(@"select isnull(tbEstoqueFilial_CustoMedio,0) custoMedio from tbestoquefilial 
                  where tbFiliais_id = {0} and tbEstoqueFicha_id = {1} and tbEstoqueArmazem_id = {2}", idLoja, idProduto, iArmazem), Conn, Tran, false);

            if (dtDados != null && dtDados.Rows.Count > 0)
                return dtDados.Rows[0][0].ToString();

            return string.Empty;
        }

        /// <summary>
        /// Returns the first reason a movement is refused, or an empty string when it is allowed.
        /// The checks run in order: warehouse exists and is active; product exists and is active;
        /// serial given when the product needs one; free balance on exits; then the serial's state.
        /// Ids pass through NumeroSql, so a non-numeric id becomes null in SQL, finds no rows and
        /// returns the not-found message.
        /// </summary>
        public string ValidaPermiteMovimento(string stBanco, string stIdSerial, string stIdProduto, string stQtde, string stIdArmazem, string stIdFilial, bool boTipoMovimento)
        {
            DataTable dtArmazem = fnBanco.execute(string.Format(@"Select tbEstoqueArmazem.tbEstoqueArmazem_id from tbEstoqueArmazem
                         where tbEstoqueArmazem.tbEstoqueArmazem_id = {0} and tbEstoqueArmazem.tbEstoqueArmazem_Ativo = 1", NumeroSql(stIdArmazem)), stBanco);

            if (dtArmazem == null)
                return "Armazém informado inexistente ou inativo!";

            if (dtArmazem.Rows.Count == 0)
                return "Armazém informado inexistente ou inativo!";

            // saldo is the free balance, SaldoAtual minus Reservado, with isnull around the whole
            // difference. When the left join finds no stock row for this filial and warehouse,
            // saldo is 0. Example: a balance of 10 with 3 reserved gives 7, so an exit of 8 fails
            // and an exit of 7 passes.
            DataTable dtProduto = fnBanco.execute(string.Format(@"select isnull(tbEstoqueFicha.tbEstoqueFicha_ativo,0) ativo,
                              isnull(tbEstoqueFicha.tbEstoqueFicha_Serial,0) serial,
                              isnull(tbEstoqueFilial.tbEstoqueFilial_SaldoAtual - tbEstoqueFilial.tbEstoqueFilial_Reservado,0) saldo,
                              isnull(tbEstoqueFilial.tbEstoqueFilial_Reservado,0) reservado
                        from tbEstoqueFicha
                             left outer join tbEstoqueFilial on (tbEstoqueFilial.tbEstoqueFicha_id = tbEstoqueFicha.tbEstoqueFicha_id) and
                                  (tbEstoqueFilial.tbFiliais_id = {0}) and
                                  (tbEstoqueFilial.tbEstoqueArmazem_id = {1})
                        where tbEstoqueFicha.tbEstoqueFicha_id = {2}", NumeroSql(stIdFilial), NumeroSql(stIdArmazem), NumeroSql(stIdProduto)), stBanco);

            if (dtProduto == null)
                return string.Format("Produto {0} não foi localizado no sistema!", stIdProduto);

            if (dtProduto.Rows.Count == 0)
                return string.Format("Produto {0} não foi localizado no sistema!", stIdProduto);

            if (Convert.ToBoolean(dtProduto.Rows[0]["ativo"]).Equals(false))
                return string.Format("Produto {0} inativo!", stIdProduto);

            // A product flagged for serials must receive one. A serial given for a product without
            // the flag is not refused here.
            if (stIdSerial.Equals(string.Empty))
            {
                if (Convert.ToBoolean(dtProduto.Rows[0]["serial"]).Equals(true))
                    return string.Format("Produto {0} precisa de serial e não foi informado!", stIdProduto);
            }

            // Only exits check the balance; entries of any quantity pass. Because of the
            // short-circuit, stQtde is converted only on exits.
            if (boTipoMovimento.Equals(false) && Convert.ToInt32(dtProduto.Rows[0]["saldo"]) < Convert.ToInt32(stQtde))
                return string.Format("Não há saldo para movimento no armazém de venda!");

            if (!stIdSerial.Equals(string.Empty))
            {
                if (!boTipoMovimento)
                {
                    // For an exit, the serial must have a row in this filial and warehouse, and
                    // that row must be marked available.
                    DataTable dtSerial = fnBanco.execute(string.Format(@"select esf.tbEstoqueSeriaisFilial_disponivel disponivel, es.tbEstoqueSeriais_serial serial from tbestoqueseriais es 
                          inner join tbestoqueseriaisfilial esf on es.tbEstoqueSeriais_id = esf.tbEstoqueSeriais_id
                          where es.tbEstoqueSeriais_id = {0}
                          and esf.tbEstoqueArmazem_id = {1}
                          and esf.tbFiliais_id = {2}", NumeroSql(stIdSerial), NumeroSql(stIdArmazem), NumeroSql(stIdFilial)), stBanco);

                    if (dtSerial == null)
                        return string.Format("Serial {0} não localizado nesta filial!", stIdSerial);

                    if (dtSerial.Rows.Count == 0)
                        return string.Format("Serial {0} não localizado nesta filial!", stIdSerial);

                    if (Convert.ToBoolean(dtSerial.Rows[0]["disponivel"]) & boTipoMovimento)
                        return string.Format("Serial {0} já está disponível no sistema!", dtSerial.Rows[0]["serial"]);

                    if (!boTipoMovimento && !Convert.ToBoolean(dtSerial.Rows[0]["disponivel"]))
                        return string.Format("Serial {0} não consta como disponível nesta filial / armazém!", dtSerial.Rows[0]["serial"]);
                }
                else
                {
                    // For an entry, the serial is refused when any filial or warehouse already
                    // lists it as available.
                    DataTable dtDisponivel = fnBanco.execute(string.Format(@"select es.tbEstoqueSeriais_serial serial from tbestoqueseriais es 
                          inner join tbestoqueseriaisfilial esf on es.tbEstoqueSeriais_id = esf.tbEstoqueSeriais_id
                          where es.tbEstoqueSeriais_id = {0} and esf.tbEstoqueSeriaisFilial_disponivel = 1", NumeroSql(stIdSerial)), stBanco);

                    if (dtDisponivel != null && dtDisponivel.Rows.Count > 0)
                        return string.Format("Serial {0} já consta como disponível no sistema!", dtDisponivel.Rows[0]["serial"]);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Turns null into an empty string and doubles each single quote, so a'b becomes a''b and
        /// stays one literal inside the surrounding quotes of the SQL text.
        /// </summary>
        private static string TextoSql(string valor)
        {
            return valor == null ? string.Empty : valor.Replace("'", "''");
        }

        /// <summary>
        /// Returns the value reparsed as a long, so " 42" becomes 42. Anything that does not parse,
        /// such as 1.5, abc or null, becomes the word null, and a comparison = null matches no
        /// rows.
        /// </summary>
        private static string NumeroSql(string valor)
        {
            long numero;
            return long.TryParse(valor, out numero) ? numero.ToString() : "null";
        }
    }
}
