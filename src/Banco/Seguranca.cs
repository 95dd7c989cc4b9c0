/*
 * Authenticates a user of a tenant company for one login step and returns a LoginSistema result:
 * an error, a redirect, a request to move to another step, or a completed login carrying a new
 * GUID token. Logar runs the checks shared by the password and SmartId steps: the lockout count,
 * the tenant lookup in the PAINEL_ELNELOR database, the domain match, the active status and
 * whether the tenant connection answers. It then hands off to LogarInterno and logs the outcome.
 * LogarInterno tries the ELNELOR account first, then loads the tenant's user row and chooses
 * between the blocked, password-change, SmartId and password paths from the tenant's operator and
 * the user's profile.
 */
using Functions.Code;
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using wsCaixa.Dto;

namespace wsCaixa.Banco
{
    public class Seguranca
    {
        public const bool SMARTID = true;

        /// <summary>
        /// Read from the SmartIdLink app setting on every access; LogarInterno sends it to the
        /// client when moving to the SmartId step and takes its redirect_uri query value for code
        /// verification.
        /// </summary>
        public static string SMARTID_LINK
        {
            get
            {
                return ConfigurationManager.AppSettings["SmartIdLink"];
            }
        }

        /// <summary>
        /// Logar refuses this login when typed directly, compared case-insensitively, but
        /// LogarInterno maps valid ELNELOR API credentials onto the tenant's user row that has this
        /// login.
        /// </summary>
        public const string ST_USUARIO_ELNELOR = "ELNELOR";
        public const bool VALIDAR_BLOQUEIO_USUARIO = false;
        /// <summary>
        /// Used by ValidaBloqueio: 9 unanswered invalid-password entries still allow the attempt,
        /// while 10 or more block the user.
        /// </summary>
        public const int QTDE_TENTATIVAS_BLOQUEIO = 10;

        /// <summary>
        /// Senha and SmartId share every check here, and any other step value is rejected. The
        /// lockout check runs before the tenant is resolved, so a locked-out login is refused even
        /// when the company name is wrong.
        /// </summary>
        public static LoginSistema Logar(LoginEtapa etapa, string stLogin, string stSenha, string stEmpresa, string stDominio, string stIpMaquina)
        {
            if (string.IsNullOrWhiteSpace(stLogin)
                || string.IsNullOrWhiteSpace(stEmpresa)
                || string.IsNullOrWhiteSpace(stDominio))
            {
                return LoginSistema.Erro("Login, Empresa e Dominio são obrigatórios!");
            }

            switch (etapa)
            {
                case LoginEtapa.Senha:
                case LoginEtapa.SmartId:
                    {
                        if (ST_USUARIO_ELNELOR.Equals(stLogin, StringComparison.OrdinalIgnoreCase))
                        {
                            return LoginSistema.Erro("Este usuário está impedido de acessar o sistema, utilize o seu usuário do Portal de Scripts da ELNELOR!");
                        }

                        if (ValidaBloqueio(stEmpresa, stLogin))
                        {
                            return LoginSistema.Erro("Usuário bloqueado após diversas tentativas de acesso com a senha incorreta!");
                        }

                        var identificacao = ValidaIdentificacao(stEmpresa);
                        if (identificacao == null)
                        {
                            return LoginSistema.Erro("Não foi possível validar seu usuário. Verifique o nome da empresa, login e senha!");
                        }

                        if (!stDominio.ToLower().Equals("localhost") && !stDominio.ToLower().Equals(identificacao.URL.ToString().ToLower().Replace("http://", string.Empty).Replace("https://", string.Empty)))
                        {
                            return LoginSistema.Erro("Você não pode acessar o sistema através deste link!", true);
                        }

                        if (identificacao.Status.Equals("INATIVO", StringComparison.OrdinalIgnoreCase))
                        {
                            return LoginSistema.Erro("Este sistema está bloqueado e não pode ser acessado!");
                        }

                        if (!fnBanco.Verificar(identificacao.Conexao))
                        {
                            return LoginSistema.Erro("No momento sua empresa não está acessível. Tente novamente mais tarde ou entre em contato com o suporte técnico");
                        }

                        var finalResult = LogarInterno(identificacao, etapa, stLogin, stSenha, stEmpresa, stDominio, stIpMaquina);
                        // Only LogarInterno's results are logged: completed logins as SUCESSO with
                        // their token, and Mensagem results not marked NonBlocking as BLOQUEADO.
                        // The earlier returns in this method write no log entry.
                        if (finalResult.Processo == LoginProcesso.Concluido)
                        {
                            AcessoBrisania.GravaLogAcessoUsuario(stLogin, stEmpresa, identificacao.Id, "SUCESSO", stIpMaquina, finalResult.Liberacao.TokenAcesso);
                        }
                        else if (finalResult.Processo == LoginProcesso.Mensagem && !finalResult.NonBlocking)
                        {
                            AcessoBrisania.GravaLogAcessoUsuario(stLogin, stEmpresa, identificacao.Id, "BLOQUEADO", stIpMaquina, null);
                        }

                        return finalResult;
                    }
                default:
                    return LoginSistema.Erro("Etapa de login inválida!");
            }
        }

        private static LoginSistema LogarInterno(IdentificacaoSistema identificacao, LoginEtapa etapa, string stLogin, string stSenha, string stEmpresa, string stDominio, string stIpMaquina)
        {
            // Rows[0] expects tbSetupSistema in the tenant database to have at least one row; this
            // operator value picks the SmartId rules and the behaviour of ErroForbiden.
            var operadora = fnBanco.execute("select top 1 tbSetupSistema_Operadora from tbSetupSistema with(nolock)", identificacao.DatabaseName).Rows[0][0].ToString();

            (bool isElnelorUser, bool isBlocked) = ValidaUsuarioELNELOR(stLogin, stSenha);
            if (isElnelorUser)
            {
                if (isBlocked)
                {
                    return ErroForbiden(stSenha, operadora);
                }

                var dtUsuarioELNELOR = fnBanco.execute($@"select tbUsuarios_Id from tbUsuarios where tbUsuarios_Login = '{ST_USUARIO_ELNELOR}'", identificacao.DatabaseName);
                if (dtUsuarioELNELOR == null || dtUsuarioELNELOR.Rows.Count == 0)
                {
                    return LoginSistema.Erro("Não foi possível encontrar o usuário ELNELOR na empresa informada!");
                }

                return LoginSistema.Concluido(identificacao.Conexao, identificacao.CorSistema, Guid.NewGuid().ToString(), Convert.ToInt64(dtUsuarioELNELOR.Rows[0][0]), stLogin);
            }

            // The query filters on login alone and the password is compared in code further down;
            // the inner join drops users who have no matching tbPerfil row.
            var dt = fnBanco.execute(String.Format(@"select tbUsuarios_id [id], 
                                                                    isnull(tbUsuarios_Bloqueado,0) [bloqueado], 
                                                                    isnull(tbUsuarios_TrocarSenha, 0) [trocaSenha], 
                                                                    tbUsuarios_Senha [senha], 
                                                                    tbUsuarios_Nome [nome],
                                                                    tbUsuarios_Login [login],
                                                                    p.tbPerfil_Nome [perfil],
                                                                    isnull(p.tbPerfil_PerfilExterno, 0) [perfilExterno]
                                                                    from tbUsuarios u
                                                                    join tbPerfil p on p.tbPerfil_id = u.tbPerfil_id
                                                                    where tbUsuarios_Login = '{0}'", stLogin.Replace("'", "''"), stSenha), identificacao.DatabaseName);

            if (dt == null || dt.Rows.Count == 0)
            {
                return ErroForbiden(stSenha, operadora);
            }

            DataRow dr = dt.Rows[0];

            // The isnull results are bit values that come back as bool, so ToString gives "True"
            // or "False", which Convert.ToBoolean parses.
            isBlocked = Convert.ToBoolean(dr["bloqueado"].ToString());
            var isTrocaSenha = Convert.ToBoolean(dr["trocaSenha"].ToString());

            if (isBlocked)
            {
                return LoginSistema.Erro("Este usuário está bloqueado no sistema!");
            }

            if (isTrocaSenha)
            {
                return LoginSistema.Redirect("/", "Para conseguir acessar o sistema crie a senha através do link enviado para o seu email de cadastro.");
            }

            var isSmartIdUser = false;

            long userId = int.Parse(dr["id"].ToString());
            // From here on the login uses the casing stored in the tenant database, which goes
            // into the completed result; Logar still logs the login as typed.
            stLogin = dr["login"].ToString();

            // Only for this operator does the profile decide the path. An external profile first
            // gets IrPara with the SmartId link, and on the SmartId step stSenha is read as the
            // authorization code, which must resolve to this userId. Other profiles with a blank
            // password are sent to the password step. Users of other operators go straight to the
            // password compare.
            if (operadora.ToString().Equals("TIM", StringComparison.OrdinalIgnoreCase))
            {
                //SmartId
                if (Convert.ToBoolean(dr["perfilExterno"]))
                {
                    if (etapa != LoginEtapa.SmartId)
                    {
                        return LoginSistema.IrPara(LoginEtapa.SmartId, SMARTID_LINK, "");
                    }

                    try
                    {
                        Uri uri = new Uri(SMARTID_LINK);
                        var query = HttpUtility.ParseQueryString(uri.Query);

                        if (IntegracaoTimSmartId.VerificarCodigo(new AuthenticateCodeRequestDto
                        {
                            Code = stSenha,
                            IdentificacaoAcesso = stEmpresa,
                            RedirectUri = query.Get("redirect_uri")
                        }) != userId)
                        {
                            return LoginSistema.Erro("O usuário informado não corresponde ao vinculado no SmartId!");
                        }

                        isSmartIdUser = true;
                    }
                    catch (ArgumentException e)
                    {
                        return LoginSistema.Erro(e.Message, true);
                    }
                }
                //Login por senha
                else if (string.IsNullOrWhiteSpace(stSenha))
                {
                    return LoginSistema.IrPara(LoginEtapa.Senha);
                }
            }

            // The password comparison ignores case; SmartId users skip it because the verified
            // code replaces it.
            if (!isSmartIdUser && !stSenha.Equals(dr["senha"].ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return ErroForbiden(stSenha, operadora);
            }

            // Only the password and SmartId paths update the last-login time; the ELNELOR path
            // returns before this point.
            fnBanco.update(string.Format("Update tbUsuarios set tbUsuarios_DataUltimoLogin = getdate() where tbUsuarios_Id = {0}", dr["id"].ToString()), identificacao.DatabaseName);

            return LoginSistema.Concluido(identificacao.Conexao, identificacao.CorSistema, Guid.NewGuid().ToString(), userId, stLogin);
        }

        /// <summary>
        /// Resolves the tenant by its Identificacao in PAINEL_ELNELOR and returns null when there
        /// is no row, which Logar reports as a validation error. Only the first row is used, and
        /// CorSistema falls back to an empty string when the client has no such parameter.
        /// </summary>
        private static IdentificacaoSistema ValidaIdentificacao(string stIdentificacao)
        {
            var dt = fnBanco.execute(String.Format(@"select 
                                                 c.Status, 
                                                 d.Id,
                                                 d.DatabaseName [DatabaseName], 
                                                 s.tbServidores_Server [Servidor],
                                                 s.tbServidores_User [Usuario], 
                                                 s.tbServidores_Pass [Senha], 
                                                 URL,
                                                 isnull((select cp.Valor 
                                                     from tbProjetosParametros pp 
                                                     join tbClientesParametros cp on cp.tbProjetosParametros_Id = pp.Id
                                                     where pp.Parametro = 'CorSistema' and cp.tbClientes_Id = c.Id), '') [CorSistema]
                                             from tbclientes c
                                             join tbdatabases d on c.tbDataBases_Id = d.Id
                                             join tbservidores s on d.tbServidores_Id = s.tbServidores_Id
                                             where Identificacao = '{0}';", (stIdentificacao ?? string.Empty).Replace("'", "''")), "PAINEL_ELNELOR");

            if (dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            var r = dt.Rows[0];

            return new IdentificacaoSistema
            {
                Id = long.Parse(r["Id"].ToString()),
                Status = r["Status"].ToString(),
                DatabaseName = r["DatabaseName"].ToString(),
                Servidor = r["Servidor"].ToString(),
                Usuario = r["Usuario"].ToString(),
                Senha = r["Senha"].ToString(),
                URL = r["URL"].ToString(),
                CorSistema = r["CorSistema"].ToString()
            };
        }

        /// <summary>
        /// Returns whether the API accepted the credentials, and flags the user as blocked when the
        /// API left LoginAcesso empty after the check.
        /// </summary>
        private static (bool isElnelorUser, bool isBlocked) ValidaUsuarioELNELOR(string stLogin, string stSenha)
        {
            if (string.IsNullOrEmpty(stSenha))
            {
                stSenha = "???"; //usuario sem senha é bloqueado quando é usuario ELNELOR
            }

            ELNELORSistemasAuthenticate authElnelor = new ELNELORSistemasAuthenticate(stLogin, stSenha);
            bool isValidUser = authElnelor.ValidaAcessoUsuarioApi();

            return (isValidUser, string.IsNullOrEmpty(authElnelor.LoginAcesso));
        }

        /// <summary>
        /// Counts the invalid-password log entries for this company and login that have no later
        /// SUCESSO entry, so one successful login resets the count. At the threshold it sets
        /// tbUsuarios_Bloqueado on every row with this login in PAINEL_ELNELOR, not in the tenant
        /// database, and it repeats that update on each later attempt. Blank inputs never block.
        /// </summary>
        private static bool ValidaBloqueio(string stEmpresa, string stLogin)
        {
            if (string.IsNullOrWhiteSpace(stEmpresa) || string.IsNullOrWhiteSpace(stLogin))
            {
                return false;
            }

            var dtLog = fnBanco.execute(string.Format(@"select count(*)
                                        from [LogProjetos].[tbLogAcessos] log 
                                        where log.[IdentificacaoEmpresa] = '{1}' and log.[Login] = '{0}' and log.[ResultadoAutenticacao] = 'SENHA INVÁLIDA'
                                        and not exists (select 1 from [LogProjetos].[tbLogAcessos] s where s.[IdentificacaoEmpresa] = log.[IdentificacaoEmpresa] and s.[Login] = log.[Login] and s.[ResultadoAutenticacao] = 'SUCESSO' and s.[DataHora] > log.[DataHora])", stLogin.Replace("'", "''"), stEmpresa.Replace("'", "''")), "PAINEL_ELNELOR");
            if (dtLog == null || dtLog.Rows.Count == 0)
            {
                return false;
            }

            if (Convert.ToInt32(dtLog.Rows[0][0]) < QTDE_TENTATIVAS_BLOQUEIO)
            {
                return false;
            }

            fnBanco.update(string.Format(@"update tbUsuarios
                                set tbUsuarios_Bloqueado = 1
                                where tbUsuarios_Login = '{0}'", stLogin.Replace("'", "''")), "PAINEL_ELNELOR");

            return true;
        }

        /// <summary>
        /// When the password is blank and the operator is the one compared here, the caller is
        /// asked for the password step, so a first submission with only a login moves on instead of
        /// failing. Otherwise it returns the same generic message Logar gives for an unknown
        /// company.
        /// </summary>
        private static LoginSistema ErroForbiden(string stSenha, string sistema)
        {
            if (string.IsNullOrWhiteSpace(stSenha) && sistema.Equals("TIM", StringComparison.OrdinalIgnoreCase))
            {
                return LoginSistema.IrPara(LoginEtapa.Senha);
            }

            return LoginSistema.Erro("Não foi possível validar seu usuário. Verifique o nome da empresa, login e senha!");
        }
    }
}
