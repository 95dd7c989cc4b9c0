/*
 * Reads, creates, validates and deletes sale orders for a cash-register service against a SQL
 * Server database chosen by name. Query methods build SQL with string.Format for integer ids, or
 * through the private ExecutaConsulta overloads with SqlParameter values, and most of them turn an
 * empty result into null, false, zero or string.Empty. RetornaPedidosPendentes and
 * RetornaItensCupom run long T-SQL scripts: the first chooses a fiscal document type per order,
 * the second builds printable receipt lines with tax codes and a shared fiscal message. Write
 * paths either own a connection and transaction or join one handed in by the caller, as
 * ProcGravaPedidoVendaCabec and ProcGravaPedidoVendaItens do for GeraPedidoAtivacao and
 * GravaPedidoRecargaGwCel.
 */
using Functions;
using Functions.Code;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Holds no fields, so each method depends only on its arguments and the database; creating a
    /// fresh instance, as ProcExcluiPedido does, carries no state from one call to the next.
    /// </summary>
    public class PedidoVenda_ADO
    {
        public List<PedidoVenda> RetornaPedidosPendentes(int idECF, int idFilial, string stNomeBanco)
        {
            // Filled only when the query returns rows; an empty result makes the method return
            // null instead of this empty list, so callers must test for null.
            List<PedidoVenda> _PVenda = new List<PedidoVenda>();

            // Per order the script starts @iDocFiscal at 1 and sets 0 outright when
            // tbSetupSistema_EFExterno is on. Otherwise an active ECF keeps 1. Without one, it
            // picks 3 when the branch has NFC-e on and the sale is a counter sale (@VendaBalcao,
            // set by an active tbVersoes row), a same-state sale, CONSUMIDOR, an 11-character CPF
            // or a foreign client, and picks 2 otherwise. Only foreign clients then pass through
            // item checks that can force 2, such as modality '1', '3' or '4', or items not
            // delivered immediately.
            DataTable dt = fnBanco.execute(string.Format(@"Declare @Pedidos table (
                                                                                            ITipoDocFiscal int, 	--0 - Sem Doc Fisca; 1 - Cupom Fiscal; 2 - Nota Fiscal; 3 - NFCe; 4 - SAT
                                                                                            idPedido bigint,
                                                                                            numPedido varchar(12),
                                                                                            prevenda varchar(30),
                                                                                            dataPedido datetime,
                                                                                            financeiraPlano varchar(50),
                                                                                            idFinanceiraPlano bigint,
                                                                                            qtdeParcelas int,
                                                                                            valorPedido money,
                                                                                            valorPago money,
                                                                                            vendedor varchar(100),
                                                                                            nomeCliente varchar(100),
                                                                                            cpfCliente varchar(15),
                                                                                            enderecoCliente varchar(80),
                                                                                            baseICMS money,
                                                                                            tipoGarantias nvarchar(max)
                                                                                        )

                                                                         declare @idPedido bigint,
                                                                                 @idECF bigint,
                                                                                 @idFilial bigint,
                                                                                 @UFCliente varchar(2),
                                                                                 @UFFilial varchar(2),
                                                                                 @VendaBalcao bit = 0

                                                                         set @idECF = {0}
                                                                         set @idFilial = {1}
                                                                         
                                                                         select @UFFilial = tbFiliais_UF from tbFiliais where tbFiliais_id=@idFilial
                                                                         select top 1 @VendaBalcao = 1 from tbVersoes where tbVersoes_Codigo = 'DTS5LJAPVD0009' and tbVersoes_Ativo = 1                                                                      

                                                                         declare C cursor for
                                                                             select tbpedidovenda_id from tbpedidovenda with(nolock) where tbpedidovenda_recebido = 0 and tbPedidoVenda_Modalidade<>'3' and tbfiliais_id = @idFilial
                                                                         open C
                                                                         fetch next from C into @idPedido   
                                                                         WHILE (@@FETCH_STATUS = 0) begin
                                                                             declare @iDocFiscal int
                                                                             declare @cpfCliente varchar(15)
    
                                                                             set @iDocFiscal = 1
                                                                             select @cpfCliente = cl.tbClientes_CPFCNPJ, @UFCliente = cl.tbClientes_uf
                                                                             from tbpedidovenda pv
                                                                             join tbClientes cl on cl.tbClientes_CPFCNPJ = pv.tbClientes_CPFCNPJ
                                                                             where tbpedidovenda_id = @idPedido
    
                                                                             if (Select Isnull(tbSetupSistema.tbSetupSistema_EFExterno,0) from tbSetupSistema)=0
                                                                             Begin    	               
                                                                                 if not exists (select tbSetupECF_id from tbsetupecf where tbSetupECF_id = @idECF and tbSetupECF_Ativo = 1)
                                                                                 Begin
                                                                                     if ((select isnull(tbSetup_NFCeAtivo,0) from tbsetup where tbfiliais_id = @idFilial) = 1 and
                                                                                         ((@VendaBalcao = 1 or @UFCliente = @UFFilial) or
                                                                                          (@cpfCliente = 'CONSUMIDOR') or
                                                                                          (len(@cpfCliente) = 11) or
                                                                                          (select isnull(tbClientes_Estrangeiro,0) from tbclientes where tbclientes_cpfcnpj = @cpfCliente) = 1))
                                                                                         set @iDocFiscal = 3
                                                                                     else 
                                                                                         set @iDocFiscal = 2
                                                                                 end 
        
                                                                                 if (select isnull(tbClientes_Estrangeiro,0) from tbclientes where tbclientes_cpfcnpj = @cpfCliente) = 1 and @iDocFiscal <> 0
                                                                                 begin
                                                                                         if ((select tbPedidoVenda_Modalidade from tbpedidovenda where tbpedidovenda_id = @idPedido) in ('1','3','4'))
                                                                                             set @iDocFiscal = 2
        
                                                                                         if exists (select tbPedidoVendaItem.tbPedidoVenda_id from tbPedidoVendaItem
                                                                                                             inner join tbestoqueficha on tbestoqueficha.tbEstoqueFicha_id=tbPedidoVendaItem.tbEstoqueFicha_id
                                                                                                             inner join tbestoquegrupo on tbEstoqueGrupo.tbEstoqueGrupo_id=tbEstoqueFicha.tbEstoqueGrupo_id
                                                                                                             where tbPedidoVendaItem.tbPedidoVenda_id = @idPedido
                                                                                                             and isnull(tbEstoqueGrupo.tbEstoqueGrupo_UsaECF,0)=0 and isnull(tbEstoqueGrupo.tbEstoqueGrupo_UsaDocFiscal,0)=1)
                                                                                                 set @iDocFiscal = 2                          		        
                
                                                                                         if exists (select tbpedidovendaitem.tbPedidoVendaItem_Item from tbpedidovendaitem 
                                                                                                                 where tbpedidovendaitem.tbPedidoVenda_id = @idPedido
                                                                                                                 and tbpedidovendaitem.tbPedidoVendaItem_EntregaImediata = 0)
                                                                                             set @iDocFiscal = 2                                
        
                                                                                         if exists (select tbPedidoVendaItem.tbPedidoVenda_id from tbPedidoVendaItem
                                                                                                                 inner join tbestoqueficha on tbestoqueficha.tbEstoqueFicha_id=tbPedidoVendaItem.tbEstoqueFicha_id
                                                                                                                 inner join tbestoquegrupo on tbEstoqueGrupo.tbEstoqueGrupo_id=tbEstoqueFicha.tbEstoqueGrupo_id
                                                                                                                     and tbEstoqueGrupo.tbEstoqueGrupo_UsaDocFiscal=1
                                                                                                                     and (tbEstoqueGrupo.tbEstoqueGrupo_UsaECF=0 or (tbEstoqueGrupo.tbEstoqueGrupo_Tipo in ('SE','MO')))
                                                                                                                 where tbPedidoVendaItem.tbPedidoVenda_id = @idPedido) 
                                                                                                 and (select isnull(tbSetup_ECFAceitaServico,0) from tbsetup where tbfiliais_id = @idFilial) = 0
                                                                                             set @iDocFiscal = 2                            
        
                                                                                         if ((Select tbSetupECF_UsaAliquotaReduzida from tbSetupECF where tbSetupECF_id = @idECF and tbSetupECF_UsaAliquotaReduzida = 1) = 0
                                                                                                                     and exists (Select tbPedidoVendaItem.tbPedidoVenda_id from tbPedidoVendaItem
                                                                                                                                 inner join tbestoquefichafilial on tbEstoqueFichaFilial.tbFiliais_id=@idFilial and tbEstoqueFichaFilial.tbEstoqueFicha_id=tbPedidoVendaItem.tbEstoqueFicha_id
                                                                                                                                 inner join tbSituacaoTributaria on tbSituacaoTributaria.tbSituacaoTributaria_ID=tbestoquefichafilial.tbSituacaoTributaria_id
                                                                                                                                             and ((isnull(tbSituacaoTributaria.tbSituacaoTributaria_PercBaseICMS,100)<100) AND (isnull(tbSituacaoTributaria.tbSituacaoTributaria_PercBaseICMS,100)>0))
                                                                                                                                 where tbPedidoVendaItem.tbPedidoVenda_id=@idPedido))
                                                                                             set @iDocFiscal = 2                                         
                                                                                 end
                                                                                 
                                                                                 if (@iDocFiscal = 2)
                                                                                 	and (select isnull(tbSetup_NFCeAtivo,0) from tbsetup where tbfiliais_id = @idFilial) = 1
                                                                                    and (len(@cpfCliente) <= 11) and (@VendaBalcao = 1 or @UFCliente = @UFFilial)
                                                                                    set @iDocFiscal = 3
                                                                                     
                                                                                 if exists(select tbSATSetup_id from fiscal.tbSATSetup where tbSATSetup_Ativo = 1 and tbFiliais_id = @idFilial) and ((@VendaBalcao = 1 or @UFCliente = @UFFilial or @cpfCliente = 'CONSUMIDOR')
                                                                                    or (select isnull(tbClientes_Estrangeiro,0) from tbclientes where tbclientes_cpfcnpj = @cpfCliente) = 1)
                                                                                     set @iDocFiscal = 4            

            
                                                                                 if not exists (select tbPedidoVendaItem.tbPedidoVenda_id from tbPedidoVendaItem
                                                                                                         inner join tbestoqueficha on tbestoqueficha.tbEstoqueFicha_id=tbPedidoVendaItem.tbEstoqueFicha_id
                                                                                                         inner join tbestoquegrupo on tbEstoqueGrupo.tbEstoqueGrupo_id=tbEstoqueFicha.tbEstoqueGrupo_id
                                                                                                         where tbPedidoVendaItem.tbPedidoVenda_id = @idPedido
                                                                                                         and tbEstoqueGrupo.tbEstoqueGrupo_UsaDocFiscal = 1)
                                                                                     set @iDocFiscal = 0        
                                                                                                                         
                                                                             end
                                                                             else
                                                                                 set @iDocFiscal = 0                    					
                                          
															                declare @dtpedido date
                                                                             select @dtpedido = dbo.sodata(tbpedidovenda_dtpedido) from tbpedidovenda where tbpedidovenda_id = @idPedido

															                if (@iDocFiscal <> 0 and @dtpedido < dbo.sodata(dateadd(hour, -2, getdate())))
                                                                             	set @iDocFiscal = 2
                                                                                
                                                                             if @iDocFiscal <> 0 and (Select isnull(tbSetupsistema.tbSetupSistema_NFVendaJurico,0) from tbSetupSistema)=1 and
                                                                                             (len(@cpfCliente) > 11)
                                                                                             set @iDocFiscal = 2

                                                                            DECLARE @Garantias nvarchar(max)
                                                                            SET @Garantias = isnull((select STRING_AGG(tbGarantias_Id, ';')
	                                                                                        from (select distinct tbGarantias_Id 
			                                                                                        from tbPedidoVendaGarantia pvg
			                                                                                        join tbPedidoVendaItem pvi on pvi.tbPedidoVenda_Id = pvg.tbPedidoVenda_Id and pvi.tbPedidoVendaItem_Item = pvg.tbPedidoVendaItem_Item
			                                                                                        join tbGarantiasTabela gt on gt.tbEstoqueFicha_Id = pvi.tbEstoqueFicha_Id
                                                                                                    where pvg.tbPedidoVenda_Id = @idPedido) as src), '')
		
                                                                             insert into @Pedidos     
                                                                             select @iDocFiscal, @idPedido, pv.tbPedidoVenda_Pedido, pv.tbPedidoVenda_PreVendaPaf, pv.tbPedidoVenda_DTPedido, fp.tbFinanceirasPlanos_Descricao, fp.tbFinanceirasPlanos_id,
                                                                                     fp.tbFinanceirasPlanos_QtdeParcelas, pv.tbPedidoVenda_ValorPedido,
                                                                                     isnull((select sum(isnull(ValorTroca, 0)) from Integracoes.tbVoucherTerceiros vt
                                                                                        join Integracoes.tbConfigVoucherTerceiros cvt on cvt.Id = vt.tbConfigVoucherTerceiro_id
                                                                                        where  vt.tbPedidoVenda_id = pv.tbPedidoVenda_id and cvt.AplicarValorVoucher = 'FORMA PAGTO'), 0),
                                                                                     u.tbUsuarios_Nome, substring(c.tbClientes_Nome, 0, 30), c.tbClientes_CPFCNPJ,
                                                                                     SUBSTRING(
                                                                                                 isnull(c.tbClientes_Logradouro,'')+' '+
                                                                                                 isnull(c.tbClientes_EndNumero,'')+' '+
                                                                                                 isnull(c.tbClientes_Bairro,'')+' '+
                                                                                                 isnull(c.tbClientes_Cidade,'')+' '+
                                                                                                 isnull(c.tbClientes_uf,''),0,80),
                                                                                     isnull((select sum(pvi.tbPedidoVendaItem_VlrUnitario - pvi.tbPedidoVendaItem_Desconto)
                                                                                             from tbpedidovendaitem pvi 
                                                                                             join tbEstoqueFicha ef on pvi.tbEstoqueFicha_id = ef.tbEstoqueFicha_id
                                                                                             join tbestoquegrupo eg on ef.tbEstoqueGrupo_id = eg.tbEstoqueGrupo_id
                                                                                             where pvi.tbPedidoVenda_id = pv.tbPedidoVenda_id and eg.tbEstoqueGrupo_UsaDocFiscal = 1),0),
                                                                                    @Garantias
                                                                             from tbpedidovenda pv 
                                                                             inner join tbclientes c on pv.tbClientes_CPFCNPJ = c.tbClientes_CPFCNPJ
                                                                             inner join tbusuarios u on pv.tbUsuarios_id = u.tbusuarios_id
                                                                             inner join tbFinanceirasPlanos fp on pv.tbFinanceirasPlanos_id = fp.tbFinanceirasPlanos_id
                                                                             left join Diversos.Comandas cm on cm.PedidoVenda_Id = pv.tbPedidoVenda_id
                                                                             where pv.tbpedidovenda_id = @idPedido
                                                                         
                                                                             fetch next from C into @idPedido   
                                                                         end
                                                                         CLOSE C
                                                                         DEALLOCATE C
                                                                         
                                                                         select * from @Pedidos", idECF, idFilial), stNomeBanco);

            // Rows come from the @Pedidos table variable. An order whose client, user or financial
            // plan row is missing fails an inner join of the insert, so it is absent here even
            // though the cursor visited it.
            if (dt != null && dt.Rows.Count > 0)
            {
                // The column names read below must match the @Pedidos declaration in the script;
                // if a column there is renamed, the DataRow indexer throws.
                foreach (DataRow dr in dt.Rows)
                {
                    PedidoVenda _PV = new PedidoVenda();

                    // DBNull.ToString() returns an empty string, so null text columns such as
                    // prevenda map to "" rather than to null.
                    _PV.NumeroPedido = dr["numPedido"].ToString();
                    _PV.PreVenda = dr["prevenda"].ToString();
                    // idPedido is bigint in the script; Convert.ToInt32 needs the value to fit in
                    // the Int32 range.
                    _PV.IdPedido = Convert.ToInt32(dr["idPedido"]);
                    // dataPedido keeps its time of day, but the script compares only the date part
                    // (dbo.sodata) with the date of now minus two hours. At 03:00 an order from
                    // the previous day is forced to document type 2; at 01:00 it is not, because
                    // now minus two hours still falls on the previous day.
                    _PV.DataPedido = Convert.ToDateTime(dr["dataPedido"]);
                    // Taken from the argument, which always equals the row's branch because the
                    // cursor only selects orders with tbfiliais_id = @idFilial.
                    _PV.IdFilialPedido = idFilial;
                    _PV.Financeira = dr["financeiraPlano"].ToString();
                    // The plan id and installment count come from the tbFinanceirasPlanos row
                    // joined through the order's plan id.
                    _PV.IdFinanceira = Convert.ToInt32(dr["idFinanceiraPlano"]);
                    _PV.QtdParcelas = Convert.ToInt32(dr["qtdeParcelas"]);
                    _PV.ValorPedido = Convert.ToDouble(dr["valorPedido"]);
                    // valorPago sums ValorTroca of the order's third-party vouchers whose
                    // configuration has AplicarValorVoucher = 'FORMA PAGTO', or is 0 when there
                    // are none. Math.Min keeps it at or below the order value: vouchers of 150 on
                    // an order of 120 give ValorPago 120, while vouchers of 50 give 50.
                    _PV.ValorPago = Math.Min(Convert.ToDouble(dr["valorPago"]), _PV.ValorPedido);
                    // vendedor is the tbUsuarios_Nome of the user linked to the order through
                    // tbUsuarios_id.
                    _PV.NomeVendedor = dr["vendedor"].ToString();
                    // cpfCliente holds tbClientes_CPFCNPJ, which can also be a company number or
                    // the literal CONSUMIDOR, as the script's length tests and CONSUMIDOR tests
                    // show.
                    _PV.CPFCliente = dr["cpfCliente"].ToString();
                    // nomeCliente was cut in SQL with SUBSTRING(name, 0, 30); because the start
                    // position is 0, SQL Server returns at most 29 characters.
                    _PV.NomeCliente = dr["nomeCliente"].ToString();
                    // The codes follow the table comment in the script. Late rules: a 2 becomes 3
                    // when NFC-e is on, the document has at most 11 characters and the sale is a
                    // counter or same-state sale. An active SAT setup for the branch turns any
                    // code into 4 for counter, same-state, CONSUMIDOR or foreign sales. No item in
                    // a UsaDocFiscal group gives 0. After that, a nonzero code becomes 2 for an
                    // order dated before the day of now minus two hours, or for a document over 11
                    // characters when NFVendaJurico is on.
                    _PV.TipoDocFiscal = Convert.ToInt32(dr["ITipoDocFiscal"]);
                    // enderecoCliente joins street, number, district, city and state with spaces,
                    // treating null parts as empty; SUBSTRING from 0 keeps at most 79 characters.
                    _PV.Endereco = dr["enderecoCliente"].ToString();
                    // baseICMS sums VlrUnitario minus Desconto over items whose group has
                    // UsaDocFiscal = 1, without multiplying by quantity. The value goes through
                    // ToString and back, and both steps use the current culture.
                    _PV.BaseICMS = Convert.ToDouble(dr["baseICMS"].ToString());
                    // tipoGarantias is the ';'-joined list of distinct tbGarantias_Id values tied
                    // to the order's guarantee items, for example "3;7", or an empty string when
                    // there are none.
                    _PV.TipoGarantias = dr["tipoGarantias"].ToString();

                    _PVenda.Add(_PV);
                }

                // Returned in the order the rows came back; the cursor's select has no ORDER BY,
                // so that order is not fixed.
                return _PVenda;
            }
            else
            {
                // If no order is pending, the method returns null, not an empty list.
                return null;
            }
        }

        public List<PedidoVendaItensECF> RetornaItensCupom(int idPedido, int idECF, string stNomeBanco)
        {
            // As with the pending-order list, the list is returned only when rows exist; otherwise
            // the method returns null.
            List<PedidoVendaItensECF> _ItensPedido = new List<PedidoVendaItensECF>();

            // Before the cursor, the script reads the order's branch and client and sums the
            // totals of 'SV'-group items into @VlrGarantiaPropria. Each cursor row then brings
            // four things. The description is '#'-separated CEST and NBM codes under a getdate()
            // test, followed by the commercial code without '|', or else by the product
            // description. The serial comes from the guarantee for 'GE' groups, otherwise from
            // stock. The provisional GSM is preferred to the definitive one. The rate is the
            // branch ICMS rate, else the same-state tbAliquotas rate, else 0. The discount is the
            // item discount plus the plan voucher.
            DataTable dt = fnBanco.execute(string.Format(@"declare @ItensPedido table (Item int, idProduto bigint, Codigo varchar(50), Descricao varchar(300), Unidade varchar(3), Qtde int, 
                                                                                                   VlrUnitario money, Desconto money, ICMS varchar(5), MensagemFiscal varchar(500), CST varchar(3))

                                                                       declare @idpedido bigint = {0}
                                                                       declare @idECF bigint = {1}

                                                                       declare @DescontoPedido Money,
                                                                             @idFilial Int,
                                                                             @IDComponente bigint,
                                                                             @Descricao varchar(200),
                                                                             @Serie varchar(30),
                                                                             @Contrato varchar(20),
                                                                             @GSM varchar(20),
                                                                             @ICCID varchar(30),
                                                                             @Plano varchar(100),
                                                                             @Qtde Int,
                                                                             @Unitario Money,
                                                                             @ICMS Float,
                                                                             @ItemECFNF Int,
                                                                             @Voucher Money,
                                                                             @vICMS varchar(10),
                                                                             @ItemECF bigint,
                                                                             @ST char(1),
                                                                             @CST varchar(3),
                                                                             @ValorJuros Money,
                                                                             @Pacote varchar(100),
                                                                             @TipoGrupo varchar(4),
                                                                             @valorPreTabela money,
                                                                             @item int,
                                                                             @VlrGarantiaPropria Money = 0,
                                                                             @DescontoItem Money = 0,
                                                                             @Unidade varchar(2),
                                                                             @CpfCliente varchar(15),
                                                                             @Referencia varchar(100)

                                                                       Select @idFilial = tbPedidoVenda.tbFiliais_id,
                                                                              @CpfCliente = tbpedidovenda.tbClientes_CPFCNPJ
                                                                       from   tbPedidoVenda
                                                                       where  tbPedidoVenda.tbPedidoVenda_id=@IDPedido

                                                                       select 	@VlrGarantiaPropria = isnull(sum(tbPedidoVendaItem_VlrTotal),0) 
                                                                       from 	tbPedidoVendaItem i
                                                                             inner join tbestoqueficha f on f.tbEstoqueFicha_id=i.tbEstoqueFicha_id
                                                                             inner join tbestoquegrupo g on g.tbEstoqueGrupo_id=f.tbEstoqueGrupo_id
                                                                       where tbpedidovenda_id = @idpedido and g.tbEstoqueGrupo_Tipo='SV'                         

                                                                       set @ItemECF = 1

                                                                       DECLARE C CURSOR FOR
                                                                           Select tbPedidoVendaItem.tbEstoqueFicha_id id,
                                                                                  tbestoqueficha.tbEstoqueFicha_Referencia,
                                                                                  case when getdate() >= '01/09/2017' then '#' + isnull(tbEstoqueFicha_CEST, '') + '#' + isnull(tbEstoqueFicha_NBM, '') + '#' else '' end +
                                                                                  case when isnull(tbEstoqueFicha.tbEstoqueFicha_CodComercial, '')='' or
                                                                                            upper(tbEstoqueFicha.tbEstoqueFicha_CodComercial)='NULL'
                                                                                       then tbEstoqueFicha.tbEstoqueFicha_Descricao
                                                                                       else replace(tbEstoqueFicha.tbEstoqueFicha_CodComercial,'|','')
                                                                                  end descricao,
                                                                                   case when (tbestoqueGrupo.tbEstoqueGrupo_Tipo='GE') then tbPedidoVendaGarantia.tbPedidoVendaGarantia_Serie
                                                                                       else tbEstoqueSeriais.tbEstoqueSeriais_Serial end  serie,
                                                                                  tbPedidoVendaPlano.tbPedidoVendaPlano_Contrato contrato,
                                                                                  case when tbPedidoVendaPlano.tbPedidoVendaPlano_GSMProvisorio is null 
                                                                                       Then tbPedidoVendaPlano_GSM else tbPedidoVendaPlano.tbPedidoVendaPlano_GSMProvisorio end gsm,
                                                                                  case when tbestoqueGrupo.tbEstoqueGrupo_Tipo = 'CH' and tbEstoqueFicha.tbEstoqueFicha_Serial = 1
                                                                                       Then null
                                                                                       else tbPedidoVendaPlano.tbPedidoVendaPlano_ICCDID
                                                                                  end iccid,
                                                                                  tbpedidovendaplano.tbPlanosHabilitacao_Codigo plano,
                                                                                  tbPedidoVendaItem.tbPedidoVendaItem_Qtde qtde,
                                                                                  tbPedidoVendaItem.tbPedidoVendaItem_VlrUnitario unitario,
                                                                                  case when tbEstoqueFichaFilial.tbEstoqueFichaFilial_ICMSPadrao is null
                                                                                       then isnull(
                                                                                       (Select tbAliquotas.tbAliquotas_Percentual from tbAliquotas
                                                                                               where tbAliquotas.tbAliquotas_UFOrigem=(Select tbFiliais.tbFiliais_UF from tbFiliais where tbFiliais.tbFiliais_id=@IDFilial) and
                                                                                                     tbAliquotas.tbAliquotas_UFDestino=(Select tbFiliais.tbFiliais_UF from tbFiliais where tbFiliais.tbFiliais_id=@IDFilial) ), 0)
                                                                                       else tbEstoqueFichaFilial.tbEstoqueFichaFilial_ICMSPadrao end icms,
                                                                                  tbPedidoVendaItem.tbPedidoVendaItem_Item item,
                                                                                  isnull(tbPedidoVendaPlano.tbPedidoVendaPlano_Voucher,0) voucher,
                                                                                  tbPedidoVendaItem.tbPedidoVendaItem_VlrJuros juros,
                                                                                  --case when isnull(tbTipoPacote.tbTipoPacote_Pacote,0)=0 Then '' else '-'+tbTipoPacote.tbTipoPacote_DescPacote end pacote,
                                                                                  '',
                                                                                  tbestoqueGrupo.tbEstoqueGrupo_Tipo tipo,
                                                                                  tbPedidoVendaPlano.tbPedidoVendaPlano_VlrTabela,
                                                                                  tbPedidoVendaItem.tbPedidoVendaItem_Desconto + isnull(tbPedidoVendaPlano.tbPedidoVendaPlano_Voucher,0),
                                                                                  tbPedidoVendaitem.tbPedidoVendaItem_Item,
                                                                                  isnull(tbestoqueficha.tbEstoqueFicha_Unidade, 'UN')
                                                                           from   tbPedidoVendaItem WITH (NOLOCK)
                                                                                     inner join tbEstoqueFicha WITH (NOLOCK) on tbEstoqueFicha.tbEstoqueFicha_id=tbPedidoVendaItem.tbEstoqueFicha_id
                                                                                     inner join tbEstoqueGrupo WITH (NOLOCK) on (tbEstoqueGrupo.tbEstoqueGrupo_id = tbEstoqueFicha.tbEstoqueGrupo_id)
                                                                                           and (tbEstoqueGrupo.tbEstoqueGrupo_UsaECF = 1)
                                                                                     inner join tbpedidovenda WITH (NOLOCK) on tbPedidoVenda.tbPedidoVenda_id=tbPedidoVendaItem.tbPedidoVenda_id
                                                                                     left join tbEstoqueFichaFilial WITH (NOLOCK) on tbEstoqueFichaFilial.tbFiliais_id=tbPedidoVenda.tbFiliais_id and
                                                                                                tbEstoqueFichaFilial.tbEstoqueFicha_id=tbPedidoVendaItem.tbEstoqueFicha_id
                                                                                     left outer join tbPedidoVendaPlano WITH (NOLOCK) on tbPedidoVendaPlano.tbPedidoVenda_id=tbPedidoVendaItem.tbPedidoVenda_id
                                                                                                and tbPedidoVendaPlano.tbPedidoVendaItem_Item=tbPedidoVendaItem.tbPedidoVendaItem_Item                
                                                                                     left outer join tbPedidoVendaSeriais WITH (NOLOCK) on tbPedidoVendaSeriais.tbPedidoVenda_id=tbPedidoVendaItem.tbPedidoVenda_id
                                                                                                and tbPedidoVendaSeriais.tbPedidoVendaItem_Item=tbPedidoVendaItem.tbPedidoVendaItem_Item
                                                                                     left outer join tbPedidoVendaGarantia WITH (NOLOCK) on tbPedidoVendaGarantia.tbPedidoVenda_id=tbPedidoVendaItem.tbPedidoVenda_id
                                                                                                and tbPedidoVendaGarantia.tbPedidoVendaItem_Item=tbPedidoVendaItem.tbPedidoVendaItem_Item
                                                                                     left outer join tbEstoqueSeriais WITH (NOLOCK) on tbEstoqueSeriais.tbEstoqueSeriais_id=tbPedidoVendaSeriais.tbEstoqueSeriais_id
                                                                           where  tbPedidoVendaItem.tbPedidoVenda_id=@IDpedido
                                                                       OPEN C
                                                                       fetch next from C into  @IDComponente, @Referencia, @Descricao, @Serie, @Contrato, @GSM,
                                                                                             @ICCID, @Plano, @Qtde, @Unitario,@ICMS,@ItemECFNF, @Voucher, @ValorJuros, 
                                                                                             @Pacote, @TipoGrupo, @valorPreTabela,@DescontoItem, @Item, @Unidade
                                                                       WHILE(@@FETCH_STATUS = 0) BEGIN	

                                                                           if EXISTS (select gt.tbEstoqueFicha_id from tbGarantiasTabela gt join tbgarantias g on g.tbGarantias_id = gt.tbGarantias_id where g.tbGarantias_TipoForm = 4 and isnull(g.tbGarantias_RecebimentoWebSite,0) = 1
                                                                               and gt.tbEstoqueFicha_id = @IDComponente)
                                                                           begin
                                                                               fetch next from C into  @IDComponente, @Referencia, @Descricao, @Serie, @Contrato, @GSM,
                                                                                             @ICCID, @Plano, @Qtde, @Unitario,@ICMS,@ItemECFNF, @Voucher, @ValorJuros, 
                                                                                             @Pacote, @TipoGrupo, @valorPreTabela,@DescontoItem, @Item, @Unidade
                                                                               continue
                                                                           end

                                                                          -- REGRA DE ADM TIM, TEM QUE CONSIDERAR O VALOR POS DO PRODUTO E ADICIONAR DESCONTO DO PLANO
                                                                          if 	(select tbSetupSistema_Operadora from tbSetupSistema)='TIM' 
                                                                             and
                                                                             (select tbPedidoVendaPlano_VlrTabela-tbPedidoVendaPlano_VlrPlano from tbPedidoVendaPlano where tbPedidoVenda_id = @IDPedido and tbPedidoVendaItem_Item = @item)>0 
                                                                             and
                                                                             (Select tbEstoqueGrupo_Tipo from tbEstoqueFicha 
                                                                                 inner join tbestoquegrupo on tbestoquegrupo.tbEstoqueGrupo_id=tbestoqueficha.tbEstoqueGrupo_id
                                                                                 where tbestoqueficha_id = @IDComponente)='AP'
                                                                             Begin

                                                                             Select @Unitario = tbPedidoVendaPlano_VlrTabela from tbPedidoVendaPlano where tbPedidoVenda_id = @IDPedido and tbPedidoVendaItem_Item = @Item
                                                                             Select @DescontoItem = @DescontoItem + tbPedidoVendaPlano_VlrTabela-tbPedidoVendaPlano_VlrPlano 
                                                                             from tbPedidoVendaPlano 
                                                                             where tbPedidoVenda_id = @IDPedido and tbPedidoVendaItem_Item = @Item
                                                                          end    
                                                                          -- Ajusta a descricao para o Plano (Chip e Aparelho)
                                                                          if (@Serie is not Null) and (@Plano is not null)
                                                                             Set @Descricao=@Descricao+', IMEI: '+@serie+', GSM: '+@GSM+', Plano: '+@Plano+', Contrato: '+@Contrato
                                                                          else
                                                                          if (@TipoGrupo = 'CH') AND (@iccid IS NULL)
                                                                             Set @Descricao = @Descricao +
                                                                                             case when @Serie is not null
                                                                                                  Then ' ICCID: '+@Serie
                                                                                                  else '' END+
                                                                                             case when @GSM is not null
                                                                                                  Then ' GSM: '+@GSM
                                                                                                  else '' end+
                                                                                             case when @Contrato is not NULL
                                                                                                  Then ' Contrato: '+@Contrato
                                                                                                  else '' end+
                                                                                             @Pacote                        
                                                                          else
                                                                             Select @Descricao = @Descricao+
                                                                                             case when @Serie is not NULL
                                                                                                  Then Case when @TipoGrupo <> 'CH' Then ' SERIAL: ' else 'ICCID: ' END+@Serie
                                                                                                  else '' end+
                                                                                             case when @ICCID is not NULL
                                                                                                  Then ' ICCDID: '+@ICCID
                                                                                                    else '' end+
                                                                                             case when @GSM is not null
                                                                                                  Then ' GSM: '+@GSM
                                                                                                  else '' end+
                                                                                             case when @Plano is not null
                                                                                                  Then ' Plano: '+@Plano
                                                                                                  else '' end+
                                                                                             case when @Contrato is not NULL
                                                                                                  Then ' Contrato: '+@Contrato
                                                                                                  else '' end+
                                                                                             @Pacote
                                                                           if ISNUMERIC(@Descricao)=1
                                                                             select @Descricao = tbestoquegrupo.tbEstoqueGrupo_Tipo+' '+@Descricao
                                                                             from tbestoqueficha inner join tbestoquegrupo on tbestoquegrupo.tbEstoqueGrupo_id=tbestoqueficha.tbEstoqueGrupo_id
                                                                             where tbestoqueficha_id = @IDComponente
                                                                           -- Convertendo a Aliquota a ser usada
                                                                           declare @pbase Float
                                                                           Select 	@ST = tbSituacaoTributaria_STributaria,
                                                                                   @pBase = isnull(tbSituacaoTributaria_PercBaseICMS,100),
                                                                                   @CST = tbSituacaoTributaria_Codigo
                                                                           from tbEstoqueFichafilial
                                                                                inner join tbSituacaoTributaria on tbSituacaoTributaria.tbSituacaoTributaria_ID=tbEstoqueFichaFilial.tbSituacaoTributaria_id
                                                                           where tbEstoqueFichafilial.tbFiliais_id=@idFilial and
                                                                                 tbEstoqueFichaFilial.tbEstoqueFicha_id=@idComponente

                                                                          if (@TipoGrupo = 'MO')       
                                                                             Select @Vicms = 'S'+left(convert(varchar(4),RIGHT('00' + convert(varchar(3),@ICMS),2))+'00',4)
                                                                             --Select @Vicms = right('0000'+convert(varchar(4),convert(int,tbSetup_PercISS)*100),4) from tbsetup where tbfiliais_id = @idFilial
                                                                          else
                                                                          if (Select isnull(tbSetup.tbSetup_Simples,0) from tbSetup
                                                                             where tbSetup.tbFiliais_id=@IDFilial)=1
                                                                             Set @vICMS = 'II'
                                                                          else
                                                                          -- Verifica a ST deste produto
                                                                          if (@ST in ('5','6'))
                                                                             Set @vICMS = 'FF'
                                                                          else
                                                                          if (@ST in ('4'))
                                                                             Set @vICMS = 'II'
                                                                          else
                                                                          if (@ST in ('7'))
                                                                             Set @vICMS = 'N'
                                                                          else
                                                                          if (Isnull(@ICMS,0)=0)
                                                                             Set @vICMS = 'II'
                                                                          else
                                                                             set @vICMS = left(convert(varchar(4),RIGHT('00' + convert(varchar(3),@ICMS),2))+'00',4)    
                                                                          -- NOVA REGRA, SE O PRODUTO TEM REDUÇÃO DE BASE, DEVE REDUZIR A ALIQUOTA
                                                                          if 	@st in ('2')
                                                                               and isnull((Select tbSetupECF_UsaAliquotaReduzida from tbSetupECF where tbSetupECF_id = @idECF),0)=1
                                                                               and (@pBase<100) 
                                                                               begin
                                                                                   Set @vicms = convert(varchar(10), (@Icms * (@pBase/100)) )
                                                                                   if 	charIndex('.',@vIcms)=0
                                                                                       Set @vIcms = right(replicate('0',2)+@vIcms,2)
                                                                                   else
                                                                                       set @vicms = right(replicate('0',2)+substring(@vICms,1,charIndex('.',@vIcms)-1),2)+ 
                                                                                                    left(substring(@vIcms,charIndex('.',@vICMS)+1,2)+'00',2)
                                                                           end
                                                                          -- Se a empresa for trabalhar com Item de Juros destacado na NF, gerar Item de Juros
                                                                          if (@ValorJuros>0) and
                                                                             (Select tbSetupSistema_ItemJuros from tbSetupSistema)=1 Begin
                                                                             insert into @ItensPedido
                                                                             select @ItemECF, @IDComponente, @IDComponente, 'Juros Financiamento', 'UN', 1, @ValorJuros, 0, @vICMS, '', ''     
                                                                             select @ItemECF    = @ItemECF  + 1, @ValorJuros = 0
                                                                          end   
                                                                          SET @ValorJuros = isnull(@ValorJuros,0)
                                                                          -- Verificando se o valor da venda é inferior ao Custo da compra
                                                                          if exists(Select tbPedidoVenda_id from tbPedidoVendaSeriais
                                                                             where tbPedidoVendaSeriais.tbPedidoVenda_id = @IDPedido AND
                                                                                   tbPedidoVendaSeriais.tbPedidoVendaItem_Item = @ItemECF) Begin

                                                                              Declare @nSerie varchar(30)
                                                                              Select 	@nSerie = tbEstoqueSeriais.tbEstoqueSeriais_Serial
                                                                              from 	tbPedidoVendaSeriais
                                                                                       inner join tbEstoqueSeriais on tbEstoqueSeriais.tbEstoqueSeriais_id = tbPedidoVendaSeriais.tbEstoqueSeriais_id
                                                                              where 	tbPedidoVendaSeriais.tbPedidoVenda_id = @IDPedido AND
                                                                                       tbPedidoVendaSeriais.tbPedidoVendaItem_Item = @ItemECFNF

                                                                          end
                                                                          if (Select tbEstoqueGrupo_Tipo from tbestoqueficha inner join tbestoquegrupo on tbEstoqueGrupo.tbEstoqueGrupo_id=tbestoqueficha.tbEstoqueGrupo_id
                                                                             where tbestoqueficha_id = @idComponente) in ('AP','AC') Begin
                                                                             if 	(@VlrGarantiaPropria>0) Begin
                                                                                 if 	@VlrGarantiaPropria>=@DescontoItem Begin
                                                                                     Set @VlrGarantiaPropria = @VlrGarantiaPropria - @DescontoItem 
                                                                                     Set @DescontoItem = 0
                                                                                 end else 
                                                                                 begin
                                                                                     set @DescontoItem=@DescontoItem - @VlrGarantiaPropria
                                                                                     set @VlrGarantiaPropria = 0
                                                                                 END
                                                                             end
                                                                             set @Unitario = @Unitario + @VlrGarantiaPropria
                                                                          end

                                                                          -- Inclui o item na tabela de retorno
                                                                          insert into @ItensPedido
                                                                          select @ItemECF, @IDComponente, @Referencia, substring(@Descricao,0,200), @Unidade, @Qtde, @Unitario+@ValorJuros, isnull(@DescontoItem,0), @vICMS, '', @CST

                                                                          SET @DESCONTOITEM  = 0
                                                                          select @ItemECF    = @ItemECF  + 1
                                                                          if (Select tbEstoqueGrupo_Tipo from tbestoqueficha inner join tbestoquegrupo on tbEstoqueGrupo.tbEstoqueGrupo_id=tbestoqueficha.tbEstoqueGrupo_id
                                                                             where tbestoqueficha_id = @idComponente) in ('AP','AC') 
                                                                             set @VlrGarantiaPropria = 0            	              	   

                                                                         fetch next from C into  @IDComponente, @Referencia, @Descricao, @Serie, @Contrato, @GSM,
                                                                                                 @ICCID, @Plano, @Qtde, @Unitario,@ICMS,@ItemECFNF, @Voucher, @ValorJuros, 
                                                                                                 @Pacote, @TipoGrupo, @valorPreTabela,@DescontoItem, @Item, @Unidade
                                                                       END
                                                                       CLOSE C
                                                                       DEALLOCATE C    

                                                                       -- INCLUSAO DE MENSAGEM DOS IMPOSTOS INCLUSAS PARA ATENDER A LEI 12.741
                                                                       Declare @vPIs Money, @vCofins Money, @vContabil Money, @vImpostoFederal Money, @vImpostoEstadual Money
                                                                       select @vContabil = sum( (Qtde * VlrUnitario) - isnull(Desconto,0)),
                                                                            @vICMS     = sum(case when substring(ICMS,1,1) in ('F','I','N','S') Then 0 
                                                                                                   else ( (Qtde*VlrUnitario)*(convert(float,substring(ICMS,1,2))/100)) end),
                                                                            @vImpostoFederal  = sum( round( (Qtde*VlrUnitario) * (isnull((case when substring(CST,1,1) in ('1', '6', '2', '7') then tbTabelaIBPTax_importadosFederal else tbTabelaIBPTax_nacionalFederal end),0)/100),0) ),
                                                                            @vImpostoEstadual  = sum( round( (Qtde*VlrUnitario) * (isnull(tbTabelaIBPTax_estadual,0)/100),0) ) 
                                                                       from @ItensPedido
                                                                       inner join tbestoqueficha on tbestoqueficha.tbEstoqueFicha_Referencia=Codigo
                                                                       left join PAINEL_ELNELOR.dbo.tbTabelaIBPTax on tbTabelaIBPTax_ncm = tbestoqueficha.tbEstoqueFicha_NBM
                                                                       and tbTabelaIBPTax_uf = (select tbfiliais_uf from tbfiliais where tbfiliais.tbfiliais_id = @idFilial)
                                                                       and getdate() between tbTabelaIBPTax_vigenciaInicio and tbTabelaIBPTax_vigenciaFim

                                                                       Select @vContabil = round( @vContabil, 0)

                                                                       Select @vPIS = (@vContabil * ((Select tbSetupSistema_PIS from tbSetupSistema)/100)),
                                                                              @vCofins = (@vContabil * ((Select tbSetupSistema_Cofins from tbSetupSistema)/100))  
                                                                       Select @vPIS = isnull(@vPIS,0),@vCofins = isnull(@vCofins,0), @vContabil = isnull(@vContabil,0)
                                                                       set @vImpostoFederal = isnull(@vImpostoFederal,0)
                                                                       set @vImpostoEstadual = isnull(@vImpostoEstadual,0)
                                                                       update @ItensPedido set MensagemFiscal = (
                                                                       select case 	 when tbFiliais_uf = 'PB' Then 'PARAÍBA LEGAL - RECEITA CIDADÃ'+
                                                                                                                   char(13)+char(10)+'TORPEDO PREMIADO: '+tbfiliais_ie+' '+
                                                                                                                     replace(convert(varchar(20),dbo.sodata(tbpedidovenda_dtpedido),103),'/','')+' '+
                                                                                                                     '******'+' '+
                                                                                                                   convert(varchar(100),convert(bigint,REPLACE(convert(varchar(20),(Select sum((Qtde*VlrUnitario)-Desconto) from @ItensPedido)),'.','')))
                                                                                    when tbfiliais_uf = 'MG' Then 'MINAS LEGAL: '+
                                                                                                                   dbo.sodigitos(tbFiliais.tbFiliais_CNPJ)+' '+
                                                                                                                   replace(convert(varchar(20),tbpedidovenda.tbPedidoVenda_DTPedido,103),'/','')+' '+
                                                                                                                   REPLACE(convert(varchar(20),(Select sum((Qtde*VlrUnitario)-Desconto) from @ItensPedido)),'.','')
                                                                                     when tbFiliais_uf = 'RN' Then 'PROCON / NATAL , RUA VIGÁRIO BARTOLOMEU, 542'+char(13)+char(10)+
                                                                                                                   'CEP:59025-100 CIDADE ALTA - NATAL-RN'+char(13)+char(10)+
                                                                                                                   'TEL:3232-9050/3232-9051/3232-2415'
                                                                                     when tbFiliais_uf = 'PE' Then ISNULL((select top 1 'O IMEI deste equipamento é ' + es.tbEstoqueSeriais_Serial
                                                                                                                   from tbestoqueseriais es join tbestoqueficha ef on es.tbEstoqueFicha_id = ef.tbEstoqueFicha_id
                                                                                                                   join tbestoquegrupo eg on ef.tbEstoqueGrupo_id = eg.tbEstoqueGrupo_id
                                                                                                                   join tbpedidovendaseriais pvs on es.tbestoqueseriais_id = pvs.tbestoqueseriais_id
                                                                                                                   where eg.tbEstoqueGrupo_Tipo = 'AP' and pvs.tbPedidoVenda_id = @idpedido), '')
              
                                                                                    else '' 
                                                                              END+char(13)+char(10) +       
                                                                              'Pedido Dts-' + tbPedidoVenda.tbPedidoVenda_pedido + '  ' + char(13)+char(10) +       
                                                                              'Val Aprox Tributos: R$ '+ case when @vImpostoFederal=0 or @vContabil=0 Then '0,00 Federal e ' 
                                                                                                              else Convert(varchar(20),@vImpostoFederal)+' ('+convert(varchar(10),(@vImpostoFederal/@vContabil)*100)+'%) Federal e ' end + 
                                                                                                      'R$ ' +  case when @vImpostoEstadual=0 or @vContabil=0 Then '0,00 Estadual. Fonte IBPT  5oi7eW.' 
                                                                                                              else Convert(varchar(20),@vImpostoEstadual)+' ('+convert(varchar(10),(@vImpostoEstadual/@vContabil)*100)+'%) Estadual. Fonte IBPT 5oi7eW.' end
                                                                                                         +char(13)+char(10)+       
                                                                              -- INCLUSAO DA MENSAGEM DA PORTARIA 87 do PIS/Cofins
                                                                              case when exists(Select fh.tbestoqueficha_id from @ItensPedido 
                                                                                               inner join tbestoqueficha fh on fh.tbEstoqueFicha_Referencia = Codigo
                                                                                               and isnull(fh.tbEstoqueFicha_Portaria87PisCofins,0)=1)          
                                                                                       Then char(13)+char(10)+'“Produto fabricado conforme processo produtivo básico e com tecnologia desenvolvida no País”'
                                                                                   else '' end+
                                                                              case when exists (select Codigo from @ItensPedido 
                                                                                                 inner join tbestoqueficha ef on Codigo = ef.tbEstoqueFicha_Referencia
                                                                                                 inner join tbestoquegrupo eg on ef.tbEstoqueGrupo_id = eg.tbEstoqueGrupo_id
                                                                                                 where eg.tbEstoqueGrupo_Tipo = 'CA')
                                                                                         THEN ' '+ isnull(tbpedidovenda.tbPedidoVenda_observacao,'')
                                                                                   else '' end                            
                                                                       From   tbPedidoVenda 
                                                                              inner join tbfiliais on tbfiliais.tbFiliais_id=tbpedidovenda.tbFiliais_id
                                                                       where  tbpedidovenda.tbPedidoVenda_id = @idpedido)

                                                                       select * from @ItensPedido", idPedido, idECF), stNomeBanco);

            // An item whose product belongs to a guarantee with TipoForm 4 and RecebimentoWebSite
            // = 1 produces no line. The script fetches the next row before its CONTINUE; without
            // that fetch, the WHILE would keep seeing @@FETCH_STATUS = 0 for the same row and
            // never end.
            if (dt != null && dt.Rows.Count > 0)
            {
                // Three conditions trigger a price rule: tbSetupSistema_Operadora equals the
                // operator literal in the script, the item's group is 'AP', and its plan's table
                // price exceeds the plan price. The line is then priced at the table price, and
                // the difference is added to the discount. A table price of 1000 and a plan price
                // of 700 give a unit price of 1000 and 300 more discount.
                foreach (DataRow dr in dt.Rows)
                {
                    PedidoVendaItensECF _Itens = new PedidoVendaItensECF();

                    // NumItem is @ItemECF: it starts at 1 and rises by one for each inserted line,
                    // interest lines included. Skipped guarantee items take no number, so NumItem
                    // can differ from the order's own item numbers.
                    _Itens.NumItem = Convert.ToInt32(dr["Item"].ToString());
                    // IdProduto and Codigo are the product id and the product reference; on a
                    // separate interest line, both hold the product id.
                    _Itens.IdProduto = dr["idProduto"].ToString();
                    _Itens.Codigo = dr["Codigo"].ToString();
                    // With both a serial and a plan, the description gets IMEI, GSM, Plano and
                    // Contrato appended. For a 'CH' group without ICCID, it gets ICCID (taken from
                    // the serial), GSM and Contrato where present. Otherwise it gets SERIAL (or
                    // ICCID for chips), ICCDID, GSM, Plano and Contrato where present. A
                    // description that ISNUMERIC accepts is prefixed with the group type, and
                    // SUBSTRING from 0 keeps at most 199 characters.
                    _Itens.Descricao = dr["Descricao"].ToString();
                    // Unidade defaults to 'UN' and passes through the varchar(2) @Unidade
                    // variable, which keeps only the first two characters.
                    _Itens.Unidade = dr["Unidade"].ToString();
                    _Itens.Qtde = Convert.ToInt32(dr["Qtde"]);
                    // VlrUnitario is the item's unit price plus any interest left in the item. On
                    // 'AP' and 'AC' lines it also includes whatever own-guarantee value remains
                    // after discounts. That guarantee amount is added once to the unit price, not
                    // spread over the quantity.
                    _Itens.ValorUnitario = Convert.ToDouble(dr["VlrUnitario"]);
                    // Desconto is the item discount plus the plan voucher, after the price rule
                    // above. On the first 'AP' or 'AC' line, the own-guarantee total from 'SV'
                    // items first absorbs this discount. A guarantee of 100 and a discount of 30
                    // give discount 0 and 70 added to the unit price; a guarantee of 20 and a
                    // discount of 50 give discount 30 and nothing added. The guarantee is then
                    // zeroed, so later AP or AC lines get none.
                    _Itens.ValorDesconto = Convert.ToDouble(dr["Desconto"]);
                    // ICMS holds the tax code, chosen in this order: 'MO' groups get 'S' plus the
                    // rate as two digits plus '00' (rate 5 gives 'S0500'). A Simples branch gets
                    // 'II'. Tax situation 5 or 6 gives 'FF', 4 gives 'II' and 7 gives 'N'. A zero
                    // rate gives 'II'. Otherwise the rate becomes four characters (18 gives
                    // '1800'). With tax situation 2, a base below 100% and the ECF's reduced-rate
                    // flag set, the rate is scaled by the base: 18 at 50% gives '09', and 18 at
                    // 33.33% gives 5.9994, so '0599'.
                    _Itens.ICMS = dr["ICMS"].ToString();
                    _Itens.IdPedido = idPedido;
                    // MensagemFiscal is the same text on every line, separated by CR LF. It has a
                    // header chosen by the branch's state (empty for most states), the order
                    // number after 'Pedido Dts-', and the approximate federal and state tax line.
                    // A fixed manufacturing sentence follows when any item has the
                    // Portaria87PisCofins flag, and the order's observation follows when any item
                    // is in a 'CA' group.
                    _Itens.MensagemFiscal = dr["MensagemFiscal"].ToString();

                    // The tax line sums over lines whose Codigo matches a product reference. Each
                    // line contributes Qtde × VlrUnitario times the tbTabelaIBPTax rate for its
                    // NBM and the branch state in force today, rounded to whole units; the
                    // imported federal rate applies when the CST starts with 1, 2, 6 or 7.
                    // Percentages divide by the rounded net total: net 1000 and federal tax 135
                    // print '135.00 (13.50%)'. When the tax or the net total is zero, '0,00' is
                    // printed instead, which also avoids dividing by zero.
                    _ItensPedido.Add(_Itens);
                }

                // Returned in the row order of the final select, which has no ORDER BY; NumItem
                // carries the intended sequence.
                return _ItensPedido;
            }
            else
            {
                // Also null when every item was filtered out, for example when no item's group has
                // UsaECF = 1.
                return null;
            }
        }

        /// <summary>
        /// Searches the received orders of a branch by exactly one key, in this order of
        /// precedence: order number, client name, receipt number, invoice number. Each result row
        /// is one payment movement of the order, joined through tbpedidovendacaixa, so an order
        /// paid in two forms appears twice with the same header columns. All four strings must be
        /// non-null, because each is tested with Equals.
        /// </summary>
        public DataTable ConsultaPedidoRecebido(string stBanco, string stPedido, string stNomeCliente, int idFilial, string stCupomFiscal, string stNotaFiscal)
        {
            DataTable dt = new DataTable();

            // The first non-empty key wins and the keys are never combined, so passing both an
            // order number and a name searches by order number only.
            if (!stPedido.Equals(String.Empty))
            {
                // The order number must match tbPedidoVenda_Pedido exactly. The value goes through
                // @Pedido, while idFilial, an integer, is formatted into the text.
                dt = ExecutaConsulta(string.Format(@"select pv.tbPedidoVenda_id id, pv.tbPedidoVenda_Pedido pedido, Convert(varchar(10),pv.tbPedidoVenda_DTPedido,103) dtPedido, u.tbUsuarios_Nome nomeVendedor, c.tbClientes_Nome nomeCliente, round(pv.tbPedidoVenda_ValorLiquido,2) valorPedido,
                                                                    cf.tbCaixaFormas_Descricao forma, round(cm.tbCaixaMovimento_valor,2) valor
                                                            from tbpedidovenda pv 
                                                            inner join tbpedidovendacaixa pvc on pv.tbPedidoVenda_id = pvc.tbPedidoVenda_id
                                                            inner join tbcaixamovimento cm on pvc.tbCaixaMovimento_id = cm.tbCaixaMovimento_id
                                                            inner join tbcaixaformas cf on cm.tbCaixaFormas_id = cf.tbCaixaFormas_id
                                                            inner join tbusuarios u on pv.tbUsuarios_id = u.tbusuarios_id
                                                            inner join tbclientes c on pv.tbClientes_CPFCNPJ = c.tbClientes_CPFCNPJ
                                                            where pv.tbPedidoVenda_Recebido = 1 and pv.tbfiliais_id = {0} and
                                                                    pv.tbPedidoVenda_Pedido = @Pedido", idFilial), stBanco, new SqlParameter("@Pedido", stPedido));
            }
            else if (!stNomeCliente.Equals(String.Empty))
            {
                // LIKE '%' + @NomeCliente + '%' matches any part of the name, so 'SILVA' finds
                // 'MARIA SILVA SOUZA'. A '%' or '_' typed in the argument also acts as a wildcard.
                dt = ExecutaConsulta(string.Format(@"select pv.tbPedidoVenda_id id, pv.tbPedidoVenda_Pedido pedido, Convert(varchar(10),pv.tbPedidoVenda_DTPedido,103) dtPedido, u.tbUsuarios_Nome nomeVendedor, c.tbClientes_Nome nomeCliente, round(pv.tbPedidoVenda_ValorLiquido,2) valorPedido,
                                                                    cf.tbCaixaFormas_Descricao forma, round(cm.tbCaixaMovimento_valor,2) valor
                                                            from tbpedidovenda pv 
                                                            inner join tbpedidovendacaixa pvc on pv.tbPedidoVenda_id = pvc.tbPedidoVenda_id
                                                            inner join tbcaixamovimento cm on pvc.tbCaixaMovimento_id = cm.tbCaixaMovimento_id
                                                            inner join tbcaixaformas cf on cm.tbCaixaFormas_id = cf.tbCaixaFormas_id
                                                            inner join tbusuarios u on pv.tbUsuarios_id = u.tbusuarios_id
                                                            inner join tbclientes c on pv.tbClientes_CPFCNPJ = c.tbClientes_CPFCNPJ
                                                            where pv.tbPedidoVenda_Recebido = 1 and pv.tbfiliais_id = {0} and
                                                                    c.tbClientes_Nome like '%' + @NomeCliente + '%'", idFilial), stBanco, new SqlParameter("@NomeCliente", stNomeCliente));
            }
            else if (!stCupomFiscal.Equals(String.Empty))
            {
                // Both the order and the receipt must belong to idFilial; the receipt number is
                // compared as text with tbCupomFiscal_NumeroCupom.
                dt = ExecutaConsulta(string.Format(@"select pv.tbPedidoVenda_id id, pv.tbPedidoVenda_Pedido pedido, Convert(varchar(10),pv.tbPedidoVenda_DTPedido,103) dtPedido, u.tbUsuarios_Nome nomeVendedor, c.tbClientes_Nome nomeCliente, round(pv.tbPedidoVenda_ValorLiquido,2) valorPedido,
                                                                    cf.tbCaixaFormas_Descricao forma, round(cm.tbCaixaMovimento_valor,2) valor
                                                            from tbpedidovenda pv 
                                                            inner join tbpedidovendacaixa pvc on pv.tbPedidoVenda_id = pvc.tbPedidoVenda_id
                                                            inner join tbcaixamovimento cm on pvc.tbCaixaMovimento_id = cm.tbCaixaMovimento_id
                                                            inner join tbcaixaformas cf on cm.tbCaixaFormas_id = cf.tbCaixaFormas_id
                                                            inner join tbusuarios u on pv.tbUsuarios_id = u.tbusuarios_id
                                                            inner join tbclientes c on pv.tbClientes_CPFCNPJ = c.tbClientes_CPFCNPJ
                                                            inner join tbcupomfiscal cfi on pv.tbCupomFiscal_id = cfi.tbCupomFiscal_id
                                                            where pv.tbPedidoVenda_Recebido = 1 and pv.tbfiliais_id = {0} and
                                                                    cfi.tbCupomFiscal_NumeroCupom = @CupomFiscal
                                                                    and cfi.tbFiliais_id = {0}", idFilial), stBanco, new SqlParameter("@CupomFiscal", stCupomFiscal));
            }
            else if (!stNotaFiscal.Equals(String.Empty))
            {
                // Both the order and the invoice must belong to idFilial, and the invoice number
                // must equal tbNotaFiscal_NotaFiscal exactly.
                dt = ExecutaConsulta(string.Format(@"select pv.tbPedidoVenda_id id, pv.tbPedidoVenda_Pedido pedido, Convert(varchar(10),pv.tbPedidoVenda_DTPedido,103) dtPedido, u.tbUsuarios_Nome nomeVendedor, c.tbClientes_Nome nomeCliente, round(pv.tbPedidoVenda_ValorLiquido,2) valorPedido,
                                                                    cf.tbCaixaFormas_Descricao forma, round(cm.tbCaixaMovimento_valor,2) valor
                                                            from tbpedidovenda pv 
                                                            inner join tbpedidovendacaixa pvc on pv.tbPedidoVenda_id = pvc.tbPedidoVenda_id
                                                            inner join tbcaixamovimento cm on pvc.tbCaixaMovimento_id = cm.tbCaixaMovimento_id
                                                            inner join tbcaixaformas cf on cm.tbCaixaFormas_id = cf.tbCaixaFormas_id
                                                            inner join tbusuarios u on pv.tbUsuarios_id = u.tbusuarios_id
                                                            inner join tbclientes c on pv.tbClientes_CPFCNPJ = c.tbClientes_CPFCNPJ
                                                            inner join tbnotafiscal nf on pv.tbNotaFiscal_id = nf.tbNotaFiscal_id
                                                            where pv.tbPedidoVenda_Recebido = 1 and pv.tbfiliais_id = {0} and
                                                                    nf.tbNotaFiscal_NotaFiscal = @NotaFiscal
                                                                    and nf.tbFiliais_id = {0}", idFilial), stBanco, new SqlParameter("@NotaFiscal", stNotaFiscal));
            }

            // A search with all four keys empty keeps the empty DataTable created at the start and
            // ends here with null, the same as a search with no matches.
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the received orders of the branch whose payment movements belong to the cash
        /// closing iIDFechamento, one row per movement, under the same column aliases as
        /// ConsultaPedidoRecebido. Both ids are integers formatted into the SQL.
        /// </summary>
        public DataTable ConsultaTodosPedidosRecebidos(string stBanco, int idFilial, int iIDFechamento)
        {
            DataTable dt = fnBanco.execute(string.Format(@"select pv.tbPedidoVenda_id id, pv.tbPedidoVenda_Pedido pedido, Convert(varchar(10),pv.tbPedidoVenda_DTPedido,103) dtPedido, 
                                                                        u.tbUsuarios_Nome nomeVendedor, c.tbClientes_Nome nomeCliente, round(pv.tbPedidoVenda_ValorLiquido,2) valorPedido,
                                                                        cf.tbCaixaFormas_Descricao forma, round(cm.tbCaixaMovimento_valor,2) valor
                                                                    from tbpedidovenda pv 
                                                                        inner join tbpedidovendacaixa pvc on pv.tbPedidoVenda_id = pvc.tbPedidoVenda_id
                                                                        inner join tbcaixamovimento cm on pvc.tbCaixaMovimento_id = cm.tbCaixaMovimento_id
                                                                        inner join tbcaixaformas cf on cm.tbCaixaFormas_id = cf.tbCaixaFormas_id
                                                                        inner join tbusuarios u on pv.tbUsuarios_id = u.tbusuarios_id
                                                                        inner join tbclientes c on pv.tbClientes_CPFCNPJ = c.tbClientes_CPFCNPJ
                                                                        inner join tbCaixaFechamento cfe on cfe.tbCaixaFechamento_id = cm.tbCaixaFechamento_id
                                                                    where pv.tbPedidoVenda_Recebido = 1 and pv.tbfiliais_id = {0} 
                                                                        and cfe.tbCaixaFechamento_id = {1}", idFilial, iIDFechamento), stBanco);
            // Returns null when the closing has no matching payment movement.
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lists an order's items with reference, description and quantity, one row per linked
        /// serial. An item with two serials gives two rows with the same quantity, and an item
        /// without a serial gives one row with a null serial. Unlike RetornaItensCupom, it does not
        /// filter by product group.
        /// </summary>
        public DataTable ConsultaItensPedido(string stBanco, int idPedido)
        {
            DataTable dt = new DataTable();

            dt = fnBanco.execute(string.Format(@"select pvi.tbEstoqueFicha_id idProduto, pvi.tbPedidoVendaItem_Item item, ef.tbEstoqueFicha_Referencia referencia, ef.tbEstoqueFicha_Descricao descricao,
                                                               es.tbEstoqueSeriais_Serial serial, pvi.tbPedidoVendaItem_Qtde qtde
                                                        from tbpedidovendaitem pvi
                                                        inner join tbestoqueficha ef on pvi.tbEstoqueFicha_id = ef.tbEstoqueFicha_id
                                                        left join tbpedidovendaseriais pvs on pvi.tbPedidoVenda_id = pvs.tbPedidoVenda_id
													                                                           and pvi.tbPedidoVendaItem_Item = pvs.tbPedidoVendaItem_Item
                                                        left join tbestoqueseriais es on pvs.tbEstoqueSeriais_id = es.tbEstoqueSeriais_id
                                                        where pvi.tbPedidoVenda_id = {0}", idPedido), stBanco);

            if (dt != null && dt.Rows.Count > 0)
            {
                return dt;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Reads one order's header. Null document ids and flags become 0, and missing invoice and
        /// receipt numbers become ''. ProcExcluiPedido uses the client document and branch from it
        /// for the points-reversal SMS.
        /// </summary>
        public DataTable ConsultaPedidoCabec(string stBanco, int idPedido)
        {
            DataTable dt = fnBanco.execute(string.Format(@"select  isnull(pv.tbNotaFiscal_id,0) as tbNotaFiscal_id,
		                                                                        isnull(pv.tbCupomFiscal_id, 0) as tbCupomFiscal_id,
                                                                                pv.tbPedidoVenda_Modalidade as tbPedidoVenda_Modalidade,
                                                                                pv.tbPedidoVenda_Pedido as tbPedidoVenda_Pedido,
                                                                                pv.tbclientes_cpfcnpj tbclientes_CpfCNPJ,
                                                                                pv.tbPedidoVenda_Frete tbpedidovenda_Frete,
                                                                                pv.tbPedidoVenda_DTPedido tbPedidoVenda_DTPedido,
                                                                                isnull(pv.tbPedidoVenda_Recebido, 0) tbPedidoVenda_Recebido,
                                                                                isnull(pv.tbPedidoVenda_IDPedidoDevolucao, 0) tbPedidoVenda_IDPedidoDevolucao,
                                                                                pv.tbfiliais_id as tbfiliais_id,
                                                                                isnull((select tbnotafiscal_notafiscal from tbnotafiscal where tbnotafiscal_id = pv.tbNotaFiscal_id), '') tbNotaFiscal_NotaFiscal,
                                                                                isnull((Select convert(varchar(10),tbCupomFiscal.tbCupomFiscal_NumeroCupom) from tbCupomFiscal where tbCupomFiscal.tbCupomFiscal_id=pv.tbCupomFiscal_id), '') tbCupomFiscal_NumeroCupom
                                                                        from tbpedidovenda pv where pv.tbPedidoVenda_id = {0}", idPedido), stBanco);

            // Returns null when no order has that id.
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the user has a tbUsuarioAutorizacoes row whose CancNF flag comes
        /// back as boolean true. No row, a false or null flag, or any exception during the query
        /// all give false. If the user has several rows, only the first is read.
        /// </summary>
        public bool PermiteCancelarNF(string stBanco, int idUsuario)
        {
            try
            {
                DataTable dt = fnBanco.execute(string.Format("select isnull(u.tbUsuariosAutorizacoes_CancNF,0) from tbUsuarioAutorizacoes u where u.tbUsuarios_id = {0}", idUsuario), stBanco);

                // Equals(true) compares the boxed column value, so the test holds only when the
                // provider returns a bool, as it does for a bit column.
                if (dt != null && dt.Rows.Count > 0 && dt.Rows[0][0].Equals(true))
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                // Any exception, such as an unreachable database, is swallowed and reported as no
                // permission.
                return false;
            }
        }

        /// <summary>
        /// Returns the term in days and the installment count of the order's financial plan,
        /// defaulting nulls to 30 and 1. An order without a matching plan row yields no row, so the
        /// method returns null.
        /// </summary>
        public DataTable ConsultaFinanceiraPedido(string stBanco, int idPedido)
        {
            DataTable dt = fnBanco.execute(string.Format(@"Select isnull(tbFinanceirasPlanos.tbFinanceirasPlanos_Prazo,30) prazo,
                                                                               isnull(tbFinanceirasPlanos.tbFinanceirasPlanos_QtdeParcelas,1) parcelas
                                                                        from   tbPedidoVenda
                                                                               inner join tbFinanceirasPlanos on tbFinanceirasPlanos.tbFinanceirasPlanos_id=tbPedidoVenda.tbFinanceirasPlanos_id
                                                                        where  tbPedidoVenda.tbPedidoVenda_id={0}", idPedido), stBanco);

            if (dt != null && dt.Rows.Count > 0)
            {
                return dt;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the rows of the FN_FL_CupomFiscalZ table function for the order, or null when it
        /// produces none; the function defines which columns come back.
        /// </summary>
        public DataTable CupomFiscalZ(string stBanco, int idPedido)
        {
            DataTable dt = fnBanco.execute(string.Format(@"select * from FN_FL_CupomFiscalZ({0})", idPedido), stBanco);

            if (dt != null && dt.Rows.Count > 0)
            {
                return dt;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes an order through SP_FL_ExcluiPedido and cancels any trade-in voucher inside a
        /// transaction. After that it notifies the operator integration and sends a points-reversal
        /// SMS when points were earned. The returned stErro is "00" on success and "01" on
        /// failure.
        /// </summary>
        public RetornoErro ProcExcluiPedido(string stBanco, int idPedido, int idUsuario)
        {
            // Every path below sets both stErro and stMensagemRetorno before the method returns.
            RetornoErro Retorno = new RetornoErro();

            ProgramaFidelidadeBrisania PF = new ProgramaFidelidadeBrisania();
            // The order's points data is read before SP_FL_ExcluiPedido runs. The SMS step after
            // the commit uses this earlier result and sends nothing when it is null or empty.
            DataTable dtWS = PF.ConsultaPedidoPontos(stBanco, Convert.ToString(idPedido));

            PedidoVenda_ADO PV = new PedidoVenda_ADO();
            // The header supplies the client document and branch for the SMS step. If the order is
            // not found, the header is null, and the exception this causes in that step is
            // swallowed by the step's own catch.
            DataTable dtCab = PV.ConsultaPedidoCabec(stBanco, idPedido);

            // The deletion and the voucher cancellation run on this connection inside one
            // transaction; notifications happen only after the commit.
            using (SqlConnection conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                conn.Open();
                SqlTransaction tran = conn.BeginTransaction();

                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The procedure receives the order as @idVenda and the user as
                        // @tbUsuarios_id.
                        cmd.CommandText = "SP_FL_ExcluiPedido";
                        cmd.Parameters.Add(new SqlParameter("@idVenda", idPedido));
                        cmd.Parameters.Add(new SqlParameter("@tbUsuarios_id", idUsuario));
                        // Both outputs are declared as 200-character varchar; the procedure fills
                        // @Erro with a code and @Msg with its text.
                        cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 200)).Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(new SqlParameter("@Msg", SqlDbType.VarChar, 200)).Direction = ParameterDirection.Output;

                        // A SqlException from the procedure lands in the outer catch, which
                        // reports its message and rolls back.
                        cmd.ExecuteNonQuery();

                        // An @Erro equal to "00" is mapped to stErro "01": @Msg becomes the
                        // returned text and the transaction is rolled back. Any other @Erro value
                        // continues to the voucher step and the commit.
                        if (cmd.Parameters["@Erro"].Value.Equals("00"))
                        {
                            Retorno.stErro = "01";
                            Retorno.stMensagemRetorno = cmd.Parameters["@Msg"].Value.ToString();
                            tran.Rollback();
                        }
                        else
                        {
                            // Trade-in voucher cancellation runs before the commit, using the same
                            // connection and transaction. A non-empty message rolls back the
                            // deletion and is returned as the error text.
                            TrocaFone _tf = new TrocaFone();
                            // The text returned by CancelaVoucherTrocaFone goes straight into
                            // stMensagemRetorno; on success it is replaced below by the fixed
                            // success message.
                            Retorno.stMensagemRetorno = _tf.CancelaVoucherTrocaFone(stBanco, idPedido.ToString(), conn, tran, true);

                            // Returning here skips conn.Close, but leaving the using block still
                            // disposes and closes the connection.
                            if (!Retorno.stMensagemRetorno.Equals(string.Empty))
                            {
                                Retorno.stErro = "01";
                                tran.Rollback();
                                return Retorno;
                            }

                            // Because the commit comes first, the deletion stays in place even if
                            // the integration call or the SMS step fails afterwards; both run
                            // outside the transaction.
                            tran.Commit();
                            Retorno.stErro = "00";
                            Retorno.stMensagemRetorno = "Operação executada com sucesso!";

                            // The cancellation is reported to the operator integration, with
                            // status "CANCELADO", only when SetupSistema.ConsultaOperadora returns
                            // the operator literal tested here.
                            if (SetupSistema.ConsultaOperadora(stBanco) == "TIM")
                            {
                                IntegracaoApiLordeRia _T = new IntegracaoApiLordeRia();
                                _T.EnviaStatusPagamento(stBanco, idPedido, idUsuario, "CANCELADO");
                            }

                            // Failures while sending the points-reversal SMS are caught and
                            // ignored, so they never change the result already set above.
                            try
                            {
                                // Continues only when the order had a points record.
                                if (dtWS != null && dtWS.Rows.Count > 0)
                                {
                                    // Without a points-program setup row, nothing is sent.
                                    DataTable dtSetup = PF.ConsultaSetup(stBanco);

                                    if (dtSetup != null && dtSetup.Rows.Count > 0)
                                    {
                                        Clientes_ADO _CC = new Clientes_ADO();
                                        // The client is looked up by the document stored in the
                                        // order header.
                                        Cliente cl = _CC.ConsultaCliente(stBanco, dtCab.Rows[0]["tbclientes_CpfCNPJ"].ToString());

                                        // The mobile number is stripped of '-', '(', ')' and
                                        // spaces and must then be exactly 11 characters long. A
                                        // number written as (xx) xxxxx-xxxx qualifies; one without
                                        // an area code does not.
                                        if (cl.Celular.Replace("-", "").Replace("(", "").Replace(")", "").Replace(" ", "").Length == 11)
                                        {
                                            Zenvia zenvia = new Zenvia();

                                            // A reversal is sent only when the SMS log table
                                            // already holds an 'ACUMULO PONTOS' message for this
                                            // order.
                                            DataTable dtZenvia = fnBanco.execute(string.Format("select * from integracoes.tbLogSMSZenvia where tbpedidovenda_id = {0} and tbLogSMSZenvia_TipoSMS = 'ACUMULO PONTOS'", idPedido), stBanco);

                                            if (dtZenvia != null && dtZenvia.Rows.Count > 0)
                                            {
                                                // A blank reversal text in the setup row switches
                                                // the reversal SMS off.
                                                if (dtSetup.Rows[0]["tbSetupProgramaFidelidade_SMSEstornoPontos"].ToString().Trim() != "")
                                                {
                                                    // The cleaned number, the branch from the header and
                                                    // the earlier points result are passed with message
                                                    // type "ESTORNO PONTOS".
                                                    zenvia.EnviaSMS(stBanco, idPedido.ToString(), dtWS, dtCab.Rows[0]["tbfiliais_id"].ToString(), cl.Celular.Replace("-", "")
                                                                                                                                                       .Replace("(", "")
                                                                                                                                                       .Replace(")", "")
                                                                                                                                                       .Replace(" ", ""), "ESTORNO PONTOS");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Nao processa o envio de mensagem, nao para o retorno.
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Errors from the procedure, the voucher step or the operator call all end
                    // here as stErro "01" with the exception text.
                    Retorno.stErro = "01";
                    Retorno.stMensagemRetorno = ex.Message;
                    // SqlTransaction.Connection becomes null once the transaction has been
                    // committed or rolled back, so this guard skips a second rollback when the
                    // exception came after the commit.
                    if (tran.Connection != null)
                        tran.Rollback();
                }

                conn.Close();
            }

            return Retorno;
        }

        /// <summary>
        /// Finds orders by receipt number within the branch, ignoring cancelled receipts. An empty
        /// number instead lists the ten most recent non-cancelled receipts of the branch, newest
        /// receipt id first. The returned tbCupomFiscal_NumeroCupom also has its dots removed.
        /// </summary>
        public DataTable ConsultaPedidosPorCupom(string stBanco, string stCupomFiscal, int idFilial, int idECF)
        {
            // Dots are removed from stored numbers before converting them to int, so a stored
            // '000.123' matches the argument '123'. The comparison with the string @CupomFiscal
            // then uses integer semantics, so leading zeros in the argument do not matter, while a
            // non-numeric argument makes the conversion fail with a SqlException. A null argument
            // becomes '' in ExecutaConsulta and selects the recent-list branch.
            DataTable dt = ExecutaConsulta(string.Format(@"if (@CupomFiscal <> '')
                                                                            select tbpedidovenda.tbpedidovenda_id, tbpedidovenda_pedido, tbpedidovenda.tbclientes_cpfcnpj, tbclientes_nome, tbPedidoVenda_ValorPedido,
                                                                                    replace(tbCupomFiscal_NumeroCupom, '.', '') tbCupomFiscal_NumeroCupom 
                                                                            from tbcupomfiscal inner join tbpedidovenda on tbcupomfiscal.tbpedidovenda_id = tbpedidovenda.tbpedidovenda_id
                                                                            inner join tbclientes on tbpedidovenda.tbclientes_cpfcnpj = tbclientes.tbclientes_cpfcnpj
                                                                            where Convert(int,replace(tbCupomFiscal_NumeroCupom, '.', '')) = @CupomFiscal and isnull(tbCupomFiscal_Cancelado, 0) = 0 
                                                                            and tbCupomFiscal.tbFiliais_id = {0}-- and tbSetupECF_id = {1}
                                                                        else
                                                                            select top 10 tbpedidovenda.tbpedidovenda_id, tbpedidovenda_pedido, tbpedidovenda.tbclientes_cpfcnpj, tbclientes_nome, tbPedidoVenda_ValorPedido,
                                                                                          replace(tbCupomFiscal_NumeroCupom, '.', '') tbCupomFiscal_NumeroCupom 
                                                                            from tbcupomfiscal inner join tbpedidovenda on tbcupomfiscal.tbpedidovenda_id = tbpedidovenda.tbpedidovenda_id
                                                                            inner join tbclientes on tbpedidovenda.tbclientes_cpfcnpj = tbclientes.tbclientes_cpfcnpj
                                                                            where isnull(tbCupomFiscal_Cancelado, 0) = 0 and tbcupomfiscal.tbFiliais_id = {0} -- and tbSetupECF_id = {1}
                                                                            order by tbcupomfiscal.tbcupomfiscal_id desc", idFilial, idECF), stBanco, new SqlParameter("@CupomFiscal", stCupomFiscal));

            // Returns null when no receipt matches, or when the branch has no non-cancelled
            // receipt.
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Variant of ConsultaPedidosPorCupom covering several document kinds. The type 'CF'
        /// searches receipts exactly as that method does. Any other value searches issued invoices
        /// (status 'E') of model 65 for 'NFCe' or model 59 for 'CFe'. A type matching none of these
        /// three returns no rows, so the method returns null. Both branches return the same
        /// aliases: idPedido, numPedido, cpf, nome, valor and documento.
        /// </summary>
        public DataTable ConsultaPedidosPorCupom2(string stBanco, string stCupomFiscal, int idFilial, string stTipoDocumento)
        {
            // Invoice numbers are compared after removing 'CFe-' and 'NFc-' from both sides, so
            // the argument '123' finds a stored 'NFc-123', and 'CFe-123' finds a stored '123'.
            // Without a number, the invoice list keeps the ten newest by order id, while the
            // receipt list uses receipt id.
            DataTable dt = ExecutaConsulta(string.Format(@"if (@TipoDocumento = 'CF')
                                                                        begin
                                                                            if (@CupomFiscal <> '')
                                                                                select tbpedidovenda.tbpedidovenda_id idPedido, tbpedidovenda_pedido numPedido, 
        		                                                                        tbpedidovenda.tbclientes_cpfcnpj cpf, tbclientes_nome nome, tbPedidoVenda_ValorPedido valor,
                                                                                        replace(tbCupomFiscal_NumeroCupom, '.', '') documento 
                                                                                from tbcupomfiscal inner join tbpedidovenda on tbcupomfiscal.tbpedidovenda_id = tbpedidovenda.tbpedidovenda_id
                                                                                inner join tbclientes on tbpedidovenda.tbclientes_cpfcnpj = tbclientes.tbclientes_cpfcnpj
                                                                                where Convert(int,replace(tbCupomFiscal_NumeroCupom, '.', '')) = @CupomFiscal and isnull(tbCupomFiscal_Cancelado, 0) = 0 
                                                                                and tbCupomFiscal.tbFiliais_id = {0}
                                                                            else
                                                                                select top 10 tbpedidovenda.tbpedidovenda_id idPedido, tbpedidovenda_pedido numPedido, 
        		                                                                        tbpedidovenda.tbclientes_cpfcnpj cpf, tbclientes_nome nome, tbPedidoVenda_ValorPedido valor,
                                                                                                replace(tbCupomFiscal_NumeroCupom, '.', '') documento 
                                                                                from tbcupomfiscal inner join tbpedidovenda on tbcupomfiscal.tbpedidovenda_id = tbpedidovenda.tbpedidovenda_id
                                                                                inner join tbclientes on tbpedidovenda.tbclientes_cpfcnpj = tbclientes.tbclientes_cpfcnpj
                                                                                where isnull(tbCupomFiscal_Cancelado, 0) = 0 and tbcupomfiscal.tbFiliais_id = {0}
                                                                                order by tbcupomfiscal.tbcupomfiscal_id desc
                                                                        end else
                                                                        begin
                                                                            if (@CupomFiscal <> '')
                                                                                select tbpedidovenda.tbpedidovenda_id idPedido, tbpedidovenda_pedido numPedido, 
                                                                                        tbpedidovenda.tbclientes_cpfcnpj cpf, tbclientes_nome nome, tbPedidoVenda_ValorPedido valor,
                                                                                        tbnotafiscal_notafiscal documento
                                                                                from tbnotafiscal inner join tbpedidovenda on tbnotafiscal.tbnotafiscal_id = tbpedidovenda.tbnotafiscal_id
                                                                                inner join tbclientes on tbpedidovenda.tbclientes_cpfcnpj = tbclientes.tbclientes_cpfcnpj
                                                                                where replace(replace(tbnotafiscal_notafiscal, 'CFe-', ''), 'NFc-', '') = replace(replace(@CupomFiscal, 'CFe-', ''), 'NFc-', '')
                                                                                and ((@TipoDocumento = 'NFCe' and tbnotafiscal_modelo = '65') or (@TipoDocumento = 'CFe' and tbnotafiscal_modelo = '59'))
                                                                                and tbnotafiscal_status = 'E' and tbnotafiscal.tbfiliais_id = {0}
                                                                            else
                                                                                select top 10 tbpedidovenda.tbpedidovenda_id idPedido, tbpedidovenda_pedido numPedido, 
                                                                                        tbpedidovenda.tbclientes_cpfcnpj cpf, tbclientes_nome nome, tbPedidoVenda_ValorPedido valor,
                                                                                        tbnotafiscal_notafiscal documento
                                                                                from tbnotafiscal inner join tbpedidovenda on tbnotafiscal.tbnotafiscal_id = tbpedidovenda.tbnotafiscal_id
                                                                                inner join tbclientes on tbpedidovenda.tbclientes_cpfcnpj = tbclientes.tbclientes_cpfcnpj
                                                                                where ((@TipoDocumento = 'NFCe' and tbnotafiscal_modelo = '65') or (@TipoDocumento = 'CFe' and tbnotafiscal_modelo = '59'))
                                                                                and tbnotafiscal_status = 'E' and tbnotafiscal.tbfiliais_id = {0}
                                                                                order by tbpedidovenda_id desc
                                                                        end", idFilial), stBanco,
                                                                        new SqlParameter("@CupomFiscal", stCupomFiscal),
                                                                        new SqlParameter("@TipoDocumento", stTipoDocumento));

            // Returns null when nothing matches the chosen document kind.
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt;
            }
            else
            {
                return null;
            }
        }

        public string RetornaTextoGarantia(string stBanco, int idPedido)
        {
            string stTexto = string.Empty;

            return stTexto;
        }

        /// <summary>
        /// Returns the id of a warehouse flagged for sales (tbestoquearmazem_vendas = 1), or 0 when
        /// none is flagged. If several are flagged, the query has no ORDER BY, so which one comes
        /// first is not fixed.
        /// </summary>
        public int RetornaArmazemVenda(string stBanco)
        {
            DataTable dt = fnBanco.execute("select tbestoquearmazem_id from tbestoquearmazem where tbestoquearmazem_vendas = 1", stBanco);

            if (dt != null && dt.Rows.Count > 0)
            {
                return Convert.ToInt32(dt.Rows[0][0]);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Finds the invoice whose additional-data field is exactly 'IDPV-' followed by the given
        /// id: "42" matches only 'IDPV-42', not text with anything around it. Returns the first
        /// matching invoice number, or string.Empty.
        /// </summary>
        public string RetornaNumeroNFD1Homolog(string stBanco, string stIdPedido)
        {
            DataTable dt = ExecutaConsulta("select tbnotafiscal_notafiscal from tbnotafiscal where tbNotaFiscal_DadosAdicionais = 'IDPV-'+@idPedido", stBanco, new SqlParameter("@idPedido", stIdPedido));

            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0]["tbnotafiscal_notafiscal"].ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the id of the first order linked to the invoice id, as text, or string.Empty.
        /// This overload opens its own connection, so it runs outside any transaction the caller
        /// holds.
        /// </summary>
        public string ConsultaPedidoNF(string stBanco, string stIDNF)
        {
            DataTable dt = ExecutaConsulta("select tbpedidovenda_id from tbpedidovenda where tbnotafiscal_id = @idNF", stBanco, new SqlParameter("@idNF", stIDNF));

            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0][0].ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The same lookup inside the caller's connection and transaction, so it also sees rows
        /// that transaction has written but not yet committed.
        /// </summary>
        public string ConsultaPedidoNF(SqlConnection Conn, SqlTransaction Tran, string stIDNF)
        {
            DataTable dt = ExecutaConsulta("select tbpedidovenda_id from tbpedidovenda where tbnotafiscal_id = @idNF", Conn, Tran, new SqlParameter("@idNF", stIDNF));

            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0][0].ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Decides whether a card (TEF) sale can still be cancelled today. Returns an empty string
        /// when it can; otherwise it returns the message to show: payment not found today, closing
        /// not dated today, order already returned, or order with a guarantee. The inputs go
        /// through SqlParameter; only lPedido is formatted into the guarantee query, as a number.
        /// </summary>
        public string ValidaPedidoTefHoje(string stBanco, string stFilial, string stNSU, string stControle)
        {
            // A movement matches when its NSUTEF or NSUSitef value ends with stNSU, or when the
            // stored and given control codes are both non-empty and equal; NSU '123' matches a
            // stored '000123'. The closing must belong to stFilial and be dated today on the
            // database clock, and the newest closing wins. An empty stNSU turns both LIKE patterns
            // into '%', which matches any non-null NSU among today's TEF payments in the branch.
            DataTable dt = ExecutaConsulta(@"select top 1 
                                                                    tbCaixaFechamento_Data, 
                                                                    isnull(pd.tbPedidoDevolucao_id, ''),
                                                                    pv.tbPedidoVenda_id
                                                                    from   tbCaixaCCredito WITH (NOLOCK)
                                                                    inner join tbcaixamovimento on tbcaixamovimento.tbcaixamovimento_id = tbcaixaccredito.tbcaixamovimento_id
																	and tbcaixamovimento.tbcaixamovimento_tef = 1
                                                                    inner join tbcaixafechamento on tbcaixamovimento.tbcaixafechamento_id = tbcaixafechamento.tbCaixaFechamento_id
                                                                    inner join tbpedidovendacaixa pvc on pvc.tbcaixamovimento_id = tbcaixamovimento.tbcaixamovimento_id 
                                                                    inner join tbpedidovenda pv on pv.tbpedidovenda_id = pvc.tbpedidovenda_id
                                                                    left join tbpedidodevolucao pd on pd.tbpedidovenda_id = pv.tbpedidovenda_id
                                                                    where  (tbCaixaCCredito.tbCaixaCCredito_NSUTEF like '%' + @NSU or 
                                                                            tbCaixaCCredito.tbCaixaCCredito_NSUSitef like '%' + @NSU or 
                                                                                (isnull(tbCaixaCCredito_ControleTEF, '') <> '' and @Controle <> '' and tbCaixaCCredito_ControleTEF = @Controle)
                                                                            )
                                                                           and tbcaixafechamento.tbFiliais_id = @Filial
                                                                           and dbo.sodata(tbcaixafechamento_data) = dbo.sodata(getdate())
                                                                    order by tbCaixaFechamento_Data desc", stBanco,
                                                                    new SqlParameter("@NSU", stNSU),
                                                                    new SqlParameter("@Filial", stFilial),
                                                                    new SqlParameter("@Controle", stControle));

            DateTime dtData;
            string stDevolvido;
            long lPedido;

            if (dt != null && dt.Rows.Count > 0)
            {
                // The closing date is the first column; only its date part is compared.
                dtData = Convert.ToDateTime(dt.Rows[0][0].ToString());
                dtData = dtData.Date;

                // The SQL already limits rows to today by the database clock. This repeats the
                // test with the application server's clock, so a difference between the two clocks
                // around midnight can still reject the sale.
                if (!dtData.Equals(DateTime.Now.Date))
                {
                    return "Este pedido de venda não foi lançado hoje, portanto não pode ser cancelado!";
                }
                // isnull(tbPedidoDevolucao_id, '') keeps the bigint type, so the '' converts to 0;
                // "0" therefore means no return exists, and any other value blocks the
                // cancellation.
                if (!(string.IsNullOrEmpty(dt.Rows[0][1].ToString())) && !dt.Rows[0][1].ToString().Equals("0"))
                {
                    return "Este pedido de venda já foi devolvido, portanto não pode ser cancelado!";
                }

                // The third column is the order id, used for the guarantee check.
                lPedido = Convert.ToInt64(dt.Rows[0][2]);

                // Any guarantee row for the order blocks the cancellation here.
                DataTable dtGarantia = fnBanco.execute(string.Format(@"select top 1 *
                                                                            from tbPedidoVendaGarantia with (nolock)
                                                                            where tbPedidoVenda_Id = {0}", lPedido), stBanco);

                if (dtGarantia != null && dtGarantia.Rows.Count > 0)
                {
                    return "Não foi possível cancelar a venda. Para cancelar pedido com garantia acesse o módulo Loja > Troca e Devolução";
                }

                return string.Empty;
            }
            else
            {
                // Also the result for an NSU that exists only on another day or at another branch.
                return "Pedido de venda não encontrado na data de hoje!";
            }
        }

        /// <summary>
        /// True when the order has at least one item whose product group has type 'AP'; stIdPedido
        /// arrives as a parameter, and SQL Server converts it when comparing it with the numeric
        /// column.
        /// </summary>
        public bool VerificaExisteItemAPPedido(string stBanco, string stIdPedido)
        {
            DataTable dt = ExecutaConsulta(@"select top 1 ISNULL(i.tbPedidoVenda_id,0) idPedido
                                                                  from tbPedidoVendaItem i
                                                                  join tbEstoqueFicha f on f.tbEstoqueFicha_id = i.tbEstoqueFicha_id
                                                                  join tbEstoqueGrupo g on g.tbEstoqueGrupo_id = f.tbEstoqueGrupo_id
                                                                  where i.tbPedidoVenda_id = @idPedido
	                                                                  and g.tbEstoqueGrupo_Tipo='AP'", stBanco, new SqlParameter("@idPedido", stIdPedido));

            if (dt != null && dt.Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the message built in SQL for an unapproved restriction of the order in
        /// vendas.tbPedidoVendaRestricao, one with no approving user; string.Empty means none is
        /// pending. Only one restriction is reported even when several are pending, and which one
        /// is not fixed, because the query has no ORDER BY.
        /// </summary>
        public string PedidoPendenteAprovacao(string stBanco, long idPedido)
        {
            DataTable dt = fnBanco.execute(string.Format(@"select 'Esta venda está pendente de aprovação do gerente e não pode ser recebida. Origem: ' + tbPedidoVendaRestricao_Origem + ' | Descrição: ' + tbPedidoVendaRestricao_Descricao as [Descricao] from vendas.tbPedidoVendaRestricao where tbPedidoVenda_Id = {0} and tbPedidoVendaRestricao_UsuarioAprovacao is null", idPedido.ToString()), stBanco);

            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0]["Descricao"].ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the guarantee rows of the order whose item's product maps to a guarantee with
        /// one of the listed TipoForm codes, together with that TipoForm. Unlike the other queries,
        /// it hands back fnBanco.execute's result as it is, without turning an empty table into
        /// null. A product listed in several guarantee tables yields one row per match.
        /// </summary>
        public DataTable PedidoVendaGarantiaGenerali(string stBanco, long idPedido)
        {
            return fnBanco.execute(string.Format(@"select pvg.*, g.tbGarantias_TipoForm from tbpedidovendaitem pvi
                                            join tbgarantiastabela gt on pvi.tbEstoqueFicha_id = gt.tbEstoqueFicha_id
                                            join tbgarantias g on gt.tbGarantias_id = g.tbGarantias_id
                                            join tbpedidovendagarantia pvg on pvi.tbpedidovenda_id = pvg.tbpedidovenda_id and pvi.tbpedidovendaitem_item = pvg.tbpedidovendaitem_item
                                            where pvi.tbPedidoVenda_id = {0}
                                                and g.tbGarantias_TipoForm in (12,15,17,18,19,20,21,22,25)", idPedido), stBanco);
        }

        /// <summary>
        /// True when any item of the order maps to a guarantee that is received through the website
        /// (RecebimentoWebSite = 1) and has TipoForm 12 or 15.
        /// </summary>
        public bool RecebimentoGeneraliWebSite(string stBanco, long idPedido)
        {
            DataTable dt = fnBanco.execute(string.Format(@"select pvi.* from tbpedidovendaitem pvi
                                            join tbgarantiastabela gt on pvi.tbEstoqueFicha_id = gt.tbEstoqueFicha_id
                                            join tbgarantias g on gt.tbGarantias_id = g.tbGarantias_id
                                            where pvi.tbPedidoVenda_id = {0} and isnull(g.tbGarantias_RecebimentoWebSite,0) = 1
                                            and g.tbGarantias_TipoForm in (12,15)", idPedido), stBanco);
            if (dt != null && dt.Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// True when the order has any guarantee row, whatever the guarantee type.
        /// </summary>
        public bool RecebimentoPedidoGarantia(string stBanco, long idPedido)
        {
            DataTable dt = fnBanco.execute(string.Format(@"select * from tbpedidovendagarantia where tbPedidoVenda_id = {0}", idPedido), stBanco);

            if (dt != null && dt.Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// For an order carrying a device guarantee, checks that the sale of the covered device has
        /// its fiscal document, and records that document's number on the guarantee. Only the first
        /// guarantee row is used. The result is string.Empty when the order has no guarantee, when
        /// no matching sale exists, or when the check passes; otherwise it is a message for the
        /// operator.
        /// </summary>
        public string ValidaPedidoAparelhoGarantia(string stBanco, int idPedido)
        {
            string stRetorno = "";

            // The serial and client document are read from the order's guarantee rows, joined
            // through the item's product to its guarantee definition.
            DataTable dtDadosGarantia = fnBanco.execute(string.Format(@"select
	                                                                   pvg.tbPedidoVendaGarantia_Serie Serial,
                                                                       pv.tbClientes_CPFCNPJ CPF,
                                                                       g.tbGarantias_TipoForm TipoForm,
                                                                       g.tbGarantias_RecebimentoWebSite RecebeWebSite
                                                                   from tbPedidoVendaGarantia pvg
                                                                   join tbPedidoVenda pv on pv.tbPedidoVenda_id = pvg.tbPedidoVenda_id
                                                                   join tbPedidoVendaItem pvi on pvi.tbPedidoVenda_id = pvg.tbPedidoVenda_id
	                                                                   and pvi.tbPedidoVendaItem_Item = pvg.tbPedidoVendaItem_Item
                                                                   join tbGarantiasTabela gt on gt.tbEstoqueFicha_id = pvi.tbEstoqueFicha_id
                                                                   join tbGarantias g on g.tbGarantias_id = gt.tbGarantias_id
                                                                   where pvg.tbPedidoVenda_id = {0}", idPedido.ToString()), stBanco);

            // Without guarantee rows there is nothing to check.
            if (dtDadosGarantia == null || (dtDadosGarantia != null && dtDadosGarantia.Rows.Count == 0))
            {
                return string.Empty;
            }

            // Looks for a sale to the same client document that contains a stock serial equal to
            // the guarantee serial, skipping orders whose IDPedidoDevolucao is set. When several
            // sales match, the first row is used, since the query has no ORDER BY. The guarantee's
            // own order can itself be that sale.
            DataTable dt = ExecutaConsulta(@"select
	                                                                 pv.tbPedidoVenda_Recebido, pv.tbPedidoVenda_Pedido, isnull(pv.tbCupomFiscal_id,0) CupomFiscalId,
	                                                                 isnull(pv.tbNotaFiscal_id,0) NotaFiscalId, pv.tbPedidoVenda_Id
                                                                 from tbPedidoVenda pv
                                                                 join tbPedidoVendaSeriais ps on ps.tbPedidoVenda_id = pv.tbPedidoVenda_id
                                                                 join tbEstoqueSeriais es on es.tbEstoqueSeriais_id = ps.tbEstoqueSeriais_id
                                                                 where pv.tbPedidoVenda_IDPedidoDevolucao is null
	                                                                 and pv.tbClientes_CPFCNPJ=@CPF
	                                                                 and es.tbEstoqueSeriais_Serial=@Serial", stBanco,
                                                                    new SqlParameter("@CPF", dtDadosGarantia.Rows[0]["CPF"].ToString()),
                                                                    new SqlParameter("@Serial", dtDadosGarantia.Rows[0]["Serial"].ToString()));

            if (dt != null && dt.Rows.Count > 0)
            {
                // For a received sale with a receipt, the receipt number is copied to the
                // guarantee. A receipt id with no matching row produces a support message naming
                // that id and the order number.
                if (bool.Parse(dt.Rows[0]["tbPedidoVenda_Recebido"].ToString()) && int.Parse(dt.Rows[0]["CupomFiscalId"].ToString()) != 0)
                {
                    DataTable dtCupom = fnBanco.execute(string.Format(@"select
	                                                                                   tbCupomFiscal_id, tbCupomFiscal_NumeroCupom
                                                                              from tbCupomFiscal
                                                                              where tbCupomFiscal_id={0}",
                                                                              dt.Rows[0]["CupomFiscalId"].ToString()), stBanco);

                    if (dtCupom != null && dtCupom.Rows.Count != 0)
                    {
                        AtualizaDocumentoFiscalGarantia(stBanco, idPedido, dtCupom.Rows[0]["tbCupomFiscal_NumeroCupom"].ToString());
                    }
                    else
                    {
                        stRetorno = string.Format("Não localizado o Cupom Fiscal de registro {0} vinculado ao pedido de venda {1}. Entre em contato com o suporte.",
                                                  dt.Rows[0]["CupomFiscalId"].ToString(), dt.Rows[0]["tbPedidoVenda_Pedido"].ToString());
                    }
                }
                else if (bool.Parse(dt.Rows[0]["tbPedidoVenda_Recebido"].ToString()) && int.Parse(dt.Rows[0]["NotaFiscalId"].ToString()) != 0)
                {
                    // For a received sale with an invoice, the newest output invoice (Saida = 1)
                    // to that client containing the serial, in status 'E' or 'S', is used; the
                    // search goes by client and serial, not by NotaFiscalId. Status 'S' fails the
                    // check with a message to issue the invoice, and status 'E' copies its number
                    // to the guarantee.
                    DataTable dtNf = ExecutaConsulta(@"select top 1
	                                                                     nf.tbNotaFiscal_id, nf.tbNotaFiscal_Status, nf.tbNotaFiscal_NotaFiscal
                                                                     from tbNotaFiscal nf
                                                                     join tbNotaFiscalCliente nfc on nfc.tbNotaFiscal_id = nf.tbNotaFiscal_id
                                                                     join tbNotaFiscalItemSerial nfis on nfis.tbNotaFiscal_id = nf.tbNotaFiscal_id
                                                                     join tbEstoqueSeriais es on es.tbEstoqueSeriais_id = nfis.tbEstoqueSeriais_id
                                                                     where nf.tbNotaFiscal_Saida = 1
	                                                                     and nfc.tbClientes_CPFCNPJ = @CPF
	                                                                     and es.tbEstoqueSeriais_Serial = @Serial
                                                                         and nf.tbNotaFiscal_Status in ('E','S') order by nf.tbNotaFiscal_DTDigitacao desc", stBanco,
                                                                     new SqlParameter("@CPF", dtDadosGarantia.Rows[0]["CPF"].ToString()),
                                                                     new SqlParameter("@Serial", dtDadosGarantia.Rows[0]["Serial"].ToString()));

                    if (dtNf != null && dtNf.Rows.Count != 0)
                    {
                        if (dtNf.Rows[0]["tbNotaFiscal_Status"].ToString().Equals("S"))
                        {
                            stRetorno = string.Format("Necessária a emissão da Nota Fiscal referente ao pedido de venda {0}.", dt.Rows[0]["tbPedidoVenda_Pedido"].ToString());
                        }
                        else
                        {
                            AtualizaDocumentoFiscalGarantia(stBanco, idPedido, dtNf.Rows[0]["tbNotaFiscal_NotaFiscal"].ToString());
                        }
                    }
                    else
                    {
                        // When no invoice is found by client and serial, the support message names
                        // the stored NotaFiscalId.
                        stRetorno = string.Format("Não localizada a Nota Fiscal de registro {0} vinculado ao pedido de venda {1}. Entre em contato com o suporte.",
                                                  dt.Rows[0]["NotaFiscalId"].ToString(), dt.Rows[0]["tbPedidoVenda_Pedido"].ToString());
                    }
                }
                else
                {
                    // For a sale not yet received, or received without either document, the check
                    // fails only when that sale is a different order, which must be received
                    // first. If the sale is the guarantee's own order, the result stays empty.
                    if (!(dt.Rows[0]["tbPedidoVenda_Id"].ToString().Equals(idPedido.ToString())))
                    {
                        stRetorno = string.Format("Primeiro deve ser efetuado o recebimento do Pedido de Venda {0}.", dt.Rows[0]["tbPedidoVenda_Pedido"].ToString());
                    }
                }
            }
            else
            {
                return string.Empty;
            }

            return stRetorno;
        }

        /// <summary>
        /// Writes the document number into tbPedidoVendaGarantia_NFCompra on every guarantee row of
        /// the order, using its own connection and transaction, apart from any transaction the
        /// caller holds. Failures are rolled back and swallowed, so the method returns normally
        /// either way and callers cannot tell whether the update happened.
        /// </summary>
        private void AtualizaDocumentoFiscalGarantia(string stBanco, int idPedidoGaratiaPITZI, string stNumeroDocumento)
        {
            string stSQL = @"update tbPedidoVendaGarantia
                                   set tbPedidoVendaGarantia_NFCompra = @Documento                                                                                                                                  
                               where tbPedidoVenda_id = @idPedido";

            using (SqlConnection conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                conn.Open();
                SqlTransaction tran = conn.BeginTransaction();

                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = stSQL;
                        // The order id goes in as BigInt and the document number as a 30-character
                        // varchar.
                        cmd.Parameters.Add(new SqlParameter("@idPedido", SqlDbType.BigInt)).Value = idPedidoGaratiaPITZI;
                        cmd.Parameters.Add(new SqlParameter("@Documento", SqlDbType.VarChar, 30)).Value = stNumeroDocumento;
                        cmd.ExecuteNonQuery();
                    }

                    tran.Commit();
                    conn.Close();

                    return;
                }
                catch
                {
                    tran.Rollback();

                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// True when some return record names this order as its new order, through
        /// tbPedidoDevolucao_NovoPedido.
        /// </summary>
        public bool PedidoTroca(string stBanco, long idPedido)
        {
            DataTable dt = fnBanco.execute(string.Format("select * from tbPedidoDevolucao where tbPedidoDevolucao_NovoPedido = {0}", idPedido), stBanco);

            if (dt.Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Creates an order header through SP_FL_GravaPedidoVendaCabec on the caller's connection
        /// and transaction; it neither commits nor rolls back, leaving that to the caller. On
        /// success it sets idPedido to the new id and returns string.Empty. When the procedure
        /// reports an error, it sets idPedido to 0 and returns the procedure's message. Values are
        /// passed as strings for the procedure to convert.
        /// </summary>
        public string ProcGravaPedidoVendaCabec(SqlConnection Conn, SqlTransaction Tran, int idFilial, string Cliente_CNPJ, string Cliente_Nome, string Cliente_Fone, string Cliente_CEP,
                                                string Cliente_email, string Cliente_Endereco, string Cliente_Numero, string Cliente_Compl, string Cliente_Bairro, string Cliente_Cidade,
                                                string Cliente_UF, string Cliente_IE, string Cliente_FoneCom, string Cliente_Celular, string Cliente_Contato, string cliente_sexo,
                                                string cliente_DTNasc, string stIdVendedor, string stValor, string stDesconto, string stIdPlanoFinanceiro, string stModalidade, string stOBS,
                                                ref int idPedido, string Cliente_Observacao)
        {
            // Any capitalisation of CONSUMIDOR is normalised, and the name is replaced too, so
            // every casing is stored as upper-case CONSUMIDOR in both the document and the name.
            if (Cliente_CNPJ.ToUpper().Equals("CONSUMIDOR"))
            {
                Cliente_CNPJ = "CONSUMIDOR";
                Cliente_Nome = "CONSUMIDOR";
            }

            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = Conn;
                cmd.Transaction = Tran;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "SP_FL_GravaPedidoVendaCabec";

                cmd.Parameters.Add(new SqlParameter("@Filial", idFilial.ToString()));
                // @Pedido is always "0" here; the new id comes back through @result.
                cmd.Parameters.Add(new SqlParameter("@Pedido", "0"));
                cmd.Parameters.Add(new SqlParameter("@Cliente_CNPJ", Cliente_CNPJ));
                cmd.Parameters.Add(new SqlParameter("@Cliente_Nome", Cliente_Nome));
                cmd.Parameters.Add(new SqlParameter("@Cliente_Fone", Cliente_Fone));
                cmd.Parameters.Add(new SqlParameter("@Cliente_CEP", Cliente_CEP));
                cmd.Parameters.Add(new SqlParameter("@Cliente_email", Cliente_email));
                cmd.Parameters.Add(new SqlParameter("@Cliente_Endereco", Cliente_Endereco));
                cmd.Parameters.Add(new SqlParameter("@Cliente_Numero", Cliente_Numero));
                cmd.Parameters.Add(new SqlParameter("@Cliente_Compl", Cliente_Compl));
                cmd.Parameters.Add(new SqlParameter("@Cliente_Bairro", Cliente_Bairro));
                cmd.Parameters.Add(new SqlParameter("@Cliente_Cidade", Cliente_Cidade));
                cmd.Parameters.Add(new SqlParameter("@Cliente_UF", Cliente_UF));
                cmd.Parameters.Add(new SqlParameter("@Cliente_IE", Cliente_IE));
                cmd.Parameters.Add(new SqlParameter("@Cliente_FoneCom", Cliente_FoneCom));
                cmd.Parameters.Add(new SqlParameter("@Cliente_Celular", Cliente_Celular));
                cmd.Parameters.Add(new SqlParameter("@Cliente_Contato", Cliente_Contato));
                cmd.Parameters.Add(new SqlParameter("@cliente_sexo", cliente_sexo));
                cmd.Parameters.Add(new SqlParameter("@cliente_DTNasc", cliente_DTNasc));
                cmd.Parameters.Add(new SqlParameter("@Cliente_Observacao", Cliente_Observacao));

                // An empty seller id is sent as DBNull rather than as an empty string.
                if (stIdVendedor == "")
                {
                    cmd.Parameters.Add(new SqlParameter("@Vendedor", DBNull.Value));
                }
                else
                {
                    cmd.Parameters.Add(new SqlParameter("@Vendedor", stIdVendedor));
                }

                cmd.Parameters.Add(new SqlParameter("@Valor", stValor));
                cmd.Parameters.Add(new SqlParameter("@Desconto", stDesconto));

                // Likewise for the financial plan: an empty id means no plan and is sent as
                // DBNull.
                if (stIdPlanoFinanceiro == string.Empty)
                {
                    cmd.Parameters.Add(new SqlParameter("@PlanoFinanceiro", DBNull.Value));
                }
                else
                {
                    cmd.Parameters.Add(new SqlParameter("@PlanoFinanceiro", stIdPlanoFinanceiro));
                }

                cmd.Parameters.Add(new SqlParameter("@Modalidade", stModalidade));
                cmd.Parameters.Add(new SqlParameter("@result", SqlDbType.BigInt));
                cmd.Parameters.Add(new SqlParameter("@Obs", stOBS));
                // @Erro is an Int output whose initial value is the string "0"; only its value
                // after execution is read.
                cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.Int)).Value = "0";
                cmd.Parameters.Add(new SqlParameter("@Msg", SqlDbType.VarChar, 200)).Value = "";

                cmd.Parameters["@result"].Direction = ParameterDirection.Output;
                cmd.Parameters["@Erro"].Direction = ParameterDirection.Output;
                cmd.Parameters["@Msg"].Direction = ParameterDirection.Output;

                cmd.ExecuteNonQuery();

                // Any positive @Erro counts as an error; zero or negative values count as success,
                // and @result is read.
                if (Convert.ToInt32(cmd.Parameters["@Erro"].Value) > 0)
                {
                    idPedido = 0;
                    return cmd.Parameters["@Msg"].Value.ToString();
                }
                else
                {
                    // @result is bigint; Convert.ToInt32 needs the new id to fit in the Int32
                    // range.
                    idPedido = Convert.ToInt32(cmd.Parameters["@result"].Value);
                    return string.Empty;
                }
            }
        }

        public string ProcGravaPedidoVendaItens(SqlConnection Conn, SqlTransaction Tran, string stFilial, string stPedido, string stItem, string stReferencia, 
                                                string stQtde, string stValorUnit, string stDesconto, string stJuros, string stSerial)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = Conn;
                cmd.Transaction = Tran;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "SP_FL_GravaPedidoVenda01Itens";

                cmd.Parameters.Add(new SqlParameter("@Filial", stFilial));
                cmd.Parameters.Add(new SqlParameter("@Pedido", stPedido));
                cmd.Parameters.Add(new SqlParameter("@Tipo", "VENDA"));
                cmd.Parameters.Add(new SqlParameter("@Item", stItem));
                cmd.Parameters.Add(new SqlParameter("@Referencia", stReferencia));
                cmd.Parameters.Add(new SqlParameter("@Qtde", stQtde));
                cmd.Parameters.Add(new SqlParameter("@ValorUnit", stValorUnit));
                cmd.Parameters.Add(new SqlParameter("@Desconto", stDesconto));
                cmd.Parameters.Add(new SqlParameter("@Juros", stJuros));
                cmd.Parameters.Add(new SqlParameter("@Serial", stSerial));

                cmd.ExecuteNonQuery();
            }

            return string.Empty;
        }

        /// <summary>
        /// Creates a complete order from three DataTables in one transaction: client data from the
        /// first row of cliente, header values from the first row of cabec, and one item per row of
        /// itens. It writes the header, items, pre-sale code, points accrual, points redemption,
        /// promotional discounts and comanda link in that order, and commits or rolls back all of
        /// them together. Returns string.Empty on success; otherwise the procedure's message, a
        /// product-not-found message, or a formatted message containing the exception text.
        /// </summary>
        public string GeraPedidoAtivacao(string stNomeBanco, int idFilial, DataTable cabec, DataTable cliente, DataTable itens)
        {
            Clientes_ADO _CC = new Clientes_ADO();
            using (SqlConnection conn = new SqlConnection(Conexao.ConnectionString(stNomeBanco)))
            {
                conn.Open();
                SqlTransaction tran = conn.BeginTransaction();

                try
                {
                    // The columns cpf, rg, nome, cep, logradouro, numero, complemento, bairro,
                    // cidade, uf, email, telefone, celular, contato, sexo and nascimento must
                    // exist in cliente; a missing one throws, and the catch turns that into the
                    // generic failure message.
                    Cliente dCliente = new Cliente();
                    dCliente.CPFCNPJ = cliente.Rows[0]["cpf"].ToString();
                    dCliente.Rg = cliente.Rows[0]["rg"].ToString();
                    dCliente.Nome = cliente.Rows[0]["nome"].ToString();
                    // The CEP keeps only what remains after removing '-' and '.', so '01.234-567'
                    // becomes '01234567'.
                    dCliente.Cep = cliente.Rows[0]["cep"].ToString().Replace("-", string.Empty).Replace(".", string.Empty);
                    dCliente.Logradouro = cliente.Rows[0]["logradouro"].ToString();
                    dCliente.Numero = cliente.Rows[0]["numero"].ToString();
                    dCliente.Complemento = cliente.Rows[0]["complemento"].ToString();
                    dCliente.Bairro = cliente.Rows[0]["bairro"].ToString();
                    dCliente.Cidade = cliente.Rows[0]["cidade"].ToString();
                    dCliente.Uf = cliente.Rows[0]["uf"].ToString();
                    dCliente.Email = cliente.Rows[0]["email"].ToString();
                    dCliente.Fone = cliente.Rows[0]["telefone"].ToString();
                    dCliente.Celular = cliente.Rows[0]["celular"].ToString();
                    dCliente.Contato = cliente.Rows[0]["contato"].ToString();
                    // Only the first character of sexo is kept; an empty value makes Substring
                    // throw, and the whole order fails through the catch.
                    dCliente.Sexo = cliente.Rows[0]["sexo"].ToString().Substring(0, 1);
                    dCliente.Nascimento = cliente.Rows[0]["nascimento"].ToString();

                    // observacoes is optional; without that column the observation is empty.
                    if (cliente.Columns.Contains("observacoes"))
                        dCliente.Observacoes = cliente.Rows[0]["observacoes"].ToString();
                    else
                        dCliente.Observacoes = "";

                    string stResult = string.Empty;
                    int idPedido = 0;

                    // valorPedido is converted from Brazilian formatting: 'R$ 1.234,56' loses '.',
                    // has ',' replaced by '.', loses 'R$' and is trimmed, giving '1234.56'. The
                    // client's RG goes into the @Cliente_IE slot, the commercial phone is empty,
                    // discount and modality are "0", and the order observation is empty.
                    stResult = ProcGravaPedidoVendaCabec(conn, tran, idFilial, dCliente.CPFCNPJ, dCliente.Nome, dCliente.Fone, dCliente.Cep, dCliente.Email, 
                                                            dCliente.Logradouro, dCliente.Numero, dCliente.Complemento, dCliente.Bairro, dCliente.Cidade, dCliente.Uf, 
                                                            dCliente.Rg, string.Empty, dCliente.Celular, dCliente.Contato, dCliente.Sexo, dCliente.Nascimento, 
                                                            cabec.Rows[0]["idVendedor"].ToString(), 
                                                            cabec.Rows[0]["valorPedido"].ToString().Replace(".", string.Empty).Replace(",", ".").Replace("R$", string.Empty).Trim(), 
                                                            "0", cabec.Rows[0]["idFinanceiraPlano"].ToString(), "0", string.Empty, ref idPedido, dCliente.Observacoes);

                    // A procedure error rolls back and returns the procedure's message directly,
                    // without the generic prefix.
                    if (!stResult.Equals(string.Empty))
                    {
                        tran.Rollback();
                        conn.Close();
                        return stResult;
                    }

                    foreach (DataRow dr in itens.Rows)
                    {
                        Produtos_ADO _CProd = new Produtos_ADO();
                        // Product data is read inside the same transaction; a reference unknown at
                        // this branch aborts the whole order.
                        Produtos infoProduto = _CProd.RetornaDadosProduto(conn, tran, idFilial, dr["referencia"].ToString());

                        if (infoProduto == null)
                        {
                            tran.Rollback();
                            conn.Close();
                            return string.Format("Não foi possível carregar os dados do produto {0}. Entre em contato com o suporte!", dr["referencia"].ToString());
                        }

                        double doJurosProduto = 0;

                        // Interest is computed only when cabec has a non-empty plan id other than
                        // "0"; otherwise the item is written with 0 interest.
                        if (cabec.Columns.Contains("idFinanceiraPlano") && !cabec.Rows[0]["idFinanceiraPlano"].ToString().Equals(string.Empty) && 
                            !cabec.Rows[0]["idFinanceiraPlano"].ToString().Equals("0"))
                        {
                            // The interest base is this row's unit price times its quantity, both
                            // as doubles.
                            doJurosProduto = CalculaJurosFinanceira(conn, tran, Convert.ToInt32(cabec.Rows[0]["idFinanceiraPlano"].ToString()),
                                                                                    Convert.ToDouble(dr["valorUnitario"]) * Convert.ToDouble(dr["qtdeProduto"]),
                                                                                    infoProduto.st_IdProduto);
                        }

                        // Blank cells default to item "1", quantity "0" and discount "0". The unit
                        // price and discount use the same Brazilian-to-dot conversion as the order
                        // value ('1.234,56' becomes '1234.56'), while the interest double goes
                        // through ToString() in the current culture.
                        stResult = ProcGravaPedidoVendaItens(conn, tran, idFilial.ToString(), idPedido.ToString(), 
                                                                dr["Item"].ToString().Equals(string.Empty) ? "1" : dr["Item"].ToString(), dr["referencia"].ToString(),
                                                                dr["qtdeProduto"].ToString().Equals(string.Empty) ? "0" : dr["qtdeProduto"].ToString(),
                                                                dr["valorUnitario"].ToString().Replace(".", string.Empty).Replace(",", "."),
                                                                dr["valorDesconto"].ToString().Equals(string.Empty) ? "0" : dr["valorDesconto"].ToString().Replace(".", string.Empty).Replace(",", "."), 
                                                                doJurosProduto.ToString(), dr["serial"].ToString());
                    }

                    // An optional preVenda column is stored as the order's pre-sale code, through
                    // a varchar(30) parameter.
                    if (cabec.Columns.Contains("preVenda"))
                    {
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = conn;
                            cmd.Transaction = tran;
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = "update tbpedidovenda set tbpedidovenda_prevendapaf = @prevenda where tbpedidovenda_id = @idPedido";

                            cmd.Parameters.Add(new SqlParameter("@prevenda", SqlDbType.VarChar, 30)).Value = cabec.Rows[0]["preVenda"].ToString();
                            cmd.Parameters.Add(new SqlParameter("@idPedido", SqlDbType.BigInt)).Value = idPedido;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Accrual runs only when the flag is true, the client is not CONSUMIDOR and
                    // vendas.tbpesopontos has a nonzero rate. Points are the whole number of
                    // ValorPedido blocks times QtdPontos: a value of 250 with blocks of 100 and 10
                    // points per block gives convert(int, 2.5) = 2, so 20 points. They are added
                    // to the client's balance, which is created when missing, and recorded in
                    // vendas.tbPedidoVendaPontos.
                    if (cabec.Columns.Contains("AcumularPontos"))
                    {
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = conn;
                            cmd.Transaction = tran;
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = @"if exists (select * from vendas.tbpesopontos where tbPesoPontos_QtdPontos <> 0 and @tbClientes_CPFCNPJ <> 'CONSUMIDOR') and @AcumularPontos = 1
                                                begin
                                                    declare @qtdpontos int = isnull((select round(convert(int,(@Valor/convert(float,tbPesoPontos_ValorPedido))) * tbPesoPontos_QtdPontos,0) from vendas.tbpesopontos),0)
                                                    if exists (select * from vendas.tbPontuacaoCliente where tbClientes_CPFCNPJ = @tbClientes_CPFCNPJ)
                                                        update vendas.tbPontuacaoCliente set tbPontuacaoCliente_PontosAcumulados += @qtdpontos                                                        
                                                        where tbClientes_CPFCNPJ = @tbClientes_CPFCNPJ
                                                    else
                                                        insert vendas.tbPontuacaoCliente (tbClientes_CPFCNPJ, tbPontuacaoCliente_PontosAcumulados, tbPontuacaoCliente_PontosUtilizados)
                                                        values (@tbClientes_CPFCNPJ, @qtdpontos, 0)

                                                    insert into vendas.tbPedidoVendaPontos (tbPedidoVenda_Id, tbPedidoVendaPontos_PontosAcumulados, tbPedidoVendaPontos_PontosUtilizados)
                                                    values (@IdPedido, @qtdpontos, 0)
                                                end";
                            cmd.Parameters.Add(new SqlParameter("@IdPedido", idPedido));
                            // AcumularPontos must hold text that Convert.ToBoolean accepts, such
                            // as "True" or "false"; anything else throws and fails the order.
                            cmd.Parameters.Add(new SqlParameter("@AcumularPontos", (Convert.ToBoolean(cabec.Rows[0]["AcumularPontos"].ToString())) ? "1" : "0"));
                            cmd.Parameters.Add(new SqlParameter("@tbClientes_CPFCNPJ", dCliente.CPFCNPJ));
                            cmd.Parameters.Add(new SqlParameter("@Valor", cabec.Rows[0]["valorPedido"].ToString().Replace(".", string.Empty).Replace(",", ".").Replace("R$", string.Empty).Trim()));
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // A pontosFidelidade column triggers redemption. With a positive value, the
                    // points are added to the client's used total, noted in the order's
                    // observation as ' Bonus resgate pontos: N;', and stored in
                    // vendas.tbPedidoVendaPontos, updating the row the accrual step wrote when it
                    // exists.
                    if (cabec.Columns.Contains("pontosFidelidade"))
                    {
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = conn;
                            cmd.Transaction = tran;
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = @"if (@PontosUtilizados > 0)
                                                begin
	                                                update vendas.tbPontuacaoCliente set tbPontuacaoCliente_PontosUtilizados = tbPontuacaoCliente_PontosUtilizados + @PontosUtilizados
                                                    where tbClientes_CPFCNPJ = @tbClientes_CPFCNPJ

                                                    update tbPedidoVenda set tbPedidoVenda_observacao = tbPedidoVenda_observacao + ' Bonus resgate pontos: ' + convert(varchar(10), @PontosUtilizados) + ';' where tbpedidovenda_id = @IdPedido

                                                    if exists (select * from vendas.tbPedidoVendaPontos where tbpedidovenda_id = @IdPedido)
                                                        update vendas.tbPedidoVendaPontos set tbPedidoVendaPontos_PontosUtilizados = @PontosUtilizados where tbpedidovenda_id = @IdPedido
                                                    else
                                                        insert into vendas.tbPedidoVendaPontos (tbPedidoVenda_Id, tbPedidoVendaPontos_PontosAcumulados, tbPedidoVendaPontos_PontosUtilizados)
                                                        values (@IdPedido, 0, @PontosUtilizados)
                                                end";
                            // Blank or "Não utilizar" means 0 points, which skips the whole
                            // script; any other text must convert to an int when the command runs.
                            cmd.Parameters.Add("@PontosUtilizados", SqlDbType.Int).Value = (cabec.Rows[0]["pontosFidelidade"].ToString() == "" || cabec.Rows[0]["pontosFidelidade"].ToString() == "Não utilizar") ? "0" : 
                                                                                                cabec.Rows[0]["pontosFidelidade"].ToString();
                            cmd.Parameters.Add(new SqlParameter("@IdPedido", idPedido));
                            cmd.Parameters.Add(new SqlParameter("@tbClientes_CPFCNPJ", dCliente.CPFCNPJ));
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // The promotional-discount procedure runs after every item and points row is
                    // written, inside the same transaction, and receives only the order id.
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "Vendas.spAplicaDescontosPromocional";

                        cmd.Parameters.Add(new SqlParameter("@idPedido", SqlDbType.BigInt)).Value = idPedido;
                        cmd.ExecuteNonQuery();
                    }

                    // A non-empty ComandaId links that comanda to the new order; it is sent as
                    // BigInt, so it must be numeric text.
                    if (cabec.Rows[0].Table.Columns.Contains("ComandaId") && !string.IsNullOrEmpty(cabec.Rows[0]["ComandaId"].ToString()))
                    {
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = conn;
                            cmd.Transaction = tran;
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = @"UPDATE Diversos.Comandas SET PedidoVenda_Id = @idPedido WHERE Comanda_Id = @Comanda";

                            cmd.Parameters.Add(new SqlParameter("@idPedido", SqlDbType.BigInt)).Value = idPedido;
                            cmd.Parameters.Add(new SqlParameter("@Comanda", SqlDbType.BigInt)).Value = cabec.Rows[0]["ComandaId"].ToString();
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Reached only when every step has succeeded; the commit makes the header,
                    // items and points visible together.
                    tran.Commit();
                    conn.Close();
                    return string.Empty;
                }
                catch(Exception ex)
                {
                    // Any exception, including missing columns and conversion failures, rolls back
                    // everything written so far.
                    tran.Rollback();

                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                    return string.Format("Não foi possível gravar os dados do pedido! Falha no método PedidoVenda_ADO.GeraPedidoAtivacao. {0}. Entre em contato com o suporte técnico e informe esta mensagem!", ex.Message);
                }
            }
        }

        /// <summary>
        /// Records a mobile recharge sale and receives its payment in one transaction. It makes
        /// sure a recharge product for the recharge value exists at the branch. It then adds the
        /// recharge as an item, either to a received prepaid order from today for the same client
        /// and line, or to a new order. Finally it records the recharge NSUs and calls
        /// Caixa_ADO.RecebimentoVendaSimplificado. Returns string.Empty on success or when the same
        /// recharge is already recorded, and an error text otherwise.
        /// </summary>
        public string GravaPedidoRecargaGwCel(string stNomeBanco, int idFilial, DataTable dtRecarga, int idUsuario, DataTable dtRecebimento, DataTable dtCupom, DataTable dtItensCupom)
        {
            DataTable dtCabecalho = new DataTable
            {
                Columns =
                                            {
                                                new DataColumn("idVendedor"),
                                                new DataColumn("valorPedido"),
                                                new DataColumn("idFinanceiraPlano")
                                            }
            };

            DataRow NewRow = dtCabecalho.NewRow();
            NewRow["idVendedor"] = dtRecarga.Columns.Contains("idVendedor") ? dtRecarga.Rows[0]["idVendedor"] : idUsuario;
            NewRow["valorPedido"] = dtRecarga.Columns.Contains("valorRecarga") ? dtRecarga.Rows[0]["valorRecarga"] : null;
            NewRow["idFinanceiraPlano"] = string.Empty;
            dtCabecalho.Rows.Add(NewRow);

            DataTable dtItens = new DataTable
            {
                Columns =
                                        {
                                            new DataColumn("Item"),
                                            new DataColumn("qtdeProduto"),
                                            new DataColumn("valorUnitario"),
                                            new DataColumn("valorDesconto"),
                                            new DataColumn("referencia"),
                                        }
            };

            NewRow = dtItens.NewRow();
            NewRow["Item"] = "1";
            NewRow["qtdeProduto"] = "1";
            NewRow["valorUnitario"] = dtRecarga.Rows[0]["valorRecarga"];
            NewRow["valorDesconto"] = "0";
            NewRow["referencia"] = "RecGwCel" + dtRecarga.Rows[0]["valorRecarga"].ToString().Replace(",00", "");
            dtItens.Rows.Add(NewRow);

            using (SqlConnection conn = new SqlConnection(Conexao.ConnectionString(stNomeBanco)))
            {
                conn.Open();
                SqlTransaction tran = conn.BeginTransaction();

                try
                {
                    // Verifica se existe o produto recarga GwCel, se não existir cria
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.CommandType = CommandType.Text;
                        // The product reference is the prefix plus @ValorUnitario. When that
                        // product is missing, the script creates a non-stock 'CA' group if none
                        // exists, then the product under the first such group. It then adds a
                        // branch row with tax situation code '040', and a stock row in the active
                        // sales warehouse, whenever either is missing. For an existing product, it
                        // only fills in missing branch rows.
                        cmd.CommandText = @"  declare @idFicha bigint = 0
                                                declare @idGrupo bigint


                                                Select @idFicha = tbestoqueficha_id from tbestoqueficha where tbestoqueficha_referencia = 'RecGwCel' + convert(varchar(10),@ValorUnitario)

                                                if (@idFicha = 0) begin    
                                                    if not exists (select tbestoquegrupo_id from tbestoquegrupo where tbEstoqueGrupo_Tipo = 'CA' and tbEstoqueGrupo_MoveEstoque = 0)
                                                        insert into tbestoquegrupo (tbEstoqueGrupo_Descricao, tbEstoqueGrupo_Ativo, tbEstoqueGrupo_MoveEstoque, tbEstoqueGrupo_Tipo) values
                                                                                    ('Recarga GwCel', 1, 0, 'CA')  
                                    
                                                    insert into tbestoqueficha (tbEstoqueFicha_Referencia,tbEstoqueFicha_Descricao,tbEstoqueFicha_CodComercial,
                                                                                tbEstoqueFicha_ativo,tbEstoqueFicha_Unidade,tbEstoqueFicha_Serial, tbEstoqueGrupo_id)                                    
                                                    select top 1 'RecGwCel' + convert(varchar(10),@ValorUnitario), 'Recarga GwCel R$' + @ValorUnitario, 'Recarga GwCel R$' + @ValorUnitario, 1, 'UN', 0, tbestoquegrupo_id from tbestoquegrupo 
                                                    where tbEstoqueGrupo_Tipo = 'CA' and tbEstoqueGrupo_MoveEstoque = 0
	
                                                    select @idFicha = tbestoqueficha_id from tbestoqueficha where tbestoqueficha_referencia = 'RecGwCel' + @ValorUnitario
                                                end
                                                if not exists (select tbestoqueficha_id from tbestoquefichafilial where tbestoqueficha_id = @idFicha and tbfiliais_id = @idFilial) begin
                                                    insert into tbestoquefichafilial (tbEstoqueFicha_id, tbFiliais_id, tbSituacaoTributaria_id)
                                                    select top 1 @idFicha, @idFilial, tbSituacaoTributaria_ID from tbsituacaotributaria where tbSituacaoTributaria_Codigo = '040'   
                                                end                                
                                                if not exists (select tbEstoqueFicha_id from tbestoquefilial where tbestoqueficha_id = @idFicha and tbfiliais_id = @idFilial
                                                                and tbestoquearmazem_id = (select top 1 tbEstoqueArmazem_id from tbestoquearmazem 
                                                                where tbEstoqueArmazem_Vendas = 1 and tbEstoqueArmazem_Ativo = 1)) Begin
                                                    insert into tbestoquefilial (tbFiliais_id, tbEstoqueFicha_id, tbEstoqueArmazem_id)
                                                    select top 1 @idFilial, @idFicha, tbEstoqueArmazem_id from tbestoquearmazem 
                                                    where tbEstoqueArmazem_Vendas = 1 and tbEstoqueArmazem_Ativo = 1
                                                end";
                        cmd.Parameters.Add(new SqlParameter("@idFilial", idFilial));
                        // A value of '25,00' becomes '25' for the reference, while '25,50' keeps
                        // its comma; the item reference below uses the same transformation, so the
                        // two must stay identical.
                        cmd.Parameters.Add(new SqlParameter("@ValorUnitario", dtRecarga.Rows[0]["valorRecarga"].ToString().Replace(",00", "")));
                        cmd.ExecuteNonQuery();
                    }

                    string stResult = string.Empty;
                    // idpedido 0 means no order to reuse, and item 1 is the first item of a new
                    // order.
                    int idpedido = 0;
                    int item = 1;
                    bool bValor = false;

                    // Looks for an order that can be reused: same client, dated today, already
                    // received, with a 'PRE-PAGO' plan line for the same GSM. Without a cpf column
                    // the client is CONSUMIDOR, which the last condition excludes, so a new order
                    // is always created in that case.
                    DataTable dtPedido = ExecutaConsulta(@"select tbpedidovenda_id,
                                                                            (select max(tbpedidovendaitem_item) from tbpedidovendaitem where tbpedidovendaitem.tbpedidovenda_id = tbpedidovenda.tbpedidovenda_id) item
                                                                            from tbpedidovenda
                                                                            where tbClientes_CPFCNPJ = @Cpf
                                                                            and dbo.sodata(tbPedidoVenda_DTPedido) = dbo.sodata(getdate())
                                                                            and tbPedidoVenda_Recebido = 1
                                                                            and exists (select tbpedidovenda_id from tbpedidovendaplano
                                                                            where tbpedidovenda.tbpedidovenda_id = tbpedidovendaplano.tbpedidovenda_id
                                                                            and tbPedidoVendaPlano_GSM = @Gsm and tbPlanosHabilitacao_Codigo = 'PRE-PAGO'
                                                                            and @Cpf <> 'CONSUMIDOR')", conn, tran,
                                                                            new SqlParameter("@Cpf", dtRecarga.Columns.Contains("cpf") ? dtRecarga.Rows[0]["cpf"].ToString() : "CONSUMIDOR"),
                                                                            new SqlParameter("@Gsm", dtRecarga.Columns.Contains("gsmRecarga") ? dtRecarga.Rows[0]["gsmRecarga"].ToString() : ""));
                    if (dtPedido != null && dtPedido.Rows.Count > 0)
                    {
                        // On reuse, the recharge becomes the item after the highest existing item
                        // number, and bValor records that the order value must grow by the
                        // recharge amount.
                        idpedido = int.Parse(dtPedido.Rows[0]["tbpedidovenda_id"].ToString());
                        item = int.Parse(dtPedido.Rows[0]["item"].ToString()) + 1;
                        bValor = true;
                    }

                    // Checks whether a recharge with the same GSM, NSUHost and NSUSitef is already
                    // recorded; if so, it is not stored again.
                    DataTable dtValida = ExecutaConsulta(@"SELECT * FROM tbPedidoVendaRecarga
                                                                                WHERE tbPedidoVendaRecarga_GSM=@Gsm
                                                                                    AND tbPedidoVendaRecarga_NSUHost=@NSUHost
                                                                                    AND tbPedidoVendaRecarga_NSUSitef=@NSUSitef", conn, tran,
                                                                            new SqlParameter("@Gsm", dtRecarga.Rows[0]["gsmRecarga"].ToString()),
                                                                            new SqlParameter("@NSUHost", dtRecarga.Rows[0]["nsuHostRecarga"].ToString()),
                                                                            new SqlParameter("@NSUSitef", dtRecarga.Rows[0]["nsuSitefRecarga"].ToString()));

                    if (dtValida != null && dtValida.Rows.Count > 0)
                    {
                        tran.Rollback();
                        conn.Close();
                        // stResult is still empty here, so a repeated recharge returns the same
                        // empty string as a successful one.
                        return stResult;
                    }

                    if (idpedido == 0)
                    {
                        // For a new order, the client document is the cpf column or empty, the
                        // name is "Consumidor", and the order value is the recharge value,
                        // converted as '1.234,56' becomes '1234.56'.
                        stResult = ProcGravaPedidoVendaCabec(conn, tran, idFilial, dtRecarga.Columns.Contains("cpf") ? dtRecarga.Rows[0]["cpf"].ToString() : "", "Consumidor",
                                                                string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                                                                string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                                                                dtRecarga.Columns.Contains("idVendedor") ? dtRecarga.Rows[0]["idVendedor"].ToString() : "",
                                                                dtRecarga.Rows[0]["valorRecarga"].ToString().Replace(".", string.Empty).Replace(",", ".").Replace("R$", string.Empty).Trim(),
                                                                "0", string.Empty, "0", string.Empty, ref idpedido, string.Empty);

                        if (!stResult.Equals(string.Empty))
                        {
                            tran.Rollback();
                            conn.Close();
                            return stResult;
                        }
                    }

                    // The item has quantity 1, no discount, no interest and no serial; its
                    // reference must match the product ensured above.
                    stResult = ProcGravaPedidoVendaItens(conn, tran, idFilial.ToString(), idpedido.ToString(),
                                                                item.ToString(), "RecGwCel" + dtRecarga.Rows[0]["valorRecarga"].ToString().Replace(",00", ""), "1",
                                                                dtRecarga.Rows[0]["valorRecarga"].ToString().Replace(".", string.Empty).Replace(",", "."), "0", "0",
                                                                string.Empty);

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.CommandType = CommandType.Text;
                        // Stores the recharge identifiers and authorisation code, and adds @valor
                        // to the order value.
                        cmd.CommandText = @"insert into tbPedidoVendaRecarga (tbPedidoVendaRecarga_NSUSitef,tbPedidoVendaRecarga_NSUHost,tbPedidoVendaRecarga_GSM,tbPedidoVendaRecarga_CodRedeAutorizadora, tbPedidoVenda_id)
                                              values (@tbPedidoVendaRecarga_NSUSitef,@tbPedidoVendaRecarga_NSUHost,@tbPedidoVendaRecarga_GSM,@tbPedidoVendaRecarga_CodRedeAutorizadora, @tbPedidoVenda_id)
                                              update tbpedidovenda set tbPedidoVenda_ValorPedido = tbPedidoVenda_ValorPedido + @valor where tbpedidovenda_id = @tbPedidoVenda_id";
                        cmd.Parameters.Add(new SqlParameter("@tbPedidoVendaRecarga_NSUSitef", dtRecarga.Rows[0]["nsuSitefRecarga"].ToString()));
                        cmd.Parameters.Add(new SqlParameter("@tbPedidoVendaRecarga_NSUHost", dtRecarga.Rows[0]["nsuHostRecarga"].ToString()));
                        cmd.Parameters.Add(new SqlParameter("@tbPedidoVendaRecarga_GSM", dtRecarga.Rows[0]["gsmRecarga"].ToString()));
                        cmd.Parameters.Add(new SqlParameter("@tbPedidoVendaRecarga_CodRedeAutorizadora", dtRecarga.Rows[0]["autorizacaoRecarga"].ToString()));
                        // @valor is the recharge value only when an existing order was reused; a
                        // new order already received the value through its header, so 0 is added.
                        cmd.Parameters.Add(new SqlParameter("@valor", bValor ? dtRecarga.Rows[0]["valorRecarga"].ToString().Replace(".", string.Empty).Replace(",", ".") : "0"));
                        cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_id", idpedido));
                        cmd.ExecuteNonQuery();
                    }

                    Caixa_ADO _CFCD = new Caixa_ADO();
                    // The payment is received on the same connection and transaction using the
                    // dtRecebimento data; its result decides between commit and rollback.
                    stResult = _CFCD.RecebimentoVendaSimplificado(conn, tran, stNomeBanco, idpedido, idUsuario, dtRecebimento, 0, idFilial,
                                                                    dtRecarga.Columns.Contains("cpf") ? dtRecarga.Rows[0]["cpf"].ToString() : "", "Caixa",
                                                                    null);

                    // An empty result commits while the connection is open; a non-empty one rolls
                    // back and returns the prefixed message.
                    if (stResult.Equals(string.Empty))
                    {
                        if (conn.State == ConnectionState.Open)
                        {
                            tran.Commit();
                            conn.Close();
                        }
                    }
                    else
                    {
                        if (conn.State == ConnectionState.Open)
                        {
                            tran.Rollback();
                            conn.Close();
                        }

                        return string.Format("Não foi possível realizar o recebimento do pedido de recarga. {0}", stResult);
                    }
                }
                catch (Exception ex)
                {
                    // An exception rolls back while the connection is open and returns the bare
                    // exception message.
                    if (conn.State == ConnectionState.Open)
                    {
                        tran.Rollback();
                    }

                    return ex.Message;
                }

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Interest for an item on a financing plan. It is 0 unless the product's group has
        /// bo_UtilizaFator and the plan's FatorReajuste exceeds 1. The total times the factor is
        /// rounded to two decimals when the total is at most 0.05, otherwise to one decimal, and
        /// the interest is that result minus the total. For example, 100 at factor 1.0537 gives
        /// 105.37, rounded to 105.4, so about 5.4 of interest. Math.Round uses banker's rounding at
        /// midpoints. This overload loads plan and group by database name.
        /// </summary>
        private double CalculaJurosFinanceira(string stBanco, int idFinanceiraPlano, double doTotalItem, string stIdProduto)
        {
            Financeiras _financeira = new Financeiras();
            _financeira.CarregaDadosFinanceira(stBanco, idFinanceiraPlano);

            Grupo _grupo = new Grupo();
            _grupo.CarregaDadosGrupo(stBanco, Convert.ToInt32(stIdProduto));

            if (!_grupo.bo_UtilizaFator)
            {
                return 0;
            }

            Double aux = doTotalItem;
            Double aux7 = 0;
            Double aux6 = 0;

            if (_financeira.FatorReajuste > 1)
            {
                aux6 = aux * _financeira.FatorReajuste;

                if (aux <= 0.05)
                {
                    aux6 = Math.Round(aux6, 2);
                }
                else
                {
                    aux6 = Math.Round(aux6, 1);
                }

                aux7 = aux6 - aux;
            }

            return aux7;
        }

        /// <summary>
        /// The same calculation on the caller's connection and transaction, so plan and group data
        /// are read inside it; GeraPedidoAtivacao uses this overload.
        /// </summary>
        private double CalculaJurosFinanceira(SqlConnection Conn, SqlTransaction Tran, int idFinanceiraPlano, double doTotalItem, string stIdProduto)
        {
            Financeiras _financeira = new Financeiras();
            _financeira.CarregaDadosFinanceira(Conn, Tran, idFinanceiraPlano);

            Grupo _grupo = new Grupo();
            // Group data is loaded from the product id, which must be numeric text.
            _grupo.CarregaDadosGrupo(Conn, Tran, Convert.ToInt32(stIdProduto));

            if (!_grupo.bo_UtilizaFator)
            {
                return 0;
            }

            Double aux = doTotalItem;
            Double aux7 = 0;
            Double aux6 = 0;

            // A factor of 1 or less yields no interest.
            if (_financeira.FatorReajuste > 1)
            {
                aux6 = aux * _financeira.FatorReajuste;

                // Totals of 0.05 or less keep two decimals: 0.04 at factor 1.5 gives 0.06 and an
                // interest of 0.02, where one decimal would have given 0.1.
                if (aux <= 0.05)
                {
                    aux6 = Math.Round(aux6, 2);
                }
                else
                {
                    aux6 = Math.Round(aux6, 1);
                }

                // The result is a difference of doubles, so it can carry binary noise beyond the
                // rounded digits, such as 5.400000000000006.
                aux7 = aux6 - aux;
            }

            return aux7;
        }

        public string MesclarVendas(string stBanco, string stIdPedidos, string stIdUsuario)
        {
            string stRetorno = string.Empty;

            using (SqlConnection conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                conn.Open();
                SqlTransaction tran = conn.BeginTransaction();

                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "vendas.spMesclarPedidos";
                        // stIdUsuario is assigned to a BigInt parameter, so it must be numeric
                        // text; the conversion happens when the command runs.
                        cmd.Parameters.Add(new SqlParameter("@IdUsuario", SqlDbType.BigInt)).Value = stIdUsuario;
                        // stIdPedidos goes in unchanged as a varchar(100) parameter, so the whole
                        // id list, in whatever format the procedure reads, must fit in 100
                        // characters.
                        cmd.Parameters.Add(new SqlParameter("@IdPedidos", SqlDbType.VarChar, 100)).Value = stIdPedidos;
                        cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.Bit)).Value = 0;
                        cmd.Parameters.Add(new SqlParameter("@Msg", SqlDbType.VarChar, 100)).Value = "";
                        cmd.Parameters["@Erro"].Direction = ParameterDirection.Output;
                        cmd.Parameters["@Msg"].Direction = ParameterDirection.Output;

                        cmd.ExecuteNonQuery();

                        if (cmd.Parameters["@Erro"].Value.ToString().Equals("1"))
                        {
                            string stErro = cmd.Parameters["@Msg"].Value.ToString();
                            tran.Rollback();
                            conn.Close();
                            return stErro;
                        }
                        else
                        {
                            tran.Commit();
                            conn.Close();
                            return string.Empty;
                        }
                    }
                }
                catch(Exception ex)
                {
                    // On an exception, the transaction is rolled back and the connection closed
                    // before the message is returned.
                    tran.Rollback();
                    conn.Close();
                    return ex.Message;
                }
            }
        }

        /// <summary>
        /// Runs a parameterised query on a fresh connection for the named database and returns the
        /// filled table. No transaction is used, and the connection is disposed once the table is
        /// filled.
        /// </summary>
        private DataTable ExecutaConsulta(string stSQL, string stBanco, params SqlParameter[] parametros)
        {
            using (SqlConnection conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                conn.Open();
                return ExecutaConsulta(stSQL, conn, null, parametros);
            }
        }

        /// <summary>
        /// Core query helper: binds the parameters, fills a new DataTable through SqlDataAdapter
        /// and returns it. It never returns null, since no rows give an empty table. Conn must
        /// already be open, and Tran may be null.
        /// </summary>
        private DataTable ExecutaConsulta(string stSQL, SqlConnection Conn, SqlTransaction Tran, params SqlParameter[] parametros)
        {
            DataTable dt = new DataTable();

            using (SqlCommand cmd = new SqlCommand(stSQL, Conn, Tran))
            {
                foreach (SqlParameter parametro in parametros)
                {
                    // A parameter whose Value is null is sent as an empty string, not DBNull, so
                    // SQL tests such as @CupomFiscal <> '' treat a null argument as empty.
                    if (parametro.Value == null)
                    {
                        parametro.Value = string.Empty;
                    }

                    // Each SqlParameter joins this command's collection, and ADO.NET refuses one
                    // that already belongs to another command; every caller here creates new
                    // parameters for each call.
                    cmd.Parameters.Add(parametro);
                }

                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    // Fill finds the connection already open, so it leaves it open for the caller
                    // to close or dispose.
                    da.Fill(dt);
                }
            }

            return dt;
        }
    }
}
