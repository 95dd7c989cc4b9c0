/*
 * Picks which cash-register payment form rows apply to an order's third-party voucher, with the
 * whole decision made inside one SQL batch.
 */
using Functions;
using System.Data;

namespace wsCaixa.Banco
{
	public class SetupVoucher
	{
		public DataTable RetornaFormaVoucherTerceiro(string stBanco, int idPedido)
		{
						// The batch tries two named voucher integrations in order. If the order
						// has a voucher from the first one and its matching voucher payment form
						// exists, those form rows are returned; otherwise the same test runs for
						// the second. If neither matches, it returns forms flagged as other
						// payments whose description contains VOUCHER TERCEIROS.
						return fnBanco.execute(string.Format(@"
                if exists (select 1 from Integracoes.tbVoucherTerceiros vt join Integracoes.tbConfigVoucherTerceiros cvt on vt.tbConfigVoucherTerceiro_id = cvt.Id where vt.tbPedidoVenda_id = {0} and cvt.NomeVoucher = 'RENOVSMART') 
                    and exists (select 1 from tbCaixaFormas where tbCaixaFormas_Voucher = 1 and tbCaixaFormas_Descricao = 'VOUCHER RENOVSMART')
                    select * from tbCaixaFormas where tbCaixaFormas_Voucher = 1 and tbCaixaFormas_Descricao = 'VOUCHER RENOVSMART'
                else if exists (select 1 from Integracoes.tbVoucherTerceiros vt join Integracoes.tbConfigVoucherTerceiros cvt on vt.tbConfigVoucherTerceiro_id = cvt.Id where vt.tbPedidoVenda_id = {0} and cvt.NomeVoucher = 'OUTLETDOCELULAR') 
                    and exists (select 1 from tbCaixaFormas where tbCaixaFormas_Voucher = 1 and tbCaixaFormas_Descricao = 'VOUCHER OUTLET')
                    select * from tbCaixaFormas where  tbCaixaFormas_Voucher= 1  and tbCaixaFormas_Descricao ='VOUCHER OUTLET'
                else        
	                select * from tbCaixaFormas where isnull(tbCaixaFormas_Outras,0) = 1  and tbCaixaFormas_Descricao like '%VOUCHER TERCEIROS%'", idPedido), stBanco);
		}
	}
}
