/*
 * Loads the settings of a stock group into a Grupo object, finding the group through a stock
 * record id, either from a named database or inside a caller's connection and transaction. Each
 * flag and the discount limit are read from isnull-wrapped columns, so a NULL setting reads as off
 * and a NULL limit reads as 0. The load methods return true on success and otherwise leave the
 * reason in st_Mensagem. ConsultaGrupos lists the active groups as a raw table, and
 * ProdutoEquivalente is a plain pair of strings.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.SqlClient;

namespace wsCaixa.Banco
{
    /// <summary>
    /// State lives in public fields that the properties below also expose, so writing through
    /// either one changes the same value.
    /// </summary>
    public class Grupo
    {
        public string st_Mensagem;
        public int i_Grupoid;
        public string st_NomeGrupo;
        public string st_TipoGrupo;
        public bool bo_MovimentaEstoque;
        public bool bo_UtilizaFator;
        public bool bo_InformaCliente;
        public bool bo_UsaECF;
        public bool bo_PermiteEditarValorVenda;
        public bool bo_DevolucaoVenda;
        public double db_LimiteDesconto;

        public string Mensagem
        {
            get { return st_Mensagem; }
            set { st_Mensagem = value; }
        }

        public int Grupo_ID
        {
            get { return i_Grupoid; }
            set { i_Grupoid = value; }
        }

        public string NomeGrupo
        {
            get { return st_NomeGrupo; }
            set { st_NomeGrupo = value; }
        }

        public string TipoGrupo
        {
            get { return st_TipoGrupo; }
            set { st_TipoGrupo = value; }
        }

        public bool MovimentaEstoque
        {
            get { return bo_MovimentaEstoque; }
            set { bo_MovimentaEstoque = value; }
        }

        public bool UtilizaFator
        {
            get { return bo_UtilizaFator; }
            set { bo_UtilizaFator = value; }
        }

        public bool InformaCliente
        {
            get { return bo_InformaCliente; }
            set { bo_InformaCliente = value; }
        }

        public bool UsaECF
        {
            get { return bo_UsaECF; }
            set { bo_UsaECF = value; }
        }

        public bool PermiteEditarValorVenda
        {
            get { return bo_PermiteEditarValorVenda; }
            set { bo_PermiteEditarValorVenda = value; }
        }

        public bool DevolucaoVenda
        {
            get { return bo_DevolucaoVenda; }
            set { bo_DevolucaoVenda = value; }
        }

        public double LimiteDesconto
        {
            get { return db_LimiteDesconto; }
            set { db_LimiteDesconto = value; }
        }

        /// <summary>
        /// idProduto is matched against tbEstoqueFicha_id, and the group is reached through that
        /// record. An unknown id gives zero rows and false. On false the fields keep their earlier
        /// values, and on true st_Mensagem keeps any earlier message.
        /// </summary>
        public bool CarregaDadosGrupo(string stBanco, int idProduto)
        {
            // isnull turns NULL settings into 0 before the parsing below, so, for example, a NULL
            // tbEstoqueGrupo_usaCliente becomes false.
            DataTable dt = fnBanco.execute(string.Format(@"select
	                                                                              eg.tbEstoqueGrupo_id,eg.tbEstoqueGrupo_Descricao,eg.tbEstoqueGrupo_Tipo,
                                                                                  isnull(eg.tbEstoqueGrupo_MoveEstoque,0) MoveEstoque, isnull(eg.tbEstoqueGrupo_Fator,0) Fator,
                                                                                  isnull(eg.tbEstoqueGrupo_usaCliente,0) UsaCliente, isnull(eg.tbEstoqueGrupo_UsaECF,0) UsaECF,
                                                                                  isnull(eg.tbestoqueGrupo_EditarValorVenda,0) EditarVenda, isnull(eg.tbEstoqueGrupo_DevolucaoFiscal,0) DevFiscal,
                                                                                  isnull(eg.tbEstoqueGrupo_LimiteDesconto,0) LimiteDesconto
                                                                              from tbEstoqueFicha ef
                                                                              inner join tbEstoqueGrupo eg on eg.tbEstoqueGrupo_id=ef.tbEstoqueGrupo_id
                                                                              where ef.tbEstoqueFicha_id={0}", idProduto), stBanco);
            // This null check has to come before Rows.Count, which would throw on a null table.
            if (dt == null)
            {
                st_Mensagem = "DataTable null - Grupo.CarregaDadosGrupo";
                return false;
            }

            if (dt.Rows.Count > 0)
            {
                i_Grupoid = Convert.ToInt32(dt.Rows[0]["tbEstoqueGrupo_id"].ToString());
                st_NomeGrupo = dt.Rows[0]["tbEstoqueGrupo_Descricao"].ToString();
                st_TipoGrupo = dt.Rows[0]["tbEstoqueGrupo_Tipo"].ToString();
                // An empty text form, as DBNull produces, means false. Any other text goes to
                // Convert.ToBoolean, which accepts only "True" or "False" in any letter case and
                // throws on anything else.
                bo_MovimentaEstoque = (dt.Rows[0]["MoveEstoque"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["MoveEstoque"].ToString()));
                bo_UtilizaFator = (dt.Rows[0]["Fator"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["Fator"].ToString()));
                bo_InformaCliente = (dt.Rows[0]["UsaCliente"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["UsaCliente"].ToString()));
                bo_UsaECF = (dt.Rows[0]["UsaECF"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["UsaECF"].ToString()));
                bo_PermiteEditarValorVenda = (dt.Rows[0]["EditarVenda"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["EditarVenda"].ToString()));
                bo_DevolucaoVenda = (dt.Rows[0]["DevFiscal"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["DevFiscal"].ToString()));
                // The discount limit follows the same rule, with 0 as the default for empty text;
                // other text is parsed as a double.
                db_LimiteDesconto = (dt.Rows[0]["LimiteDesconto"].ToString().Equals(string.Empty)? 0 : Convert.ToDouble(dt.Rows[0]["LimiteDesconto"].ToString()));
                
                return true;
            }
            else
            {
                // This message differs from the null-table one, so support can tell a missing
                // group apart from a failed query.
                st_Mensagem = "Não foi possível carregar as configurações do grupo. Acione a equipe de Suporte!";
                return false;
            }
        }

        /// <summary>
        /// Uses the same query, parsing, messages and field rules as the overload above, but runs
        /// on the caller's connection and transaction.
        /// </summary>
        public bool CarregaDadosGrupo(SqlConnection Conn, SqlTransaction Tran, int idProduto)
        {
            DataTable dt = fnBanco.executeComTransacao(string.Format(@"select
	                                                                              eg.tbEstoqueGrupo_id,eg.tbEstoqueGrupo_Descricao,eg.tbEstoqueGrupo_Tipo,
                                                                                  isnull(eg.tbEstoqueGrupo_MoveEstoque,0) MoveEstoque, isnull(eg.tbEstoqueGrupo_Fator,0) Fator,
                                                                                  isnull(eg.tbEstoqueGrupo_usaCliente,0) UsaCliente, isnull(eg.tbEstoqueGrupo_UsaECF,0) UsaECF,
                                                                                  isnull(eg.tbestoqueGrupo_EditarValorVenda,0) EditarVenda, isnull(eg.tbEstoqueGrupo_DevolucaoFiscal,0) DevFiscal,
                                                                                  isnull(eg.tbEstoqueGrupo_LimiteDesconto,0) LimiteDesconto
                                                                              from tbEstoqueFicha ef
                                                                              inner join tbEstoqueGrupo eg on eg.tbEstoqueGrupo_id=ef.tbEstoqueGrupo_id
                                                                              where ef.tbEstoqueFicha_id={0}", idProduto), Conn, Tran, false);
            if (dt == null)
            {
                st_Mensagem = "DataTable null - Grupo.CarregaDadosGrupo";
                return false;
            }

            if (dt.Rows.Count > 0)
            {
                i_Grupoid = Convert.ToInt32(dt.Rows[0]["tbEstoqueGrupo_id"].ToString());
                st_NomeGrupo = dt.Rows[0]["tbEstoqueGrupo_Descricao"].ToString();
                st_TipoGrupo = dt.Rows[0]["tbEstoqueGrupo_Tipo"].ToString();
                bo_MovimentaEstoque = (dt.Rows[0]["MoveEstoque"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["MoveEstoque"].ToString()));
                bo_UtilizaFator = (dt.Rows[0]["Fator"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["Fator"].ToString()));
                bo_InformaCliente = (dt.Rows[0]["UsaCliente"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["UsaCliente"].ToString()));
                bo_UsaECF = (dt.Rows[0]["UsaECF"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["UsaECF"].ToString()));
                bo_PermiteEditarValorVenda = (dt.Rows[0]["EditarVenda"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["EditarVenda"].ToString()));
                bo_DevolucaoVenda = (dt.Rows[0]["DevFiscal"].ToString().Equals(string.Empty) ? false : Convert.ToBoolean(dt.Rows[0]["DevFiscal"].ToString()));
                db_LimiteDesconto = (dt.Rows[0]["LimiteDesconto"].ToString().Equals(string.Empty) ? 0 : Convert.ToDouble(dt.Rows[0]["LimiteDesconto"].ToString()));

                return true;
            }
            else
            {
                st_Mensagem = "Não foi possível carregar as configurações do grupo. Acione a equipe de Suporte!";
                return false;
            }
        }

        /// <summary>
        /// Passes on unchanged whatever fnBanco.execute returns; unlike the lookups in
        /// Financeiro_ADO, an empty result is not turned into null here.
        /// </summary>
        public DataTable ConsultaGrupos(string stBase)
        {
            return fnBanco.execute("select * from tbestoquegrupo where tbestoquegrupo_ativo = 1", stBase);
        }
    }

    /// <summary>
    /// Carries two strings, st_CodigoEquivalente and st_IdFicha, and has no behaviour of its own.
    /// </summary>
    public class ProdutoEquivalente
    {
        public string st_CodigoEquivalente;
        public string st_IdFicha;
    }
}
