/*
 * Represents a login user and, once RetornaDadosUsuario succeeds, the branches and cashier
 * operator tied to that user. RetornaDadosUsuario looks the user up by the login and password
 * given to the constructor and copies the row's fields. It then runs two private loaders in order,
 * both keyed on the IdUsuario just read: one fills lstFiliaisAcesso and one sets IdCaixaOperador.
 * The outcome is reported in Mensagem, not by exception or return value. RetornaVendedoresFilial
 * is a separate query that leaves the instance's fields untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;

namespace wsCaixa.Banco
{
    public class Usuario
    {
        private string st_Mensagem;
        private string st_Login;
        private string st_Senha;
        private string st_Nome;
        private bool bl_Caixa;
        private bool bl_Master;
        private bool bl_Gerente;
        private bool bl_Trocafilial;
        private bool bl_ExcluiPedido;
        private Filial f_FilialCadastro;
        private int i_IdUsuario;
        private int i_IdCaixaOperador;
        /// <summary>
        /// Filled by RetornaFiliaisUsuario and created only by the two-argument constructor.
        /// </summary>
        public List<Filial> lstFiliaisAcesso;
        private bool bl_Bloqueado;
        /// <summary>
        /// Public field backing the Vendedor property.
        /// </summary>
        public bool blVendedor;

        public string Mensagem
        {
            get { return st_Mensagem; }
            set { st_Mensagem = value; }
        }

        public string Login
        {
            get { return st_Login; }
            set { st_Login = value; }
        }

        public string Senha
        {
            get { return st_Senha; }
            set { st_Senha = value; }
        }

        public string Nome
        {
            get { return st_Nome; }
            set { st_Nome = value; }
        }

        public bool Caixa
        {
            get { return bl_Caixa; }
            set { bl_Caixa = value; }
        }

        public bool Master
        {
            get { return bl_Master; }
            set { bl_Master = value; }
        }

        public bool Gerente
        {
            get { return bl_Gerente; }
            set { bl_Gerente = value; }
        }

        public bool TrocaFilial
        {
            get { return bl_Trocafilial; }
            set { bl_Trocafilial = value; }
        }

        public bool ExcluiPedido
        {
            get { return bl_ExcluiPedido; }
            set { bl_ExcluiPedido = value; }
        }

        public Filial FilialCadastro
        {
            get { return f_FilialCadastro; }
            set { f_FilialCadastro = value; }
        }

        public int IdUsuario
        {
            get { return i_IdUsuario; }
            set { i_IdUsuario = value; }
        }

        public int IdCaixaOperador
        {
            get { return i_IdCaixaOperador; }
            set { i_IdCaixaOperador = value; }
        }

        public bool Bloqueado
        {
            get { return bl_Bloqueado; }
            set { bl_Bloqueado = value; }
        }

        public bool Vendedor
        {
            get { return blVendedor; }
            set { blVendedor = value; }
        }

        /// <summary>
        /// Use this constructor before RetornaDadosUsuario. It creates FilialCadastro and
        /// lstFiliaisAcesso, which the loaders write into without checking for null.
        /// </summary>
        public Usuario(string stLogin, string stSenha)
        {
            st_Mensagem = string.Empty;
            st_Login = stLogin;
            st_Senha = stSenha;
            st_Nome = string.Empty;
            bl_Caixa = false;
            bl_Master = false;
            bl_Gerente = false;
            bl_Trocafilial = false;
            f_FilialCadastro = new Filial();
            i_IdUsuario = 0;
            i_IdCaixaOperador = 0;
            lstFiliaisAcesso = new List<Filial>();
        }

        /// <summary>
        /// Leaves every reference field null, FilialCadastro and lstFiliaisAcesso included, so
        /// RetornaDadosUsuario throws on an instance built this way.
        /// </summary>
        public Usuario()
        {
        }

        public void RetornaDadosUsuario(string stNomeBanco)
        {
            // Quotes are doubled so login and password fit inside the SQL literals: ab'c becomes
            // ab''c.
            string stLoginSql = st_Login?.Replace("'", "''");
            string stSenhaSql = st_Senha?.Replace("'", "''");
            // The match is on login and stored password together. Blocked users are not filtered
            // out here: Bloqueado is loaded and left for the caller to check.
            DataTable dt = fnBanco.execute($@"select u.tbusuarios_id as id,
	                                                                            isnull(u.tbUsuarios_Nome,'') as nome,
                                                                                isnull(u.tbusuarios_caixa,0) as caixa,
                                                                                isnull(u.tbUsuarios_Master,0) as master,
                                                                                isnull(u.tbUsuarios_gerente,0) as gerente,
                                                                                isnull(u.tbUsuarios_TrocaFilial,0) as trocafilial,
                                                                                isnull(u.tbFiliais_id,0) as idFilial,
                                                                                isnull(u.tbusuarios_senha, '') as senha,
                                                                                isnull(u.tbUsuarios_ExcluiPedido, 0) excluiPedido,
                                                                                isnull(u.tbUsuarios_Bloqueado, 0) bloqueado,
                                                                                isnull(u.tbUsuarios_Vendedor, 0) vendedor
                                                                        from tbusuarios u where u.tbUsuarios_Login = '{stLoginSql}' and u.tbUsuarios_Senha = '{stSenhaSql}'", stNomeBanco);
            // A null table leaves Mensagem and every field unchanged. Only an empty result sets
            // the invalid-login message.
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    Mensagem = string.Empty;
                    // If several users share this login and password, only the first row is used.
                    IdUsuario = Convert.ToInt32(dt.Rows[0]["id"].ToString());
                    Nome = dt.Rows[0]["nome"].ToString();
                    Caixa = Convert.ToBoolean(dt.Rows[0]["caixa"].ToString());
                    Master = Convert.ToBoolean(dt.Rows[0]["master"].ToString());
                    Gerente = Convert.ToBoolean(dt.Rows[0]["gerente"].ToString());
                    TrocaFilial = Convert.ToBoolean(dt.Rows[0]["trocafilial"].ToString());
                    // Writes into the existing FilialCadastro and sets only its id; its names stay
                    // empty.
                    FilialCadastro.IdFilial = Convert.ToInt32(dt.Rows[0]["idFilial"].ToString());
                    // Senha is replaced by the stored value, and isnull turns a null password into
                    // an empty string.
                    Senha = dt.Rows[0]["senha"].ToString();
                    ExcluiPedido = Convert.ToBoolean(dt.Rows[0]["excluiPedido"].ToString());
                    Bloqueado = Convert.ToBoolean(dt.Rows[0]["bloqueado"].ToString());
                    Vendedor = Convert.ToBoolean(dt.Rows[0]["vendedor"].ToString());

                    // Both loaders key on IdUsuario, so they must run after it is set above. The
                    // branch list loads before the operator id.
                    RetornaFiliaisUsuario(stNomeBanco);
                    RetornaCaixaOperador(stNomeBanco);

                    Mensagem = string.Empty;
                }
                else
                    Mensagem = "Login e senha inválidos!";
            }
        }

        ///Retorna as fliais que o usuario tem acesso
        private void RetornaFiliaisUsuario(string stNomeBanco)
        {
            // The T-SQL IF reads the user's master flag again from the table. A value of 1 lists
            // every unblocked branch; anything else, null included, lists only branches linked
            // through an active tbloginfiliais row. In both cases cnpj is the branch's own CNPJ
            // unless tbfiliais_idSintegra points elsewhere: a branch with idSintegra 3 reports
            // branch 3's CNPJ.
            DataTable dt = fnBanco.execute($@"IF (select tbusuarios_master from tbusuarios where tbusuarios_id = {IdUsuario}) = 1
	                                                                                select f.tbfiliais_id idFilial,
		                                                                                   isnull(f.tbFiliais_Fantasia,'') fantasia,
                                                                                           isnull(f.tbFiliais_Razao, '') razao,
                                                                                           {IdUsuario} idUsuario,
                                                                                           f.tbfiliais_uf uf,
                                                                                           case when f.tbfiliais_idSintegra is null Then f.tbfiliais_cnpj 
                                                                                                else (select tbfiliais.tbfiliais_cnpj from tbfiliais where tbfiliais.tbfiliais_id = f.tbfiliais_idSintegra )
                                                                                           end cnpj
                                                                                    from tbfiliais f where isnull(tbFiliais_Bloqueado,0) = 0
                                                                                else       
                                                                                    select lf.tbFiliais_id idFilial,
                                                                                         isnull(f.tbFiliais_Fantasia,'') fantasia,
                                                                                         isnull(f.tbFiliais_Razao, '') razao,
                                                                                         lf.tbUsuarios_id idUsuario,
                                                                                         f.tbfiliais_uf uf,
                                                                                         case when f.tbfiliais_idSintegra is null Then f.tbfiliais_cnpj 
                                                                                                else (select tbfiliais.tbfiliais_cnpj from tbfiliais where tbfiliais.tbfiliais_id = f.tbfiliais_idSintegra )
                                                                                         end cnpj
                                                                                    from tbloginfiliais lf 
                                                                                    inner join tbfiliais f on lf.tbFiliais_id = f.tbFiliais_id
                                                                                    where lf.tbUsuarios_id = {IdUsuario}
                                                                                    and lf.tbLoginFiliais_Ativo = 1 and isnull(f.tbFiliais_Bloqueado,0) = 0", stNomeBanco);
            // Rows are appended without clearing the list, so a second call adds the same branches
            // again. An empty or failed query leaves the list as it was.
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    Filial f = new Filial();
                    // The id cell is converted directly. A null uf or cnpj becomes an empty string
                    // through ToString.
                    f.IdFilial = Convert.ToInt32(dr["idFilial"]);
                    f.Fantasia = dr["fantasia"].ToString();
                    f.RazaoSocial = dr["razao"].ToString();
                    f.uf = dr["uf"].ToString();
                    f.CNPJ = dr["cnpj"].ToString();
                    lstFiliaisAcesso.Add(f);
                }
            }
        }

        ///Retorna o código do caixa operador
        private void RetornaCaixaOperador(string stNomeBanco)
        {
            // Only the first operator row counts. With none, IdCaixaOperador keeps its current
            // value, 0 from the constructor.
            DataTable dt = fnBanco.execute($@"select co.tbCaixaOperador_id idCaixaOperador from tbcaixaoperador co where co.tbUsuarios_id = {IdUsuario}", stNomeBanco);
            if (dt != null && dt.Rows.Count > 0)
                IdCaixaOperador = Convert.ToInt32(dt.Rows[0]["idCaixaOperador"].ToString());
        }

        public DataTable RetornaVendedoresFilial(string stNomeBanco, string stIDFilial)
        {
            // A non-numeric stIDFilial becomes 0, as in Filial.ConsultaFilial.
            long.TryParse(stIDFilial, out long lIdFilial);
            // A user qualifies through an active tbloginfiliais link or a home branch equal to the
            // id. The left join keeps users with no link rows, and distinct merges users matched
            // several times. The blocked test has no isnull, so users with a null flag are
            // excluded. with (nolock) reads without waiting on locks and may see uncommitted rows.
            DataTable dt = fnBanco.execute($@"select distinct tbUsuarios.tbUsuarios_id id, tbUsuarios.tbUsuarios_Nome nome from tbUsuarios with (nolock)
                                                                        left join tbLoginFiliais with (nolock) on tbLoginFiliais.tbUsuarios_id = tbUsuarios.tbUsuarios_id
                                                                    where (tbLoginFiliais.tbFiliais_id = {lIdFilial} or tbUsuarios.tbFiliais_id = {lIdFilial})
                                                                        and tbUsuarios.tbUsuarios_Bloqueado = 0
                                                                        and tbUsuarios.tbUsuarios_Vendedor  = 1
                                                                        and (tbLoginFiliais.tbLoginFiliais_Ativo = 1 or tbUsuarios.tbFiliais_id = {lIdFilial})
                                                                    order by tbUsuarios.tbUsuarios_Nome", stNomeBanco);
            // An empty result comes back as null, so callers must check for null rather than
            // Rows.Count.
            if (dt != null && dt.Rows.Count > 0)
                return dt;
            else
                return null;
        }
    }
}
