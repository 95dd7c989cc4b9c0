/*
 * Wraps an HTTP API reached under /ManagerAPIWeb/{TipoNF}/... for electronic invoice work:
 * querying keys and codes, sending and validating tx2 text, cancelling, resolving, fetching XML,
 * printing, previewing, e-mailing and importing. The header constructor fixes the host, port and
 * an authentication cookie. Response_PageMethod turns a relative path, verb and parameter string
 * into a request that carries that cookie, and LeResposta reads the reply as text. Most public
 * methods build a parameter string, call LeResposta, treat a reply whose first '|' field is
 * EXCEPTION as an error, and return a message string instead of throwing. Status reuses a cached
 * result for 30 seconds through EdocCache, and the manifesto methods build a separate instance
 * from a per-branch database row.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace wsCaixa.Banco
{
    /// <summary>
    /// A single instance holds one connection setup, and every call reuses its host, port, cookie,
    /// CNPJ and group.
    /// </summary>
    public class Edoc
    {
        /// <summary>
        /// Set only by the header constructor. Response_PageMethod adds it to every request, so
        /// requests need an instance built with that constructor.
        /// </summary>
        private Cookie CookieHeader;

        public string Chave;
        public string Dominio_Metodo;
        public string Porta_Dominio_Metodo;
        public string Cnpj;
        /// <summary>
        /// Used as the path segment after /ManagerAPIWeb/. The value "nfce" selects model 65 and
        /// the TspdNFCe view, and any other value selects 55 and TspdNFe.
        /// </summary>
        public string TipoNF;
        public string Grupo;
        public string UF;

        public Edoc() { }

        /// <summary>
        /// Copies the connection settings from the header and builds the cookie that authenticates
        /// every request.
        /// </summary>
        public Edoc(TecnoSpeedAutentication TecnoSpeedCabec_)
        {
            this.Cnpj = TecnoSpeedCabec_.CNPJ_CERTIFICADO;

            // Cookie.Domain must be a bare host, so the scheme is stripped. The Value set in the
            // initializer replaces the COOKIE_VALUE given to the constructor, so the cookie
            // carries "&CNPJ=...&usuario=...&senha=...&grupo=...".
            this.CookieHeader = new Cookie(TecnoSpeedCabec_.COOKIE_NAME, TecnoSpeedCabec_.COOKIE_VALUE)
            {
                Domain = TecnoSpeedCabec_.DOMINIO.Replace("http://", "").Replace("https://", ""),
                Value = String.Format("&CNPJ={0}&usuario={1}&senha={2}&grupo={3}", TecnoSpeedCabec_.CNPJ_CERTIFICADO, TecnoSpeedCabec_.USUARIO_MANAGER, TecnoSpeedCabec_.SENHA_MANAGER, TecnoSpeedCabec_.GRUPO_MANAGER),
                Path = "/"
            };
            this.Dominio_Metodo = TecnoSpeedCabec_.DOMINIO_METODO;
            this.Porta_Dominio_Metodo = TecnoSpeedCabec_.PORTA_DOMINIO_METODO;
            this.TipoNF = TecnoSpeedCabec_.TipoNF;
            this.UF = TecnoSpeedCabec_.UF;
            this.Grupo = TecnoSpeedCabec_.GRUPO_MANAGER;
        }

        /// <summary>
        /// The caller owns the returned response and must dispose it. GetResponse throws
        /// WebException on transport errors and on non-success HTTP status, and every caller turns
        /// that into its own return value.
        /// </summary>
        public HttpWebResponse Response_PageMethod(string Url, string TipoMetodo, string Parametros)
        {
            HttpWebRequest request;
            // A new container is built for each request, so no cookies the server sets are kept
            // between calls.
            CookieContainer cookItem = new CookieContainer();
            cookItem.Add(this.CookieHeader);

            // The verb is compared without regard to case. Any verb other than POST takes the
            // query-string branch.
            if (TipoMetodo.ToUpper().Equals("POST"))
            {
                request = (HttpWebRequest)HttpWebRequest.Create(String.Format("{0}:{1}{2}", this.Dominio_Metodo, this.Porta_Dominio_Metodo, Url));
                request.Method = TipoMetodo;
                request.ContentType = "application/x-www-form-urlencoded";
                request.CookieContainer = cookItem;
                string content = Parametros;

                // The body has to be fully written and the stream closed before GetResponse is
                // called.
                using (StreamWriter StreamWriter1 = new StreamWriter(request.GetRequestStream()))
                {
                    StreamWriter1.Write(content);
                    StreamWriter1.Flush();
                    StreamWriter1.Close();
                }
            }
            else
            {
                // Parametros is appended unencoded after '?'. For example, "campos=chave" gives
                // ".../consulta?campos=chave", and null adds no '?'. Callers therefore pre-format
                // values, using '+' as the space in filters.
                request = (HttpWebRequest)HttpWebRequest.Create(String.Format("{0}:{1}{2}{3}", this.Dominio_Metodo, this.Porta_Dominio_Metodo, Url, Parametros == null ? string.Empty : String.Format("?{0}", Parametros)));
                request.Method = TipoMetodo;
                request.ContentType = "text/html; charset=utf-8";
                request.CookieContainer = cookItem;
            }
            
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            return response;
        }

        /// <summary>
        /// Reads the whole reply of Response_PageMethod and releases the response.
        /// </summary>
        private string LeResposta(string Url, string TipoMetodo, string Parametros)
        {
            // Both the response and the reader are disposed once the whole body has been read as
            // text.
            using (HttpWebResponse response = Response_PageMethod(Url, TipoMetodo, Parametros))
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Returns the reply text, or the exception message on failure, so a caller cannot tell an
        /// error from data by type.
        /// </summary>
        public string ConsultaChave(string stChave, string stCampos)
        {
            string result = string.Empty;

            try
            {
                // Example: stCampos "chave,situacao" and key K give
                // "campos=chave,situacao&filtro=chave=K". Neither value is URL-encoded.
                string stParametros = String.Format("campos={0}&filtro=chave={1}", stCampos, stChave);

                result = LeResposta(String.Format("/ManagerAPIWeb/{0}/consulta", TipoNF), "GET", stParametros);

                // The thrown message is the whole reply, so the catch below returns the server's
                // EXCEPTION text unchanged. Transport failures return the WebException message
                // instead.
                if (result.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(result);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Looks up the access key of an authorized document by its cnf code, filtered to this
        /// instance's CNPJ and a fixed lower bound on the authorization date.
        /// </summary>
        public string ConsultaCodigoNF(string stCodigoNF, string stSerie)
        {
            string result = string.Empty;

            try
            {
                string stParametros;
                // A blank serie leaves the serie condition out of the filter. The view name in
                // both formats comes from TipoNF.
                if (string.IsNullOrWhiteSpace(stSerie))
                    stParametros = String.Format("campos=chave&visao={2}&filtro=cnf={0}+and+situacao=AUTORIZADA+and+cnpj={1}+and+dtautorizacao>={3}", stCodigoNF, this.Cnpj, this.TipoNF == "nfce" ? "TspdNFCe" : "TspdNFe", "03/01/2022 10:00:00");
                else
                    stParametros = String.Format("campos=chave&visao={3}&filtro=cnf={0}+and+situacao=AUTORIZADA+and+cnpj={1}+and+serie={2}+and+dtautorizacao>={4}", stCodigoNF, this.Cnpj, stSerie, this.TipoNF == "nfce" ? "TspdNFCe" : "TspdNFe", "03/01/2022 10:00:00");


                result = LeResposta(String.Format("/ManagerAPIWeb/{0}/consulta", TipoNF), "GET", stParametros);

                if (result.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(result);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Unlike the two-argument overload, this one has no date bound and lets the caller choose
        /// the situacao and the returned fields.
        /// </summary>
        public string ConsultaCodigoNF(string stCodigoNF, string stSerie, string stSituacao, string stCampos = "chave,situacao")
        {
            string result = string.Empty;

            try
            {
                // A null stSituacao throws here, and the catch returns that message. An empty one
                // drops the situacao condition.
                if (stSituacao.Length > 0)
                    result = LeResposta(String.Format("/ManagerAPIWeb/{0}/consulta", TipoNF), "GET", String.Format("campos={5}&visao={3}&filtro=cNF={0}+and+situacao={4}+and+cnpj={1}+and+serie={2}", stCodigoNF, this.Cnpj, stSerie, this.TipoNF == "nfce" ? "TspdNFCe" : "TspdNFe", stSituacao, stCampos));
                else
                    result = LeResposta(String.Format("/ManagerAPIWeb/{0}/consulta", TipoNF), "GET", String.Format("campos={4}&visao={3}&filtro=cNF={0}+and+cnpj={1}+and+serie={2}", stCodigoNF, this.Cnpj, stSerie, this.TipoNF == "nfce" ? "TspdNFCe" : "TspdNFe", stCampos));

                if (result.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(result);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return result;
        }

        /// <summary>
        /// The cache key is "65/UF" or "55/UF". _Status is passed as the check, and the cache runs
        /// it only when the stored entry is 30 seconds old or older.
        /// </summary>
        public (EdocStatus, string) Status()
        {
            return EdocCache.GetStatus(TipoNF.Equals("nfce") ? "65" : "55", UF, _Status);
        }
        /// <summary>
        /// The checks run in this order: empty reply, a reply mentioning "certificado" (null, so
        /// the cache does not store it), EXCEPTION, a round trip of 30 s or more, and then the
        /// STATUS= line. An earlier match wins.
        /// </summary>
        private (EdocStatus, string)? _Status()
        {
            try
            {
                DateTime dtInicial = DateTime.Now;
                string resp = LeResposta(String.Format("/ManagerAPIWeb/{0}/status", TipoNF), "GET", $"Grupo={this.Grupo}&CNPJ={Cnpj}");
                // Measures the full HTTP round trip, including reading the body.
                var tempoDispendido = DateTime.Now - dtInicial;
                if (resp.Length == 0)
                    return (EdocStatus.OPERANTE, "Sem identificação");

                if (resp.IndexOf("certificado", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    return null;

                if (resp.StartsWith("EXCEPTION"))
                    return (EdocStatus.INTERMITENCIA, "Intermitencia no Sefaz");

                if (tempoDispendido >= TimeSpan.FromSeconds(30))
                    return (EdocStatus.LENTIDAO, "Lentidão no SEFAZ. Tempo Decorrido: " + tempoDispendido);

                // Lines are split on '\n' only, so a '\r' before it stays at the end of the
                // message text.
                var line = resp.Split('\n').FirstOrDefault(s => s.StartsWith("STATUS="));
                if (string.IsNullOrWhiteSpace(line))
                    return (EdocStatus.OPERANTE, "Status não identificado");

                // Substring(7) removes the "STATUS=" prefix. Example: "STATUS=1,Operando" gives
                // code "1" and message "Operando".
                var valoresLidos = line.Substring(7).Split(',');

                try
                {
                    // The int cast to EdocStatus does not check that the value is defined. A
                    // missing comma or a non-numeric code throws and falls to "Status/Exception".
                    return ((EdocStatus)int.Parse(valoresLidos[0]), valoresLidos[1]);
                }
                catch (Exception)
                {
                    return (EdocStatus.OPERANTE, "Status/Exception");
                }
            }
            catch
            {
                // Transport errors also report OPERANTE. Because the result is not null, the cache
                // stores it for 30 seconds.
                return (EdocStatus.OPERANTE, "Code/Exception");
            }
        }

        /// <summary>
        /// Sends tx2 text prefixed with a "Formato=tx2" line, URL-encoded as the Arquivo form
        /// field.
        /// </summary>
        public string Envia(string stTXT2)
        {
            string result = string.Empty;

            try
            {
                result = LeResposta(
                                            String.Format("/ManagerAPIWeb/{0}/envia", TipoNF),
                                            "POST",
                                            String.Format("Arquivo={0}", HttpUtility.UrlEncode(String.Format("Formato=tx2{0}{1}", Environment.NewLine, stTXT2))));

                if (result.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(result);
                }
            }
            catch (WebException exc)
            {
                // A timeout returns the literal "timeout" so callers can tell it apart from other
                // failures. The WebException catch must stay before the general one.
                if (exc.Status == WebExceptionStatus.Timeout)
                {
                    return "timeout";
                }

                return exc.Message;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Looks up documents by number, CNPJ and serie, returning handle, chave, situacao and
        /// numero. Unlike the other queries, it rethrows every failure as ArgumentException
        /// carrying the message.
        /// </summary>
        public string ConsultaChavePorPonteiro(string stPonteiro, string stSerie)
        {
            string result = string.Empty;

            try
            {
                result = LeResposta(String.Format("/ManagerAPIWeb/{0}/consulta", TipoNF), "GET", String.Format("campos=handle,chave,situacao,numero&filtro=numero={0}+and+cnpj={1}+and+serie={2}", stPonteiro, Cnpj, stSerie));

                if (result.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(result);
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException(ex.Message);
            }

            return result;

        }

        /// <summary>
        /// Every failure, including an EXCEPTION reply, is collapsed to the literal "exception",
        /// and its detail is dropped.
        /// </summary>
        public string Resolve(string stChave)
        {
            String result = null;

            try
            {
                result = LeResposta(String.Format("/ManagerAPIWeb/{0}/resolve", TipoNF), "POST", String.Format("chavenota={0}&camposretorno=situacao", stChave));

                if (result.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(result);
                }

                return result;
            }
            catch (Exception)
            {
                return "exception";
            }
        }

        public string GetXml(string stChave)
        {
            return GetXml(stChave, null);
        }

        /// <summary>
        /// The Documento parameter is added only when stTipoDocumento is not blank. Grupo and CNPJ
        /// come from the instance.
        /// </summary>
        public string GetXml(string stChave, string stTipoDocumento)
        {
            try
            {
                string stParametros = string.IsNullOrWhiteSpace(stTipoDocumento) ? String.Format("ChaveNota={0}&grupo={1}&cnpj={2}", stChave, this.Grupo, this.Cnpj)
                                                                                 : String.Format("ChaveNota={0}&grupo={1}&cnpj={2}&Documento={3}", stChave, this.Grupo, this.Cnpj, stTipoDocumento);

                string result = LeResposta(String.Format("/ManagerAPIWeb/{0}/xml", TipoNF), "GET", stParametros);

                if (result.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// The group and CNPJ come from the arguments, not the instance. Only the recipient and the
        /// subject are URL-encoded.
        /// </summary>
        public string EnviaEmail(string stDestinatario, string stChave, string stAssunto, string stGrupo, string stCNPJ)
        {
            string result = string.Empty;

            try
            {
                result = LeResposta(
                                            String.Format("/ManagerAPIWeb/{0}/email", TipoNF),
                                            "POST",
                                            String.Format("grupo={0}&cnpj={1}&emaildestinatario={2}&chavenota={3}&assunto={4}",
                                                            stGrupo,
                                                            stCNPJ,
                                                            HttpUtility.UrlEncode(stDestinatario),
                                                            stChave,
                                                            HttpUtility.UrlEncode(stAssunto)));

                if (result.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(result);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return result;
        }

        /// <summary>
        /// The reply is returned without checking for EXCEPTION. Local failures are reported as
        /// "EXCEPTION|message", so callers can apply the same split-on-'|' test to both cases.
        /// </summary>
        public string Cancela(string stChave, string stMotivo)
        {
            string result = string.Empty;

            try
            {
                result = LeResposta(String.Format("/ManagerAPIWeb/{0}/cancela", TipoNF), "POST", String.Format("ChaveNota={0}&Justificativa={1}", stChave, HttpUtility.UrlEncode(stMotivo)));
            }
            catch (Exception ex)
            {
                return "EXCEPTION|" + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// When no key is given, it is looked up from idNota with an empty serie. The reply is
        /// accepted only if it is exactly 44 characters and has no "EXCEPTION", so a trailing
        /// newline or several rows make it throw.
        /// </summary>
        public byte[] Danfe(string stChave, int idNota)
        {
            if (string.IsNullOrWhiteSpace(stChave))
            {
                string xml = ConsultaCodigoNF(idNota.ToString(), string.Empty);
                if (xml.Contains("EXCEPTION") || xml.Length != 44)
                    throw new ArgumentException("Não foi possível resgatar a chave de acesso da nota fiscal.");

                stChave = xml;
            }

            return Danfe(stChave);
        }

        /// <summary>
        /// The imprime call with url=1 returns a URL, and the bytes at that URL are downloaded and
        /// returned. Any failure returns null.
        /// </summary>
        public byte[] Danfe(string stChave)
        {
            string result = string.Empty;
            try
            {
                result = LeResposta(String.Format("/ManagerAPIWeb/{0}/imprime", TipoNF), "GET", String.Format("chavenota={0}&url=1", stChave));

                if (result.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(result);
                }

                WebClient wc = new WebClient();
                return wc.DownloadData(result);

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Calls Response_PageMethod directly so the body is decoded with the response's declared
        /// charset instead of the reader's default.
        /// </summary>
        public string ValidaTX2(string stTX2)
        {
            string result = string.Empty;

            try
            {
                HttpWebResponse r = Response_PageMethod(String.Format("/ManagerAPIWeb/{0}/valida", TipoNF),
                                                       "POST",
                                                       String.Format("Arquivo={0}", HttpUtility.UrlEncode(String.Format("Formato=tx2{0}{1}", Environment.NewLine, stTX2))));
                var response = r.GetResponseStream();
                // An empty or unknown CharacterSet makes GetEncoding throw, and that is reported
                // through the catch.
                result = new StreamReader(response, System.Text.Encoding.GetEncoding(r.CharacterSet)).ReadToEnd();

                if (result.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(result);
                }
            }
            catch (Exception ex)
            {
                // Errors are prefixed "EXCEPTION: " with a colon and space rather than '|'.
                return String.Format("EXCEPTION: {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Posts the raw XML URL-encoded as Arquivo. There is no EXCEPTION check, so server errors
        /// come back as the reply text.
        /// </summary>
        public string Importa(string xml)
        {
            var str = string.Empty;
            try
            {
                str = LeResposta(String.Format("/ManagerAPIWeb/{0}/importa", TipoNF),
                                                                          "POST",
                                                                          String.Format("Arquivo={0}", HttpUtility.UrlEncode(xml)));

                return str;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Sends the same payload as Envia to the prever endpoint with url=1, then downloads the
        /// file at the returned URL. Returns null on any failure.
        /// </summary>
        public byte[] PreVisualizarNF(string stTXT2)
        {
            string result = string.Empty;

            try
            {
                result = LeResposta(String.Format("/ManagerAPIWeb/{0}/prever", TipoNF),
                                            "POST",
                                            String.Format("Arquivo={0}&url=1", HttpUtility.UrlEncode(String.Format("Formato=tx2{0}{1}", Environment.NewLine, stTXT2))));

                if (result.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(result);
                }

                WebClient wc = new WebClient();
                return wc.DownloadData(result);
            }
            catch
            {
                return null;
            }
        }

        /*MANIFESTO*/
        public string ConsultaNfsManifesto(string stbanco, string stfilialId)
        {
            // Queries nfe documents for a branch using connection settings read from the database
            // rather than this instance's.
            RetornoErro retornoErro = new RetornoErro();
            DataTable result = new DataTable();
            // The query parameters are fixed: encode=true, three fields, an emission-date filter,
            // a limit of 50 rows, ascending order by emission date, origem 2, and the nfe path
            // whatever this instance's TipoNF is.
            string chave = "true";
            string campos = "chave,nnf,docdestinatario ";
            string filtro = "dtemissao >'2015-01-01 00:00:00'";
            string limite = "50";
            string ordem = "dtemissao ASC";
            string origem = "2";
            string TipoNF_ = "nfe";
            string stParametros = string.Empty;

            try
            {
                // Within this method, only the object's Cabec_ header is used, filled below from
                // the setup row.
                NFe objNFe = new NFe(0, string.Empty, int.Parse(stfilialId), stbanco, string.Empty, 1);

                // int.Parse makes sure only a number is interpolated into the SQL. A non-numeric
                // branch id throws FormatException, and the catch returns its message.
                DataTable tbTecnoSpeedServer = fnBanco.execute(
                                            string.Format(@"select * from nfe.tbSetupNfeTecnoSpeedServer st where st.tbFiliais_id = {0}", int.Parse(stfilialId)),
                                                          stbanco);

                // Only the first setup row for the branch is used.
                if (tbTecnoSpeedServer != null && tbTecnoSpeedServer.Rows.Count > 0)
                {
                    objNFe.Cabec_.CNPJ_CERTIFICADO = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_CNPJ"].ToString();
                    // The cookie value is replaced by the header constructor with the credential
                    // string, so only the name matters.
                    objNFe.Cabec_.COOKIE_NAME = "ManagerAPIWeb";
                    objNFe.Cabec_.COOKIE_VALUE = "ManagerAPIWeb";
                    objNFe.Cabec_.DOMINIO = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_IP"].ToString();
                    objNFe.Cabec_.GRUPO_MANAGER = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_GRUPO"].ToString();
                    objNFe.Cabec_.USUARIO_MANAGER = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_USUARIO"].ToString();
                    objNFe.Cabec_.SENHA_MANAGER = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_SENHA"].ToString();
                    // The IP column serves both as the request base URL and, with the scheme
                    // stripped, as the cookie domain.
                    objNFe.Cabec_.DOMINIO_METODO = objNFe.Cabec_.DOMINIO;
                    objNFe.Cabec_.PORTA_DOMINIO_METODO = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_Porta"].ToString();

                    // A separate Edoc is built here, so this call never depends on how the current
                    // instance was set up.
                    Edoc edoc = new Edoc(objNFe.Cabec_);
                    edoc.Grupo = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_GRUPO"].ToString();
                    edoc.Cnpj = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_CNPJ"].ToString();

                    // The filter and ordering text are passed unencoded into the query string by
                    // Response_PageMethod.
                    retornoErro.stMensagemRetorno = edoc.LeResposta(String.Format("/ManagerAPIWeb/{0}/consulta", TipoNF_),
                        "GET",
                        String.Format("encode={0}&grupo={1}&cnpj={2}&campos={3}&filtro={4}&limite={5}&ordem={6}&origem={7}", 
                        chave, edoc.Grupo, edoc.Cnpj,
                        campos,
                        filtro,
                        limite,
                        ordem,
                        origem));
                }
                else
                {
                    // Error code "01" marks a missing setup row for the branch, and its message is
                    // returned as the result.
                    retornoErro.stErro = "01";
                    retornoErro.stMensagemRetorno = "Não foi possível carregar as configurações da tbSetupNFeTecnoSpeedServer. Entre em contato com o suporte técnico!";
                    return retornoErro.stMensagemRetorno;
                }

                if (stParametros.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(stParametros);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return retornoErro.stMensagemRetorno;
        }

        /// <summary>
        /// Sends a manifesto event for a branch. The xml argument is JSON for Manifesto, and the
        /// connection settings are read from the database as in ConsultaNfsManifesto.
        /// </summary>
        public string EnviaNfManistesto(string stbanco, string stfilialId, string xml)
        {
            RetornoErro retornoErro = new RetornoErro();
            DataTable result = new DataTable();
            string stParametros = string.Empty;
            string TipoNF_ = "nfe";
            Manifesto manifesto = new Manifesto();
            // Deserialization runs before the try, so malformed JSON throws to the caller instead
            // of being returned as text.
            manifesto = JsonConvert.DeserializeObject<Manifesto>(xml);

            try
            {
                NFe objNFe = new NFe(0, string.Empty, int.Parse(stfilialId), stbanco, string.Empty, 1);

                DataTable tbTecnoSpeedServer = fnBanco.execute(
                                            string.Format(@"select * from nfe.tbSetupNfeTecnoSpeedServer st where st.tbFiliais_id = {0}", int.Parse(stfilialId)),
                                                          stbanco);

                if (tbTecnoSpeedServer != null && tbTecnoSpeedServer.Rows.Count > 0)
                {
                    objNFe.Cabec_.CNPJ_CERTIFICADO = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_CNPJ"].ToString();
                    objNFe.Cabec_.COOKIE_NAME = "ManagerAPIWeb";
                    objNFe.Cabec_.COOKIE_VALUE = "ManagerAPIWeb";
                    objNFe.Cabec_.DOMINIO = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_IP"].ToString();
                    objNFe.Cabec_.GRUPO_MANAGER = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_GRUPO"].ToString();
                    objNFe.Cabec_.USUARIO_MANAGER = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_USUARIO"].ToString();
                    objNFe.Cabec_.SENHA_MANAGER = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_SENHA"].ToString();
                    objNFe.Cabec_.DOMINIO_METODO = objNFe.Cabec_.DOMINIO;
                    objNFe.Cabec_.PORTA_DOMINIO_METODO = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_Porta"].ToString();

                    Edoc edoc = new Edoc(objNFe.Cabec_);
                    edoc.Grupo = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_GRUPO"].ToString();
                    edoc.Cnpj = tbTecnoSpeedServer.Rows[0]["tbSetupNfeTecnoSpeedServer_CNPJ"].ToString();

                    // Builds key=value lines joined by Environment.NewLine from the Manifesto
                    // fields and URL-encodes the whole text as the arquivo field.
                    var arquivo = "arquivo=" + HttpUtility.UrlEncode("documento=" + manifesto.Documento + Environment.NewLine +
                    "TIPOEVENTO=" + manifesto.TipoEvento + Environment.NewLine +
                    "ChaveNota=" + manifesto.ChaveNota + Environment.NewLine +
                    "DHEVENTO=" + manifesto.DheEvento + Environment.NewLine +
                    "ORGAO=" + manifesto.Orgao + Environment.NewLine +
                    "SEQEVENTO=" + manifesto.SeqEvento + Environment.NewLine +
                    "FUSO=" + manifesto.Fuso + Environment.NewLine +
                    "Justificativa =" + manifesto.Justificativa);

                    // Always posts to the nfe envia endpoint and returns the reply text unchecked.
                    retornoErro.stMensagemRetorno = edoc.LeResposta(String.Format("/ManagerAPIWeb/{0}/envia", TipoNF_),
                                        "POST",
                                        arquivo
                    );
                }
                else
                {
                    retornoErro.stErro = "01";
                    retornoErro.stMensagemRetorno = "Não foi possível carregar as configurações da tbSetupNFeTecnoSpeedServer. Entre em contato com o suporte técnico!";
                    return retornoErro.stMensagemRetorno;
                }

                if (stParametros.Split('|')[0].Equals("EXCEPTION"))
                {
                    throw new ArgumentException(stParametros);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return retornoErro.stMensagemRetorno;
        }

        /// <summary>
        /// JSON shape for EnviaNfManistesto. Json.NET matches these property names
        /// case-insensitively by default, and absent fields stay null, which concatenation turns
        /// into empty values.
        /// </summary>
        public class Manifesto
        {
            public string Documento
            {
                get; set;
            }
            public string TipoEvento
            {
                get; set;
            }
            public string ChaveNota
            {
                get; set;
            }
            public string DheEvento
            {
                get; set;
            }
            public string Orgao
            {
                get; set;
            }
            public string SeqEvento
            {
                get; set;
            }
            public string Fuso
            {
                get; set;
            }
            public string Justificativa
            {
                get; set;
            }
        }
    }
}
