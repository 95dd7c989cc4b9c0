/*
 * Verifies a code against a remote authentication API in two steps. It logs in with the app id and
 * secret from configuration to obtain a token, then posts the request DTO with that token and
 * reads the reply as a number. Web errors are rethrown as ArgumentException carrying a readable
 * message.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using wsCaixa.Dto;

namespace wsCaixa.Banco
{
    public class IntegracaoTimSmartId
    {
        public static string URL_API = System.Configuration.ConfigurationManager.AppSettings["TimSmartIdApiUrl"];
        private static string AppId => System.Configuration.ConfigurationManager.AppSettings["AppLordeRia-User"];
        private static string AppSecret => System.Configuration.ConfigurationManager.AppSettings["AppLordeRia-Senha"];

        /// <summary>
        /// Logs in anew on every call with no caching. It returns an empty string instead of
        /// throwing when the reply or its token is missing.
        /// </summary>
        public static string GerarToken()
        {
            var data = Funcoes.Http.ReadResult<AuthenticateResponse>(
                Funcoes.Http.MakeWithBody(URL_API, "auth/login-sistema", new { AppId, AppSecret }, "POST"),
                true
            );

            if (data == null)
                return string.Empty;

            if (string.IsNullOrEmpty(data.Data?.Token))
                return string.Empty;

            return data.Data.Token;
        }

        /// <summary>
        /// The token is sent as the raw Authorization value with no scheme prefix.
        /// </summary>
        public static long VerificarCodigo(AuthenticateCodeRequestDto dto)
        {
            var token = GerarToken();

            if (string.IsNullOrEmpty(token)) throw new Exception("Não foi possível se comunicar com os serviços da ELNELOR x TIM");

            var request = Funcoes.Http.MakeWithBody(URL_API, "Usuarios/AuthenticateSmartId", dto, "POST", headers: new Dictionary<string, string>() { { "Authorization", token } });

            try
            {
                // The reply is read as text and parsed as a long; a non-numeric reply raises a
                // FormatException that this catch does not handle.
                return Int64.Parse(Funcoes.Http.ReadResult<string>(request, true));
            } catch(System.Net.WebException ex)
            {
                var hData = ex.Response as System.Net.HttpWebResponse;

                // A 400 reply is handled separately; other HTTP statuses produce a message with
                // both the web status and the HTTP code, and errors without a response end with
                // "Generic".
                if (hData != null) { 
                    if(hData.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        var error = Newtonsoft.Json.JsonConvert.DeserializeObject<DefaultResponse>(ex.Message);

                        if (error != null && error.message != null)
                            throw new ArgumentException(error.message);

                        throw new ArgumentException("Não foi possível realizar a leitura do retorno entre o sistema e a TIM");
                    }

                    throw new ArgumentException("Não foi possível realizar a leitura do retorno entre o sistema e a TIM ("+ex.Status.ToString()+"): " + hData.StatusCode.ToString());
                }


                throw new ArgumentException("Não foi possível realizar a leitura do retorno entre o sistema e a TIM (" + ex.Status.ToString() + "): Generic");
            }
        }
    }
}
