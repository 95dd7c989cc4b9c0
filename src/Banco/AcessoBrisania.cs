/*
 * Authenticates users of a client system in two stages and handles password recovery.
 * ValidaUsuarioScripts first looks up the company in the scripts database, checks the request
 * domain and status, and stores that client's connection string, colour and database name.
 * ValidaAcessoUsuario and EsqueciSenha then query that client database, so the lookup must succeed
 * before any user query. A login passes either through
 * ELNELORSistemasAuthenticate.ValidaAcessoUsuarioApi, which maps it to the shared
 * ST_USUARIO_ELNELOR row, or by matching login and password in tbUsuarios. Static helpers write
 * and check access-log rows keyed by the issued token, and other methods return connection details
 * read from the scripts database.
 */
using Funcoes;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace wsCaixa.Banco
{
    public class AcessoBrisania
    {
        #region [ Propriedades da Classe ] 

        /// <summary>
        /// Address used only by EsqueciSenha to find the user; it is set only by the three-argument
        /// constructor.
        /// </summary>
        private string stEmail;
        private string stLogin;
        private string stSenha;
        /// <summary>
        /// Company identification matched against tbclientes.Identificacao; a null value is sent to
        /// the query as an empty string.
        /// </summary>
        private string stEmpresa;
        /// <summary>
        /// Request domain, compared exactly with the client's registered URL after the scheme is
        /// removed; it must not be null, since ValidaUsuarioScripts calls ToString and Contains on
        /// it.
        /// </summary>
        private string stDominio;
        /// <summary>
        /// Empty until ValidaUsuarioScripts succeeds and sets it to the client's database name;
        /// ConsultaUsuario, fnBanco.execute and FindConnectionDatabase all use it, so they must run
        /// after that call.
        /// </summary>
        private string stBanco;
        /// <summary>
        /// Stored by the five-argument constructor but not read by any method here;
        /// GravaLogAcessoUsuario takes its own IP parameter.
        /// </summary>
        private string ipMaquina;
        /// <summary>
        /// Reserved login: typing it directly is refused in ValidaUsuarioScripts, yet after a
        /// successful API check its tbUsuarios row supplies the id and the flags.
        /// </summary>
        public const string ST_USUARIO_ELNELOR = "ELNELOR";

        #endregion 

        #region [ Atributos da Classe ]

        public string Usuario { get; set; }
        public string Login { get; set; }
        public string Senha { get; set; }
        public long IdUsuario { get; set; }
        public string MensagemValidacao { get; set; }
        public bool AcessoLiberado { get; set; }
        public bool TrocaSenha { get; set; }
        /// <summary>
        /// Full SQL Server connection string that ValidaUsuarioScripts builds from the client's
        /// server, database, user and password.
        /// </summary>
        public string Conexao { get; set; }
        public string URLRedirect { get; set; }
        public string CorSisitema { get; set; }
        /// <summary>
        /// A new Guid is issued for each successful login. ValidaTokenAcesso accepts it only after
        /// a caller has logged it through GravaLogAcessoUsuario with a 'SUCESSO' result.
        /// </summary>
        public string TokenAcesso { get; set; }

        #endregion

        #region [ Construtores Padrão ] 

        /// <summary>
        /// Leaves every property at its default, with null strings; EsqueciSenha uses it to build
        /// its result objects.
        /// </summary>
        public AcessoBrisania() { }

        /// <summary>
        /// Password-recovery constructor: no login or password is set, so only EsqueciSenha, which
        /// skips the login check, fits this instance.
        /// </summary>
        public AcessoBrisania(string stEmail, string stEmpresa, string stDominio)
        {
            this.stEmail = stEmail;
            this.stEmpresa = stEmpresa;
            this.stDominio = stDominio;
        }

        /// <summary>
        /// Login constructor without an IP; TokenAcesso stays null here, unlike in the
        /// five-argument overload.
        /// </summary>
        public AcessoBrisania(string stLogin, string stSenha, string stEmpresa, string stDominio)
        {
            this.stLogin = stLogin;
            this.stSenha = stSenha;
            this.stEmpresa = stEmpresa;
            this.stDominio = stDominio;

            //Atributos iniciais
            Usuario = string.Empty;
            IdUsuario = 0;
            MensagemValidacao = string.Empty;
            AcessoLiberado = false;
            TrocaSenha = false;
            Conexao = string.Empty;
            URLRedirect = string.Empty;
            CorSisitema = string.Empty;

        }

        public AcessoBrisania(string stLogin, string stSenha, string stEmpresa, string stDominio, string ipMaquina)
        {
            this.stLogin = stLogin;
            this.stSenha = stSenha;
            this.stEmpresa = stEmpresa;
            this.stDominio = stDominio;
            this.ipMaquina = ipMaquina;

            //Atributos iniciais
            Usuario = string.Empty;
            IdUsuario = 0;
            MensagemValidacao = string.Empty;
            AcessoLiberado = false;
            TrocaSenha = false;
            Conexao = string.Empty;
            URLRedirect = string.Empty;
            CorSisitema = string.Empty;
            TokenAcesso = string.Empty;

        }

        #endregion

        #region [ Metodos Básicos ] 

        /// <summary>
        /// Reports its outcome through AcessoLiberado and MensagemValidacao rather than a return
        /// value; on success it also fills TokenAcesso, TrocaSenha and IdUsuario. Every failure
        /// path sets AcessoLiberado to false and returns early. stLogin and stSenha must be
        /// non-null, or Replace throws.
        /// </summary>
        public void ValidaAcessoUsuario()
        {
            //Protegendo Sql Injection
            Login = stLogin.Replace("'", string.Empty);
            // Login and Senha are the quote-stripped copies used by the local queries; the API
            // call below receives stLogin and stSenha as given.
            Senha = stSenha.Replace("'", string.Empty);

            // Must come first: it rejects the reserved login, checks company, domain and status,
            // and sets stBanco, without which the queries below have no database.
            if (!ValidaUsuarioScripts())
                return;

            var ret = new ELNELORSistemasAuthenticate(stLogin, stSenha);

            bool actionResultApi = ret.ValidaAcessoUsuarioApi();

            // The API call succeeded but returned no login: this is treated as a blocked user or a
            // wrong password, and the local tables are not tried.
            if (actionResultApi && string.IsNullOrEmpty(ret.LoginAcesso))
            {
                MensagemValidacao = "Este usuário está bloqueado no sistema ou a senha está incorreta!";
                AcessoLiberado = false;
                return;
            }

            DataTable dtRetorno;

            // The API accepted the user, so the id and flags come from the shared reserved user's
            // row, while Usuario shows the login that was typed.
            if (actionResultApi && !string.IsNullOrEmpty(ret.LoginAcesso))
            {
                dtRetorno = fnBanco.execute($@"select u.tbUsuarios_id [id],
                                               isnull(tbUsuarios_Bloqueado,0) bloqueado, isnull(u.tbUsuarios_TrocarSenha, 0) trocaSenha, u.tbUsuarios_Nome nome 
                                               from tbUsuarios u 
                                               where u.tbUsuarios_Login = '{ST_USUARIO_ELNELOR}'", stBanco);

                this.Usuario = Login;
            }
            else
            {
                // This first query only checks that the login exists, so a missing user and a
                // wrong password get the same message at different steps. Passing null keeps
                // ConsultaUsuario from adding @Senha.
                DataTable dtUsuarioExiste = ConsultaUsuario(
                                @"select u.tbUsuarios_id [id], isnull(tbUsuarios_Bloqueado,0) bloqueado, isnull(u.tbUsuarios_TrocarSenha, 0) trocaSenha, u.tbUsuarios_Nome nome 
                                  from tbUsuarios u 
                                  where u.tbUsuarios_Login = @Login",
                                Login, null);

                if (dtUsuarioExiste == null || dtUsuarioExiste.Rows.Count == 0)
                {
                    MensagemValidacao = "Não foi possível validar seu usuário. Verifique o nome da empresa, login e senha!";
                    AcessoLiberado = false;
                    return;
                }

                // Login and password must match in the same row; only then is the display name
                // taken from it.
                dtRetorno = ConsultaUsuario(
                            @"select u.tbUsuarios_id [id], isnull(tbUsuarios_Bloqueado,0) bloqueado, isnull(u.tbUsuarios_TrocarSenha, 0) trocaSenha, u.tbUsuarios_Nome nome 
                              from tbUsuarios u 
                              where u.tbUsuarios_Login = @Login and u.tbUsuarios_Senha = @Senha",
                            Login, Senha);

                if (dtRetorno != null && dtRetorno.Rows.Count > 0)
                {
                    this.Usuario = dtRetorno.Rows[0]["nome"].ToString();
                }
                else
                {
                    MensagemValidacao = "Não foi possível validar seu usuário. Verifique o nome da empresa, login e senha!";
                    AcessoLiberado = false;
                    return;
                }
            }

            // Catches the API branch when the reserved user's row is missing; the local branch has
            // already checked its own result.
            if (dtRetorno == null || dtRetorno.Rows.Count == 0)
            {
                MensagemValidacao = "Não foi possível validar seu usuário. Verifique o nome da empresa, login e senha!";
                AcessoLiberado = false;
                return;
            }

            // bloqueado comes from isnull(...,0), and its text must parse as True or False for
            // Convert.ToBoolean; any other text makes it throw FormatException.
            if (Convert.ToBoolean(dtRetorno.Rows[0]["bloqueado"].ToString()).Equals(true))
            {
                MensagemValidacao = "Este usuário está bloqueado no sistema!";
                AcessoLiberado = false;
                return;
            }

            //Gerando token de acesso com Guid
            string stTokenAcesso = Guid.NewGuid().ToString();
            TokenAcesso = stTokenAcesso;

            // Values come from the first row only; if several rows matched, the others are
            // ignored.
            TrocaSenha = Convert.ToBoolean(dtRetorno.Rows[0]["trocaSenha"].ToString());
            IdUsuario = Convert.ToInt64(dtRetorno.Rows[0]["id"].ToString());
            AcessoLiberado = true;
        }

        /// <summary>
        /// Inserts one access-log row on the panel database, with DataHora taken from the server
        /// clock by getdate(). Only rows whose ResultadoAutenticacao is 'SUCESSO' count later in
        /// ValidaTokenAcesso. Exceptions from opening the connection or executing the insert are
        /// not caught here.
        /// </summary>
        public static void GravaLogAcessoUsuario(string login, string empresa, long bancoId, string resultadoAutenticacao, string ipMaquina, string tokenAcesso)
        {
            using (SqlConnection con = fnBanco.OpenConnection(LogSistema_DTO.ST_BANCO_PAINEL))
            using (SqlCommand cmd = fnBanco.CreateCommand(con, null,
                @"INSERT INTO [LogProjetos].[tbLogAcessos] (IdentificacaoEmpresa, Login, ResultadoAutenticacao, Database_Id, IpMaquina, TokenAcesso, DataHora)
                  VALUES (@IdentificacaoEmpresa, @Login, @ResultadoAutenticacao, @Database_Id, @IpMaquina, @TokenAcesso, getdate())",
                new object[] { "@IdentificacaoEmpresa", empresa }, new object[] { "@Login", login },
                new object[] { "@ResultadoAutenticacao", resultadoAutenticacao }, new object[] { "@Database_Id", bancoId },
                new object[] { "@IpMaquina", ipMaquina }, new object[] { "@TokenAcesso", tokenAcesso }))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public static void GravaLogoutUsuario(string login, string empresa)
        {
        }



        /// <summary>
        /// Maps a database name to its tbDataBases id in the scripts database. It returns 0 when no
        /// row matches and takes the first row when several do.
        /// </summary>
        public static long GetDataBaseId(string stDataBaseName)
        {
            DataTable dt = new DataTable();
            string stSQL = @"
                    SELECT d.Id [id] 
                    FROM [dbo].[tbDataBases] d 
                    WHERE d.[DatabaseName] = @DatabaseName";

            using (SqlDataAdapter fill = new SqlDataAdapter(stSQL, ConfigurationManager.ConnectionStrings["ConnectionStringScripts"].ConnectionString.ToString()))
            {
                fill.SelectCommand.Parameters.AddWithValue("@DatabaseName", (object)stDataBaseName ?? DBNull.Value);
                fill.Fill(dt);
            }

            if (dt != null && dt.Rows.Count > 0)
            {
                // long.Parse reads the text of the id, so a non-numeric value would throw.
                return long.Parse(dt.Rows[0]["id"].ToString());
            }

            return 0;
        }

        #endregion

        #region [ Métodos Auxiliares ] 

        private DataTable ConsultaUsuario(string stSQL, string stLoginUsuario, string stSenhaUsuario)
        {
            DataTable dt = new DataTable();

            using (SqlDataAdapter fill = new SqlDataAdapter(stSQL, Functions.Code.Conexao.FindConnectionDatabase(stBanco)))
            {
                fill.SelectCommand.Parameters.AddWithValue("@Login", (object)stLoginUsuario ?? DBNull.Value);
                if (stSenhaUsuario != null)
                    fill.SelectCommand.Parameters.AddWithValue("@Senha", stSenhaUsuario);
                fill.Fill(dt);
            }

            return dt;
        }

        /// <summary>
        /// Resolves the company in the scripts database and prepares the instance for user queries.
        /// Passing withEmail as true skips the reserved-login check, which is also what lets
        /// EsqueciSenha run with Login unset. On success it sets Conexao, CorSisitema and stBanco;
        /// on failure it sets MensagemValidacao and returns false.
        /// </summary>
        private bool ValidaUsuarioScripts(bool withEmail = false)
        {
            // Login is upper-cased before the comparison, so the reserved login is refused in any
            // casing.
            if (!withEmail && (Login.ToUpper().Equals(ST_USUARIO_ELNELOR)))
            {
                MensagemValidacao = "Este usuário está impedido de acessar o sistema, utilize o seu usuário do Portal de Scripts da ELNELOR!";
                AcessoLiberado = false;
                return false;
            }

            DataSet ds = new DataSet();
            // Builds one row per matching client. CorSistema comes from a scalar subquery, so it
            // stays NULL when the parameter is absent, and SQL Server raises an error if the
            // company has more than one value.
            string stSQL = @"declare @Retorno Table(Status varchar(1000), DatabaseName varchar(1000), Servidor varchar(1000), Usuario varchar(1000), Senha varchar(1000), URL varchar(1000), CorSistema varchar(1000), 
                                            ModuloADM varchar(1000), ModuloFinanceiro varchar(1000), ModuloConciliador varchar(1000), ModuloMetas varchar(1000), ModuloGC varchar(1000), ModuloLoja varchar(1000))

                                            insert into @Retorno (Status, DatabaseName, Servidor, Usuario, Senha, URL)
                                            select c.Status, d.DatabaseName, s.tbServidores_Server, s.tbServidores_User, s.tbServidores_Pass, URL from tbclientes c
                                            join tbdatabases d on c.tbDataBases_Id = d.Id
                                            join tbservidores s on d.tbServidores_Id = s.tbServidores_Id
                                            where Identificacao = @Empresa

                                            update @Retorno set CorSistema = 
                                            (select cp.Valor 
                                            from tbClientesParametros cp
                                            join tbProjetosParametros pp on cp.tbProjetosParametros_Id = pp.Id
                                            join tbclientes c on cp.tbClientes_Id = c.Id
                                            where pp.Parametro = 'CorSistema'
                                            and c.Identificacao = @Empresa)

                                            select * from @Retorno";

            using (SqlDataAdapter fill = new SqlDataAdapter(stSQL, ConfigurationManager.ConnectionStrings["ConnectionStringScripts"].ConnectionString.ToString()))
            {
                fill.SelectCommand.Parameters.AddWithValue("@Empresa", (object)stEmpresa ?? string.Empty);
                fill.Fill(ds);
            }

            // Exactly one client row is required: no match, or several clients sharing the
            // identification, both fall through to the company error below.
            if (ds.Tables.Count == 1 && ds.Tables[0].Rows.Count == 1)
            {
                //Validando origem da requisição
                if (!stDominio.ToString().Contains("localhost"))
                {
                    string stUrl =
                        ds.Tables[0].Rows[0]["URL"].ToString().ToLower()
                        .Replace("http://", string.Empty)
                        .Replace("https://", string.Empty);

                    if (!stDominio.Equals(stUrl))
                    {
                        MensagemValidacao = "Você não pode acessar o sistema através deste link!";
                        AcessoLiberado = false;
                        return false;
                    }
                }

                // Only the exact text INATIVO blocks access; any other status passes.
                if (ds.Tables[0].Rows[0]["Status"].ToString().Equals("INATIVO"))
                {
                    MensagemValidacao = "Este sistema está bloqueado e não pode ser acessado!";
                    AcessoLiberado = false;
                    return false;
                }
                
                //Configurando a Connection
                Conexao = $@"Data Source=" + ds.Tables[0].Rows[0]["Servidor"].ToString() + ";Initial Catalog=" + ds.Tables[0].Rows[0]["DatabaseName"].ToString() + ";Persist Security Info=True;User ID=" + ds.Tables[0].Rows[0]["Usuario"].ToString() + ";Password=" + ds.Tables[0].Rows[0]["Senha"].ToString() + ";Language=brazilian;Pooling=True;Max Pool Size=" + "240" + ";Min Pool Size=1;";

                //Configurando a cor do Layout
                CorSisitema = ds.Tables[0].Rows[0]["CorSistema"].ToString();

                // Set last, after every check has passed, so a failed validation leaves stBanco
                // unset.
                stBanco = ds.Tables[0].Rows[0]["DatabaseName"].ToString();

                return true;
            }

            MensagemValidacao = "Não foi possível validar seu usuário. Verifique o nome da empresa!";
            AcessoLiberado = false;
            return false;
        }

        /// <summary>
        /// Returns the server credentials and the PastaVirtual and PastaFisica parameters for a
        /// database name. The result is null unless exactly one row comes back. The folder columns
        /// are NULL when the parameter is missing, and their scalar subqueries raise an SQL error
        /// when several clients on that database hold a value. A null name is sent as an empty
        /// string.
        /// </summary>
        public DataTable RetornaBancoDTSScripts(String database)
        {
            DataSet ds = new DataSet();
            string stSQL = @"declare @Retorno table (Servidor varchar(1000), [User] varchar(1000), Senha varchar(1000), PastaVirtual varchar(1000), PastaFisica varchar(1000))
                                            insert into @Retorno (Servidor, [User], Senha)
                                            select s.tbServidores_Server, s.tbServidores_User, s.tbServidores_Pass
                                            from tbServidores s
                                            join tbDataBases d on s.tbServidores_Id = d.tbServidores_Id
                                            where d.DatabaseName = @Database

                                            update @Retorno set PastaVirtual = 
                                            (select cp.Valor 
                                            from tbClientesParametros cp
                                            join tbProjetosParametros pp on cp.tbProjetosParametros_Id = pp.Id
                                            join tbclientes c on cp.tbClientes_Id = c.Id
                                            join tbDataBases d on c.tbDataBases_Id = d.Id
                                            where pp.Parametro = 'PastaVirtual'
                                            and d.DatabaseName = @Database)

                                            update @Retorno set PastaFisica = 
                                            (select cp.Valor 
                                            from tbClientesParametros cp
                                            join tbProjetosParametros pp on cp.tbProjetosParametros_Id = pp.Id
                                            join tbclientes c on cp.tbClientes_Id = c.Id
                                            join tbDataBases d on c.tbDataBases_Id = d.Id
                                            where pp.Parametro = 'PastaFisica'
                                            and d.DatabaseName = @Database)

                                            select * from @Retorno";

            using (SqlDataAdapter fill = new SqlDataAdapter(stSQL, ConfigurationManager.ConnectionStrings["ConnectionStringScripts"].ConnectionString.ToString()))
            {
                fill.SelectCommand.Parameters.AddWithValue("@Database", (object)database ?? string.Empty);
                fill.Fill(ds);
            }

            // Several tbDataBases rows with the same name also produce several rows, and so a null
            // result.
            if (ds.Tables.Count == 1 && ds.Tables[0].Rows.Count == 1)
                return ds.Tables[0];


            return null;
        }

        /// <summary>
        /// Lists the databases that are online on the instance behind ConnectionStringScripts,
        /// match the LIKE prefix and are marked Ativo in tbDataBases. The COLLATE makes the name
        /// join ignore case and accents. Servidor is a fixed literal rather than the tbServidores
        /// server. The method returns null instead of an empty table when nothing matches.
        /// </summary>
        public DataTable RetornaConnectionStringBrisaNia()
        {
            DataSet ds = new DataSet();
            string stSQL = $@"declare @Retorno table (DataBaseName varchar(500), Servidor varchar(50), [User] varchar(50), Senha varchar(50))
                               insert into @Retorno (DataBaseName, Servidor, [User], Senha)
                               select 
	                               db.DatabaseName,'203.0.113.29',s.tbServidores_User,s.tbServidores_Pass
                               from sys.databases d
                               join tbDataBases db on db.DatabaseName COLLATE SQL_Latin1_General_CP1_CI_AI = d.name
                               join tbServidores s on s.tbServidores_Id = db.tbServidores_Id
                               where d.state_desc='ONLINE'
                                  and d.name like 'DTS39_TIM%'
                                  --and d.name='DTS39_TIM_IMAGEM_SP'
                                  and db.Ativo = 1
                               order by d.name

                               select * from @Retorno";

            using (SqlDataAdapter fill = new SqlDataAdapter(stSQL, ConfigurationManager.ConnectionStrings["ConnectionStringScripts"].ConnectionString.ToString()))
            {
                fill.Fill(ds);
            }

            if (ds.Tables.Count == 1 && ds.Tables[0].Rows.Count >= 1)
                return ds.Tables[0];


            return null;
        }
        /// <summary>
        /// Returns two fixed database names on a fixed server; only the user and password vary,
        /// read from the DTS-User and DTS-Senha app settings and passed as query parameters.
        /// </summary>
        public DataTable RetornaConnectionStringDTS()
        {
            DataSet ds = new DataSet();
            string stSQL = $@"declare @Retorno table (DataBaseName varchar(500), Servidor varchar(50), [User] varchar(50), Senha varchar(50))
                               insert into @Retorno (DataBaseName, Servidor, [User], Senha)
                               select 'DTS_QA_TIM','203.0.113.140',@User,@Senha
                               union
                               select 'DTS39_TIM_GALBETIA_RN_QA','203.0.113.140',@User,@Senha

                               select * from @Retorno";

            using (SqlDataAdapter fill = new SqlDataAdapter(stSQL, ConfigurationManager.ConnectionStrings["ConnectionStringScripts"].ConnectionString.ToString()))
            {
                fill.SelectCommand.Parameters.AddWithValue("@User", ConfigurationManager.AppSettings["DTS-User"]);
                fill.SelectCommand.Parameters.AddWithValue("@Senha", ConfigurationManager.AppSettings["DTS-Senha"]);
                fill.Fill(ds);
            }

            if (ds.Tables.Count == 1 && ds.Tables[0].Rows.Count >= 1)
                return ds.Tables[0];


            return null;
        }

        /// <summary>
        /// Returns true when at least one panel-database log row matches the company, the login and
        /// the token with the result 'SUCESSO'; the match uses only these four values.
        /// </summary>
        public bool ValidaTokenAcesso(string identificacaoEmpresa, string login, string tokenAcesso)
        {
            return fnBanco.ExecuteIn(LogSistema_DTO.ST_BANCO_PAINEL,
                @"SELECT count(*) FROM [LogProjetos].[tbLogAcessos] l
                  WHERE l.[IdentificacaoEmpresa] = @IdentificacaoEmpresa AND l.[Login] = @Login AND l.[TokenAcesso] = @TokenAcesso AND l.[ResultadoAutenticacao] = 'SUCESSO'",
                new object[] { new object[] { "@IdentificacaoEmpresa", identificacaoEmpresa }, new object[] { "@Login", login }, new object[] { "@TokenAcesso", tokenAcesso } },
                reader => reader.Read() && Convert.ToInt32(reader[0]) > 0);
        }
        #endregion

        #region [ Esqueci Senha ]


        /// <summary>
        /// Unlike ValidaAcessoUsuario, it returns a new AcessoBrisania that carries
        /// MensagemValidacao, with AcessoLiberado true only on success; the current instance keeps
        /// the stBanco and Conexao set by the company lookup.
        /// </summary>
        public AcessoBrisania EsqueciSenha()
        {
            // Passing true skips the reserved-login check, so Login need not be set; the call
            // still sets stBanco for the queries below.
            if (!ValidaUsuarioScripts(true))
                return new AcessoBrisania() { MensagemValidacao = MensagemValidacao };

            // Quotes are doubled because the address is embedded in SQL literals below; for
            // example, the text o'neil becomes o''neil. A null email becomes an empty string.
            string stEmailSql = (stEmail ?? string.Empty).Replace("'", "''");

            // This lookup ignores blocked users; the count and the update inside the transaction
            // do not filter on tbUsuarios_Bloqueado.
            DataTable dtUsuario = fnBanco.execute(
                $@"select u.tbUsuarios_id [id], isnull(tbUsuarios_Bloqueado,0) bloqueado, isnull(u.tbUsuarios_TrocarSenha, 0) trocaSenha, u.tbUsuarios_Nome nome 
                from tbUsuarios u 
                where u.tbUsuarios_Email = '{stEmailSql}' and u.tbUsuarios_Bloqueado = 0",
                stBanco);

            if (dtUsuario == null || dtUsuario.Rows.Count == 0)
            {
                return new AcessoBrisania() { MensagemValidacao = "Não foi possível validar seu usuário. Verifique o nome da empresa!" };
            }

            DataTable dtAux;

            string stConDatabase = Functions.Code.Conexao.FindConnectionDatabase(stBanco);
            using (SqlConnection con = new SqlConnection(stConDatabase))
            {
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }

                using (SqlTransaction trans = con.BeginTransaction())
                {
                    // The mail settings come from the first row of tbSetupSistema.
                    DataTable dt = fnBanco.executeComTransacao("SELECT tbSetupSistema_EmailRemetente [Email], tbSetupSistema_EmailSMTP [Host], tbSetupSistema_EmailPortaSaida [Porta], tbSetupSistema_EmailSSL [UsaSSL], tbSetupSistema_EmailUser [Usr], tbSetupSistema_EmailPass [Pass] FROM tbSetupSistema with(nolock)", con, trans, false);

                    if (dt == null || dt.Rows.Count == 0)
                        return new AcessoBrisania() { MensagemValidacao = "Não foi possível realizar o envio do e-mail! Entre em contato com o suporte tecnico" };

                    // Counts every user sharing the address; zero and more than one are both
                    // rejected, so at this point a single row matches the update. Returning from
                    // inside the using blocks disposes the uncommitted transaction, and nothing
                    // has been written yet at these points.
                    dtAux = fnBanco.executeComTransacao($"Select count(*) from tbUsuarios where tbUsuarios_Email = '{stEmailSql}'", con, trans, false);
                    if (dtAux == null || dtAux.Rows.Count == 0 || dtAux.Rows[0][0].ToString() == "0")
                    {
                        return new AcessoBrisania() { MensagemValidacao = "Não foi possível realizar o envio do e-mail! O e-mail não foi localizado em sua empresa." };
                    }
                    
                    if(int.Parse(dtAux.Rows[0][0].ToString()) > 1)
                    {
                        return new AcessoBrisania() { MensagemValidacao = "Não foi possível realizar o envio do e-mail! O e-mail informado possui mais de um usuário atrelado, entre em contato com seu administrativo para corrigir." };
                    }

                    // Format N gives 32 hex digits with no hyphens, so the token fits the link and
                    // the SQL literal without escaping.
                    string token = Guid.NewGuid().ToString("N");

                    // Stores the token with an expiry of 24 hours from the server clock and forces
                    // a password change; OUTPUT returns the updated name and email into dtAux.
                    dtAux = fnBanco.executeComTransacao($@"Update tbUsuarios set 
                                 tbUsuarios_TokenRecuperacao = '{token}', 
                                 tbUsuarios_TokenExpiracao = dateadd(hh, 24, getdate()), 
                                 tbUsuarios_TrocarSenha = 1
                          Output INSERTED.tbUsuarios_Nome, INSERTED.tbUsuarios_Email
                          where tbUsuarios_Email = '{stEmailSql}'", 
                   con, trans, false);

                    if (dtAux == null || dtAux.Rows.Count == 0)
                    {
                        return new AcessoBrisania() { MensagemValidacao = "Não foi possível realizar o envio do e-mail! O e-mail não foi localizado em sua empresa." };
                    }

                    var row = dt.Rows[0];
                    var user = dtAux.Rows[0];

                    // Builds the link from the request domain, the token and the client connection
                    // string.
                    string link = Extras.GeraUrlToken(stDominio, token, stConDatabase);

                    // Porta is read as a string and parsed, and UsaSSL is read as a bool, so a
                    // NULL in either column throws here. The mail goes to the address returned by
                    // OUTPUT and fills the link and nome placeholders of RecuperacaoSenha.html.
                    Extras.EnviarEmail(row.Field<string>("Host"),
                                    int.Parse(row.Field<string>("Porta")),
                                    row.Field<bool>("UsaSSL"),
                                    row.Field<string>("Usr"),
                                    row.Field<string>("Pass"),
                                    row.Field<string>("Email"),
                                    user["tbUsuarios_Email"].ToString(),
                                    "RecuperacaoSenha.html",
                                    null,
                                    new Dictionary<string, string>() { { "link", link }, { "nome", user["tbUsuarios_Nome"].ToString() } });

                    // Commits only after the send returns: if EnviarEmail throws, the transaction
                    // is disposed uncommitted and rolled back, so the token is not saved without
                    // an email.
                    trans.Commit();

                    return new AcessoBrisania() { MensagemValidacao = "O e-mail foi encaminhado com sucesso!", AcessoLiberado = true };
                }           
            }
        }

        #endregion
    }
}
