/*
 * Checks a login and password against a remote HTTP authentication service. It posts them as JSON
 * and decides the outcome from the reply's status code. The constructor stores the credentials.
 * ValidaAcessoUsuarioApi sends them, clears LoginAcesso, and on a 200 reply replaces it with the
 * LoginAcesso value from the response body. A 401 reply gives false and a 500 reply gives true;
 * other statuses, or a failure with no response, end in false, while exceptions other than
 * WebException propagate to the caller.
 */
using Funcoes;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;

namespace wsCaixa.Banco
{
    public class ELNELORSistemasAuthenticate
    {
        #region [_variaveis]

        private string i_Login;
        private string i_Id;
        private string i_Senha;
        #endregion

        #region[Propriedades]

        public string LoginAcesso
        {
            set { this.i_Login = value; }
            get { return this.i_Login; }
        }
        public string Id
        {
            set { this.i_Id = value; }
            get { return this.i_Id; }
        }

        public string Senha
        {
            set { this.i_Senha = value; }
            get { return this.i_Senha; }
        }


        #endregion

        #region [Construtor]

        /// <summary>
        /// Id is not assigned here and stays null unless set through its property.
        /// </summary>
        public ELNELORSistemasAuthenticate(string login, string senha)
        {
            this.i_Login = login;
            this.i_Senha = senha;
        }

        #endregion


        public bool ValidaAcessoUsuarioApi()
        {
            try
            {
                // The URL is read from the ELNELORAuthenticateUrl app setting on every call, and
                // the request times out after 10000 ms.
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["ELNELORAuthenticateUrl"]);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = 10000;
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    // Json.NET takes the JSON field names from the property names, so the body
                    // carries fields named LoginAcesso and Senha.
                    var data = new { this.LoginAcesso, this.Senha };

                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(data);

                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // Once the body has been sent, LoginAcesso stays empty unless a 200 reply supplies
                // a new value.
                this.LoginAcesso = "";

                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    var streamReader = new StreamReader(httpResponse.GetResponseStream());
                    var result = streamReader.ReadToEnd();

                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        // Only LoginAcesso is copied from the deserialized object; its other
                        // values are ignored.
                        var resultCS = Newtonsoft.Json.JsonConvert.DeserializeObject<ELNELORSistemasAuthenticate>(result.ToString());
                        this.LoginAcesso = resultCS.LoginAcesso;
                        return true;
                    }
                }
            }
            catch (WebException ex)
            {
                // A WebException with no Response, such as a timeout or connection failure, skips
                // to the final return false.
                if (ex.Response != null)
                {
                    var errorResponse = ex.Response as HttpWebResponse;

                    using (var streamReader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();

                        // A 500 from the service counts as a granted login.
                        if (errorResponse.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            return true;
                        }
                        else if (errorResponse.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            return false;
                        }
                    }
                }
            }

            return false;
        }
    }
}
