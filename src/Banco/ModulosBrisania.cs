/*
 * Looks up a client company by its identifier in a central scripts database and decides whether it
 * may use the system. The results go into public properties for the caller to read. The
 * two-argument constructor stores the company and the requesting domain and resets every output to
 * empty or false. ValidaAcessoModulosBrisania runs one SQL batch that collects the client's
 * status, database credentials, URL and per-client parameters into a single row. That row is
 * checked for domain match, INATIVO and PENDENCIA FINANCEIRA in that order. Only when all three
 * checks pass are the connection string, colour, database name and module values filled and
 * AcessoLiberado set to true.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace wsCaixa.Banco
{
    public class ModulosBrisania
    {
        #region [ Propriedades da Classe ] 

        private string stEmpresa;
        private string stDominio;
        /// <summary>
        /// Set only on successful validation, to the client's DatabaseName.
        /// </summary>
        public string stBanco { get; set; }

        #endregion

        #region [ Atributos da Classe ]

        /// <summary>
        /// Filled only for the PENDENCIA FINANCEIRA status, with /Geral/Indisponivel.html.
        /// </summary>
        public string URLRedirect { get; set; }
        public string Conexao { get; set; }
        public string CorSisitema { get; set; }
        public string ModuloAdministrativo { get; set; }
        public string ModuloLoja { get; set; }
        public string ModuloFinanceiro { get; set; }
        public string ModuloConciliador { get; set; }
        public string ModuloMetas { get; set; }
        public string ModuloGC { get; set; }
        public string MensagemValidacao { get; set; }
        public bool AcessoLiberado { get; set; }

        #endregion

        #region [ Construtores Padrão ] 
        public ModulosBrisania() { }

        public ModulosBrisania(string stEmpresa, string stDominio)
        {
            this.stEmpresa = stEmpresa;
            this.stDominio = stDominio;

            //Atributos iniciais
            MensagemValidacao = string.Empty;
            AcessoLiberado = false;
            URLRedirect = string.Empty;
            Conexao = string.Empty;
            CorSisitema = string.Empty;
            ModuloAdministrativo = string.Empty;
            ModuloLoja = string.Empty;
            ModuloFinanceiro = string.Empty;
            ModuloConciliador = string.Empty;
            ModuloMetas = string.Empty;
            ModuloGC = string.Empty;
        }

        #endregion

        #region [ Metodos Básicos ] 
        /// <summary>
        /// The bool result is discarded, so callers read AcessoLiberado, MensagemValidacao and
        /// URLRedirect instead.
        /// </summary>
        public void ValidaAcessoModulosBrisania()
        {
            AcessoModulosBrisania();
        }
        #endregion

        #region [ Métodos Auxiliares ] 

        private bool AcessoModulosBrisania()
        {
            DataSet ds = new DataSet();
            // The insert adds one row per tbclientes entry whose Identificacao equals @Empresa,
            // leaving the parameter columns NULL. Each update then fills one column in every row
            // from a scalar subquery. A missing parameter leaves NULL. If more than one matching
            // parameter row exists, SQL Server rejects the subquery and Fill throws SqlException.
            // Only the final select returns a result set.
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

                                            update @Retorno set ModuloADM = 
                                            (select cp.Valor ModuloADM 
                                            from tbClientesParametros cp
                                            join tbProjetosParametros pp on cp.tbProjetosParametros_Id = pp.Id
                                            join tbclientes c on cp.tbClientes_Id = c.Id
                                            where pp.Parametro = 'ModuloADM'
                                            and c.Identificacao = @Empresa)

                                            update @Retorno set ModuloFinanceiro =
                                            (select cp.Valor ModuloFinanceiro 
                                            from tbClientesParametros cp
                                            join tbProjetosParametros pp on cp.tbProjetosParametros_Id = pp.Id
                                            join tbclientes c on cp.tbClientes_Id = c.Id
                                            where pp.Parametro = 'ModuloFinanceiro'
                                            and c.Identificacao = @Empresa)

                                            update @Retorno set ModuloConciliador =
                                            (select cp.Valor ModuloConciliador 
                                            from tbClientesParametros cp
                                            join tbProjetosParametros pp on cp.tbProjetosParametros_Id = pp.Id
                                            join tbclientes c on cp.tbClientes_Id = c.Id
                                            where pp.Parametro = 'ModuloConciliador'
                                            and c.Identificacao = @Empresa)

                                            update @Retorno set ModuloMetas =
                                            (select cp.Valor ModuloMetas 
                                            from tbClientesParametros cp
                                            join tbProjetosParametros pp on cp.tbProjetosParametros_Id = pp.Id
                                            join tbclientes c on cp.tbClientes_Id = c.Id
                                            where pp.Parametro = 'ModuloMetas'
                                            and c.Identificacao = @Empresa)

                                            update @Retorno set ModuloGC =
                                            (select cp.Valor ModuloGC 
                                            from tbClientesParametros cp
                                            join tbProjetosParametros pp on cp.tbProjetosParametros_Id = pp.Id
                                            join tbclientes c on cp.tbClientes_Id = c.Id
                                            where pp.Parametro = 'ModuloGC'
                                            and c.Identificacao = @Empresa)

                                            update @Retorno set ModuloLoja =
                                            (select cp.Valor ModuloLoja 
                                            from tbClientesParametros cp
                                            join tbProjetosParametros pp on cp.tbProjetosParametros_Id = pp.Id
                                            join tbclientes c on cp.tbClientes_Id = c.Id
                                            where pp.Parametro = 'ModuloLoja'
                                            and c.Identificacao = @Empresa)

                                            select * from @Retorno";

            // The adapter opens and closes the ConnectionStringScripts connection itself inside
            // Fill.
            using (SqlDataAdapter fill = new SqlDataAdapter(stSQL, ConfigurationManager.ConnectionStrings["ConnectionStringScripts"].ConnectionString.ToString()))
            {
                // A null company is sent as an empty string rather than DBNull.
                fill.SelectCommand.Parameters.AddWithValue("@Empresa", (object)stEmpresa ?? string.Empty);
                fill.Fill(ds);
            }

            // Exactly one client row is required; zero or several matches fall through to the
            // generic message at the end.
            if (ds.Tables.Count == 1 && ds.Tables[0].Rows.Count == 1)
            {
                //Validando origem da requisição
                if (!stDominio.ToString().Contains("localhost"))
                {
                    string stUrl =
                        ds.Tables[0].Rows[0]["URL"].ToString().ToLower()
                        .Replace("http://", string.Empty)
                        .Replace("https://", string.Empty);

                    // Equals is ordinal and case-sensitive, so stDominio must match the stripped
                    // URL exactly, including case, port and any path.
                    if (!stDominio.Equals(stUrl))
                    {
                        MensagemValidacao = "Você não pode acessar o sistema através deste link!";
                        AcessoLiberado = false;
                        return false;
                    }
                }

                // The status checks are exact and case-sensitive. Any other status passes,
                // including NULL, which ToString turns into an empty string.
                if (ds.Tables[0].Rows[0]["Status"].ToString().Equals("INATIVO"))
                {
                    MensagemValidacao = "Este sistema está bloqueado e não pode ser acessado!";
                    AcessoLiberado = false;
                    return false;
                }

                if (ds.Tables[0].Rows[0]["Status"].ToString().Equals("PENDENCIA FINANCEIRA"))
                {
                    // The message is cleared, so the caller is expected to act on URLRedirect
                    // rather than show text.
                    MensagemValidacao = "";
                    AcessoLiberado = false;
                    URLRedirect = "/Geral/Indisponivel.html";
                    return false;
                }

                //Configurando a Connection
                Conexao = $@"Data Source=" + ds.Tables[0].Rows[0]["Servidor"].ToString() + ";Initial Catalog=" + ds.Tables[0].Rows[0]["DatabaseName"].ToString() + ";Persist Security Info=True;User ID=" + ds.Tables[0].Rows[0]["Usuario"].ToString() + ";Password=" + ds.Tables[0].Rows[0]["Senha"].ToString() + ";Language=brazilian;Pooling=True;Max Pool Size=" + "240" + ";Min Pool Size=1;";

                //Configurando a cor do Layout
                CorSisitema = ds.Tables[0].Rows[0]["CorSistema"].ToString();

                //Database
                stBanco = ds.Tables[0].Rows[0]["DatabaseName"].ToString();

                //Configurando os modulos do sistema
                ModuloAdministrativo = ds.Tables[0].Rows[0]["ModuloADM"].ToString();
                // Module flags are copied as the stored text with no parsing, and an absent
                // parameter becomes an empty string.
                ModuloLoja = ds.Tables[0].Rows[0]["ModuloLoja"].ToString();
                ModuloFinanceiro = ds.Tables[0].Rows[0]["ModuloFinanceiro"].ToString();
                ModuloConciliador = ds.Tables[0].Rows[0]["ModuloConciliador"].ToString();
                ModuloMetas = ds.Tables[0].Rows[0]["ModuloMetas"].ToString();
                ModuloGC = ds.Tables[0].Rows[0]["ModuloGC"].ToString();

                // This is the only path that sets AcessoLiberado to true.
                AcessoLiberado = true;

                return true;
            }

            // Reached when no client row or more than one client row matched the company
            // identifier.
            MensagemValidacao = "Não foi possível validar seu usuário. Verifique o nome da empresa!";
            AcessoLiberado = false;
            return false;
        }

        #endregion


    }
}
