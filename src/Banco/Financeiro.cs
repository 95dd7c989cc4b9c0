/*
 * Reads the payment reference data used at the cashier, either from the database named in each
 * call or through a caller's open connection and transaction. It covers card administrators,
 * unblocked cards, credit notes (NCC) and the financing companies with their installment plans.
 * Financeiro_ADO runs the queries through fnBanco and returns DataTables, NCC objects or lists of
 * Financeiras, and a Financeiras object can also fill itself for a single plan. Methods that
 * return a DataTable turn an empty result into null, while methods that return objects give an
 * empty object or an empty list, so callers must check each kind differently. Every value placed
 * into SQL text is either an integer or a string with its apostrophes doubled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Holds no state, so one instance can serve calls against different databases and connections.
    /// </summary>
    public class Financeiro_ADO
    {
        /// <summary>
        /// Método responsável por consultar as administradoras cadastradas no gerencial. Utilizado no processo de finalização do pedido
        /// para este caso pegar todas as administradoras.
        /// </summary>
        /// <returns></returns>
        public DataTable ConsultaAdministradoras(string stNomeBanco)
        {
            // Takes every column of the view, so the shape of the result is set by the view
            // definition and not by this code.
            DataTable dt = fnBanco.execute("select * from financeiro.vwAdministradoras", stNomeBanco);
            // A null result and an empty result are treated the same: the caller gets either a
            // table with at least one row or null, never an empty table.
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt;
            }
            else
            {
                return null;
            }
        }

        public DataTable ConsultaCartoes(string stNomeBanco)
        {
            // Lists only unblocked cards; isnull maps a NULL in tbCartoes_Bloqueado to 0, so a
            // card with no value stored counts as unblocked.
            DataTable dt = fnBanco.execute(@"select tbCartoes_id, tbCartoes_descricao from tbcartoes where isnull(tbCartoes_Bloqueado,0) = 0", stNomeBanco);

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
        /// Recebe o cpf do cliente que está associado a NCC. 
        /// Usado por enquanto apenas para verificar se o cliente está associado ao pedido.
        /// </summary>
        /// <returns></returns>
        public Banco.NCC ConsultaCartaCredito(string nomeBanco,string stNumeroNCC)
        {
            // Matches a note by number only if it is not yet tied to a new sale order
            // (tbPedidoVenda_Novo is null) and its client has a non-empty name. A null number
            // becomes an empty string, and each apostrophe is doubled, so 12'3 is sent as '12''3'
            // and stays inside the literal. NULL used and settled amounts come back as 0.
            DataTable dt = fnBanco.execute(string.Format(@"Select tbfiliais_id, tbcaixancc.tbClientes_CPFCNPJ, tbCaixaNCC_id, tbclientes_nome, tbCaixaNCC_ValorCredito, isnull(tbCaixaNCC_ValorUtilizado,0) valorUtilizado, isnull(tbCaixaNCC_ValorBaixado, 0) valorBaixado
                                                                  from tbcaixancc with(nolock)
                                                                  join tbclientes with(nolock) on tbcaixancc.tbClientes_CPFCNPJ = tbclientes.tbClientes_CPFCNPJ
                                                                  where tbCaixaNCC_Numero = '{0}' and isnull(tbClientes_Nome, '') <> ''
                                                                      and tbPedidoVenda_Novo is null", (stNumeroNCC ?? string.Empty).Replace("'", "''")), nomeBanco);
            // When several rows match, only the first one is read.
            if (dt != null && dt.Rows.Count > 0)
            {
                return new NCC
                {
                    stCpfCliente = dt.Rows[0]["tbClientes_CPFCNPJ"].ToString(),
                    stNomeCliente = dt.Rows[0]["tbclientes_nome"].ToString(),
                    stIDNCC = dt.Rows[0]["tbCaixaNCC_id"].ToString(),
                    dbValorNCC = Convert.ToDouble(dt.Rows[0]["tbCaixaNCC_ValorCredito"].ToString()),
                    dbValorUtilizado = Convert.ToDouble(dt.Rows[0]["valorUtilizado"].ToString()),
                    dbValorBaixado = Convert.ToDouble(dt.Rows[0]["valorBaixado"].ToString()),
                    idFilial = Convert.ToInt32(dt.Rows[0]["tbfiliais_id"].ToString())
                };
            }
            else
            {
                // A note that is not found yields an object with empty strings and zero amounts
                // rather than null, so an empty stIDNCC is how a caller tells that nothing
                // matched.
                return new NCC();
            }
        }

        /// <summary>
        /// Runs the same lookup on the caller's connection and transaction. It selects neither the
        /// CPF nor the branch, so on a match stCpfCliente stays empty and idFilial stays 0, as the
        /// constructor set them.
        /// </summary>
        public NCC ConsultaCartaCredito(SqlConnection Conn, SqlTransaction Tran, string stNumeroNCC)
        {
            DataTable dt = fnBanco.executeComTransacao(string.Format(@"Select tbCaixaNCC_id, tbclientes_nome, tbCaixaNCC_ValorCredito, isnull(tbCaixaNCC_ValorUtilizado,0) valorUtilizado, isnull(tbCaixaNCC_ValorBaixado, 0) valorBaixado
                                                                              from tbcaixancc with(nolock)
                                                                              join tbclientes with(nolock) on tbcaixancc.tbClientes_CPFCNPJ = tbclientes.tbClientes_CPFCNPJ
                                                                              where tbCaixaNCC_Numero = '{0}' and isnull(tbClientes_Nome, '') <> ''
                                                                                  and tbPedidoVenda_Novo is null", (stNumeroNCC ?? string.Empty).Replace("'", "''")), Conn, Tran, false);
            if (dt != null && dt.Rows.Count > 0)
            {
                return new NCC
                {
                    stNomeCliente = dt.Rows[0]["tbclientes_nome"].ToString(),
                    stIDNCC = dt.Rows[0]["tbCaixaNCC_id"].ToString(),
                    dbValorNCC = Convert.ToDouble(dt.Rows[0]["tbCaixaNCC_ValorCredito"].ToString()),
                    dbValorUtilizado = Convert.ToDouble(dt.Rows[0]["valorUtilizado"].ToString()),
                    dbValorBaixado = Convert.ToDouble(dt.Rows[0]["valorBaixado"].ToString()) 

                };
            }
            else
            {
                return new NCC();
            }
        }

        public DataTable ConsultaFinanceiras(string stNomeBanco, string stIdFilial)
        {
            DataTable dt;
            int idFilial;
            // A non-numeric or empty branch id leaves idFilial at 0. For example, "abc" gives 0,
            // and the query then looks up branch 0 instead of failing.
            int.TryParse(stIdFilial, out idFilial);
            // Lists the active plans of the area that the branch belongs to. The descricao column
            // joins company and plan, so company X with plan Y reads "X - Y". Rows are ordered by
            // company id and then by plan id.
            dt = fnBanco.execute(string.Format(@"select fp.tbFinanceirasPlanos_id id, f.tbFinanceiras_Descricao + ' - ' + fp.tbFinanceirasPlanos_Descricao descricao, fp.tbFinanceirasPlanos_QtdeParcelas parcelas
                                                                from tbfinanceiras f 
                                                                inner join tbfinanceirasplanos fp on f.tbFinanceiras_id = fp.tbFinanceiras_id
                                                                where f.tbFinanceiras_Ativo = 1
                                                                and f.tbAreas_id = (select tbareas_id from tbfiliais where tbfiliais_id = {0})
                                                                order by f.tbFinanceiras_id, fp.tbFinanceirasPlanos_id", idFilial), stNomeBanco);

            // This follows the same null-for-empty rule as ConsultaAdministradoras.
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
        /// Retorna uma Lista de Financiadoras e os Planos específicos de cada uma
        /// </summary>
        /// <param name="stNomeBanco"></param>
        /// <param name="stIdFilial"></param>
        /// <returns></returns>
        public List<Financeiras> ConsultaFinanceirasPlanos(string stNomeBanco, string stIdFilial)
        {
            // Unlike ConsultaFinanceiras, this method returns an empty list instead of null when
            // the query yields null or no rows.
            List<Financeiras> Lista = new List<Financeiras>();
            int idFilial;
            // As in ConsultaFinanceiras, a branch id that cannot be parsed falls back to 0.
            int.TryParse(stIdFilial, out idFilial);

            // Uses the same filter and order as ConsultaFinanceiras, but keeps the ids, the plan
            // description, the installment count and the adjustment factor in separate columns.
            DataTable dt = fnBanco.execute(string.Format(@"select f.tbFinanceiras_id tbFinanceiras_id, f.tbFinanceiras_Descricao tbFinanceiras_Descricao, fp.tbFinanceirasPlanos_id tbFinanceirasPlanos_id, 
	                                                                       fp.tbFinanceirasPlanos_Descricao tbFinanceirasPlanos_Descricao, 
                                                                           fp.tbFinanceirasPlanos_QtdeParcelas tbFinanceirasPlanos_QtdeParcelas,
                                                                           fp.tbFinanceirasPlanos_FatorReajuste tbFinanceirasPlanos_FatorReajuste
                                                                    from tbfinanceiras f 
                                                                    inner join tbfinanceirasplanos fp on f.tbFinanceiras_id = fp.tbFinanceiras_id
                                                                    where f.tbFinanceiras_Ativo = 1
                                                                    and f.tbAreas_id = (select tbareas_id from tbfiliais where tbfiliais_id = {0})
                                                                    order by f.tbFinanceiras_id, fp.tbFinanceirasPlanos_id", idFilial), stNomeBanco);

            if (dt != null && dt.Rows.Count > 0)
            {
                // Each plan row becomes one Financeiras entry, so a company with three plans
                // appears three times with the same Financeira_ID and Financeira.
                foreach (DataRow dr in dt.Rows)
                {
                    Banco.Financeiras x = new Financeiras();
                    x.Financeira_ID = Convert.ToInt32(dr["tbFinanceiras_id"]);
                    x.Financeira = dr["tbFinanceiras_Descricao"].ToString();
                    x.FinanceiraPlano_ID = Convert.ToInt32(dr["tbFinanceirasPlanos_id"]);
                    x.FinanceiraPlano = dr["tbFinanceirasPlanos_Descricao"].ToString();
                    x.QtdeParcelas = Convert.ToInt32(dr["tbFinanceirasPlanos_QtdeParcelas"]); ;
                    x.FatorReajuste = Convert.ToDouble(dr["tbFinanceirasPlanos_FatorReajuste"]);
                    Lista.Add(x);
                }
            }

            return Lista;

        }
    }

    /// <summary>
    /// Describes one financing plan together with its company. It is filled either by
    /// ConsultaFinanceirasPlanos or by CarregaDadosFinanceira, and Mensagem carries the reason when
    /// loading fails.
    /// </summary>
    public class Financeiras
    {
        string st_Mensagem;
        int i_Financeiraid;
        string st_Financeira;
        int i_FinanceiraPlanoid;
        string st_FinanPlano;
        int i_QtdeParcelas;
        double db_FatorReajuste;

        public string Mensagem 
        {
            get { return st_Mensagem; }
            set { st_Mensagem = value; }
        }

        public int Financeira_ID 
        {
            get { return i_Financeiraid; }
            set { i_Financeiraid = value; }
        }

        public string Financeira 
        {
            get { return st_Financeira; }
            set { st_Financeira = value; }
        }

        public int FinanceiraPlano_ID 
        {
            get { return i_FinanceiraPlanoid; }
            set { i_FinanceiraPlanoid = value; }
        }

        public string FinanceiraPlano 
        {
            get { return st_FinanPlano; }
            set { st_FinanPlano = value; }
        }

        public int QtdeParcelas 
        {
            get { return i_QtdeParcelas; }
            set { i_QtdeParcelas = value; }
        }

        public double FatorReajuste 
        {
            get { return db_FatorReajuste; }
            set { db_FatorReajuste = value; }
        }

        /// <summary>
        /// Consulta os dados relativos a financeira principal do plano passado como paremetro
        /// </summary>
        /// <param name="idFinanceira"></param>
        /// <returns></returns>
        public bool CarregaDadosFinanceira(string stBanco, int idFinanceiraPlano)
        {
            // Loads the plan with the given id into this object and returns true; otherwise it
            // sets st_Mensagem and returns false. Fields are not cleared on failure, so values
            // from an earlier successful load remain, and st_Mensagem is not cleared on success.
            DataTable dt = new DataTable();
            dt = fnBanco.execute(string.Format(@"select
	                                                            fn.tbFinanceiras_id,
                                                                fn.tbFinanceiras_Descricao,
                                                                fnp.tbFinanceirasPlanos_Descricao,
                                                                fnp.tbFinanceirasPlanos_QtdeParcelas,
                                                                fnp.tbFinanceirasPlanos_FatorReajuste
                                                            from tbFinanceirasPlanos fnp
                                                            inner join tbFinanceiras fn on fn.tbFinanceiras_id = fnp.tbFinanceiras_id
                                                            where fnp.tbFinanceirasPlanos_id={0}", idFinanceiraPlano), stBanco);
            // A null table and an empty table get different messages, which separates a failed
            // query from a plan that does not exist.
            if (dt == null)
            {
                st_Mensagem = "DataTable null - Financeiras.CarregaDadosFinanceira";
                return false;
            }

            if (dt.Rows.Count > 0)
            {
                // The company id and the installment count pass through Convert.ToInt16, so each
                // must lie within -32768..32767 or the conversion throws. The plan id is taken
                // from the argument, not from the row.
                i_Financeiraid = Convert.ToInt16(dt.Rows[0]["tbFinanceiras_id"].ToString());
                st_Financeira = dt.Rows[0]["tbFinanceiras_Descricao"].ToString();
                i_FinanceiraPlanoid = idFinanceiraPlano;
                st_FinanPlano = dt.Rows[0]["tbFinanceirasPlanos_Descricao"].ToString();
                i_QtdeParcelas = Convert.ToInt16(dt.Rows[0]["tbFinanceirasPlanos_QtdeParcelas"].ToString());
                db_FatorReajuste = Convert.ToDouble(dt.Rows[0]["tbFinanceirasPlanos_FatorReajuste"].ToString());
                return true;
            }
            else
            {
                st_Mensagem = "Não foi possível carregar os dados do plano selecionado. Aciona a equipe de Suporte!";
                return false;
            }
        }

        /// <summary>
        /// Does the same work as the overload above, with the same results and messages, but runs
        /// on the caller's connection and transaction.
        /// </summary>
        public bool CarregaDadosFinanceira(SqlConnection Conn, SqlTransaction Tran, int idFinanceiraPlano)
        {
            DataTable dt = fnBanco.executeComTransacao(string.Format(@"select
	                                                                              fn.tbFinanceiras_id,
                                                                                  fn.tbFinanceiras_Descricao,
                                                                                  fnp.tbFinanceirasPlanos_Descricao,
                                                                                  fnp.tbFinanceirasPlanos_QtdeParcelas,
                                                                                  fnp.tbFinanceirasPlanos_FatorReajuste
                                                                              from tbFinanceirasPlanos fnp
                                                                              inner join tbFinanceiras fn on fn.tbFinanceiras_id = fnp.tbFinanceiras_id
                                                                              where fnp.tbFinanceirasPlanos_id={0}", idFinanceiraPlano), Conn, Tran, false);
            if (dt == null)
            {
                st_Mensagem = "DataTable null - Financeiras.CarregaDadosFinanceira";
                return false;
            }

            if (dt.Rows.Count > 0)
            {
                i_Financeiraid = Convert.ToInt16(dt.Rows[0]["tbFinanceiras_id"].ToString());
                st_Financeira = dt.Rows[0]["tbFinanceiras_Descricao"].ToString();
                i_FinanceiraPlanoid = idFinanceiraPlano;
                st_FinanPlano = dt.Rows[0]["tbFinanceirasPlanos_Descricao"].ToString();
                i_QtdeParcelas = Convert.ToInt16(dt.Rows[0]["tbFinanceirasPlanos_QtdeParcelas"].ToString());
                db_FatorReajuste = Convert.ToDouble(dt.Rows[0]["tbFinanceirasPlanos_FatorReajuste"].ToString());
                return true;
            }
            else
            {
                st_Mensagem = "Não foi possível carregar os dados do plano selecionado. Aciona a equipe de Suporte!";
                return false;
            }
        }
    }
}
