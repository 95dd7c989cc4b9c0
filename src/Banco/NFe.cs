/*
 * Issues, cancels, previews and reprints Brazilian electronic fiscal notes, both model 55 (nfe)
 * and model 65 (nfce), for one row of tbNotaFiscal. It coordinates SQL Server queries and stored
 * procedures with the Edoc client, which sends documents to SEFAZ and reads them back.
 * EmiteNotaFiscal drives issuing. CarregaDadosNF first resolves the model, series and next number
 * and builds the Cabec_ header. Then, inside one transaction, the number is written, the TX2 text
 * is generated and sent, and the authorized key, protocol and XML are stored before the commit.
 * When SEFAZ reports a duplicate, ResolveDuplicidadeTecnoSpeed and CorrigiDuplicidade attach the
 * already authorized key to a note on a separate connection. Instance fields such as idNF,
 * idFilial, stBanco, stSerie, stPonteiroNF, Cabec_ and eDoc carry state from one call to the next,
 * so most methods expect earlier calls to have filled them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Holds one note's identifiers and issuing context. A single instance is meant for a single
    /// note, because eDoc, stTipoNF and Cabec_ stay set between calls, and several methods test
    /// them for null before they load anything.
    /// </summary>
    public class NFe
    {
        /// <summary>
        /// Kept out of XML serialization. It is set to true only at the end of a fully successful
        /// EmiteNotaFiscal, together with that method's return value.
        /// </summary>
        [XmlIgnore]
        public bool Emitida { get { return blEmitida; } set { blEmitida = value; } }

        /// <summary>
        /// Passed as the third argument of nfe.fnEmitir_TecnoSpeed by every GetTX2 overload, so it
        /// changes the generated TX2 text.
        /// </summary>
        public int IFormatoDanfe { get { return iFormatoDanfe; } set { iFormatoDanfe = value; } }

        /// <summary>
        /// Created from Cabec_ by EmiteNotaFiscal, RecuperaDanfe, CancelaNFe, ValidaTX2 and
        /// PreVisualizarNF. EnviaEmail, CorrigiDuplicidade and ResolveDuplicidadeTecnoSpeed call it
        /// without creating it, so one of those methods must run first.
        /// </summary>
        public Edoc eDoc;

        /// <summary>
        /// Starts as a one-byte array. RecuperaDanfe replaces it with the DANFE bytes, or sets it
        /// to null when no DANFE can be produced, so callers should test for null as well as for
        /// length.
        /// </summary>
        byte[] bDanfe = new byte[1];

        /// <summary>
        /// Reads and writes the same idNF that every query and stored procedure uses as the
        /// tbNotaFiscal id.
        /// </summary>
        public int Id { get { return idNF; } set { idNF = value; } }

        /// <summary>
        /// The code only ever sets this to "nfe" or "nfce", from the note's model ("65" gives
        /// nfce). It is copied into Cabec_.TipoNF before each Edoc is built.
        /// </summary>
        public string TipoNF
        {
            get { return stTipoNF; }
            set { stTipoNF = value; }
        }

        /// <summary>
        /// Sent as the user id to the confirm, lot and cancel procedures. ValidaMovimentoNF passes
        /// a fixed 1 instead.
        /// </summary>
        public int Usuario
        {
            get { return idUsuario; }
            set { idUsuario = value; }
        }

        /// <summary>
        /// The outcome text of the last operation. Most methods report failure here and return
        /// false or an empty string instead of throwing.
        /// </summary>
        public string Mensagem { get { return stMensagem; } set { stMensagem = value; } }
        /// <summary>
        /// The bytes filled by RecuperaDanfe. They may be null, see bDanfe.
        /// </summary>
        public byte[] Danfe { get { return bDanfe; } set { bDanfe = value; } }
        /// <summary>
        /// Filled by CarregaDadosNF. It is passed to Edoc queries and used in the duplicate-number
        /// check.
        /// </summary>
        public string Serie { get { return stSerie; } set { stSerie = value; } }
        /// <summary>
        /// idFilial is the branch id given to the constructor or to PreVisualizarNF. The
        /// parameterless constructor leaves it at 0.
        /// </summary>
        int idNF, idFilial, idUsuario;
        /// <summary>
        /// stMensagem starts empty so that PreVisualizarNF can test Mensagem.Length without a null
        /// check. stEmailDestinatario is set only by the first constructor and is used by
        /// EnviaEmail.
        /// </summary>
        string stMensagem = string.Empty, stEmailDestinatario = String.Empty;

        string stTipoNF, stSerie;
        
        /// <summary>
        /// Connection header for Edoc: certificate CNPJ, manager group, credentials, host, port, UF
        /// and note type. CarregaTecnospeed replaces the whole object.
        /// </summary>
        public TecnoSpeedAutentication Cabec_ = new TecnoSpeedAutentication();
        /// <summary>
        /// stBanco names the database whose connection string Functions.Code.Conexao builds. stMD5
        /// goes into the TX2 function call. stPonteiroNF is the next note number as text, the
        /// stored pointer plus one.
        /// </summary>
        public string stBanco, stMD5, stPonteiroNF;
        private int iFormatoDanfe;

        bool blEmitida;

        /// <summary>
        /// Sets the note, branch, database, MD5 and DANFE format. Nothing is loaded from the
        /// database until a method runs.
        /// </summary>
        public NFe(int idNota, string stEmail, int iFilial, string Banco, string MD5, int iFormatoDanfe)
        {
            idNF = idNota;
            stEmailDestinatario = stEmail;
            idFilial = iFilial;
            this.stBanco = Banco;
            this.stMD5 = MD5;
            this.iFormatoDanfe = iFormatoDanfe;
        }
        /// <summary>
        /// Leaves every field at its default, including stBanco as null. Only the methods that take
        /// a database name (CancelaNFe, ValidaTX2, PreVisualizarNF, GravaClienteNFe) work without
        /// more setup.
        /// </summary>
        public NFe()
        {

        }

        /// <summary>
        /// Returns true only when SEFAZ authorized the note and the database changes were
        /// committed. Every false return leaves the reason in stMensagem.
        /// </summary>
        public bool EmiteNotaFiscal()
        {
            bool bRetorno = false,
                bNotaJaEmitida = false;

            // Fills stTipoNF, stSerie, stPonteiroNF and Cabec_. It runs outside the try block
            // below, so a query error inside it propagates to the caller as an exception.
            if (!CarregaDadosNF())
                return false;

            #region Valida status
            // Checks the service status before any database write. Anything other than OPERANTE
            // stops here, with the status text appended to the message.
            eDoc = new Edoc(Cabec_);
            var stStatus = eDoc.Status();
            if (stStatus.Item1 != EdocStatus.OPERANTE)
            {
                stMensagem = "Não é possível realizar a emissão da nota fiscal devido o status do SEFAZ.\n" + stStatus.Item2;
                return false;
            }
            #endregion

            // Asks Edoc for an existing document with this id and series. A reply of exactly 44
            // characters is treated as an access key, which means the note was already sent, and
            // it selects the already-issued branch further down.
            string stRetorno = eDoc.ConsultaCodigoNF(idNF.ToString(), stSerie);

            if (stRetorno.Length == 44)
            {
                bNotaJaEmitida = true;
            }

            new Fiscal().ConsultaPedidoVenda(stBanco, idNF);

            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
            {
                if (Conn.State != ConnectionState.Open)
                    Conn.Open();

                SqlTransaction Tran = null;

                try
                {
                    // Runs the stock validation on the bare connection before the transaction
                    // starts. Any non-empty text, either the procedure message or an exception
                    // message, aborts the issue with nothing written.
                    string validaMovimentoNF = ValidaMovimentoNF(Conn);
                    if (!string.IsNullOrWhiteSpace(validaMovimentoNF))
                    {
                        stMensagem = validaMovimentoNF;
                        return false;
                    }
                    // Everything from here to the commit is undone on failure: the number, the
                    // confirmation, the lot and the stored XML.
                    Tran = Conn.BeginTransaction();

                    // Writes the formatted number and the model. The TX2 read later shares this
                    // transaction, so it sees the new number before the commit.
                    string stRetornoEmiteBanco = EmiteNotaBanco(Conn, Tran);

                    if (stRetornoEmiteBanco.Equals(string.Empty))
                    {
                        string stRetornoEnviaEDoc = string.Empty,
                           stRetornoEDoc = string.Empty;

                        // New note: generate, send and interpret the reply. Already issued: reuse
                        // the 44-character key and record it through CorrigiDuplicidade.
                        if (!bNotaJaEmitida)
                        {
                            // An empty result means GetTX2 failed and has already written the
                            // reason to stMensagem.
                            string stRetornoTx2 = GetTX2(Conn, Tran);

                            if (stRetornoTx2.Equals(string.Empty))
                            {
                                Tran.Rollback();
                                Conn.Close();

                                return false;
                            }

                            stRetornoEnviaEDoc = eDoc.Envia(stRetornoTx2);

                            // On a "timeout" reply the note may still have reached SEFAZ. The code
                            // waits three seconds and queries by id and series instead of
                            // resending.
                            if (stRetornoEnviaEDoc.Equals("timeout"))
                            {
                                System.Threading.Thread.Sleep(3000);

                                stRetorno = eDoc.ConsultaCodigoNF(idNF.ToString(), stSerie, "situacao,codnf,cstat,motivo", "chave,situacao");

                                // The first pipe field of the query is the situation. "Nenhum
                                // registro encontrado." or any value other than AUTORIZADA throws
                                // ArgumentException. The catch below rolls back and shows that
                                // exception message.
                                var retornosTimeout = stRetorno.Split('|');
                                if (retornosTimeout[0].Equals("Nenhum registro encontrado.", StringComparison.InvariantCultureIgnoreCase))
                                    throw new ArgumentException("Não foi possível consultar essa nota fiscal no Sefaz. \nTente emitir essa nota novamente.");

                                else if (!retornosTimeout[0].Equals("AUTORIZADA", StringComparison.InvariantCultureIgnoreCase))
                                    throw new ArgumentException(string.Format("Não foi possível identificar essa nota pois ela está {0} no Sefaz. \nTente emitir essa nota novamente.", retornosTimeout[0]));

                                // Drops the situation field and joins the remaining fields again
                                // with pipes, so the timeout result goes through the same
                                // duplicate, rejection and authorization checks as a direct Envia
                                // reply.
                                stRetorno = String.Join("|", retornosTimeout.Skip(1));
                                stRetornoEnviaEDoc = stRetorno;
                            }

                            // Duplicate detection after spaces are removed and the text is
                            // lowercased. Because && binds tighter than ||, "cadastrada com a
                            // chave" alone is enough, while "existenobancodedados" counts only
                            // together with EXCEPTION.
                            if (stRetornoEnviaEDoc.Replace(" ", string.Empty).ToLower().Contains("duplicidade") ||
                                (stRetornoEnviaEDoc.Contains("EXCEPTION") && stRetornoEnviaEDoc.Replace(" ", string.Empty).ToLower().Contains("existenobancodedados") || stRetornoEnviaEDoc.ToLower().Contains("cadastrada com a chave")))
                            {
                                // The rollback undoes the number written by EmiteNotaBanco before
                                // ResolveDuplicidadeTecnoSpeed and CorrigiDuplicidade write
                                // through their own connection and transaction.
                                Tran.Rollback();
                                Conn.Close();

                                // Searches for the duplicated key by pointer and series, and puts
                                // its result text into stMensagem. The method still returns false
                                // even when the duplicate was matched.
                                stMensagem = ResolveDuplicidadeTecnoSpeed(stPonteiroNF, stSerie);
                                return false;
                            }

                            // For rejections the text is stripped of punctuation and line breaks,
                            // decoded again as UTF-8, and mapped to a user message by
                            // RetornaErroException.
                            if (stRetornoEnviaEDoc.Contains("EXCEPTION") || stRetornoEnviaEDoc.Contains("Rejeicao"))
                            {
                                stRetornoEnviaEDoc = ValidaCaracteresRetorno(stRetornoEnviaEDoc);
                                stRetornoEnviaEDoc = UFT8toString(stRetornoEnviaEDoc);
                                stMensagem = RetornaErroException(stRetornoEnviaEDoc);

                                Tran.Rollback();
                                Conn.Close();

                                return false;
                            }

                            // Success requires "autorizadoouso" after trimming, removing spaces
                            // and lowercasing. For example "Autorizado o uso da NF-e" becomes
                            // "autorizadoousodanf-e" and passes. Any other reply rolls back and is
                            // shown as it is.
                            if (!stRetornoEnviaEDoc.Trim().Replace(" ", string.Empty).ToLower().Contains("autorizadoouso"))
                            {
                                stMensagem = string.Format("Nota Fiscal não foi autorizada: {0}", stRetornoEnviaEDoc);

                                Tran.Rollback();
                                Conn.Close();

                                return false;
                            }

                            // The second pipe field of an authorized reply is taken as the access
                            // key. It drives the XML fetch, the e-mail and the DANFE below.
                            stRetornoEDoc = stRetornoEnviaEDoc.Split('|')[1];

                        }
                        else
                        {
                            // Already-issued path. stRetorno still holds the reply from
                            // ConsultaCodigoNF, and only a 44-character key continues.
                            if (stRetorno.Length != 44)
                            {
                                stMensagem = string.Format(stRetorno);

                                Tran.Rollback();
                                Conn.Close();

                                return false;
                            }

                            stRetornoEDoc = stRetorno;

                            // The e-mail is sent before anything else happens. Its result is not
                            // checked.
                            EnviaEmail(stRetornoEDoc);

                            // Rolls back the number that EmiteNotaBanco wrote. CorrigiDuplicidade
                            // then writes the number from the authorized XML on its own
                            // connection.
                            Tran.Rollback();
                            Conn.Close();

                            // An empty result means CorrigiDuplicidade failed, and its reason is
                            // already in stMensagem.
                            string stNumNFE = CorrigiDuplicidade(stRetornoEDoc);
                            if (stNumNFE.Equals(string.Empty))
                                return false;

                            RecuperaDanfe(stRetornoEDoc);

                            stMensagem = string.Format("NFe emitida com sucesso! Número: {0}. Chave: {1}", stNumNFE, stRetornoEDoc);
                            return true;
                        }

                        string stProtocolo = string.Empty,
                            stNumeroNota = string.Empty,
                            xml = string.Empty;

                        // Reached only by the new-note path. An empty key means the authorized
                        // reply had an empty second field.
                        if (stRetornoEDoc != string.Empty)
                        {
                            // GetXml signals failure with a reply whose first pipe field is
                            // EXCEPTION. In that case nothing is parsed and the transaction is
                            // rolled back.
                            xml = eDoc.GetXml(stRetornoEDoc);

                            if (!xml.Split('|')[0].Equals("EXCEPTION"))
                            {
                                // Removes CDATA wrappers and delimiter markers and escapes
                                // ampersands so that LoadXml accepts the text.
                                xml = ReplaceCaracteresXml(xml);

                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(xml);

                                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                                // Binds the root element's namespace to the prefix "nf", because
                                // XPath cannot match elements in a default namespace without a
                                // prefix.
                                ns.AddNamespace("nf", doc.DocumentElement.NamespaceURI);

                                XmlNodeList size = doc.SelectNodes("nf:infNFe", ns);

                                // Reads the protocol from nfeProc/protNFe/infProt/nProt and the
                                // number from nNF. If either node is missing, [0] throws and the
                                // catch rolls back.
                                stProtocolo = doc.SelectNodes("//nf:nfeProc//nf:protNFe//nf:infProt//nf:nProt", ns)[0].InnerText;
                                stNumeroNota = doc.SelectNodes("//nf:infNFe//nf:nNF", ns)[0].InnerText;

                                // Pads to six digits with zeros. For example nNF "45" becomes
                                // "NFe-000045", which fits the VarChar(10) parameter of the
                                // confirm procedure.
                                stNumeroNota = "NFe-" + stNumeroNota.PadLeft(6).Replace(" ", "0");

                                stMensagem = string.Format("NFe emitida com sucesso! Número: {0}. Chave: {1}", stNumeroNota, stRetornoEDoc);
                            }
                            else
                            {
                                stMensagem = string.Format("Não foi possível recuperar o xml da nota fiscal.");

                                Tran.Rollback();
                                Conn.Close();

                                return false;
                            }
                        }
                        else
                        {
                            stMensagem = string.Format("Não foi possível localizar a chave de acesso da nota fiscal.");

                            Tran.Rollback();
                            Conn.Close();

                            return false;
                        }

                        // Confirms the issue in the database. SEFAZ has already authorized the
                        // note at this point, so a procedure error produces a message that asks
                        // the user to run the issue again.
                        using (SqlCommand myCommand = new SqlCommand("SP_FL_ConfirmaEmissaoNF"))
                        {
                            myCommand.Connection = Conn;
                            myCommand.Transaction = Tran;
                            myCommand.CommandTimeout = 3600;
                            myCommand.CommandType = CommandType.StoredProcedure;
                            myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_id", SqlDbType.BigInt)).Value = idNF;
                            myCommand.Parameters.Add(new SqlParameter("@tbFilial", SqlDbType.Int)).Value = idFilial;
                            myCommand.Parameters.Add(new SqlParameter("@tbUsuarios_id", SqlDbType.Int)).Value = idUsuario;
                            myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_NotaFiscal", SqlDbType.VarChar, 10)).Value = stNumeroNota;
                            myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_DTEmissao", SqlDbType.DateTime)).Value = DateTime.Now.ToString();

                            // @Erro and @msg are output-only. "00" or an empty value counts as
                            // success, and any other code rolls back the transaction.
                            myCommand.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 2)).Value = DBNull.Value;
                            myCommand.Parameters["@Erro"].Direction = ParameterDirection.Output;
                            myCommand.Parameters.Add(new SqlParameter("@msg", SqlDbType.VarChar, 1000)).Value = DBNull.Value;
                            myCommand.Parameters["@msg"].Direction = ParameterDirection.Output;

                            myCommand.ExecuteNonQuery();

                            // After this rollback the note is authorized but not recorded. On a
                            // later run, a 44-character key from ConsultaCodigoNF sends the flow
                            // into the already-issued branch.
                            if (!myCommand.Parameters["@Erro"].Value.ToString().Equals("00") && !myCommand.Parameters["@Erro"].Value.ToString().Equals(""))
                            {
                                Tran.Rollback();
                                Conn.Close();

                                stMensagem = "Não foi possível emitir a nota no banco de dados, mas ela foi emitida no SEFAZ. Corrija o erro e execute a emissão no sistema novamente: " + myCommand.Parameters["@msg"].Value.ToString();
                                return false;
                            }
                        }

                        // Records the note in a lot inside the same transaction. The @idLote
                        // output is not read afterwards.
                        using (SqlCommand myCmdGrava = new SqlCommand("nfe.spGravaLote"))
                        {
                            myCmdGrava.Connection = Conn;
                            myCmdGrava.Transaction = Tran;
                            myCmdGrava.CommandTimeout = 3600;
                            myCmdGrava.CommandType = CommandType.StoredProcedure;
                            myCmdGrava.Parameters.Add(new SqlParameter("@idNf", SqlDbType.BigInt)).Value = idNF;
                            myCmdGrava.Parameters.Add(new SqlParameter("@idFilial", SqlDbType.Int)).Value = idFilial;
                            myCmdGrava.Parameters.Add(new SqlParameter("@idUsuario", SqlDbType.Int)).Value = idUsuario;
                            myCmdGrava.Parameters.Add(new SqlParameter("@idLote", SqlDbType.Int)).Value = DBNull.Value;
                            myCmdGrava.Parameters["@idLote"].Direction = ParameterDirection.Output;

                            myCmdGrava.ExecuteNonQuery();
                        }


                        // Stores the XML, key, protocol and status 'V' for the note and marks it
                        // as emitted ('E'). An existing emission date is kept, and getdate() is
                        // used only when it is null.
                        using (SqlCommand myCommand = new SqlCommand())
                        {
                            myCommand.Connection = Conn;
                            myCommand.Transaction = Tran;
                            myCommand.CommandTimeout = 3600;
                            myCommand.CommandType = CommandType.Text;
                            myCommand.CommandText = @"update nfe.tbNotaFiscalNFE 
                                        set tbNotafiscalNFE_Xml = @tbNotafiscalNFE_Xml, tbNotaFiscalNFE_Chave = @tbNotaFiscalNFE_Chave, tbNotaFiscalNFE_Protocolo = @tbNotaFiscalNFE_Protocolo, 
                                        tbNotaFiscalNFE_Status = @tbNotaFiscalNFE_Status where tbNotaFiscal_ID = @tbNotaFiscal_ID

                                        update tbnotafiscal 
                                        set tbnotafiscal_status = 'E', 
                                            tbnotafiscal_dtemissao = CASE WHEN tbNotaFiscal_DTEmissao is null THEN getdate()
             				                                  ELSE tbNotaFiscal_DTEmissao END 
                                        where tbnotafiscal_id = @tbnotafiscal_id";

                            myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_ID", SqlDbType.BigInt)).Value = idNF;
                            myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscalNFE_Status", SqlDbType.Char)).Value = "V";
                            myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscalNFE_Protocolo", SqlDbType.VarChar, 15)).Value = stProtocolo;
                            myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscalNFE_Chave", SqlDbType.VarChar, 100)).Value = stRetornoEDoc;
                            myCommand.Parameters.Add(new SqlParameter("@tbNotafiscalNFE_Xml", SqlDbType.Text)).Value = xml;
                            myCommand.ExecuteNonQuery();
                        }

                        // Runs the PAF-ECF recording in the transaction, then commits, so the
                        // confirmation, lot, XML and status all become visible together.
                        Fiscal myFisDac = new Fiscal();
                        myFisDac.GravaNFPAFECF(Conn, Tran, false, idNF);
                        Tran.Commit();

                        // These calls run after the commit. If one of them throws, the catch below
                        // replaces stMensagem and returns false, but the committed data stays,
                        // because the rollback attempt there throws and is swallowed.
                        EnviaEmail(stRetornoEDoc);
                        RecuperaDanfe(stRetornoEDoc);
                        PitziDao2.AcionaGarantiaEmitida(Conn, Tran, idNF);
                        Omni.AtualizarPedidoExpedicao(stBanco, idNF);

                        // Sets both the return value and the Emitida flag.
                        bRetorno = blEmitida = true;
                    }
                    else
                    {
                        // EmiteNotaBanco returned a non-empty text. That text becomes the message
                        // and the transaction is undone.
                        bRetorno = false;
                        stMensagem = stRetornoEmiteBanco;

                        Tran.Rollback();
                    }

                }
                catch (Exception ex)
                {
                    // Tran is null when the failure happens before BeginTransaction, and Rollback
                    // can throw on a transaction that is already finished. The inner try ignores
                    // both cases so the original error message is kept.
                    try
                    {
                        Tran?.Rollback();
                    }
                    catch (Exception)
                    {
                    }
                    stMensagem = ex.Message;
                    bRetorno = false;
                }
                finally
                {
                    // Early returns have usually closed the connection already, so Close is only
                    // called while it is still open.
                    if (Conn.State == ConnectionState.Open)
                        Conn.Close();
                }
            }

            return bRetorno;
        }

        /// <summary>
        /// Loads the Edoc connection settings into a new Cabec_. It returns false when no settings
        /// row exists, and leaves the previous Cabec_ untouched in that case.
        /// </summary>
        private bool CarregaTecnospeed(string stBanco = null)
        {
            // A missing argument falls back to the instance database.
            if (String.IsNullOrWhiteSpace(stBanco))
                stBanco = this.stBanco;

            // Uses the branch whose CNPJ equals the note's emitter CNPJ. isnull falls back to
            // idFilial when the note or such a branch is not found, which is how PreVisualizarNF
            // and CancelaNFe locate settings.
            DataTable dtTecno = fnBanco.execute(string.Format(@"select st.*, f.tbFiliais_UF from nfe.tbSetupNfeTecnoSpeedServer st
                                                                                   join tbFiliais f on f.tbFiliais_id = st.tbFiliais_id
                                                                                   where st.tbFiliais_id = isnull((select top 1 l.tbFiliais_id
                                                                                                                   from tbNotaFiscal n
                                                                                                                   join tbFiliais l on l.tbFiliais_CNPJ = n.tbNotaFiscal_CNPJEmitente
                                                                                                                   where n.tbNotaFiscal_id = {1}), {0})", idFilial, idNF.ToString()), stBanco);

            if (dtTecno == null || dtTecno.Rows.Count == 0)
                return false;

            // Replaces the whole header. Any certificate CNPJ that was set earlier is lost, so
            // callers that override it do so after this call.
            Cabec_ = new TecnoSpeedAutentication();
            Cabec_.CNPJ_CERTIFICADO = dtTecno.Rows[0]["tbSetupNfeTecnoSpeedServer_CNPJ"].ToString();
            // The cookie name and cookie value are the same fixed string for every branch.
            Cabec_.COOKIE_NAME = "ManagerAPIWeb";
            Cabec_.COOKIE_VALUE = "ManagerAPIWeb";
            Cabec_.DOMINIO = dtTecno.Rows[0]["tbSetupNfeTecnoSpeedServer_IP"].ToString();
            Cabec_.GRUPO_MANAGER = dtTecno.Rows[0]["tbSetupNfeTecnoSpeedServer_GRUPO"].ToString();
            Cabec_.USUARIO_MANAGER = dtTecno.Rows[0]["tbSetupNfeTecnoSpeedServer_USUARIO"].ToString();
            Cabec_.SENHA_MANAGER = dtTecno.Rows[0]["tbSetupNfeTecnoSpeedServer_SENHA"].ToString();
            // The method host is the same address as the main host. Only the port comes from its
            // own column.
            Cabec_.DOMINIO_METODO = Cabec_.DOMINIO;
            Cabec_.PORTA_DOMINIO_METODO = dtTecno.Rows[0]["tbSetupNfeTecnoSpeedServer_Porta"].ToString();
            Cabec_.UF = dtTecno.Rows[0]["tbFiliais_UF"].ToString();
            // Copies the current stTipoNF, which is null if the note type has not been resolved
            // yet. CancelaNFe overwrites it afterwards, and the RecuperaDanfe overloads set it
            // again before building Edoc.
            Cabec_.TipoNF = stTipoNF;

            return true;
        }

        /// <summary>
        /// Must run before any Edoc call in EmiteNotaFiscal and ValidaTX2. It stops at the first
        /// missing item and leaves a support message in stMensagem.
        /// </summary>
        public bool CarregaDadosNF()
        {
            // Rows[0] throws when the note id does not exist. A null model becomes '' and
            // therefore "nfe".
            var stTipoNota = fnBanco.execute($"select isnull(tbnotafiscal_modelo,'') as modelo from tbnotafiscal where tbnotafiscal_id = {idNF}", stBanco).Rows[0][0];
            if (stTipoNota.Equals("65"))
                stTipoNF = "nfce";
            else
                stTipoNF = "nfe";

            // The series comes from the entry series for incoming notes (Saida = 0) when one is
            // configured. Otherwise it is the tbSeriesLoja row of the same type that equals the
            // note's own series or, if the note has none, the default series. With two branches,
            // the sort puts the note's branch before the emitter branch.
            DataTable dtSerie = fnBanco.execute(string.Format(@"declare @idFilialEmissora int
                                                                  select @idFilialEmissora = isnull(tbFiliais_IDSintegra, {1}) from tbfiliais where tbfiliais_id={1};

                                                                  IF (Select tbNotaFiscal_Saida from tbNotaFiscal where tbNotaFiscal_id = {0})=0 and (Select tbSetupNFe_SerieNFEntrada from nfe.tbSetupNFe where tbfiliais_id={1}) is not null
                                                                      Select tbSetupNFe_SerieNFEntrada from nfe.tbSetupNFe where tbfiliais_id={1}                                                                            
                                                                  ELSE
	                                                                Select top 1
                                                                        s.tbSeriesLoja_Serie
		                                                            From tbNotaFiscal nf
		                                                            Join  NFE.tbSeriesLoja s
			                                                            on s.tbFiliais_id in ({1}, @idFilialEmissora)
                                                                        and (case when isnull(nf.tbNotaFiscal_Serie, '') <> '' 
                                                                            then iif(s.tbSeriesLoja_Serie = nf.tbNotaFiscal_serie, 1, 0) 
                                                                            else s.tbSeriesLoja_Padrao end) = 1
		                                                               and s.tbSeriesLoja_Tipo = isnull(nf.tbNotaFiscal_Modelo, '55')
		                                                            Where nf.tbNotaFiscal_Id = {0}
                                                                    order by (case when s.tbFiliais_id = @idFilialEmissora then 1 else 2 end) desc", idNF, idFilial), stBanco);

            // Only the first column of the first row is used. An empty result stops the issue.
            if (dtSerie != null && dtSerie.Rows.Count > 0)
                stSerie = dtSerie.Rows[0][0].ToString();
            else
            {
                stMensagem = "Não foi possível consultar a série da nota fiscal. Entre em contato com o suporte técnico.";
                return false;
            }

            // Next number = stored pointer + 1, looked up for the emitter branch
            // (isnull(IDSintegra, branch)). Incoming notes use the entry pointer when an entry
            // series exists. stTipoNF fills placeholder {0}, which the query does not use.
            DataTable dtPonteiroNF = fnBanco.execute(string.Format(@"declare @idFilial int
                                                                 select @idFilial = isnull(tbFiliais_IDSintegra, {1}) from tbfiliais where tbfiliais_id={1}
                                                             
                                                                 if (Select isnull(tbNotaFiscal_Saida,0) from tbNotaFiscal where tbNotaFiscal_id = {2}) = 0
                                                                          and (Select tbSetupNFe_SerieNFEntrada from nfe.tbSetupNFe with(nolock) where tbfiliais_id = @idFilial) is not null
                                                                    select tbSetupNFe_PonteiroNFEntrada + 1 as ponteiro from nfe.tbSetupNFe with(nolock) where tbfiliais_id = @idFilial
                                                                 else
	                                                                Select top 1 
                                                                        s.tbSeriesLoja_Ponteiro + 1
		                                                            From tbNotaFiscal nf
		                                                            Join  NFE.tbSeriesLoja s
			                                                            on s.tbFiliais_id = @idFilial
                                                                        and (case when isnull(nf.tbNotaFiscal_Serie, '') <> '' 
                                                                            then iif(s.tbSeriesLoja_Serie = nf.tbNotaFiscal_serie, 1, 0) 
                                                                            else s.tbSeriesLoja_Padrao end) = 1
                                                                        and s.tbSeriesLoja_Tipo = isnull(nf.tbNotaFiscal_Modelo, '55')
		                                                            Where nf.tbNotaFiscal_Id = {2}",
                                                                stTipoNF, idFilial, idNF), stBanco);

            if (dtPonteiroNF != null && dtPonteiroNF.Rows.Count > 0)
                stPonteiroNF = dtPonteiroNF.Rows[0][0].ToString();
            else
            {
                stMensagem = "O ponteiro não está configurado na NFE.tbSeriesLoja. Entre em contato com o suporte técnico!";
                return false;
            }

            // Rejects a number already used by an emitted note of the branch with the same series.
            // For example pointer "124" becomes right('000000124', 6) = '000124', which is
            // compared to numbers after the 'NFe-' or 'NFc-' prefix is removed. A non-numeric
            // pointer makes Convert.ToInt32 throw here.
            DataTable dtValidaPonteiroDup = fnBanco.execute(string.Format(@"select tbnotafiscal_id from tbnotafiscal
	                                                                where tbfiliais_id = {1}
	                                                                and replace(replace(tbnotafiscal_notafiscal, 'NFe-', ''), 'NFc-', '') = right('000000{0}', 6)
                                                                    and tbNotaFiscal_Serie = {2}
                                                                    and (charindex('NFe-', tbnotafiscal_notafiscal, 0) > 0 or
    	                                                                 charindex('NFc-', tbnotafiscal_notafiscal, 0) > 0)
	                                                                and tbnotafiscal_status = 'E'", Convert.ToInt32(stPonteiroNF), idFilial, stSerie), stBanco);

            if (dtValidaPonteiroDup != null && dtValidaPonteiroDup.Rows.Count > 0)
            {
                stMensagem = "Já existe uma NF emitida com a numeração configurada. Ajuste o número do ponteiro.";
                return false;
            }

            // Loads the connection settings last, once the series and number are known to be
            // valid.
            if (!CarregaTecnospeed(null))
            {
                stMensagem = "Não foi possível carregar as configurações da tbSetupNFeTecnoSpeedServer. Entre em contato com o suporte técnico!";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the formatted number and the model for the note inside the caller's transaction.
        /// It returns an empty string after the update, and EmiteNotaFiscal reads that as success.
        /// </summary>
        private string EmiteNotaBanco(SqlConnection Conn, SqlTransaction Tran)
        {

            string stRetorno = string.Empty;

            using (SqlCommand myCommand = new SqlCommand())
            {
                myCommand.Connection = Conn;
                myCommand.Transaction = Tran;
                myCommand.CommandTimeout = 3600;
                myCommand.CommandType = CommandType.Text;
                // The SQL adds the prefix and pads to six digits. For example pointer "124" with
                // model 55 gives 'NFe-000124', and with model 65 gives 'NFc-000124'. Both are ten
                // characters, which is the parameter size.
                myCommand.CommandText = @" if (@tbNotaFiscal_modelo = '65') 
                                            set @tbNotaFiscal_NotaFiscal = 'NFc-' + RIGHT('000000' + @tbNotaFiscal_NotaFiscal,6);
                                        else
                                            set @tbNotaFiscal_NotaFiscal = 'NFe-' + RIGHT('000000' + @tbNotaFiscal_NotaFiscal,6);
                                        update tbNotaFiscal
                                        set tbNotaFiscal_NotaFiscal = @tbNotaFiscal_NotaFiscal, tbnotafiscal_modelo = @tbNotaFiscal_modelo 
                                        where tbNotaFiscal_id = @tbNotaFiscal_id;";

                myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_id", SqlDbType.BigInt)).Value = idNF;

                // InputOutput lets the formatted value come back in the same parameter after
                // execution.
                myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_NotaFiscal", SqlDbType.VarChar, 10)).Value = stPonteiroNF;
                myCommand.Parameters["@tbNotaFiscal_NotaFiscal"].Direction = ParameterDirection.InputOutput;
                // Only "nfce" maps to model 65, and every other type is sent as 55.
                myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_modelo", SqlDbType.VarChar, 10)).Value = stTipoNF.Equals("nfce") ? "65" : "55";

                myCommand.ExecuteNonQuery();
                stRetorno = myCommand.Parameters["@tbNotaFiscal_NotaFiscal"].Value.ToString();

                return String.Empty;
            }
        }

        /// <summary>
        /// Returns an empty string when the procedure reports "00". Otherwise it returns the
        /// procedure message, or the exception message when the call throws. It runs without a
        /// transaction.
        /// </summary>
        public string ValidaMovimentoNF(SqlConnection Conn)
        {
            /*
               Essa proc apenas varre toda a NF E valida o movimento de estoque que ela tem, então nesse
               caso não movimenta estoque (rapidaValidacao == 1) e como ela é chamda antes da gravação
               ela entra com o número da NF 0000000000
            */
            try
            {
                using (SqlCommand myCommand = new SqlCommand())
                {
                    myCommand.Connection = Conn;
                    myCommand.CommandType = CommandType.StoredProcedure;
                    myCommand.CommandTimeout = 3600;
                    myCommand.CommandText = "Fiscal.spMovimentaEstoqueNF";
                    myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_id", SqlDbType.BigInt)).Value = idNF;
                    myCommand.Parameters.Add(new SqlParameter("@tbFiliais_id", SqlDbType.BigInt)).Value = idFilial;
                    myCommand.Parameters.Add(new SqlParameter("@tbUsuarios_id", SqlDbType.BigInt)).Value = 1;
                    // The placeholder number and RapidaValidacao = 1 make the procedure only check
                    // the stock movement, as the comment inside explains.
                    myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_NotaFiscal", SqlDbType.VarChar, 10)).Value = "0000000000";
                    myCommand.Parameters.Add(new SqlParameter("@RapidaValidacao", SqlDbType.Bit)).Value = 1;
                    SqlParameter parErroProc = myCommand.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 1000) { Direction = ParameterDirection.Output });
                    SqlParameter parMsgErroProc = myCommand.Parameters.Add(new SqlParameter("@Msg", SqlDbType.VarChar, 100) { Direction = ParameterDirection.Output });

                    myCommand.ExecuteNonQuery();

                    // A null @Erro becomes an empty string through ToString and counts as a
                    // failure, so the method returns @Msg, which may also be empty.
                    return "00".Equals(parErroProc.Value.ToString()) ? string.Empty : parMsgErroProc.Value.ToString();
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Builds the TX2 text inside the issuing transaction, so the rows updated by
        /// EmiteNotaBanco are visible to the function. Empty output or any error returns an empty
        /// string with the reason in stMensagem.
        /// </summary>
        private string GetTX2(SqlConnection Conn, SqlTransaction Tran)
        {
            try
            {
                // Single quotes in the MD5 are doubled to keep the SQL literal closed. A null MD5
                // formats as an empty literal ''.
                DataTable dtTx2 = fnBanco.executeComTransacao(string.Format("select txt2 from nfe.fnEmitir_TecnoSpeed({0}, '{1}', {2}) order by id", idNF, stMD5?.Replace("'", "''"), iFormatoDanfe), Conn, Tran, false);
                if (dtTx2 != null && dtTx2.Rows.Count > 0)
                {
                    // Rows are read in id order and each is followed by a line break, so the TX2
                    // keeps one function row per line.
                    StringBuilder txt2 = new StringBuilder();
                    foreach (DataRow item in dtTx2.Rows)
                        txt2.AppendLine(item["txt2"].ToString());
                    
                    return txt2.ToString();
                }
                else
                {
                    stMensagem = string.Format("Ocorreu um erro ao gerar o tx2 da nota {0}. Entre em contato com o suporte técnico!", idNF);
                    return string.Empty;
                }
            }
            catch (Exception)
            {
                stMensagem = string.Format("Ocorreu um erro ao gerar o tx2 da nota {0}. Entre em contato com o suporte técnico!", idNF);
                return string.Empty;
            }
        }

        /// <summary>
        /// Same output as the transactional overload, but it first refreshes the TX2 dates through
        /// Fiscal.AtualizaDTTecnoSpeed and reads over its own connection. ValidaTX2 uses this
        /// version.
        /// </summary>
        private string GetTX2(string stBanco)
        {
            try
            {
                new Fiscal().AtualizaDTTecnoSpeed(stBanco, idNF);
                DataTable dtTx2 = fnBanco.execute(string.Format("select txt2 from nfe.fnEmitir_TecnoSpeed({0}, '{1}', {2}) order by id", idNF, stMD5?.Replace("'", "''"), iFormatoDanfe), stBanco);

                if (dtTx2 != null && dtTx2.Rows.Count > 0)
                {
                    StringBuilder txt2 = new StringBuilder();
                    foreach (DataRow item in dtTx2.Rows)
                        txt2.AppendLine(item["txt2"].ToString());

                    return txt2.ToString();
                }
                else
                {
                    stMensagem = string.Format("Ocorreu um erro ao gerar o tx2 da nota {0}. Entre em contato com o suporte técnico!", idNF);
                    return string.Empty;
                }
            }
            catch (Exception)
            {
                stMensagem = string.Format("Ocorreu um erro ao gerar o tx2 da nota {0}. Entre em contato com o suporte técnico!", idNF);
                return string.Empty;
            }
        }

        /// <summary>
        /// Wraps the TX2 text in a RetornoErro: stErro "00" with the text, or "01" with a message.
        /// PreVisualizarNF uses it and tests stErro.
        /// </summary>
        private RetornoErro GetTX2()
        {
            RetornoErro returnedError = new RetornoErro();
            try
            {
                DataTable dtTx2 = fnBanco.execute(string.Format("select txt2 from nfe.fnEmitir_TecnoSpeed({0}, '{1}', {2}) order by id", idNF, stMD5?.Replace("'", "''"), iFormatoDanfe), stBanco);

                if (dtTx2 != null && dtTx2.Rows.Count > 0)
                {
                    StringBuilder txt2 = new StringBuilder();
                    foreach (DataRow item in dtTx2.Rows)
                        txt2.AppendLine(item["txt2"].ToString());

                    // On success the TX2 text itself travels in stMensagemRetorno, not a message.
                    returnedError.stMensagemRetorno = txt2.ToString();
                    returnedError.stErro = "00";
                    return returnedError;
                }
                else
                {
                    // The empty-result case also writes stMensagem. The exception case below only
                    // fills the returned object.
                    returnedError.stMensagemRetorno = stMensagem = string.Format("Ocorreu um erro ao gerar o tx2 da nota {0}. Entre em contato com o suporte técnico!", idNF);
                    returnedError.stErro = "01";
                    return returnedError;
                }
            }
            catch
            {
                returnedError.stMensagemRetorno = string.Format("Ocorreu um erro ao gerar o tx2 da nota {0}. Entre em contato com o suporte técnico!", idNF);
                returnedError.stErro = "01";
                return returnedError;
            }
        }

        /// <summary>
        /// Records an already authorized key against the note id taken from that key, on its own
        /// connection and transaction. It returns the formatted number, or an empty string with
        /// stMensagem set. eDoc must already exist.
        /// </summary>
        private string CorrigiDuplicidade(string stChaveDuplicada)
        {
            int idNFOriginal = 0;
            // Reads the eight characters starting at index 35 of the key as the note id. A key
            // shorter than 43 characters throws into the outer catch, and a non-numeric slice
            // leaves the id at 0, which then fails the existence check.
            int.TryParse(stChaveDuplicada.Substring(35, 8), out idNFOriginal);

            try
            {
                // The parsed id must exist in tbNotaFiscal. Otherwise nothing is written.
                if (fnBanco.execute(string.Format("select tbnotafiscal_id from tbnotafiscal with(nolock) where tbnotafiscal_id = {0}", idNFOriginal), stBanco).Rows.Count == 0)
                {
                    stMensagem = "Ocorreu uma duplicidade ao emitir a NFe e não foi possível realizar a correção. Entre em contato com o suporte técnico!";
                    return string.Empty;
                }

                string xml = eDoc.GetXml(stChaveDuplicada);
                string stNumNota;
                // An EXCEPTION reply from GetXml skips all writes and returns the generic
                // duplicate message.
                if (!xml.Split('|')[0].Equals("EXCEPTION"))
                {
                    xml = ReplaceCaracteresXml(xml);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xml);

                    XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("nf", doc.DocumentElement.NamespaceURI);

                    XmlNodeList size = doc.SelectNodes("nf:infNFe", ns);

                    // Protocol and number come from the authorized XML. The number, not
                    // stPonteiroNF, is what gets recorded.
                    string protocolo = doc.SelectNodes("//nf:nfeProc//nf:protNFe//nf:infProt//nf:nProt", ns)[0].InnerText;
                    stNumNota = doc.SelectNodes("//nf:infNFe//nf:nNF", ns)[0].InnerText;

                    // Opened here because the caller has already rolled back and closed its own
                    // connection before this runs.
                    using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
                    {
                        Conn.Open();
                        SqlTransaction Tran = Conn.BeginTransaction();

                        try
                        {
                            // If the authorized number is greater than the current pointer, or the
                            // key belongs to another note id, the lot is recorded and the existing
                            // NFE row is updated. Otherwise a new NFE row is inserted. Example:
                            // pointer "124" and XML number "130" take the update path.
                            if (Convert.ToInt32(stPonteiroNF) < Convert.ToInt32(stNumNota) || Id != idNFOriginal)
                            {
                                using (SqlCommand myCommand = new SqlCommand("nfe.spGravaLote"))
                                {
                                    myCommand.Connection = Conn;
                                    myCommand.Transaction = Tran;
                                    myCommand.CommandTimeout = 3600;
                                    myCommand.CommandType = CommandType.StoredProcedure;
                                    myCommand.Parameters.Add(new SqlParameter("@idNf", SqlDbType.BigInt)).Value = idNFOriginal;
                                    myCommand.Parameters.Add(new SqlParameter("@idFilial", SqlDbType.Int)).Value = idFilial;
                                    myCommand.Parameters.Add(new SqlParameter("@idUsuario", SqlDbType.Int)).Value = idUsuario;
                                    myCommand.Parameters.Add(new SqlParameter("@idLote", SqlDbType.Int)).Value = DBNull.Value;
                                    myCommand.Parameters["@idLote"].Direction = ParameterDirection.Output;

                                    myCommand.ExecuteNonQuery();
                                }
                                // Stores the re-serialized XML from doc.InnerXml, key, protocol
                                // and status 'V' on the note found in the key.
                                using (SqlCommand myCommand = new SqlCommand())
                                {
                                    myCommand.Connection = Conn;
                                    myCommand.Transaction = Tran;
                                    myCommand.CommandTimeout = 3600;
                                    myCommand.CommandType = CommandType.Text;
                                    myCommand.CommandText = @"update nfe.tbNotaFiscalNFE
                                                                   set tbNotafiscalNFE_Xml = @tbNotafiscalNFE_Xml,
                                                                    tbNotaFiscalNFE_Chave = @tbNotaFiscalNFE_Chave,
                                                                    tbNotaFiscalNFE_Protocolo = @tbNotaFiscalNFE_Protocolo,
                                                                    tbNotaFiscalNFE_Status = @tbNotaFiscalNFE_Status
                                                                    where tbNotaFiscal_ID = @tbNotaFiscal_ID";

                                    myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_ID", SqlDbType.BigInt)).Value = idNFOriginal;
                                    myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscalNFE_Status", SqlDbType.Char)).Value = "V";
                                    myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscalNFE_Protocolo", SqlDbType.VarChar, 15)).Value = protocolo;
                                    myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscalNFE_Chave", SqlDbType.VarChar, 100)).Value = stChaveDuplicada;
                                    myCommand.Parameters.Add(new SqlParameter("@tbNotafiscalNFE_Xml", SqlDbType.Text)).Value = doc.InnerXml.ToString();
                                    myCommand.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                // Insert path for a note that has no NFE row yet. It stores the
                                // same values as the update path.
                                using (SqlCommand myCommand = new SqlCommand())
                                {
                                    myCommand.Connection = Conn;
                                    myCommand.Transaction = Tran;
                                    myCommand.CommandTimeout = 3600;
                                    myCommand.CommandType = CommandType.Text;
                                    myCommand.CommandText = @"insert into nfe.tbNotaFiscalNFE (tbNotafiscalNFE_Xml, tbNotaFiscalNFE_Chave,  tbNotaFiscalNFE_Protocolo, tbNotaFiscalNFE_Status, tbNotaFiscal_ID)
                                                                                   values (@tbNotafiscalNFE_Xml, @tbNotaFiscalNFE_Chave, @tbNotaFiscalNFE_Protocolo, @tbNotaFiscalNFE_Status, @tbNotaFiscal_ID)";
                                    myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_ID", SqlDbType.BigInt)).Value = idNFOriginal;
                                    myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscalNFE_Status", SqlDbType.Char)).Value = "V";
                                    myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscalNFE_Protocolo", SqlDbType.VarChar, 15)).Value = protocolo;
                                    myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscalNFE_Chave", SqlDbType.VarChar, 100)).Value = stChaveDuplicada;
                                    myCommand.Parameters.Add(new SqlParameter("@tbNotafiscalNFE_Xml", SqlDbType.Text)).Value = doc.InnerXml.ToString();
                                    myCommand.ExecuteNonQuery();
                                }
                            }
                            // The same numbering SQL as EmiteNotaBanco, fed with the authorized
                            // number instead of the pointer. For example "130" with model 55
                            // becomes 'NFe-000130'.
                            using (SqlCommand myCommand = new SqlCommand())
                            {
                                myCommand.Connection = Conn;
                                myCommand.Transaction = Tran;
                                myCommand.CommandTimeout = 3600;
                                myCommand.CommandType = CommandType.Text;
                                myCommand.CommandText = @" if (@tbNotaFiscal_modelo = '65') 
                                                          set @tbNotaFiscal_NotaFiscal = 'NFc-' + RIGHT('000000' + @tbNotaFiscal_NotaFiscal,6);
                                                       else
                                                          set @tbNotaFiscal_NotaFiscal = 'NFe-' + RIGHT('000000' + @tbNotaFiscal_NotaFiscal,6);
                                                       update tbNotaFiscal set tbNotaFiscal_NotaFiscal = @tbNotaFiscal_NotaFiscal , tbnotafiscal_modelo = @tbNotaFiscal_modelo
                                                       where tbNotaFiscal_id = @tbNotaFiscal_id;";

                                myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_id", SqlDbType.BigInt)).Value = idNFOriginal;
                                myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_NotaFiscal", SqlDbType.VarChar, 10)).Value = stNumNota;
                                myCommand.Parameters["@tbNotaFiscal_NotaFiscal"].Direction = ParameterDirection.InputOutput;
                                myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_modelo", SqlDbType.VarChar, 10)).Value = stTipoNF.Equals("nfce") ? "65" : "55";
                                myCommand.ExecuteNonQuery();

                                // stNumNota now holds the prefixed value returned through the
                                // InputOutput parameter.
                                stNumNota = myCommand.Parameters["@tbNotaFiscal_NotaFiscal"].Value.ToString();
                            }

                            string msg = string.Empty, erro = string.Empty;

                            // Runs the same confirmation procedure as the normal path, for the id
                            // from the key.
                            using (SqlCommand myCommand = new SqlCommand("SP_FL_ConfirmaEmissaoNF"))
                            {
                                myCommand.Connection = Conn;
                                myCommand.Transaction = Tran;
                                myCommand.CommandTimeout = 3600;
                                myCommand.CommandType = CommandType.StoredProcedure;
                                myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_id", SqlDbType.BigInt)).Value = idNFOriginal;
                                myCommand.Parameters.Add(new SqlParameter("@tbFilial", SqlDbType.Int)).Value = idFilial;
                                myCommand.Parameters.Add(new SqlParameter("@tbUsuarios_id", SqlDbType.Int)).Value = idUsuario;
                                myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_NotaFiscal", SqlDbType.VarChar, 10)).Value = stNumNota;
                                myCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_DTEmissao", SqlDbType.DateTime)).Value = DateTime.Now.ToString();
                                myCommand.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 2)).Value = DBNull.Value;
                                myCommand.Parameters["@Erro"].Direction = ParameterDirection.Output;
                                myCommand.Parameters.Add(new SqlParameter("@msg", SqlDbType.VarChar, 1000)).Value = DBNull.Value;
                                myCommand.Parameters["@msg"].Direction = ParameterDirection.Output;

                                myCommand.ExecuteNonQuery();
                                msg = myCommand.Parameters["@msg"].Value.ToString();
                                erro = myCommand.Parameters["@Erro"].Value.ToString();
                            }
                            // "00" or an empty code counts as success. stMensagem is cleared, the
                            // PAF-ECF data is recorded and the transaction is committed.
                            if (erro.Equals("00") || erro.Equals(""))
                            {
                                stMensagem = string.Empty;

                                Fiscal myFisDac = new Fiscal();
                                myFisDac.GravaNFPAFECF(Conn, Tran, false, idNFOriginal);

                                Tran.Commit();
                            }
                            else
                            {
                                // On a procedure error its @msg is included and everything done on
                                // this connection is rolled back.
                                stMensagem = string.Format("Ocorreu uma duplicidade na nota de ID {0} e não foi possível realizar a correção. {1}", idNFOriginal, msg);
                                Tran.Rollback();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any SQL or conversion error rolls back, and the note id and the
                            // exception text go into the message.
                            Tran.Rollback();
                            stMensagem = string.Format("Ocorreu uma duplicidade na nota de ID {0} e não foi possível realizar a correção. {1}", idNFOriginal, ex.Message);
                        }
                        finally
                        {
                            if (Conn.State == ConnectionState.Open)
                                Conn.Close();
                        }
                    }

                    // Any message set above marks a failure, and in that case the caller receives
                    // an empty string.
                    if (stMensagem != string.Empty)
                        return string.Empty;

                    // Otherwise it returns stNumNota with an NFe- prefix. EmiteNotaFiscal puts
                    // that value into its success message.
                    stNumNota = "NFe-" + stNumNota.PadLeft(6).Replace(" ", "0");

                    return stNumNota;
                }
                else
                {
                    stMensagem = "Ocorreu uma duplicidade ao emitir a nota e não foi possível realizar a correção. Entre em contato com o suporte técnico!";
                    return string.Empty;
                }
            }
            catch (Exception)
            {
                stMensagem = "Ocorreu uma duplicidade ao emitir a nota e não foi possível realizar a correção. Entre em contato com o suporte técnico!";
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns a rejection text into a user message and also stores it in stMensagem. The input
        /// has already been stripped by ValidaCaracteresRetorno and decoded again by UFT8toString.
        /// </summary>
        private string RetornaErroException(string stRetornoEnviaEDoc)
        {
            // StandBy replies are parsed by word position. The third space-separated word is the
            // CNPJ and the thirteenth is a six-digit duration. Shorter text throws, and the
            // exception reaches the caller's catch.
            if (stRetornoEnviaEDoc.ToUpper().Contains("STANDBY"))
            {
                string stCNPJStandBy = stRetornoEnviaEDoc.Split(' ')[2].ToString(),
                       stTempoStandBy = stRetornoEnviaEDoc.Split(' ')[12].ToString();

                // Inserts colons every two digits. For example "013000" becomes "01:30:00".
                stTempoStandBy = stTempoStandBy.Substring(0, 2) + ":" + stTempoStandBy.Substring(2, 2) + ":" + stTempoStandBy.Substring(4, 2);

                stMensagem = string.Format("Falha no envio do XML: O CNPJ {0} encontra-se em StandBy no SEFAZ e permanecerá nesta situação nos próximos {1}.", stCNPJStandBy, stTempoStandBy);

                return stMensagem;
            }

            // The "?" stands where an accented letter was lost in the reply text, so the match
            // works on that damaged form.
            if (stRetornoEnviaEDoc.ToUpper().Contains("ESCRIT?RIO DE CONTABILIDADE"))
            {
                stMensagem = string.Format("Falha no envio do XML: Não foi informado os dados do contador. Estes dados são obrigatórios no seu estado. Realize o cadastro do escritório de contabilidade em: Modulo Administrativo - Menu: Cadastros - Opção: Cadastro de Contador.");

                return stMensagem;
            }

            // A reply mentioning homologation means the CNPJ is set up in the test environment on
            // the Edoc side.
            if (stRetornoEnviaEDoc.ToUpper().Contains("HOMOLOGACAO - SEM VALOR FISCAL"))
            {
                stMensagem = string.Format("Falha no envio do XML: CNPJ configurado em ambiente de homologação no eDoc.Entre em contato com o Suporte Técnico.");

                return stMensagem;
            }

            // Takes the first entry, in array order, that appears anywhere in the text, and that
            // entry picks the switch case. For example text containing both "NCM" and "det" gets
            // the NCM message because NCM is listed first. With no match, erro is null and the
            // default case runs.
            string erro = new string[]
            {
                "NCM", ":mod", "}mod", "cEAN", "det", "constraint", "IE", "cPais", "UFEmbarq", "CNPJ", "cEANTrib", ":CEP", "}CEP", "vProd", "vICMS",
                "xLgr", "fone", "PISAliq", "COFINSAliq", "IPIAliq", "B:", "Handle", "string gen?rica",
            }.FirstOrDefault((s) => stRetornoEnviaEDoc.Contains(s));

            // The matching is case-sensitive and substring-based, so short keys such as "det" or
            // "IE" can match inside unrelated words.
            switch (erro)
            {
                case "constraint":
                    stMensagem = string.Format("Falha no envio do XML: O documento fiscal não pode conter caracteres especiais! Cerifique a descrição dos produtos vinculados a NF!");
                    return stMensagem;
                case "string gen?rica":
                    stMensagem = string.Format("Falha no envio do XML: Nos dados adicionais da nota fiscal existe um ou mais caracteres especiais inválidos. Os mesmos devem ser retirados!");
                    return stMensagem;
                case "B:":
                    stMensagem = string.Format(@"Identificado erros no cadastro do cliente/fornecedor e que esta impedindo a emissão desta NF. Deve-se verificar o cadastro do mesmo para a conclusão deste processo. <br>
                                                     Importante observar: <br><br> - Endereço tem que ter pelo menos 3 letras. <br> - O CEP deve ser válido nos Correios. <br> - O campo Telefone deve estar preenchido.");
                    return stMensagem;
                case "Handle":
                    stMensagem = string.Format(@"Identificado erros no cadastro do cliente/fornecedor e que esta impedindo a emissão desta NF. Deve-se verificar o cadastro do mesmo para a conclusão deste processo. <br>
                                                     Importante observar: <br><br> - Endereço tem que ter pelo menos 3 letras. <br> - O CEP deve ser válido nos Correios. <br> - O campo Telefone deve estar preenchido. <br> - Caso o CEP contenha Distrito, informar o Distrito.");
                    return stMensagem;
                case "NCM":
                    stMensagem = string.Format("Falha no envio do XML: NCM inválido! Verifique o campo NCM no cadastro de produtos para os itens da nota. O mesmo deve estar preenchido (não pode estar em branco) e válido!");
                    return stMensagem;
                case ":mod":
                    stMensagem = string.Format("Falha no envio do XML: Modelo da nota inválido. Verifique o modelo selecionado na montagem da nota.");
                    return stMensagem;
                case "}mod":
                    stMensagem = string.Format("Falha no envio do XML: Modelo da nota inválido. Verifique o modelo selecionado na montagem da nota.");
                    return stMensagem;
                case "cEAN":
                    stMensagem = string.Format("Falha no envio do XML: O campo EAN do(s) item(ns) pode estar com algum caracter inválido ou quantidade de digitos inválido, a quantidade de digitos permitida é de 8 a 13 caracteres.");
                    return stMensagem;
                case "det":
                    stMensagem = string.Format("Falha no envio do XML: Verifique se a Nota Fiscal tem itens.");
                    return stMensagem;
                case "cPais":
                    stMensagem = string.Format("Falha no envio do XML: O código do País esta incorreto.");
                    return stMensagem;
                case "UFEmbarq":
                    stMensagem = string.Format("Falha no envio do XML: A sigla UF do estado de Embarque para Exportação esta Incorreta.");
                    return stMensagem;
                case "CNPJ":
                    stMensagem = string.Format("Falha no envio do XML: CNPJ do Destinatário e/ou Fornecedor está incorreto. Por favor verifique o cadastro do Destinatário e/ou Fornecedor.");
                    return stMensagem;
                case "StandBy":
                    stMensagem = string.Format("Falha no envio do XML: O serviço do eDoc se encontra em StandBy.");
                    return stMensagem;
                case "Certificado":
                    stMensagem = string.Format("Falha no envio do XML: O certificado digital não encontrado ou não configurado na TecnoSpeed.");
                    return stMensagem;
                case "cEANTrib":
                    stMensagem = string.Format("Falha no envio do XML: Verifique os Itens da Nota, algum(s) item(s) está(ão) com o código de barras inválido. O campo EAN deve conter apenas número e ser composto por 8 a 13 dígitos.");
                    return stMensagem;
                case ":CEP":
                    stMensagem = string.Format("Falha no envio do XML: CEP do destinatário inválido, verifique se o CEP está correto e contém os 8 dígitos");
                    return stMensagem;
                case "}CEP":
                    stMensagem = string.Format("Falha no envio do XML: CEP do destinatário inválido, verifique se o CEP está correto e contém os 8 dígitos");
                    return stMensagem;
                case "vProd":
                    stMensagem = string.Format("Falha no envio do XML: Verifique o(s) valor(es) do(s) item(ns) emitido(s).");
                    return stMensagem;
                case "vICMS":
                    stMensagem = string.Format("Falha no envio do XML: O Valor do ICMS da Nota está incorreto! Verifique a presença de caracteres especiais e/ou cancele e monte a nota novamente.");
                    return stMensagem;
                case "xLgr":
                    stMensagem = string.Format("Falha no envio do XML: Verifique o cadastro do destinatário! O campo Logradouro está incorreto. (Tamanho mínimo: 2 caracteres)");
                    return stMensagem;
                case "fone":
                    stMensagem = string.Format("Falha no envio do XML: O Telefone do parceiro está incorreto, este deve conter 10 digitos, verifique o cadastro do mesmo.");
                    return stMensagem;
                case "PISAliq":
                    stMensagem = string.Format("Falha no envio do XML: Verifique a CST e o(s) valor(es) da(s) alíquota(s) de PIS da nota. Verifique se há itens sem CST.");
                    return stMensagem;
                case "COFINSAliq":
                    stMensagem = string.Format("Falha no envio do XML: Verifique a CST e o(s) valor(es) da(s) alíquota(s) de COFINS da nota. Verifique se há itens sem CST.");
                    return stMensagem;
                case "IPIAliq":
                    stMensagem = string.Format("Falha no envio do XML: Verifique a CST e o(s) valor(es) da(s) alíquota(s) de IPI da nota. Verifique se há itens sem CST.");
                    return stMensagem;
                // Unmatched text is shown in full after a fixed prefix.
                default:
                    stMensagem = string.Format("Falha no envio do XML: {0}", stRetornoEnviaEDoc);
                    return stMensagem;
            }

        }

        /// <summary>
        /// Encodes the text with Encoding.Default and decodes the bytes as UTF-8. When Default is a
        /// single-byte code page, this turns text whose UTF-8 bytes were read one byte per
        /// character back into the intended characters.
        /// </summary>
        public static string UFT8toString(string Ststring)
        {
            byte[] utf8Bytes = System.Text.Encoding.Default.GetBytes(Ststring);
            return System.Text.Encoding.UTF8.GetString(utf8Bytes).ToString();
        }

        /// <summary>
        /// Asks Edoc to e-mail the document to the address given to the constructor. It returns
        /// false only when the first pipe field of the reply is EXCEPTION.
        /// </summary>
        public bool EnviaEmail(string stChave)
        {
            string stRetorno = string.Empty;
            if (eDoc.EnviaEmail(stEmailDestinatario, stChave, "Nota Fiscal eletrônica", Cabec_.GRUPO_MANAGER, Cabec_.CNPJ_CERTIFICADO).Split('|')[0].Equals("EXCEPTION"))
                return false;

            return true;
        }

        /// <summary>
        /// Fills bDanfe for a key. If Edoc has no DANFE, it imports the stored XML and tries again.
        /// Any failure leaves bDanfe null and does not touch stMensagem.
        /// </summary>
        public void RecuperaDanfe(string stChave)
        {

            // Loads the connection settings only when no Edoc exists yet. Its result is ignored,
            // so a failed load keeps the previous Cabec_.
            if (eDoc == null)
                this.CarregaTecnospeed();

            // Resolves the model the same way as CarregaDadosNF when the type was never set, for
            // example on an instance used only for reprinting.
            if (stTipoNF == null)
            {
                var stTipoNota = fnBanco.execute($"select isnull(tbnotafiscal_modelo,'') as modelo from tbnotafiscal where tbnotafiscal_id = {idNF}", stBanco).Rows[0][0];
                if (stTipoNota.Equals("65"))
                    stTipoNF = "nfce";
                else
                    stTipoNF = "nfe";
            }

            // A new Edoc is always built, so the type set here applies even when eDoc already
            // existed.
            Cabec_.TipoNF = stTipoNF;
            eDoc = new Edoc(Cabec_);
            try
            {
                // This call passes the note id together with the key. The fallback calls below
                // pass only the key.
                byte[] bDanfe_ = eDoc.Danfe(stChave, idNF);
                if (bDanfe_ != null)
                {
                    bDanfe = bDanfe_;
                }
                else
                {
                    // The fallback reads the XML saved at issue time, and isnull turns a missing
                    // XML into ''. An empty or absent row leaves bDanfe null.
                    DataTable dtNFe = fnBanco.execute(string.Format("select isnull(tbNotafiscalNFE_Xml,'') from nfe.tbnotafiscalnfe where tbnotafiscal_id = {0}", idNF), stBanco);

                    if (dtNFe != null && dtNFe.Rows.Count > 0 && !dtNFe.Rows[0][0].ToString().Equals(string.Empty))
                    {
                        // Importing gives Edoc the document, so the second Danfe request can
                        // succeed where the first one returned null.
                        eDoc.Importa(dtNFe.Rows[0][0].ToString());
                        bDanfe_ = eDoc.Danfe(stChave);

                        if (bDanfe_ != null)
                        {
                            bDanfe = bDanfe_;
                        }
                        else
                        {
                            bDanfe = null;
                        }

                    }
                    else
                    {
                        bDanfe = null;
                    }
                }
            }
            catch
            {
                // Errors from Edoc or the query are not reported, and the only sign of failure is
                // a null Danfe.
                bDanfe = null;
            }

        }

        /// <summary>
        /// Reprint variant that uses the emitter CNPJ of the note as the certificate. The idNF
        /// parameter hides the field, so the type and XML lookups use the parameter, while
        /// CarregaTecnospeed uses the field.
        /// </summary>
        public void RecuperaDanfe(string stChave, long? idNF)
        {
            // An empty key sets Mensagem and returns, leaving bDanfe at its previous value.
            if (stChave.Equals(String.Empty))
            {
                Mensagem = "Não foi encontrada a chave de acesso desta nota fiscal no sistema!";
                return;
            }

            // The CNPJ override runs only when the settings loaded and an id was given. It must
            // come after CarregaTecnospeed, which replaces Cabec_.
            if (eDoc == null)
            {
                if (CarregaTecnospeed())
                {
                    if (idNF != null)
                    {
                        // Rows[0] throws when the id does not exist, and that exception is not
                        // caught here.
                        string cnpjNota = fnBanco.execute($"select tbNotaFiscal_CNPJEmitente from tbNotaFiscal where tbNotaFiscal_id = {idNF}", stBanco).Rows[0][0].ToString();
                        if (!string.IsNullOrWhiteSpace(cnpjNota))
                            Cabec_.CNPJ_CERTIFICADO = cnpjNota;
                    }
                }
            }

            // Resolves the type from the parameter id when it was not set earlier.
            if (stTipoNF == null)
            {
                var stTipoNota = fnBanco.execute($"select isnull(tbnotafiscal_modelo,'') as modelo from tbnotafiscal where tbnotafiscal_id = {idNF}", stBanco).Rows[0][0];
                if (stTipoNota.Equals("65"))
                    stTipoNF = "nfce";
                else
                    stTipoNF = "nfe";
            }
            
            Cabec_.TipoNF = stTipoNF;
            eDoc = new Edoc(Cabec_);
            try
            {
                // Unlike the other overload, the first request passes only the key.
                byte[] bDanfe_ = eDoc.Danfe(stChave);
                if (bDanfe_ != null)
                {
                    bDanfe = bDanfe_;
                }
                else
                {
                    // Same fallback as the other overload: import the stored XML, ask again, and
                    // leave bDanfe null when nothing works.
                    DataTable dtNFe = fnBanco.execute(string.Format("select isnull(tbNotafiscalNFE_Xml,'') from nfe.tbnotafiscalnfe where tbnotafiscal_id = {0}", idNF), stBanco);

                    if (dtNFe != null && dtNFe.Rows.Count > 0 && !dtNFe.Rows[0][0].ToString().Equals(string.Empty))
                    {
                        eDoc.Importa(dtNFe.Rows[0][0].ToString());
                        bDanfe_ = eDoc.Danfe(stChave);

                        if (bDanfe_ != null)
                        {
                            bDanfe = bDanfe_;
                        }
                        else
                        {
                            bDanfe = null;
                        }

                    }
                    else
                    {
                        bDanfe = null;
                    }
                }
            }
            catch
            {
                bDanfe = null;
            }

        }

        /// <summary>
        /// Cancels an emitted note. The order is: database validation, connection settings, service
        /// status, stored key, voucher release, database cancel, SEFAZ cancel or confirmation,
        /// commit, then trade-in and cancellation XML. The result is "00" only on full success and
        /// "01" with a message otherwise.
        /// </summary>
        public RetornoErro CancelaNFe(string stBanco, int idNF, int idUsuario, int idFilial, string stMotivo, string stModelo, bool blForcaCancelamento)
        {
            RetornoErro returnedError = new RetornoErro();
            // The validation function returns erro and msg columns. Any erro other than "0" stops
            // the method, and an empty result makes Rows[0] throw.
            DataTable dtValidaCancelamentoNF = fnBanco.execute(string.Format("select * from Fiscal.fnValidaCancelamentoNF({0},{1},{2},null,0)", idNF, idUsuario, idFilial), stBanco);

            if (!dtValidaCancelamentoNF.Rows[0]["erro"].ToString().Equals("0"))
            {
                returnedError.stErro = "01";
                returnedError.stMensagemRetorno = dtValidaCancelamentoNF.Rows[0]["msg"].ToString();
                return returnedError;
            }

            // CarregaTecnospeed reads the idNF and idFilial fields, not this method's parameters
            // of the same names, so they should match the note being cancelled.
            if (!CarregaTecnospeed(stBanco))
            {
                returnedError.stErro = "01";
                returnedError.stMensagemRetorno = "Não foi possível carregar as configurações da tbSetupNFeTecnoSpeedServer. Entre em contato com o suporte técnico!";
                return returnedError;
            }

            // The type comes from the caller's stModelo instead of being looked up from the note.
            Cabec_.TipoNF = stModelo;

            // An existing Edoc is reused, so it keeps the header it was built with.
            if (eDoc == null)
                eDoc = new Edoc(Cabec_);

            #region Valida status
            // The same status check as issuing. Its message text speaks of issuing.
            var stStatus = eDoc.Status();
            if (stStatus.Item1 != EdocStatus.OPERANTE)
            {
                returnedError.stErro = "01";
                returnedError.stMensagemRetorno = "Não é possível realizar a emissão da nota fiscal devido o status do SEFAZ.\n" + stStatus.Item2;
                return returnedError;
            }
            #endregion

            // Only a non-empty stored key can be cancelled. Notes without one are rejected before
            // any change.
            DataTable dtRetorno = fnBanco.execute(String.Format(@"select tbNotaFiscalNFE_Chave from nfe.tbNotaFiscalNFE where tbNotaFiscal_ID = {0} and isnull(tbNotaFiscalNFE_Chave,'') <> ''", idNF), stBanco);
            if (dtRetorno.Rows.Count.Equals(0))
            {
                returnedError.stErro = "01";
                returnedError.stMensagemRetorno = "Não localizada a chave de acesso para essa NF, processo abortado.";
                return returnedError;
            }

            // A null result means no sales order, which skips the voucher release and the trade-in
            // restore.
            var pedidoVenda = new Fiscal().ConsultaPedidoVenda(stBanco, idNF);
            var fis = new Fiscal();

            var stRetorno = dtRetorno.Rows[0]["tbNotaFiscalNFE_Chave"].ToString();

            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
            {
                if (Conn.State != ConnectionState.Open)
                    Conn.Open();

                // Every database change below, the voucher release and the database cancel,
                // commits only after SEFAZ accepts the cancellation.
                using (SqlTransaction Tran = Conn.BeginTransaction())
                {
                    try
                    {
                        // A voucher used by the order is released within the transaction, so a
                        // later SEFAZ refusal undoes the release as well.
                        if (pedidoVenda != null)
                        {
                            PitziDAO pitziDAO = new PitziDAO();

                            var voucherPitziNF = pitziDAO.VerificaPedidoVoucherPitzi(Conn, Tran, pedidoVenda.ToString());
                            if (voucherPitziNF.Length > 0)
                            {
                                VoucherPitzi voucher = new VoucherPitzi();
                                voucher.CancelaUsoVoucher(Conn, Tran, pedidoVenda.ToString(), idFilial, voucherPitziNF);
                            }
                        }

                        // The database cancel runs before SEFAZ is contacted. A result other than
                        // "00" is returned as it is, and the finally block rolls back.
                        returnedError = fis.ProcCancelaNFBanco(Conn, Tran, idUsuario, idFilial, idNF, blForcaCancelamento);

                        if (!returnedError.stErro.Equals("00"))
                            return returnedError;

                        // Queries the current state first. A four-field reply whose fourth field
                        // is CANCELADA means it is already cancelled, and Cancela is not called
                        // again.
                        var cancelamento = eDoc.ConsultaChave(stRetorno, "nprotcanc,cstat,motivo,situacao").Split('|');

                        // A blank motive is replaced by a fixed default text before the request.
                        if (cancelamento.Length != 4 || !cancelamento[3].Equals("CANCELADA"))
                            cancelamento = eDoc.Cancela(stRetorno, stMotivo.Equals(string.Empty) ? "Motivo de Cancelamento" : stMotivo).Split('|');

                        // The reply fields are used by position: [0] is compared with EXCEPTION,
                        // [1] is the code checked below, [2] is the message. A reply with fewer
                        // than three fields throws into the catch.
                        var json = cancelamento[0];
                        var numeroProtocolo = cancelamento[1];
                        var mensagemRetorno = cancelamento[2];

                        // An EXCEPTION reply returns its message with apostrophes removed, and the
                        // finally block rolls back.
                        if (json.Equals("EXCEPTION", StringComparison.OrdinalIgnoreCase))
                        {
                            returnedError.stMensagemRetorno = mensagemRetorno.Replace("'", string.Empty);
                            returnedError.stErro = "01";
                            return returnedError;
                        }
                        else if (numeroProtocolo.Equals("501"))
                        {
                            // Code 501 is refused on its own, with the reply message passed
                            // through.
                            returnedError.stMensagemRetorno = mensagemRetorno.Replace("'", string.Empty);
                            returnedError.stErro = "01";
                            return returnedError;
                        }
                        else if (!CODIGOS_CANCELAMENTO.Contains(numeroProtocolo))
                        {
                            // Only the codes in CODIGOS_CANCELAMENTO count as a completed
                            // cancellation. Any other code is reported as a problem and rolled
                            // back.
                            returnedError.stMensagemRetorno = string.Format("Problemas no Momento do Cancelamento: {0}", mensagemRetorno.Replace("'", string.Empty));
                            returnedError.stErro = "01";
                            return returnedError;
                        }

                        // The commit happens only after SEFAZ confirmed. The steps after it run
                        // outside the transaction.
                        Tran.Commit();

                        // Restores trade-in vouchers for the order once the cancellation is
                        // committed.
                        if (pedidoVenda != null)
                            Integracoes.TradeIn.RestaurarVouchers(stBanco, (long)pedidoVenda);

                        // An empty or whitespace XML skips storage and does not change the success
                        // result.
                        var xmlCancelamento = eDoc.GetXml(stRetorno, "Cancelamento");
                        if (!String.IsNullOrWhiteSpace(xmlCancelamento))
                        {
                            xmlCancelamento = ReplaceCaracteresXml(xmlCancelamento);
                            fis.GravaXmlCancelamento(stBanco, xmlCancelamento, idNF.ToString());
                        }

                        returnedError.stErro = "00";
                        returnedError.stMensagemRetorno = "Nota fiscal cancelada com sucesso!";
                        return returnedError;
                    }
                    catch (Exception ex)
                    {
                        returnedError.stMensagemRetorno = ex.Message;
                        returnedError.stErro = "01";
                        return returnedError;
                    }
                    finally
                    {
                        // The finally block rolls back whenever stErro is not "00", covering early
                        // returns and exceptions. After the commit stErro is "00", so no rollback
                        // is attempted.
                        if (!returnedError.stErro.Equals("00"))
                        {
                            try
                            {
                                Tran.Rollback();
                            }
                            catch (Exception)
                            {
                            }
                        }

                        Conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Inserts or updates a client by CPF/CNPJ and links it to the note's client row, all in
        /// one transaction. It returns false after a rollback on any error.
        /// </summary>
        public bool GravaClienteNFe(string stBanco,
                                            string stIdNota,
                                            string stCPFCNPJ,
                                            string stNome,
                                            string stEndereco,
                                            string stNumero,
                                            string stComplemento,
                                            string stBairro,
                                            string stCidade,
                                            string stUF)
        {
            bool bRetorno = false;

            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();

                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand myCommand = new SqlCommand())
                    {
                        myCommand.Connection = Conn;
                        myCommand.Transaction = Tran;
                        myCommand.CommandType = CommandType.Text;
                        // The address fields are updated only when a client with that CPF/CNPJ
                        // already exists. The link update runs in both cases.
                        myCommand.CommandText = @"if not exists(select * from tbClientes where tbClientes_CPFCNPJ=@CPFCNPJ)
	                                              insert into tbclientes (tbClientes_CPFCNPJ, tbClientes_Nome, tbClientes_Logradouro, tbClientes_EndNumero, tbClientes_EndComplemento, 
    						                                              tbClientes_Bairro, tbClientes_Cidade, tbClientes_uf)
                                                  Values (@CPFCNPJ, @Nome, @Logradouro, @Numero, @Complemento, @Bairro, @Cidade, @UF)
                                              else
	                                              Update tbClientes SET
    	                                              tbClientes_Nome = @Nome,
                                                      tbClientes_Logradouro = @Logradouro,
                                                      tbClientes_EndNumero = @Numero,
                                                      tbClientes_EndComplemento =@Complemento,
                                                      tbClientes_Bairro = @Bairro,
                                                      tbClientes_Cidade = @Cidade,
                                                      tbClientes_uf = @UF
                                                  Where tbClientes_CPFCNPJ=@CPFCNPJ

                                              update tbnotafiscalcliente set tbClientes_CPFCNPJ = @CPFCNPJ where tbNotaFiscal_id = @IdNota";

                        myCommand.Parameters.Add(new SqlParameter("@CPFCNPJ", SqlDbType.VarChar, 200)).Value = stCPFCNPJ;
                        myCommand.Parameters.Add(new SqlParameter("@Nome", SqlDbType.VarChar, 200)).Value = stNome;
                        myCommand.Parameters.Add(new SqlParameter("@Logradouro", SqlDbType.VarChar, 200)).Value = stEndereco;
                        myCommand.Parameters.Add(new SqlParameter("@Numero", SqlDbType.VarChar, 10)).Value = stNumero;
                        myCommand.Parameters.Add(new SqlParameter("@Complemento", SqlDbType.VarChar, 200)).Value = stComplemento;
                        myCommand.Parameters.Add(new SqlParameter("@Bairro", SqlDbType.VarChar, 100)).Value = stBairro;
                        myCommand.Parameters.Add(new SqlParameter("@Cidade", SqlDbType.VarChar, 100)).Value = stCidade;
                        myCommand.Parameters.Add(new SqlParameter("@UF", SqlDbType.VarChar, 2)).Value = stUF;
                        // The id arrives as a string for a BigInt parameter. A non-numeric value
                        // fails when the command runs, and the catch then rolls back.
                        myCommand.Parameters.Add(new SqlParameter("@IdNota", SqlDbType.BigInt)).Value = stIdNota;
                        myCommand.ExecuteNonQuery();
                    }

                    Tran.Commit();

                    bRetorno = true;
                }
                catch (Exception)
                {
                    // The exception is discarded, and the caller only sees false.
                    Tran.Rollback();

                    bRetorno = false;
                }
                finally
                {
                    if (Conn.State == ConnectionState.Open)
                        Conn.Close();
                }
            }

            return bRetorno;
        }

        /// <summary>
        /// Removes quotes, semicolons, parentheses, brackets, backslashes, colons, slashes and line
        /// breaks before the text is decoded and mapped. After this, no colon is left in the text
        /// that RetornaErroException receives.
        /// </summary>
        private string ValidaCaracteresRetorno(string stMensagem)
        {
            return stMensagem.Replace("'", string.Empty)
                             .Replace("\"", string.Empty)
                             .Replace(";", string.Empty)
                             .Replace(")", string.Empty)
                             .Replace("(", string.Empty)
                             .Replace("\\", string.Empty)
                             .Replace("[", string.Empty)
                             .Replace("]", string.Empty)
                             .Replace(":", string.Empty)
                             .Replace("\\", string.Empty)
                             .Replace("/", string.Empty)
                             .Replace("\n", string.Empty)
                             .Replace("\r", string.Empty);
        }

        /// <summary>
        /// Reply codes that CancelaNFe accepts as a completed cancellation. It compares them as
        /// exact strings.
        /// </summary>
        private static readonly string[] CODIGOS_CANCELAMENTO = new string[]
        {
            "135",
            "136",
            "151",
            "155"
        };

        /// <summary>
        /// Validates the TX2 of the note without sending it and sorts the result into valid,
        /// exception, alerts or rejections. It sets stBanco first because CarregaDadosNF and GetTX2
        /// read it.
        /// </summary>
        public RetornoValidacaoEdoc ValidaTX2(string stBanco)
        {
            this.stBanco = stBanco;
            // The result is not checked. If loading fails, Cabec_ keeps its previous value and
            // validation still runs.
            var x = CarregaDadosNF();

            eDoc = new Edoc(Cabec_);
            // GetTX2 returns an empty string on failure, and that empty text is what gets
            // validated.
            var result = eDoc.ValidaTX2(GetTX2(stBanco));

            RetornoValidacaoEdoc retorno = new RetornoValidacaoEdoc();
            // Valid when the uppercased reply contains "XML VÁLIDO". The second form matches the
            // same text when the accented letter arrived as the Unicode replacement character.
            if (result.ToUpper().Contains("XML VÁLIDO") || result.ToUpper().Contains("XML V\uFFFDLIDO"))
            {
                retorno.XmlValido = true;
            }
            else if (result.ToUpper().Contains("EXCEPTION"))
            {
                retorno.Excecao = result;
            }
            else
            {
                // Other replies are read one line at a time. The third pipe field is the message,
                // and lines with fewer than three fields throw.
                var dados = result.Split('\n');

                foreach (var linha in dados)
                {
                    // A line whose message contains "Alerta" is an alert. Every other line counts
                    // as a rejection.
                    if (linha.Split('|')[2].Contains("Alerta"))
                        retorno.Alertas.Add(linha.Split('|')[2]);
                    else
                        retorno.Rejeicoes.Add(linha.Split('|')[2]);
                }
            }
            return retorno;

        }

        /// <summary>
        /// Finds the document that holds this pointer and series and acts on its situation.
        /// AUTORIZADA is recorded through CorrigiDuplicidade. Pending states are resolved and
        /// queried again. REJEITADA and unknown states return a message without any change.
        /// </summary>
        private string ResolveDuplicidadeTecnoSpeed(string ponteiro, string serie)
        {
            // iter counts the resolve rounds. The loop runs the query up to four times and
            // resolves three times before the final attempt below.
            int iter = 1;
            string retornoConsulta;
            string[] linhas;
            while (true)
            {
                retornoConsulta = eDoc.ConsultaChavePorPonteiro(ponteiro, serie);
                linhas = retornoConsulta.Split('\n');
                // Picks one line by priority: AUTORIZADA, then RECEBIDA, ENVIADA, REJEITADA,
                // REGISTRADA. If no line matches, retornoConsulta keeps the whole raw reply.
                if (linhas.Where(x => x.Contains("AUTORIZADA")).Count() > 0)
                    retornoConsulta = linhas.Where(x => x.Contains("AUTORIZADA")).First();
                else if (linhas.Where(x => x.Contains("RECEBIDA")).Count() > 0)
                    retornoConsulta = linhas.Where(x => x.Contains("RECEBIDA")).First();
                else if (linhas.Where(x => x.Contains("ENVIADA")).Count() > 0)
                    retornoConsulta = linhas.Where(x => x.Contains("ENVIADA")).First();
                else if (linhas.Where(x => x.Contains("REJEITADA")).Count() > 0)
                    retornoConsulta = linhas.Where(x => x.Contains("REJEITADA")).First();
                else if (linhas.Where(x => x.Contains("REGISTRADA")).Count() > 0)
                    retornoConsulta = linhas.Where(x => x.Contains("REGISTRADA")).First();

                // The second pipe field of the chosen line is the key. If CorrigiDuplicidade
                // fails, its message is returned and no DANFE is fetched.
                if (retornoConsulta.ToUpper().Contains("AUTORIZADA"))
                {
                    if (CorrigiDuplicidade(retornoConsulta.Split('|')[1].ToString()).Equals(string.Empty))
                        return stMensagem;
                    RecuperaDanfe(retornoConsulta.Split('|')[1].ToString());

                    return "Ocorreu uma duplicidade e o sistema realizou a correção. Caso esta não seja a nota da venda, tente emitir novamente através do Emissor Fiscal!";
                }

                // Only RECEBIDA, ENVIADA and REGISTRADA are worth another try. A rejection or
                // unrecognized text ends here.
                if (!(retornoConsulta.ToUpper().Contains("RECEBIDA") || retornoConsulta.ToUpper().Contains("ENVIADA") || retornoConsulta.ToUpper().Contains("REGISTRADA")))
                {
                    if (retornoConsulta.ToUpper().Contains("REJEITADA"))
                        return "Esta nota fiscal foi rejeitada. Verifique os dados da nota e tente emitir novamente.";

                    return "Ocorreu uma duplicidade e não foi possível recuperar a chave de acesso duplicada. Entre em contato com o suporte técnico!";
                }

                // After the fourth query the loop stops, and one last resolve is made on the
                // chosen line's key.
                if (iter > 3)
                    break;

                // Asks Edoc to resolve the key in the second field of each of the first ten lines.
                // A line without a pipe throws, and the exception reaches EmiteNotaFiscal's catch.
                foreach (var linha in linhas.Take(10))
                {
                    var coluna = linha.Split('|');
                    eDoc.Resolve(coluna[1]);
                }
                // After three rounds (iter 1, 2 and 3) iter becomes 4, and the next pass breaks.
                iter++;
            }

            // This uses the line chosen on the last pass, which was still RECEBIDA, ENVIADA or
            // REGISTRADA.
            string chave = retornoConsulta.Split('|')[1].ToString();
            eDoc.Resolve(chave);
            // The final query uses the same priority as the loop without REGISTRADA. With no match
            // the raw reply is checked as it is.
            retornoConsulta = eDoc.ConsultaChavePorPonteiro(ponteiro, serie);
            linhas = retornoConsulta.Split('\n');
            if (linhas.Where(x => x.Contains("AUTORIZADA")).Count() > 0)
                retornoConsulta = linhas.Where(x => x.Contains("AUTORIZADA")).First();
            else if (linhas.Where(x => x.Contains("RECEBIDA")).Count() > 0)
                retornoConsulta = linhas.Where(x => x.Contains("RECEBIDA")).First();
            else if (linhas.Where(x => x.Contains("ENVIADA")).Count() > 0)
                retornoConsulta = linhas.Where(x => x.Contains("ENVIADA")).First();
            else if (linhas.Where(x => x.Contains("REJEITADA")).Count() > 0)
                retornoConsulta = linhas.Where(x => x.Contains("REJEITADA")).First();
            // An authorized document is recorded the same way as inside the loop, and the DANFE is
            // fetched with the key that was resolved.
            if (retornoConsulta.Contains("AUTORIZADA"))
            {
                if (CorrigiDuplicidade(retornoConsulta.Split('|')[1].ToString()).Equals(string.Empty))
                    return stMensagem;
                RecuperaDanfe(chave);
                return "Ocorreu uma duplicidade e o sistema realizou a correção. Caso esta não seja a nota da venda, tente emitir novamente através do Emissor Fiscal!";
            }
            else if (retornoConsulta.Contains("REJEITADA"))
            {
                return "Esta nota fiscal foi rejeitada. Verifique os dados da nota e tente emitir novamente.";
            }
            // Reached when the final state is neither authorized nor rejected. It reports that a
            // document with this pointer could not be settled.
            return "Existe uma nota fiscal com este ponteiro " + ((retornoConsulta.Contains("REJEITADA")) ? "rejeitada" : "recebida") + " no eDoc e não foi possível resolvê-la. Entre em contato com o suporte técnico.";
        }

        /// <summary>
        /// Builds a preview DANFE from the TX2 without sending it. The result is a new NFe object
        /// carrying bDanfe and Mensagem. Null is returned when this instance already has an Edoc.
        /// </summary>
        public NFe PreVisualizarNF(string stBanco, int filial_id, int idNF)
        {
            // The returned object is separate from this instance. Only its bDanfe and Mensagem are
            // filled.
            NFe returnedError = new NFe(idNF, string.Empty, 0, stBanco, string.Empty, 1);

            this.idNF = idNF;
            this.iFormatoDanfe = 1;
            idFilial = filial_id;
            this.stBanco = stBanco;

            // The settings and the CNPJ override load only on the first use of the instance. A
            // second call finds eDoc set and returns null.
            if (eDoc == null)
            {
                if (CarregaTecnospeed(stBanco))
                {
                    if (idNF != 0)
                    {
                        string cnpjNota = fnBanco.execute($"select tbNotaFiscal_CNPJEmitente from tbNotaFiscal where tbNotaFiscal_id = {idNF}", this.stBanco).Rows[0][0].ToString();
                        if (!string.IsNullOrWhiteSpace(cnpjNota))
                            Cabec_.CNPJ_CERTIFICADO = cnpjNota;
                    }
                }
            }
            else
            {
                // The null return here is the only way a caller can see that the instance was used
                // before.
                return null;
            }

            if (stTipoNF == null)
            {
                // Unlike the other lookups, a null model defaults to '55' and becomes "nfe".
                var stTipoNota = fnBanco.execute($"select isnull(tbnotafiscal_modelo,'55') as modelo from tbnotafiscal where tbnotafiscal_id = {idNF}", this.stBanco).Rows[0][0];
                if (stTipoNota.Equals("65"))
                    stTipoNF = "nfce";
                else
                    stTipoNF = "nfe";
            }

            Cabec_.TipoNF = stTipoNF;
            try
            {
                eDoc = new Edoc(Cabec_);
                // Returns the TX2 text in stMensagemRetorno with stErro "00", or "01" with a
                // message that goes back to the caller.
                RetornoErro retornoGetTx2 = GetTX2();

                if (retornoGetTx2.stErro.Equals("01"))
                {
                    returnedError.bDanfe = null;
                    returnedError.Mensagem = retornoGetTx2.stMensagemRetorno;
                    return returnedError;
                }

                string validaTX2 = string.Empty;
                // Only nfe TX2 is validated. For nfce validaTX2 stays empty and the preview is
                // requested directly.
                if (stTipoNF.Equals("nfe"))
                    validaTX2 = eDoc.ValidaTX2(retornoGetTx2.stMensagemRetorno);

                // For nfe the reply must contain "XML V". That prefix matches "XML VÁLIDO"
                // whatever happened to the accented letter.
                if ((stTipoNF.Equals("nfe") && validaTX2.ToUpper().Contains("XML V")) || (stTipoNF.Equals("nfce")))
                {
                    // A null preview keeps bDanfe null and explains that validation passed but the
                    // preview failed.
                    byte[] bDanfe_ = eDoc.PreVisualizarNF(retornoGetTx2.stMensagemRetorno);

                    if (bDanfe_ != null)
                    {
                        returnedError.bDanfe = bDanfe_;
                    }
                    else
                    {
                        returnedError.bDanfe = null;
                        returnedError.Mensagem = string.Format("Não foi possível gerar o espelho do documento fiscal. TX2 foi validado com sucesso, mas ocorreu erro ao gerar o espelho.");
                    }
                }
                else if (validaTX2.Length > 0)
                {
                    // An invalid nfe reply has its quotes removed. Non-exception replies list each
                    // line's third pipe field between <br /> tags, with alerts and rejections in
                    // the same format.
                    validaTX2 = validaTX2.Replace("'", "");
                    if (!validaTX2.ToUpper().Contains("EXCEPTION"))
                    {
                        returnedError.Mensagem = "Não foi possível gerar o espelho da NF. Erro na validação do TX2.";
                        foreach (string linha in validaTX2.Split('\n'))
                        {
                            if (linha.Split('|')[2].Contains("Alerta"))
                                returnedError.Mensagem += string.Format("<br />{0}<br />", linha.Split('|')[2]);
                            else
                                returnedError.Mensagem += string.Format("<br />{0}<br />", linha.Split('|')[2]);
                        }
                    }

                    returnedError.bDanfe = null;
                    // An EXCEPTION reply leaves Mensagem empty, so the raw validation text is
                    // added after a fixed prefix.
                    if (returnedError.Mensagem.Length == 0)
                        returnedError.Mensagem = string.Format("Não foi possível gerar o espelho da NF. Erro na validação do TX2. {0}", validaTX2);
                }
            }
            catch (Exception ex)
            {
                // Any failure in Edoc, the TX2 or line parsing ends with a null preview and the
                // exception message.
                returnedError.bDanfe = null;
                returnedError.Mensagem = ex.Message;
            }

            return returnedError;
        }

        /// <summary>
        /// Prepares Edoc XML replies for XmlDocument. It escapes every ampersand, removes CDATA
        /// markers and delimiter endings, and turns \delimiter markers into pipes, in that order.
        /// </summary>
        private string ReplaceCaracteresXml(string xml)
        {
            return xml.Replace("&", "&amp;")
                .Replace("<![CDATA[", string.Empty)
                .Replace("\\\\linedelimiter]]>", string.Empty)
                .Replace("\\delimiter", "|")
                .Replace("\\delimiter", "|")
                .Replace("]]>", string.Empty);
        }
    }
}
