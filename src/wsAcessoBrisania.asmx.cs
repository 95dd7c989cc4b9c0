/*
 * Exposes ASMX web methods for login validation, token and module checks, log recording and
 * password recovery. Each method builds an object of the wsCaixa.Banco namespace from the raw
 * string parameters and returns its result. Only ValidaAcessoBrisania passes values through
 * CriptografiaBrisaniaWeb.Encriptar, replacing Conexao, Login and Senha with hex ciphertext. Only
 * EsqueciSenha checks where the request came from before working.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

using wsCaixa;

namespace wsCaixa
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]

    public class wsAcessoBrisania : System.Web.Services.WebService
    {
        [WebMethod]
        public wsCaixa.Banco.AcessoBrisania ValidaAcessoBrisania(string stLogin, string stSenha, string stEmpresa, string stDominio)
        {
            wsCaixa.Banco.AcessoBrisania obLogin = new wsCaixa.Banco.AcessoBrisania(stLogin, stSenha, stEmpresa, stDominio);
            obLogin.ValidaAcessoUsuario();

            // Encriptar throws on empty input, so an empty Conexao is returned as is.
            if (obLogin.Conexao != "")
            {
                obLogin.Conexao = CriptografiaBrisaniaWeb.Encriptar(obLogin.Conexao);
            }

            // Callers get hex that Decriptar turns back into text with the same key and IV.
            obLogin.Login = CriptografiaBrisaniaWeb.Encriptar(obLogin.Login);
            obLogin.Senha = CriptografiaBrisaniaWeb.Encriptar(obLogin.Senha);

            return obLogin;
        }

        [WebMethod]
        public wsCaixa.Dto.LoginSistema ValidaAcessoBrisaNiaIPMaquina(wsCaixa.Dto.LoginEtapa etapa, string stLogin, string stSenha, string stEmpresa, string stDominio, string ipMaquina)
        {
            return wsCaixa.Banco.Seguranca.Logar(etapa, stLogin, stSenha, stEmpresa, stDominio, ipMaquina);
        }

        [WebMethod]
        public bool ValidaTokenAcesso(string stEmpresa, string stLogin, string stTokenAcesso)
        {
            wsCaixa.Banco.AcessoBrisania obLogin = new wsCaixa.Banco.AcessoBrisania();
            return obLogin.ValidaTokenAcesso(stEmpresa, stLogin, stTokenAcesso);
        }

        [WebMethod]
        public wsCaixa.Banco.ModulosBrisania ValidaModulosBrisania(string stEmpresa, string stDominio)
        {
            wsCaixa.Banco.ModulosBrisania obLista = new wsCaixa.Banco.ModulosBrisania(stEmpresa, stDominio);
            obLista.ValidaAcessoModulosBrisania();

            return obLista;
        }

        [WebMethod]
        public void GravaLogSistema(string stDataBaseName, string stDataHoraRegistro, long lUsuarioId, string stNomeUsuario, string stTabelaRegistro, long lRegistroId, string stJSONDadosAntigo, string stJSONDadosNovo)
        {
            // Convert.ToDateTime parses the text with the server's current culture; unparsable
            // text throws before anything is logged.
            wsCaixa.Banco.LogSistema_DTO obLog = new wsCaixa.Banco.LogSistema_DTO(stDataBaseName, Convert.ToDateTime(stDataHoraRegistro), lUsuarioId, stNomeUsuario, stTabelaRegistro, lRegistroId, stJSONDadosAntigo, stJSONDadosNovo);
            obLog.GravaLog();
        }

        [WebMethod]
        public wsCaixa.Banco.AcessoBrisania EsqueciSenha(string stEmail, string stEmpresa, string stDominio)
        {
            // A request that the check reports as non-local gets an exception and never reaches
            // the recovery step.
            if (!Funcoes.Extras.IsLocalRequest(HttpContext.Current))
                throw new Exception("A requisição não é acessível");

            wsCaixa.Banco.AcessoBrisania obLogin = new wsCaixa.Banco.AcessoBrisania(stEmail, stEmpresa, stDominio);
            return obLogin.EsqueciSenha();
        }

    }
}
