/*
 * Reads loyalty-program settings, customer point balances and discount tiers from the database
 * through the fnBanco helpers. ProgramaFidelidadeHabilitado decides eligibility from the first
 * tbPesoPontos row and a tbusuarios lookup. ConsultaBonusCliente yields a customer's spendable
 * points, which a caller can pass to ConsultaRangeBonus to get the reachable discount tiers. The
 * overloads taking a connection and transaction run the same queries inside the caller's
 * transaction. String values put into SQL have their single quotes doubled first.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace wsCaixa.Banco
{
    public class ProgramaFidelidadeBrisania
    {
        public Boolean ProgramaFidelidadeHabilitado(String stBase, String stIdVendedor, String stCPFCliente, Double valorPedido)
        {
            // The literal customer id "consumidor", in any casing, is never eligible, and no query
            // runs for it.
            if (stCPFCliente.ToLower().Equals("consumidor")) { return false; }

            // Only the first setup row is read, even when the table holds several.
            DataTable dtSetup = fnBanco.execute("select * from vendas.tbPesoPontos", stBase);
            if (dtSetup != null && dtSetup.Rows.Count > 0)
            {
                Double valorPedidoMinimo = 0;
                // If the value fails to parse, the minimum stays 0 and any order passes. For
                // example, a minimum of 50 rejects an order of 49.90 but accepts exactly 50.
                Double.TryParse(dtSetup.Rows[0]["tbPesoPontos_ValorPedido"].ToString(), out valorPedidoMinimo);
                if (valorPedidoMinimo > valorPedido) { return false; }

                // An empty or "0" points quantity turns the program off, so the method falls
                // through to false.
                if (dtSetup.Rows[0]["tbPesoPontos_QtdPontos"].ToString() != "" &&
                   dtSetup.Rows[0]["tbPesoPontos_QtdPontos"].ToString() != "0")
                {
                    // A CPF that matches the login of an unblocked user makes the customer not
                    // eligible. A blocked login, or no matching login, lets the method return
                    // true.
                    DataTable dtValidaST = fnBanco.execute(String.Format("select tbUsuarios_id from tbusuarios where isnull(tbUsuarios_Bloqueado,0) = 0 and tbUsuarios_Login = '{0}'", stCPFCliente.Replace("'", "''")), stBase);
                    if (dtValidaST != null && dtValidaST.Rows.Count > 0) { return false; }
                    return true;
                }
            }
            // Reached when the setup table is missing or empty, or when the points quantity is
            // unset.
            return false;
        }

        public DataTable VerificaTipoDesconto(string stBase)
        {
            DataTable tbRetorno = fnBanco.execute("select tbPesoPontos_AplicaDescontoValor as DescontoEmValor from vendas.tbPesoPontos", stBase);
            return tbRetorno;
        }

        public DataTable ConsultaBonusCliente(string stBase, string stCpfCnpj)
        {
            // Spendable points are the accumulated points minus the used points, with a null used
            // count taken as 0. For example, 120 accumulated and 20 used gives 100.
            DataTable dpPontosCliente = fnBanco.execute(String.Format(@"select tbPontuacaoCliente_PontosAcumulados - isnull(tbPontuacaoCliente_PontosUtilizados, 0) [pontos]
                                                   from vendas.tbPontuacaoCliente
                                                   where tbClientes_CPFCNPJ = '{0}'", (stCpfCnpj ?? "").Replace("'", "''")), stBase);
            return dpPontosCliente;
        }

        public DataTable ConsultaRangeBonus(string stBase, string stPontos, double stValorPedido)
        {
            // The order value is formatted with the current culture, so REPLACE turns a decimal
            // comma into a dot for the SQL float. Only tiers whose threshold is at or below the
            // points are kept, highest threshold first. For example, 250 points with tiers at 100,
            // 200 and 300 returns 200 and then 100. In value-discount mode, a tier's discount must
            // be below the order value; otherwise it must be below 100.
            DataTable dtRangeBonus = fnBanco.execute(String.Format(@"Declare @ValorPedido float
                                                    Declare @Pontos float
                                                    Set @ValorPedido = REPLACE('{1}', ',', '.')
                                                    Set @Pontos = '{0}'
                                                    select convert(varchar(100),tbRangeBonus_QtdPonos) [tbRangeBonus_QtdPonos],
                                                          tbRangeBonus_PercentualDesconto [tbRangeBonus_PercentualDesconto],
                                                          isnull(tbPesoPontos_AplicaDescontoValor,0) [DescontoEmValor]
                                                    from vendas.tbRangeBonus, vendas.tbPesoPontos
                                                    where tbRangeBonus_QtdPonos <= @Pontos
                                                    and tbRangeBonus_PercentualDesconto < CASE WHEN (select top 1 isnull(tbPesoPontos_AplicaDescontoValor,0) from vendas.tbPesoPontos) = 1 THEN @ValorPedido
                                                                                          ELSE 100
                                                                                      END
                                                    order by tbRangeBonus_QtdPonos desc", (stPontos ?? "").Replace("'", "''"), stValorPedido), stBase);
            return dtRangeBonus;
        }

        public DataTable ConsultaSetup(String stBase)
        {
            return fnBanco.execute("select * from vendas.tbSetupProgramaFidelidade", stBase);
        }

        /// <summary>
        /// Runs the same setup query inside the caller's open transaction.
        /// </summary>
        public DataTable ConsultaSetup(SqlConnection Conn, SqlTransaction Tran)
        {
            return fnBanco.executeComTransacao("select * from vendas.tbSetupProgramaFidelidade", Conn, Tran, false);
        }


        public DataTable ConsultaPedidoPontos(String stBase, String stIdPedido)
        {
            return fnBanco.execute(string.Format("select * from vendas.tbPedidoVendaPontos where tbpedidovenda_id = '{0}'", (stIdPedido ?? "").Replace("'", "''")), stBase);
        }

        /// <summary>
        /// Same lookup as the overload above, but run on the caller's connection and transaction.
        /// </summary>
        public DataTable ConsultaPedidoPontos(SqlConnection Conn, SqlTransaction Tran, String stIdPedido)
        {
            return fnBanco.executeComTransacao(string.Format("select * from vendas.tbPedidoVendaPontos where tbpedidovenda_id = '{0}'", (stIdPedido ?? "").Replace("'", "''")), Conn, Tran, false);
        }
    }
}
