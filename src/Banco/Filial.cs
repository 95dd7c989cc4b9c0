/*
 * Represents one branch by its id and descriptive fields. It loads the records tied to that id
 * from the database named by stNomeBanco: active cashier users, active ECFs, active SAT devices
 * and raw branch rows. Every list query reads IdFilial at call time, so IdFilial must be set
 * before those methods run. Each loaded object gets this same Filial instance, so all results
 * share it. Empty or failed loads return null rather than an empty list, and only the cashier
 * loader explains why in Mensagem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;

namespace wsCaixa.Banco
{
    public class Filial
    {
        private string st_Mensagem;
        private string st_Fantasia;
        private string st_RazaoSocial;
        private int i_idFilial;

        public string Mensagem
        {
            get { return st_Mensagem; }
            set { st_Mensagem = value; }
        }

        public string Fantasia
        {
            get { return st_Fantasia; }
            set { st_Fantasia = value; }
        }

        public string RazaoSocial
        {
            get { return st_RazaoSocial; }
            set { st_RazaoSocial = value; }
        }

        public int IdFilial
        {
            get { return i_idFilial; }
            set { i_idFilial = value; }
        }

        private string st_uf;
        public string uf
        {
            get { return st_uf; }
            set { st_uf = value; }
        }

        private string st_CNPJ;
        public string CNPJ
        {
            get { return st_CNPJ; }
            set { st_CNPJ = value; }
        }

        /// <summary>
        /// Strings start empty and IdFilial at 0; uf and CNPJ stay null until set, as
        /// Usuario.RetornaFiliaisUsuario does.
        /// </summary>
        public Filial()
        {
            st_Mensagem = string.Empty;
            st_Fantasia = string.Empty;
            st_RazaoSocial = string.Empty;
            i_idFilial = 0;
        }

        ///Retorna lista dos usuários de caixa da filial
        public List<Usuario> RetornoUsuariosCaixaFilial(string stNomeBanco)
        {
            // Only returned when at least one row was read; every other path returns null.
            List<Usuario> ltUsrs = new List<Usuario>();

            // IdFilial is an int, so only digits reach the SQL text. The inner join to
            // tbcaixaoperador drops cashiers with no operator row and repeats a user once per
            // operator row. Blocked users are left out, and a null blocked flag counts as not
            // blocked.
            DataTable dt = fnBanco.execute($@"select u.tbusuarios_id as id,
	                                                                           isnull(u.tbusuarios_login, '') as login,
                                                                               isnull(u.tbUsuarios_Senha, '') as senha,
	                                                                           isnull(u.tbUsuarios_Nome, '') as nome,
                                                                               u.tbusuarios_caixa as caixa,
                                                                               isnull(u.tbUsuarios_Master, 0) as master,
                                                                               isnull(u.tbUsuarios_gerente, 0) as gerente,
                                                                               isnull(u.tbUsuarios_TrocaFilial, 0) as trocafilial,
                                                                               u.tbFiliais_id as idFilial,        
                                                                               c.tbCaixaOperador_id as idCaixaOperador
                                                                        from tbusuarios u 
                                                                        inner join tbFiliais f on f.tbFiliais_id = u.tbFiliais_id
                                                                        inner join tbcaixaoperador c on c.tbUsuarios_id = u.tbusuarios_id
                                                                        where u.tbUsuarios_caixa = 1 and isnull(u.tbUsuarios_Bloqueado,0) = 0 and f.tbfiliais_id = {IdFilial}", stNomeBanco);

            // A null table is read as a database failure and an empty one as a branch with no
            // cashiers. Both return null and are told apart only by Mensagem.
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        Usuario u = new Usuario(string.Empty, string.Empty);
                        u.IdUsuario = Convert.ToInt32(dr["id"].ToString());
                        u.Login = dr["login"].ToString();
                        u.Senha = dr["senha"].ToString();
                        u.Nome = dr["nome"].ToString();
                        // caixa has no isnull, but the where clause keeps only rows where it is 1,
                        // so DBNull never reaches Convert.ToBoolean, which would throw on the
                        // empty string.
                        u.Caixa = Convert.ToBoolean(dr["caixa"].ToString());
                        // Bit columns come back as bool, whose ToString gives "True" or "False",
                        // the text Convert.ToBoolean parses.
                        u.Master = Convert.ToBoolean(dr["master"].ToString());
                        u.Gerente = Convert.ToBoolean(dr["gerente"].ToString());
                        // Each user points at this instance itself, so later changes to this
                        // Filial show through every returned user.
                        u.FilialCadastro = this;
                        u.IdCaixaOperador = Convert.ToInt32(dr["idCaixaOperador"].ToString());

                        ltUsrs.Add(u);
                    }

                    return ltUsrs;
                }
                else
                {
                    Mensagem = "Esta filial não possui usuário de caixa cadastrado no sistema!";
                    return null;
                }
            }
            else
            {
                Mensagem = "Falha ao carregar os usuários de caixa da filial. Entre em contato com o suporte!";
                return null;
            }
        }

        ///Retorna os ecfs ativos da filial
        public List<SetupECF> RetornoECFsAtivos(string stNomeBanco)
        {
            List<SetupECF> ltECFs = new List<SetupECF>();

            // codigo is a literal empty string, so Codigo is always empty. Only rows with
            // tbSetupECF_Ativo = 1 are read, so Ativo is always true here.
            DataTable dt = fnBanco.execute($@"select se.tbSetupECF_id id,
                                                                    isnull(se.tbSetupECF_Ativo,0) ativo,
                                                                    isnull(se.tbSetupECF_Descricao,'') descricao,
                                                                    isnull(se.tbSetupECF_Marca,'') marca,
                                                                    isnull(se.tbSetupECF_Modelo,'') modelo,
                                                                    isnull(se.tbSetupECF_SRFabrica,'') numeroSerie,
                                                                    isnull(se.tbSetupECF_UsaAliquotaReduzida, 0) aliquotaReduzida,
                                                                    '' codigo
                                                                    from tbsetupecf se where se.tbFiliais_id = {IdFilial} and se.tbSetupECF_Ativo = 1", stNomeBanco);

            // Unlike the cashier loader, failure and an empty result both return null without
            // setting Mensagem.
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SetupECF ecf = new SetupECF(this);
                    ecf.IdECF = Convert.ToInt32(dr["id"].ToString());
                    ecf.Ativo = Convert.ToBoolean(dr["ativo"].ToString());
                    ecf.Descricao = dr["descricao"].ToString();
                    ecf.Marca = dr["marca"].ToString();
                    ecf.Modelo = dr["modelo"].ToString();
                    ecf.NumeroSerie = dr["numeroSerie"].ToString();
                    ecf.AliquotaReduzida = Convert.ToBoolean(dr["aliquotaReduzida"].ToString());
                    ecf.Codigo = dr["codigo"].ToString();

                    ltECFs.Add(ecf);
                }

                return ltECFs;
            }
            else
                return null;
        }

        ///Retorna os SATs ativos da filial
        public List<SetupSAT> RetornoSatsAtivos(string stNomeBanco)
        {
            List<SetupSAT> ltSats = new List<SetupSAT>();

            // select * leaves the row to be read by column name below. DataRow lookup ignores
            // case, so tbSatSetup_id matches tbSATSetup_id, but a missing column throws
            // ArgumentException.
            DataTable dt = fnBanco.execute($@"select * from fiscal.tbSATSetup where tbSATSetup_Ativo = 1 and tbFiliais_id = {IdFilial}", stNomeBanco);

            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SetupSAT sat = new SetupSAT();
                    // Every SAT field, the id included, is kept as a string, and a DBNull cell
                    // becomes an empty string.
                    sat.ID = dr["tbSatSetup_id"].ToString();
                    sat.CodigoAtivacao = dr["tbSatSetup_CodigoAtivacao"].ToString();
                    sat.Marca = dr["tbSATSetup_Fabricante"].ToString();
                    sat.NumeroSerie = dr["tbSATSetup_NSerie"].ToString();
                    sat.FilialSAT = this;
                    sat.SignAC = dr["tbSatSetup_Assinatura"].ToString();
                    sat.Descricao = dr["tbSatSetup_Descricao"].ToString();
                    sat.ChaveAcessoValidador = dr["tbSatSetup_ChaveAcessoValidador"].ToString();

                    ltSats.Add(sat);
                }

                return ltSats;
            }
            else
                return null;
        }

        public DataTable ConsultaFilial(string stNomeBanco, string stIDFilial)
        {
            // When stIDFilial is not a whole number, TryParse leaves lIdFilial at 0 and the query
            // looks up id 0 instead of failing: "12" gives 12, "12a" gives 0.
            long.TryParse(stIDFilial, out long lIdFilial);
            return fnBanco.execute($@"select * from tbfiliais where tbfiliais_id = {lIdFilial}", stNomeBanco);
        }

        /// <summary>
        /// Same lookup run on the caller's open connection and transaction, so it sees that
        /// transaction's uncommitted rows; the caller owns and closes both.
        /// </summary>
        public DataTable ConsultaFilial(SqlConnection Conn, SqlTransaction Tran, string stIDFilial)
        {
            long.TryParse(stIDFilial, out long lIdFilial);
            return fnBanco.executeComTransacao(@"select * from tbfiliais where tbfiliais_id = " + lIdFilial, Conn, Tran, false);
        }

        /// <summary>
        /// Returns every branch whose blocked flag is false or null, with no filter by IdFilial.
        /// </summary>
        public DataTable ConsultaFiliais(string stNomeBanco)
        {
            return fnBanco.execute(@"select * from tbfiliais where isnull(tbfiliais_bloqueado,0) = 0", stNomeBanco);
        }
    }
}
