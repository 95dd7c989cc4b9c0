using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using QRCoder;
using Zen.Barcode;
using System.Drawing;
using System.IO;
using Microsoft.Reporting.WebForms;
using Newtonsoft.Json;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Services;
using Functions.Code;
using wsCaixa.Dto;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Every method takes stBanco or an open connection and transaction as input, so the caller
    /// chooses the database on each call.
    /// </summary>
    public class Fiscal
    {
        public int idNFGerada;

        /// <summary>
        /// Searches a branch's invoices. With stStatus set it filters by that status and by date
        /// range or number; with stStatus empty it lists up to 100 solicitations ('S') of the
        /// branch and ignores number, dates and idSat. Both queries return the same columns (ID,
        /// Numero, Destinatario, Status as a label, Emissao and Digitacao as dd/mm/yyyy text from
        /// style 103, ValorTotal defaulting to 0 and Modelo defaulting to '55'), so callers can
        /// bind either result the same way.
        /// </summary>
        public DataTable RetornaNotasFiscais(string stBanco, int idFilial, string stNumero, string stStatus, string stDataDe, string stDataAte, int idSat)
        {
            DataTable dtNFEncontradas = new DataTable();

            // Any non-empty status takes the filtered query, not just S or E; an unknown status
            // still matches notes by number but never by date, since both date clauses test for S
            // or E.
            if (!stStatus.Equals(string.Empty))
            {
                // Destinatario takes the client name, else the supplier's razão, else the branch's
                // fantasy name, following the three left joins. The SAT clause lets notes without
                // a CF-e row through (0 = 0) and keeps notes with one only when their setup equals
                // idSat: with idSat 3, setup 3 passes and setup 5 does not. The final clause
                // reduces to: status S with typing date in range, or status E with emission date
                // in range, or a non-empty stNumero contained in the number, which matches
                // whatever the dates are.
                dtNFEncontradas = fnBanco.execute(string.Format(@"select nf.tbnotafiscal_id ID,
                                                                  isnull(nf.tbNotaFiscal_NotaFiscal, '') Numero,
                                                                  isnull(isnull(c.tbClientes_Nome, f.tbFornecedores_Razao), fl.tbFiliais_Fantasia) Destinatario,
                                                                  case when nf.tbNotaFiscal_Status = 'S' Then 'Solicitação' when nf.tbNotaFiscal_Status = 'E' then 'Emitida' else '' end Status,
                                                                  isnull(convert(varchar(20),nf.tbNotaFiscal_DTEmissao,103), '') Emissao,
                                                                  isnull(convert(varchar(20),nf.tbNotaFiscal_DTDigitacao,103), '') Digitacao,
                                                                  isnull(nf.tbNotaFiscal_ValorTotal, 0) ValorTotal,
                                                                  isnull(nf.tbNotaFiscal_Modelo, '55') Modelo
                                                            from tbnotafiscal nf with(nolock) 
                                                            left join tbnotafiscalcliente nfc with(nolock) on nf.tbnotafiscal_id = nfc.tbNotaFiscal_id
                                                            left join tbclientes c with(nolock) on nfc.tbClientes_CPFCNPJ = c.tbClientes_CPFCNPJ
                                                            left join tbnotafiscalfornecedor nff with(nolock) on nf.tbnotafiscal_id = nff.tbNotaFiscal_id
                                                            left join tbfornecedores f with(nolock) on nff.tbFornecedores_CNPJ = f.tbFornecedores_CNPJ
                                                            left join tbnotafiscalfilial nfl with(nolock) on nf.tbnotafiscal_id = nfl.tbNotaFiscal_id
                                                            left join tbfiliais fl with(nolock) on nfl.tbFiliais_id = fl.tbFiliais_id
                                                            left join fiscal.tbSATCFe cfe on cfe.tbnotafiscal_id = nf.tbnotafiscal_id
                                                            where nf.tbnotafiscal_status = '{2}'
	                                                              and nf.tbFiliais_id = {0}                                                                  
                                                                  and isnull(cfe.tbSATSetup_Id,0) = case when cfe.tbSATSetup_Id is not null then {5} else 0 end 
	                                                              and (('S' = '{2}' and (dbo.sodata(nf.tbNotaFiscal_DTDigitacao) between '{3}' and '{4}') 
                                                                       or ('E' = '{2}' and (dbo.sodata(nf.tbNotaFiscal_DTEmissao) between '{3}' and '{4}') 
                                                                       or (nf.tbNotaFiscal_NotaFiscal like '%'+'{1}'+'%' and '{1}' != ''))))", idFilial, EscapaSql(stNumero), EscapaSql(stStatus), EscapaSql(stDataDe), EscapaSql(stDataAte), idSat), stBanco);
            }
            else
            {
                // Only status S rows of the branch, without the CF-e join; the query has no ORDER
                // BY, so when there are more than 100 rows the server decides which 100 come back.
                dtNFEncontradas = fnBanco.execute(string.Format(@"select top 100 
	                                                                nf.tbnotafiscal_id ID,
                                                                    isnull(nf.tbNotaFiscal_NotaFiscal, '') Numero,
                                                                    isnull(isnull(c.tbClientes_Nome, f.tbFornecedores_Razao), fl.tbFiliais_Fantasia) Destinatario,
                                                                    case when nf.tbNotaFiscal_Status = 'S' Then 'Solicitação' when nf.tbNotaFiscal_Status = 'E' then 'Emitida' else '' end Status,
                                                                    isnull(convert(varchar(20),nf.tbNotaFiscal_DTEmissao,103), '') Emissao,
                                                                    isnull(convert(varchar(20),nf.tbNotaFiscal_DTDigitacao,103), '') Digitacao,
                                                                    isnull(nf.tbNotaFiscal_ValorTotal, 0) ValorTotal,
                                                                    isnull(nf.tbNotaFiscal_Modelo, '55') Modelo
                                                            from tbnotafiscal nf with(nolock)
                                                            left join tbnotafiscalcliente nfc with(nolock) on nf.tbnotafiscal_id = nfc.tbNotaFiscal_id
                                                            left join tbclientes c with(nolock) on nfc.tbClientes_CPFCNPJ = c.tbClientes_CPFCNPJ
                                                            left join tbnotafiscalfornecedor nff with(nolock) on nf.tbnotafiscal_id = nff.tbNotaFiscal_id
                                                            left join tbfornecedores f with(nolock) on nff.tbFornecedores_CNPJ = f.tbFornecedores_CNPJ
                                                            left join tbnotafiscalfilial nfl with(nolock) on nf.tbnotafiscal_id = nfl.tbNotaFiscal_id
                                                            left join tbfiliais fl with(nolock) on nfl.tbFiliais_id = fl.tbFiliais_id
                                                            where nf.tbnotafiscal_status = 'S'                                                            
                                                            and nf.tbFiliais_id = {0}",idFilial), stBanco);
            }

            // An empty result is returned as null, never as an empty table, so callers must check
            // for null before reading Rows.
            if (dtNFEncontradas != null && dtNFEncontradas.Rows.Count > 0)
            {
                return dtNFEncontradas;
            }

            return null;
        }

        /// <summary>
        /// Returns all columns of fiscal.fnEspelhoNotaFiscal for the note, or null when it yields
        /// no row. ExecutaCancelamentoNF reads Modelo and Status from the first row.
        /// </summary>
        public DataTable RetornaDadosNF(string stBanco, int idNF)
        {
            DataTable dtDadosNF = fnBanco.execute(string.Format("select * from fiscal.fnEspelhoNotaFiscal({0})", idNF), stBanco);

            if (dtDadosNF != null && dtDadosNF.Rows.Count > 0)
            {
                return dtDadosNF;
            }

            return null;
        }

        /// <summary>
        /// True when tbNotaFiscalTransferencia has at least one row for the note. The count arrives
        /// as one cell and is tested as text: "0" means not linked, any other count means linked,
        /// and a missing table or row means false.
        /// </summary>
        public bool VerificaNFTransferencia(string stBanco, int idNF)
        {
            DataTable dtNFTransferencia = fnBanco.execute(string.Format("select count(nft.tbNotasFiscais_id) from tbNotaFiscalTransferencia nft where nft.tbNotasFiscais_id = {0}", idNF), stBanco);

            if (dtNFTransferencia != null && dtNFTransferencia.Rows.Count > 0 && dtNFTransferencia.Rows[0][0].ToString() != "0")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when the branch has TEF enabled in tbSetup and the order has at least one TEF
        /// caixa movement that is not reversed. A branch without a setup row, TEF turned off, or an
        /// exception in either query all give false, so a database failure reads the same as a sale
        /// not paid by TEF.
        /// </summary>
        public bool VerificaRecebimentoTEF(string stBanco, int idFilial, int idPedido)
        {            

            try
            {
                DataTable dtSetup = fnBanco.execute(string.Format("Select isnull(tbSetup.tbSetup_TEFAtivo,0) from tbSetup where tbSetup.tbFiliais_id={0}", idFilial), stBanco);

                // The isnull turns a missing flag into 0, and only a cell equal to boolean true
                // counts as enabled.
                if (dtSetup != null && dtSetup.Rows.Count > 0 && dtSetup.Rows[0][0].Equals(true))
                {
                    // Movements are tied to the order through tbPedidoVendaCaixa; reversed TEF
                    // movements are excluded, so an order whose card payment was already reversed
                    // gives false.
                    DataTable dtPedidoVendaCaixa = fnBanco.execute(string.Format("Select cm.* from tbCaixaMovimento cm inner join tbPedidoVendaCaixa pvc on pvc.tbCaixaMovimento_id = cm.tbCaixaMovimento_id where pvc.tbPedidoVenda_id ={0} AND tbCaixaMovimento_TEF = 1 AND tbCaixaMovimento_Estornado = 0", idPedido), stBanco);

                    if (dtPedidoVendaCaixa != null && dtPedidoVendaCaixa.Rows.Count > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns the note's model code as text: '' when the column is NULL, and string.Empty when
        /// the note does not exist, so the caller sees both cases the same way.
        /// </summary>
        public string VerificaModeloNF(string stBanco, int idNF)
        {
            DataTable dtNFTransferencia = fnBanco.execute(string.Format("select isnull(tbnotafiscal_modelo,'') as modelo from tbnotafiscal where tbnotafiscal_id = {0}", idNF), stBanco);

            if (dtNFTransferencia != null && dtNFTransferencia.Rows.Count > 0)
            {
                return dtNFTransferencia.Rows[0][0].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// True only when the version row's active flag is 1 and the client's state differs from
        /// the branch's state. Notes whose client CPF/CNPJ is the text CONSUMIDOR, in any case, are
        /// left out by the join filter.
        /// </summary>
        public bool VerificaVendaForaEstado(string stBanco, int idNF)
        {
            // When no client row matches, @UFCliente stays NULL, the <> comparison is not true and
            // @Resultado stays NULL; the same happens when @Ativo is 0 or NULL. Example: flag 1,
            // branch SP, client RJ gives 1; client SP gives NULL.
            DataTable dtModelo = fnBanco.execute($@"DECLARE @Ativo int, @UFLoja varchar(2), @UFCliente varchar(2), @Resultado int

                                                                  SET @Ativo = (SELECT tbVersoes_Ativo FROM tbVersoes WHERE tbVersoes_Codigo = 'DTS5LJAPDV0007')

                                                                  SELECT @UFLoja = f.tbFiliais_UF,
                                                                         @UFCliente = c.tbClientes_uf
                                                                  FROM tbNotaFiscal nf
                                                                  JOIN tbNotaFiscalCliente nc ON nc.tbNotaFiscal_id = nf.tbNotaFiscal_id
                                                                  JOIN tbClientes c ON c.tbClientes_CPFCNPJ = nc.tbClientes_CPFCNPJ
                                                                  JOIN tbFiliais f ON f.tbfiliais_id = nf.tbFiliais_id
                                                                  WHERE nf.tbNotaFiscal_id = {idNF} and UPPER(nc.tbClientes_CPFCNPJ) <> 'CONSUMIDOR'

                                                                  IF(@Ativo = 1 AND @UFCliente <> @UFLoja)
                                                                     SET @Resultado = 1

                                                                  SELECT @Resultado", stBanco);

            // A NULL result arrives as DBNull, whose text is empty, so only the literal 1 yields
            // true.
            if (dtModelo != null && dtModelo.Rows.Count > 0 && dtModelo.Rows[0][0].ToString().Equals("1"))
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Returns the access key from nfe.tbNotaFiscalNFE, or string.Empty when there is no row or
        /// the key is NULL; ReimprimirDanfe and ExecutaCancelamentoNF treat empty as no key.
        /// </summary>
        public string RetornaChaveNFe(string stBanco, int idNF)
        {
            DataTable dtNFTransferencia = fnBanco.execute(string.Format("select isnull(tbNotaFiscalNFE_Chave, '') chave from nfe.tbNotaFiscalNFE where tbnotafiscal_id = {0}", idNF), stBanco);

            if (dtNFTransferencia != null && dtNFTransferencia.Rows.Count > 0)
            {
                return dtNFTransferencia.Rows[0][0].ToString();
            }

            return string.Empty;
        }
        
        /// <summary>
        /// Returns the first sales order whose tbNotaFiscal_id is idNf, or null when there is none
        /// or its id is NULL. ProcEmiteNotaManual uses it to decide whether the integrations run.
        /// </summary>
        public long? ConsultaPedidoVenda(string stBanco, long idNf)
        {
            DataTable dtPedidoVenda = fnBanco.execute($@"select tbPedidoVenda_Id from tbPedidoVenda where tbNotaFiscal_id = {idNf}", stBanco);

            if (dtPedidoVenda != null && dtPedidoVenda.Rows.Count > 0)
            {
                if (dtPedidoVenda.Rows[0][0] != DBNull.Value)
                {
                    return Convert.ToInt64(dtPedidoVenda.Rows[0][0]);
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up a carrier by exact CNPJ text, so the value must be formatted the way it is
        /// stored. Returns all columns, or null when no row matches.
        /// </summary>
        public DataTable ConsultaTransportador(string stBanco, string stCNPJ)
        {
            DataTable dtTranportador = fnBanco.execute(string.Format("select * from tbTransportadoras where tbTransportadoras_CNPJ = '{0}'", EscapaSql(stCNPJ)), stBanco);

            if (dtTranportador != null && dtTranportador.Rows.Count > 0)
            {
                return dtTranportador;
            }

            return null;
        }

        /// <summary>
        /// Confirms a note with a number and emission date given by hand. Order: save the optional
        /// footer, run SP_FL_ConfirmaEmissaoNF, and on success write the PAF record and run
        /// AcionaGarantiaEmitida in the same transaction, commit, then update expedition and notify
        /// the integrations when the note has a sales order. The procedure's Erro and msg outputs
        /// become the result; a caught exception gives "01" with the exception message.
        /// </summary>
        public RetornoErro ProcEmiteNotaManual(string stBanco, int idFilial, int idNF, string stNumeroNF, DateTime dataEmissao, int idUsuario, DataTable dtRodape, string stObs)
        {
            // The order id is read before the transaction, on a separate connection, and is used
            // only after the commit to decide whether the integrations run.
            var idPedido = ConsultaPedidoVenda(stBanco, idNF);

            RetornoErro Retorno = new RetornoErro();

            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    // ProcGravaRodapeNF opens its own connection and commits on its own, so a
                    // rollback of Tran below does not undo the footer; its failures are swallowed
                    // and do not stop the confirmation. Only the first row of dtRodape is read.
                    if (dtRodape != null)
                    {
                        ProcGravaRodapeNF(stBanco, idNF, dtRodape.Rows[0]["nometr"].ToString(), dtRodape.Rows[0]["fretetr"].ToString(), dtRodape.Rows[0]["placatr"].ToString(),
                                          dtRodape.Rows[0]["uftr"].ToString(), dtRodape.Rows[0]["cnpjtr"].ToString(), dtRodape.Rows[0]["enderecotr"].ToString(), dtRodape.Rows[0]["cidadetr"].ToString(),
                                          dtRodape.Rows[0]["ietr"].ToString(), dtRodape.Rows[0]["qtdetr"].ToString(), dtRodape.Rows[0]["especietr"].ToString(), dtRodape.Rows[0]["marcatr"].ToString(),
                                          dtRodape.Rows[0]["numerotr"].ToString(), dtRodape.Rows[0]["pesobrutotr"].ToString(), dtRodape.Rows[0]["pesoliquidotr"].ToString(), stObs);
                    }

                    using (SqlCommand Command = new SqlCommand("SP_FL_ConfirmaEmissaoNF"))
                    {
                        Command.Connection = Conn;
                        Command.Transaction = Tran;
                        Command.CommandTimeout = 3600;
                        Command.CommandType = CommandType.StoredProcedure;
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscal_id", SqlDbType.BigInt)).Value = idNF;
                        Command.Parameters.Add(new SqlParameter("@tbFilial", SqlDbType.Int)).Value = idFilial;
                        Command.Parameters.Add(new SqlParameter("@tbUsuarios_id", SqlDbType.Int)).Value = idUsuario;
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscal_NotaFiscal", SqlDbType.VarChar, 10)).Value = stNumeroNF;
                        // Only the date part is sent, as a short-date string, so the time of day
                        // is dropped; the string is converted to DateTime when the command runs.
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscal_DTEmissao", SqlDbType.DateTime)).Value = dataEmissao.ToShortDateString();
                        // Erro and msg are output parameters sized 2 and 1000 characters; longer
                        // values from the procedure are cut to those sizes.
                        Command.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 2)).Value = DBNull.Value;
                        Command.Parameters["@Erro"].Direction = ParameterDirection.Output;
                        Command.Parameters.Add(new SqlParameter("@msg", SqlDbType.VarChar, 1000)).Value = DBNull.Value;
                        Command.Parameters["@msg"].Direction = ParameterDirection.Output;
                        Command.ExecuteNonQuery();
                        Retorno.stErro = Command.Parameters["@Erro"].Value.ToString();
                        Retorno.stMensagemRetorno = Command.Parameters["@msg"].Value.ToString();

                        // Both "00" and an empty code count as success; any other code rolls back
                        // the confirmation and is returned with the procedure's message.
                        if ((Retorno.stErro != "00") && (Retorno.stErro != ""))
                        {
                            Tran.Rollback();
                        }
                        else
                        {
                            // This runs inside Tran before the commit, so a failure in the PAF
                            // record or in AcionaGarantiaEmitida throws to the catch and rolls
                            // back the confirmation as well.
                            GravaNFPAFECF(Conn, Tran, false, idNF);

                            PitziDao2.AcionaGarantiaEmitida(Conn, Tran, idNF);

                            Tran.Commit();

                            // The expedition update and the integration calls run after the
                            // commit. If one of them throws, the catch below skips the rollback of
                            // the already committed transaction, and stErro becomes "01" even
                            // though the invoice stays confirmed.
                            Omni.AtualizarPedidoExpedicao(stBanco, idNF);

                            // The integrations run only for notes linked to a sales order; a note
                            // without one is confirmed and nothing is sent.
                            if (idPedido != null)
                            {
                                var integracao = new IntegracaoGarteRia();
                                integracao.EnviaDadosTim(stBanco, idPedido.Value);

                                var toutboxApi = new IntegracaoApiLordeRia();
                                toutboxApi.EnviaConfirmacaoToutbox(stBanco, idPedido.Value);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (Tran.Connection != null) Tran.Rollback();
                    Retorno.stErro = "01";
                    Retorno.stMensagemRetorno = ex.Message;
                }

                Conn.Close();
            }

            return Retorno;
        }

        /// <summary>
        /// Issues an electronic note without the checks of the overload below: it saves the footer,
        /// issues through NFe with an empty e-mail and format 1, and notifies the integrations when
        /// a DANFE came back and the note has a sales order. dtRodape must hold at least one row,
        /// since it is read unconditionally.
        /// </summary>
        public NFe EmiteNotaEletronica(string stBanco, int idNF, int idFilial, DataTable dtRodape, string stObs, string stMD5, string stIdUsuario)
        {
            string email = string.Empty;
             
            var modelo = VerificaModeloNF(stBanco, idNF);

            ProcGravaRodapeNF(stBanco, idNF, dtRodape.Rows[0]["nometr"].ToString(), dtRodape.Rows[0]["fretetr"].ToString(), dtRodape.Rows[0]["placatr"].ToString(),
                                dtRodape.Rows[0]["uftr"].ToString(), dtRodape.Rows[0]["cnpjtr"].ToString(), dtRodape.Rows[0]["enderecotr"].ToString(), dtRodape.Rows[0]["cidadetr"].ToString(),
                                dtRodape.Rows[0]["ietr"].ToString(), dtRodape.Rows[0]["qtdetr"].ToString(), dtRodape.Rows[0]["especietr"].ToString(), dtRodape.Rows[0]["marcatr"].ToString(),
                                dtRodape.Rows[0]["numerotr"].ToString(), dtRodape.Rows[0]["pesobrutotr"].ToString(), dtRodape.Rows[0]["pesoliquidotr"].ToString(), stObs);
           
            // The last argument is the format passed to NFe; this overload always uses 1, while
            // the overload below takes it from iFormato.
            NFe opNFe = new NFe(idNF, email, idFilial, stBanco, stMD5, 1); 
            opNFe.Usuario = Convert.ToInt32(stIdUsuario);
            opNFe.EmiteNotaFiscal();

            // A non-empty Danfe is the only success signal read here; on failure the NFe object is
            // returned as is, and the caller reads its message.
            if (opNFe.Danfe != null && opNFe.Danfe.Length > 0)
            {
                // Only the first order found for the note is notified; any further orders on the
                // same note are skipped.
                DataTable dtPedido = fnBanco.execute(string.Format("select tbpedidovenda_Id from tbpedidovenda where tbnotafiscal_id = {0}", idNF), stBanco);
                if (dtPedido != null && dtPedido.Rows.Count > 0)
                {
                    var integracao = new IntegracaoGarteRia();
                    integracao.EnviaDadosTim(stBanco, long.Parse(dtPedido.Rows[0][0].ToString()));

                    var toutboxApi = new IntegracaoApiLordeRia();
                    toutboxApi.EnviaConfirmacaoToutbox(stBanco, long.Parse(dtPedido.Rows[0][0].ToString()));
                }
            }

            return opNFe;
        }

        /// <summary>
        /// Issues an electronic note after a series of checks: recipient e-mail lookup,
        /// out-of-state sale, existing number and ICMS rate. Each refusal returns the NFe with
        /// Mensagem set and Danfe null before anything is written, so the footer and the
        /// AtualizaDTTecnoSpeed stamp are touched only for notes that pass every check.
        /// </summary>
        public NFe EmiteNotaEletronica(string stBanco, int idNF, int idFilial, DataTable dtRodape, string stObs, string stMD5, string stIdUsuario, int iFormato)
        {
            var modelo = VerificaModeloNF(stBanco, idNF);
            string email = string.Empty;

            // The recipient e-mail falls back from client to supplier to branch, through the same
            // link tables the invoice search uses; with no matching note the e-mail stays empty.
            DataTable dtCliente = fnBanco.execute($@"
                                select isnull(isnull(c.tbClientes_email, f.tbFornecedores_email),fl.tbFiliais_Email) Email
                                from tbnotafiscal n
                                     left join tbnotafiscalcliente nfc on n.tbNotaFiscal_id = nfc.tbNotaFiscal_id
                                     left join tbclientes c on c.tbClientes_CPFCNPJ = nfc.tbClientes_CPFCNPJ
                                     left join tbNotaFiscalFornecedor nff on n.tbNotaFiscal_id = nff.tbNotaFiscal_id
                                     left join tbFornecedores f on f.tbFornecedores_CNPJ = nff.tbFornecedores_CNPJ
                                     left join tbNotaFiscalFilial nffl on n.tbNotaFiscal_id = nffl.tbNotaFiscal_id
                                     left join tbfiliais fl on fl.tbFiliais_id = nffl.tbFiliais_id
                                where n.tbNotaFiscal_id = {idNF}", stBanco);

            if (dtCliente != null && dtCliente.Rows.Count > 0)
            {
                email = dtCliente.Rows[0]["Email"].ToString();
            }

            // The NFe object is created before the checks so that each refusal can be returned
            // inside it with a message.
            NFe opNFe = new NFe(idNF, email, idFilial, stBanco, stMD5, iFormato);


            var dtNF = fnBanco.execute($"select * from tbnotafiscal where tbnotafiscal_id = {idNF}", stBanco);
            // This check comes before the number check, so a note that is both out of state and
            // already numbered reports the out-of-state message.
            if (VerificaVendaForaEstado(stBanco, idNF))
            {
                opNFe.Mensagem = "Não é permitido a emissão de documento fiscal para clientes de fora do estado!";
                opNFe.Danfe = null;
                return opNFe;
            }
            
            // Any non-empty tbNotaFiscal_NotaFiscal means the note already has a number and
            // issuing again is refused; a NULL number reads as empty and passes.
            if (dtNF.Rows.Count > 0 && dtNF != null)
                if (dtNF.Rows[0]["tbNotaFiscal_NotaFiscal"].ToString().Length > 0)
                {
                    opNFe.Mensagem = "Emissão não autorizada, nota já possui um numero de documento fiscal registrado!";
                    opNFe.Danfe = null;
                    return opNFe;
                }

            //Caso teja algum ICMS com alíquota maior que 30% retorna erro e impede a emissao da NF
            DataRow dtProdutoComICMS = fnBanco.execute($"select * from tbNotaFiscalItem where tbnotafiscal_id = {idNF}", stBanco).Select("tbNotaFiscalItem_ICMS > 30").FirstOrDefault();
            // The filter is strictly greater than 30: an item at 30 passes, one at 30.01 is
            // refused. Only the first matching item is named in the message, even when several
            // items exceed the rate.
            if (dtProdutoComICMS != null)
            {
                opNFe.Mensagem = $"Não permitida a emissão desta NF. Produto {dtProdutoComICMS["tbNotaFiscalItem_Produto"].ToString()} está com a Alíquota de ICMS superior que 30%. Verifique o valor informado para prosseguir com a emissão deste documento.";
                opNFe.Danfe = null;
                return opNFe;
            }
            
            // Unlike the overload above, a null dtRodape is allowed here and leaves the stored
            // footer as it is.
            if(dtRodape != null)
            {
                ProcGravaRodapeNF(stBanco, idNF, dtRodape.Rows[0]["nometr"].ToString(), dtRodape.Rows[0]["fretetr"].ToString(), dtRodape.Rows[0]["placatr"].ToString(),
                                dtRodape.Rows[0]["uftr"].ToString(), dtRodape.Rows[0]["cnpjtr"].ToString(), dtRodape.Rows[0]["enderecotr"].ToString(), dtRodape.Rows[0]["cidadetr"].ToString(),
                                dtRodape.Rows[0]["ietr"].ToString(), dtRodape.Rows[0]["qtdetr"].ToString(), dtRodape.Rows[0]["especietr"].ToString(), dtRodape.Rows[0]["marcatr"].ToString(),
                                dtRodape.Rows[0]["numerotr"].ToString(), dtRodape.Rows[0]["pesobrutotr"].ToString(), dtRodape.Rows[0]["pesoliquidotr"].ToString(), stObs);
            }

            // Stamps the note in its own transaction before issuing; the rules in
            // AtualizaDTTecnoSpeed decide whether an existing stamp is renewed.
            AtualizaDTTecnoSpeed(stBanco, idNF);

            opNFe.Usuario = Convert.ToInt32(stIdUsuario);
            // Issuance itself happens inside NFe; stIdUsuario must parse as an integer, or
            // Convert.ToInt32 throws before issuance starts.
            opNFe.EmiteNotaFiscal();

            if (opNFe.Danfe != null && opNFe.Danfe.Length > 0)
            {
                DataTable dtPedido = fnBanco.execute(string.Format("select tbpedidovenda_Id from tbpedidovenda where tbnotafiscal_id = {0}", idNF), stBanco);
                if (dtPedido != null && dtPedido.Rows.Count > 0)
                {
                    var integracao = new IntegracaoGarteRia();
                    integracao.EnviaDadosTim(stBanco, long.Parse(dtPedido.Rows[0][0].ToString()));

                    var toutboxApi = new IntegracaoApiLordeRia();
                    toutboxApi.EnviaConfirmacaoToutbox(stBanco, long.Parse(dtPedido.Rows[0][0].ToString()));
                }
            }

            return opNFe;
        }

        /// <summary>
        /// An empty key is looked up from nfe.tbNotaFiscalNFE. Only the DTS_DIV_MINELIN database
        /// passes idNF along with the key when fetching the DANFE.
        /// </summary>
        public NFe ReimprimirDanfe(string stBanco, int idNF, int idFilial, string stChaveNFe)
        {
            // The NFe object only carries the fetched DANFE here, so it gets no e-mail, no MD5 and
            // format 1.
            NFe opNFe = new NFe(idNF, string.Empty, idFilial, stBanco, string.Empty, 1);

            // stChaveNFe must not be null, since Equals is called on it; string.Empty is how the
            // caller asks for the stored key, and when that is also missing an empty key is passed
            // on to RecuperaDanfe.
            if(stChaveNFe.Equals(string.Empty))
            {
                stChaveNFe = RetornaChaveNFe(stBanco, idNF);
            }

            if (stBanco == "DTS_DIV_MINELIN")
            {
                opNFe.RecuperaDanfe(stChaveNFe, idNF);
            }
            else
            {
                opNFe.RecuperaDanfe(stChaveNFe);
            }

            return opNFe;
        }

        /// <summary>
        /// Cancels a note along one of three paths, chosen in this order: a requested return note
        /// on a note that is not a transfer cancels the order's receipt instead; an issued model 55
        /// or 65 note goes to NFe.CancelaNFe; any other note in status E or S is cancelled in the
        /// database by ProcCancelaNFBanco together with voucher and PIX reversals. Each refusal
        /// returns "01" with a message before anything is written.
        /// </summary>
        public RetornoErro ExecutaCancelamentoNF(string stBanco, int idUsuario, int idFilial, int idNF, bool blNFeAtivo, string stMotivo, bool blGeraNFDevolucao)
        {
            Boolean blNFTransferencia = false;
            Boolean blPermiteGerarNFDevolucao = false;
            RetornoTesteCancelamento cancelamentoretorno;
            RetornoErro Retorno = new RetornoErro();

            DataTable dtDadosNF = RetornaDadosNF(stBanco, idNF);

            // A mirror function with no row stops everything here, because Modelo and Status are
            // read from its first row.
            if (dtDadosNF == null)
            {
                Retorno.stErro = "01";
                Retorno.stMensagemRetorno = string.Format("Não foi possível consultar os dados da nota fiscal. Falha no método ExecutaCancelamentoNF. Entre em contato com o suporte técnico!");
                return Retorno;
            }

            // blPermiteGerarNFDevolucao ends true only for a transfer note with blGeraNFDevolucao
            // true. For a note that is not a transfer with blGeraNFDevolucao true, the receipt
            // path below takes over and returns before the flag is used.
            blNFTransferencia = VerificaNFTransferencia(stBanco, idNF);

            // Verifica se tem a permissao, se a nota está ligada a uma transferencia e se é true
            blPermiteGerarNFDevolucao = blNFTransferencia ? blGeraNFDevolucao : false;

            //Tratativa para gerar NF de devolução            
            if (blGeraNFDevolucao && !blNFTransferencia)
            {
                // This path does not cancel the note in this method: it checks the order, the
                // user's permission and TEF, then asks Caixa_ADO.CancelaRecebimentoVenda to cancel
                // the receipt.
                PedidoVenda_ADO opPedVenda = new PedidoVenda_ADO();

                // The order is looked up by note id; an empty id means no linked order and ends
                // with an error.
                string stIDPedidoVenda = opPedVenda.ConsultaPedidoNF(stBanco, idNF.ToString());

                if (stIDPedidoVenda.Equals(string.Empty))
                {
                    Retorno.stErro = "01";
                    Retorno.stMensagemRetorno = "Não foi possível consultar o pedido de venda vinculado à este documento!";
                    return Retorno;
                }

                DataTable dtCabecPedidoVenda = opPedVenda.ConsultaPedidoCabec(stBanco, Convert.ToInt32(stIDPedidoVenda));

                if (dtCabecPedidoVenda.Rows[0][0] != null)
                {
                    // A received order goes on here only on the day it was placed. Example: an
                    // order placed and received yesterday is refused with the closed-caixa
                    // message; one placed today continues.
                    if (dtCabecPedidoVenda.Rows[0]["tbPedidoVenda_Recebido"].Equals(true))
                    {
                        if (!DateTime.Now.Date.Equals(Convert.ToDateTime(dtCabecPedidoVenda.Rows[0]["tbPedidoVenda_DTPedido"].ToString()).Date))
                        {
                            Retorno.stErro = "01";
                            Retorno.stMensagemRetorno = string.Format("Esta nota fiscal esta vinculado a um pedido de venda e este pedido já esta em caixa fechado. Efetue os procedimentos de Devolucao de venda!");
                            return Retorno;
                        }
                    }
                }

                // Permission is checked after the order checks, so a user without rights still
                // sees the closed-caixa message first.
                if (!opPedVenda.PermiteCancelarNF(stBanco, idUsuario))
                {
                    Retorno.stErro = "01";
                    Retorno.stMensagemRetorno = string.Format("Este usuário não tem permissão para cancelar documentos fiscais.");
                    return Retorno;
                }

                // Any live TEF movement on the order refuses the cancellation; the message asks
                // for the card receipt to be cancelled first.
                if (VerificaRecebimentoTEF(stBanco, idFilial, Convert.ToInt32(stIDPedidoVenda)))
                {
                    Retorno.stErro = "01";
                    Retorno.stMensagemRetorno = string.Format("Esta venda foi recebida pela modalidade TEF. Deve-se executar o cancelamento do recebimento do cartao!");
                    return Retorno;
                }

                Caixa_ADO opCaixaAdo = new Caixa_ADO();
                
                // The flags ask CancelaRecebimentoVenda to leave the coupon alone (bl_CancelaCupom
                // false) and to set bl_GeraNFCancelamento.
                cancelamentoretorno = new RetornoTesteCancelamento();
                cancelamentoretorno.bl_CancelaCupom = false;
                cancelamentoretorno.bl_GeraNFCancelamento = true;

                // An empty string from CancelaRecebimentoVenda means success and leaves Retorno as
                // constructed; any other text is returned as the error message.
                string stRetorno = opCaixaAdo.CancelaRecebimentoVenda(stBanco, Convert.ToInt32(stIDPedidoVenda), idUsuario, idFilial, "", cancelamentoretorno);

                if (!stRetorno.Equals(string.Empty))
                {
                    Retorno.stErro = "01";
                    Retorno.stMensagemRetorno = stRetorno;
                }

                return Retorno;
            }

            // 55 = Nota fiscal
            // 65 = Nota consumidor
            if (dtDadosNF.Rows[0]["Modelo"].Equals("55") || dtDadosNF.Rows[0]["Modelo"].Equals("65"))
            {                
                // Only status E takes the electronic path; a model 55 or 65 note in status S falls
                // through to the checks below.
                if (dtDadosNF.Rows[0]["Status"].Equals("E"))
                {
                    if (!blNFeAtivo)
                    {
                        Retorno.stErro = "01";
                        Retorno.stMensagemRetorno = string.Format("Emissor de nota fiscal eletrônica / nota fiscal consumidor não está ativo e esta é uma nota fiscal modelo {0}! Operação abortada!", dtDadosNF.Rows[0]["Modelo"].ToString());
                        return Retorno;
                    }

                    string stChaveNFe = RetornaChaveNFe(stBanco, idNF);

                    if (stChaveNFe.Equals(string.Empty))
                    {
                        Retorno.stErro = "01";
                        Retorno.stMensagemRetorno = "Não foi possível consultar a chave de acesso da nota fiscal! Operação abortada!";
                        return Retorno;
                    }

                    NFe opNFe = new NFe(idNF, string.Empty, idFilial, stBanco, string.Empty, 1);

                    // The document type is "nfce" for model 65 and "nfe" for 55, and a return note
                    // is allowed only for transfer notes. The NFe result is returned unchanged,
                    // with no database cancellation in this method.
                    Retorno = opNFe.CancelaNFe(stBanco, idNF, idUsuario, idFilial, stMotivo, dtDadosNF.Rows[0]["Modelo"].Equals("65") ? "nfce" : "nfe", blPermiteGerarNFDevolucao);

                    return Retorno;
                }
            }
         
            // Reaching here with status E means a model other than 55 or 65, since those returned
            // above. Any status other than E or S is refused.
            if (dtDadosNF.Rows[0]["Status"].ToString() != "E" && dtDadosNF.Rows[0]["Status"].ToString() != "S")
            {
                Retorno.stErro = "01";
                Retorno.stMensagemRetorno = string.Format("Nota fiscal não pode ser cancelada no sistema pois não foi emitida e nem consta como solicitação!", dtDadosNF.Rows[0]["Status"].ToString());
                return Retorno;
            }

            //Tratativa para verificar se a nota foi transmitida antes de cancelar
            if (dtDadosNF.Rows[0]["Status"].Equals("S") & blNFeAtivo)
            {
                // For a solicitation while electronic issuing is active, the issuing service is
                // asked whether the note was already sent; cancelling is blocked unless the note
                // was never found or was rejected.
                NFe opNFe = new NFe(idNF, string.Empty, idFilial, stBanco, string.Empty, 1);
                opNFe.Usuario = idUsuario;
                if (!opNFe.CarregaDadosNF())
                {
                    Retorno.stErro = "01";
                    Retorno.stMensagemRetorno = opNFe.Mensagem;
                    return Retorno;
                }

                opNFe.eDoc = new Edoc(opNFe.Cabec_);

                // The query asks for the key and situation fields by the note's id and series; the
                // reply is pipe-separated text.
                string ResultadoConsulta = opNFe.eDoc.ConsultaCodigoNF(opNFe.Id.ToString(), opNFe.Serie, string.Empty, "chave,situacao");

                // Trimming, removing spaces and lower-casing turn a reply like "Nenhum registro
                // encontrado." into "nenhumregistroencontrado.", which means the note was never
                // sent, and cancellation proceeds.
                if (!ResultadoConsulta.Trim().Replace(" ", string.Empty).ToLower().Equals("nenhumregistroencontrado."))
                {
                    // The second field is the situation. Example: "KEY|REJEITADA" splits into KEY
                    // and REJEITADA, so the note counts as rejected and may be cancelled; any
                    // other situation refuses. A reply without a pipe throws
                    // IndexOutOfRangeException, which nothing in this method catches.
                    bool NFRejeitada = ResultadoConsulta.Split('|')[1].ToString().ToUpper() == "REJEITADA" ? true : false;

                    if (!NFRejeitada)
                    {
                        Retorno.stErro = "01";
                        Retorno.stMensagemRetorno = string.Format("Esta nota fiscal já foi enviada para emissão e está aguardando o retorno da SEFAZ, portanto não pode ser cancelada. Execute novamente o processo de emissão.");
                        return Retorno;
                    }
                }
            }
            

            // Voucher cancellation, the voucher reversal call and ProcCancelaNFBanco share Conn
            // and Tran, so they commit or roll back together; trade-in restoring and PIX refunds
            // run only after the commit.
            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                if (Conn.State != ConnectionState.Open) Conn.Open();

                using (SqlTransaction Tran = Conn.BeginTransaction())
                {
                    try
                    {
                        PedidoVenda_ADO opPedVenda = new PedidoVenda_ADO();
                        DataTable dtElnelorPixMovimentos = null;
                        // The order id comes back as text; an empty text means the note has no
                        // sales order, and every voucher and PIX step is skipped.
                        var idPedido = opPedVenda.ConsultaPedidoNF(Conn, Tran, idNF.ToString());

                        if (idPedido.Length > 0)
                        {
                            var pitzi = new PitziDAO();
                            // A non-empty voucher id means the order used a voucher, whose use is
                            // cancelled in the same transaction.
                            var idVoucher = pitzi.VerificaPedidoVoucherPitzi(Conn, Tran, idPedido);
                            if (idVoucher.Length > 0)
                            {
                                var voucher = new wsCaixa.Banco.VoucherPitzi();
                                voucher.CancelaUsoVoucher(Conn, Tran, idPedido, idFilial, idVoucher);
                            }
                            Caixa_ADO opCaixa = new Caixa_ADO();
                            // This lookup takes stBanco rather than Conn and Tran, so it reads
                            // outside the transaction.
                            DataTable dtVoucherGenerali = opCaixa.ConsultaVoucherGenerali(stBanco, idPedido);
                            if (dtVoucherGenerali != null)
                            if (dtVoucherGenerali.Rows.Count > 0)
                            {
                                // Only the voucher whose NomeVoucher matches the literal checked
                                // here is reverted; other voucher names pass without any action.
                                if (dtVoucherGenerali.Rows[0]["NomeVoucher"].ToString().Equals("GENERALI-SIS"))
                                {
                                    var generaliSIS = new GeneraliSIS();
                                    var ResultSinis = generaliSIS.ReverterVoucher(Conn, Tran, stBanco, idFilial, dtVoucherGenerali.Rows[0]["NumeroOs"].ToString());
                                    // A non-zero code rolls back and returns the reversal's code
                                    // and message. The finally block then sees a code other than
                                    // "00" and tries a second rollback, which throws and is
                                    // swallowed there. A non-numeric code makes int.Parse throw,
                                    // which the catch reports as "01".
                                    if (int.Parse(ResultSinis.code) != 0)
                                    {
                                            Retorno.stMensagemRetorno = ResultSinis.message;
                                            Retorno.stErro = ResultSinis.code;
                                            Tran.Rollback();
                                            Conn.Close();
                                        return Retorno;
                                        }

                                    }
                                }

                            // The PIX order ids are read before the cancellation so they are still
                            // at hand for the refunds that run after the commit.
                            dtElnelorPixMovimentos = fnBanco.executeComTransacao($@"select cm.tbCaixaMovimento_IntegradorOrder from tbPedidoVendaCaixa pvc
                                        join tbCaixaMovimento cm on cm.tbCaixaMovimento_Id = pvc.tbCaixaMovimento_Id
                                        where pvc.tbPedidoVenda_Id = {idPedido} and cm.tbCaixaMovimento_Integrador = 'ELNELORPix'", Conn, Tran);
                        }
                        // ProcCancelaNFBanco never commits or rolls back; it only reports, and the
                        // decision is taken here.
                        Retorno = ProcCancelaNFBanco(Conn, Tran, idUsuario, idFilial, idNF, blPermiteGerarNFDevolucao);
                        
                        // Only "00" commits; any other code leaves the transaction for the finally
                        // block to roll back.
                        if (Retorno.stErro.Equals("00"))
                        {
                            Tran.Commit();
                            if (!string.IsNullOrWhiteSpace(idPedido))
                            {
                                // Trade-in vouchers are restored only after the commit, through
                                // stBanco rather than the transaction.
                                Integracoes.TradeIn.RestaurarVouchers(stBanco, Convert.ToInt64(idPedido));
                                
                                if (dtElnelorPixMovimentos != null && dtElnelorPixMovimentos.Rows.Count > 0)
                                {
                                    // A branch without PIX setup throws here, which the catch
                                    // reports as "01" although the cancellation is already
                                    // committed.
                                    var setupELNELORPix = ELNELORPixAPI.SetupELNELORPix.Consultar(Conn, Tran, idFilial) ?? throw new Exception("Não é possível estornar essa venda pois foi feita via integração PIX. E a mesma se encontra inativa");

                                    // cancelado is reset for each order, so any order that fails
                                    // every attempt throws.
                                    var cancelado = false;
                                    foreach (DataRow row in dtElnelorPixMovimentos.Rows.Cast<DataRow>())
                                    {
                                        cancelado = false;
                                        var orderId = row.Field<string>("tbCaixaMovimento_IntegradorOrder");
                                        Exception error = null;
                                        // The condition tests before incrementing, so index is
                                        // tested at 0, 1 and 2 and the body runs three times
                                        // before 3 < 3 ends the loop; break leaves early on an
                                        // accepted status.
                                        for (var index = 0; index++ < 3;)
                                        {
                                            try
                                            {
                                                var transacao = ELNELORPixAPI.Cancelar(setupELNELORPix, orderId);
                                                // Three statuses count as done: AGUARDANDO_RETORNO,
                                                // ESTORNADO and CANCELADO. Any other status, or an
                                                // exception, uses up one attempt.
                                                if (transacao.Status == "AGUARDANDO_RETORNO" || transacao.Status == "ESTORNADO" || transacao.Status == "CANCELADO")
                                                {
                                                    cancelado = true;
                                                    break;
                                                }
                                            }
                                            catch (Exception ex) { error = ex; }
                                        }
                                        // error keeps only the last exception and is null when
                                        // every attempt returned an unaccepted status without
                                        // throwing. The first order that fails stops the loop, so
                                        // later orders are not refunded.
                                        if (!cancelado)
                                            throw new Exception("Não foi possível realizar o estorno PIX (ELNELORPix). Verifique com seu setor administrativo para cancelar diretamente com a Shipay.", error);
                                    }
                                }
                            }
                        }

                        return Retorno;
                    }
                    catch (Exception ex)
                    {
                        // Any exception, before or after the commit, ends as "01" with the raw
                        // exception message.
                        Retorno.stErro = "01";
                        Retorno.stMensagemRetorno = ex.Message;
                        return Retorno;
                    }
                    finally
                    {
                        // Each path that did not end with "00" tries a rollback; after a commit or
                        // an earlier rollback that call throws and is swallowed, so a failure
                        // after the commit leaves the cancellation committed.
                        if (!Retorno.stErro.Equals("00"))
                        {
                            try
                            {
                                Tran.Rollback();
                            }
                            catch (Exception)
                            {
                                //Nao precisa fazer tratativa, só tentou mas o rollback não foi possível.
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs SP_FL_CancelamentoNotaFiscal in the caller's connection and transaction, then
        /// writes the PAF cancellation record and notifies the integration for an order linked to
        /// an issued note. It never commits or rolls back; callers decide from stErro, which is
        /// "00" on success, the procedure's code on refusal and "01" on an exception.
        /// </summary>
        public RetornoErro ProcCancelaNFBanco(SqlConnection Conn, SqlTransaction Tran, int idUsuario, int idFilial, int idNF, bool blForcaCancelamento)
        {
            RetornoErro Retorno = new RetornoErro();
            
            // The linked order is read before the procedure runs, while the note is still in
            // status E; the integration below is sent only when this finds an order.
            DataTable dtPedido = fnBanco.executeComTransacao($@"select tbpedidovenda_Id from tbpedidovenda join tbnotafiscal on tbpedidovenda.tbnotafiscal_id = tbnotafiscal.tbnotafiscal_id 
                                                                             where tbnotafiscal.tbnotafiscal_id = {idNF} and tbnotafiscal_status = 'E'", Conn, Tran);

            try
            {
                using (SqlCommand Command = new SqlCommand("SP_FL_CancelamentoNotaFiscal", Conn))
                {
                    Command.CommandType = CommandType.StoredProcedure;

                    Command.Parameters.Add(new SqlParameter("@IDUsuario", idUsuario));
                    Command.Parameters.Add(new SqlParameter("@IDFilial", idFilial));
                    Command.Parameters.Add(new SqlParameter("@FonteQueChama", DBNull.Value));
                    Command.Parameters.Add(new SqlParameter("@IDNotaFiscal", idNF));
                    // blForcaCancelamento is passed through as the forcacancela flag;
                    // ExecutaCancelamentoNF sets it only for transfer notes with a requested
                    // return note.
                    Command.Parameters.Add(new SqlParameter("@forcacancela", blForcaCancelamento));

                    Command.Parameters.Add(new SqlParameter("@MSG", SqlDbType.VarChar, 8000)).Value = string.Empty;
                    Command.Parameters["@MSG"].Direction = ParameterDirection.Output;
                    Command.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 8000)).Value = string.Empty;
                    Command.Parameters["@Erro"].Direction = ParameterDirection.Output;
                    // The timeout is 9999 seconds, longer than the 3600 used by the other commands
                    // in this class.
                    Command.CommandTimeout = 9999;
                    Command.Transaction = Tran;
                    Command.ExecuteNonQuery();

                    // Both outputs are trimmed, so surrounding spaces do not break the code
                    // comparisons below.
                    Retorno.stErro = Command.Parameters["@Erro"].Value.ToString().Trim();
                    Retorno.stMensagemRetorno = Command.Parameters["@MSG"].Value.ToString().Trim();

                    // Any code other than "00" or empty returns at once with a prefixed message;
                    // the PAF record and the integration are skipped.
                    if (Retorno.stErro != "00" && Retorno.stErro != string.Empty)
                    {
                        Retorno.stMensagemRetorno = Command.Parameters["@MSG"].Value.ToString().Trim();
                        Retorno.stMensagemRetorno = string.Format("Erro ao tentar confirmar a nota fiscal: {0} ", Retorno.stMensagemRetorno);

                        return Retorno;
                    }
                }

                // An empty code is set to "00" with a fixed success message, so callers see "00"
                // in both success cases.
                Retorno.stErro = "00";
                Retorno.stMensagemRetorno = "Cancelamento da NF realizado com sucesso!";

                // The PAF record and the integration call run inside the caller's transaction, so
                // an exception in either reaches the catch below, and the caller then rolls back
                // the cancellation.
                GravaNFPAFECF(Conn, Tran, true, idNF);

                if (dtPedido != null && dtPedido.Rows.Count > 0)
                {
                    var id = long.Parse(dtPedido.Rows[0][0].ToString());

                    var integracao = new IntegracaoGarteRia();
                    integracao.EnviaDadosTim(Conn, Tran, id, true);
                }

                return Retorno;
            }
            catch (Exception ex)
            {
                // No rollback here: the caller owns the transaction and rolls it back when it sees
                // "01".
                Retorno.stErro = "01";
                Retorno.stMensagemRetorno = string.Format("Erro ao tentar cancelar a NF: {0} ", ex.Message);

                return Retorno;
            }
        }


        public void GravaNFPAFECF(SqlConnection Conn, SqlTransaction tran, bool blCancelamento, long idNF)
        {
            using (SqlCommand Command = new SqlCommand("pafecf5.spGravaNotaFiscalPaf"))
            {
                Command.Connection = Conn;
                Command.Transaction = tran;
                Command.CommandTimeout = 3600;
                Command.CommandType = CommandType.StoredProcedure;
                Command.Parameters.Add(new SqlParameter("@IdNota", SqlDbType.BigInt)).Value = idNF;
                Command.Parameters.Add(new SqlParameter("@Cancelamento", SqlDbType.Bit)).Value = blCancelamento;
                Command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets tbNotaFiscal_DTTecnoSpeed to the server time in its own transaction; any failure is
        /// rolled back and not reported.
        /// </summary>
        public void AtualizaDTTecnoSpeed(string stBanco, int idNF)
        {
            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {                                      
                    // The stamp is written when it is empty, always for model 65, and for model 55
                    // only when it is more than 10 days old. Example: a model 55 stamp 11 days old
                    // is renewed (11 > 10), one 10 days old is kept; other models keep any
                    // existing stamp.
                    string stCommandTxt = @"UPDATE tbNotaFiscal
	                                                    SET tbNotaFiscal_DTTecnoSpeed = GETDATE()
                                                    WHERE tbNotaFiscal_id = @tbNotaFiscal_id 
	                                                    AND ((tbNotaFiscal_DTTecnoSpeed is null) OR
		                                                     (tbnotafiscal_Modelo = '55' AND datediff(DAY, isnull(tbNotaFiscal_DTTecnoSpeed, getdate()), getdate()) > 10) OR
		                                                     (tbnotafiscal_Modelo = '65'))";

                    if (!stCommandTxt.Equals(""))
                    {
                        using (SqlCommand Command = new SqlCommand(stCommandTxt))
                        {
                            Command.Connection = Conn;
                            Command.Transaction = Tran;
                            Command.CommandTimeout = 3600;
                            Command.CommandType = CommandType.Text;

                            Command.Parameters.Add(new SqlParameter("@tbNotaFiscal_id", SqlDbType.BigInt)).Value = idNF;
                            
                            Command.ExecuteNonQuery();
                            Tran.Commit();
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    Tran.Rollback();
                }

                Conn.Close();
            }
        }

        /// <summary>
        /// Generates a sale note for an order, marks it, then confirms it with a manual number.
        /// Generation and the update share one transaction, committed before ProcEmiteNotaManual
        /// runs on its own connection; the method returns 0 when generation or the update threw.
        /// </summary>
        public int GeraNotaFiscalVendaHomolog(string stNomeBanco, string stIDFilial, string stIdPedido, string stNumeroNF, DateTime dataEmissao)
        {
            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stNomeBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();
                int idNota = 0;

                try
                {
                    using (SqlCommand Command = new SqlCommand())
                    {
                        Command.Connection = Conn;
                        Command.Transaction = Tran;
                        Command.CommandType = CommandType.StoredProcedure;
                        Command.CommandText = "fiscal.spGeraNotaFiscal";
                        // TipoNF "0" and UtilizaPPB "0" are passed as literals; unlike
                        // ProcGeraNotaFiscal, this method does not write the new note id back to
                        // the order.
                        Command.Parameters.Add(new SqlParameter("@TipoNF", "0"));
                        Command.Parameters.Add(new SqlParameter("@IDfilial", stIDFilial));
                        Command.Parameters.Add(new SqlParameter("@IDpedido", stIdPedido));
                        Command.Parameters.Add(new SqlParameter("@UtilizaPPB", "0"));
                        Command.Parameters.Add(new SqlParameter("@IDNF", SqlDbType.BigInt)).Value = "";
                        Command.Parameters["@IDNF"].Direction = ParameterDirection.Output;
                        Command.ExecuteNonQuery();

                        // @IDNF is a bigint output; Convert.ToInt32 throws OverflowException for
                        // ids above Int32.MaxValue.
                        idNota = Convert.ToInt32(Command.Parameters["@IDNF"].Value);
                    }

                    using (SqlCommand Command2 = new SqlCommand())
                    {
                        Command2.Connection = Conn;
                        Command2.Transaction = Tran;
                        Command2.CommandType = CommandType.Text;
                        // Appends "IDPV-" plus the order id to the additional data and sets the
                        // model to '02'. Example: order 123 appends IDPV-123.
                        Command2.CommandText = @"update tbnotafiscal set tbnotafiscal_dadosadicionais = tbnotafiscal_dadosadicionais +   @dadosAdicionais, tbnotafiscal_modelo = '02' where tbnotafiscal_id = @IDNF";

                        Command2.Parameters.Add(new SqlParameter("@dadosAdicionais", "IDPV-" + stIdPedido));
                        Command2.Parameters.Add(new SqlParameter("@IDNF", idNota));
                        Command2.ExecuteNonQuery();

                    }

                    Tran.Commit();
                    Conn.Close();

                    // Runs with user id 1 and no footer; the IDPV- text goes in as stObs, which
                    // ProcEmiteNotaManual only writes together with a footer. Its RetornoErro is
                    // not read, so the 1 below does not mean the confirmation succeeded.
                    ProcEmiteNotaManual(stNomeBanco, Convert.ToInt32(stIDFilial), idNota, stNumeroNF, dataEmissao, 1, null, "IDPV-" + stIdPedido);

                    return 1;
                }
                catch (Exception ex)
                {
                    Tran.Rollback();
                    Conn.Close();
                    return 0;
                }
            }
        }

        /// <summary>
        /// Generates a note with fiscal.spGeraNotaFiscal in the caller's connection and transaction
        /// and returns its id. For TipoNF "0" it also links the sales order to the new note in the
        /// same transaction; commit and rollback stay with the caller.
        /// </summary>
        public int ProcGeraNotaFiscal(SqlConnection Conn, SqlTransaction Tran, string stTipoNF, string stIDFilial, string stIdPedido, string stUtilizaPPB, string stIDCF, string stIDSetupECf)
        {
            using (SqlCommand Command = new SqlCommand())
            {
                Command.Connection = Conn;
                Command.Transaction = Tran;
                Command.CommandType = CommandType.StoredProcedure;
                Command.CommandText = "fiscal.spGeraNotaFiscal";
                Command.Parameters.Add(new SqlParameter("@TipoNF", stTipoNF));
                Command.Parameters.Add(new SqlParameter("@IDfilial", stIDFilial));
                Command.Parameters.Add(new SqlParameter("@IDpedido", stIdPedido));
                Command.Parameters.Add(new SqlParameter("@UtilizaPPB", stUtilizaPPB));

                // Empty optional ids are not sent at all, so the procedure uses its own values for
                // @IDCF and @tbSetupECF_id; a null id throws at Equals.
                if (!stIDCF.Equals(string.Empty))
                {
                    Command.Parameters.Add(new SqlParameter("@IDCF", stIDCF));
                }

                if (!stIDSetupECf.Equals(string.Empty))
                {
                    Command.Parameters.Add(new SqlParameter("@tbSetupECF_id", stIDSetupECf));
                }

                Command.Parameters.Add(new SqlParameter("@IDNF", SqlDbType.BigInt)).Value = "";
                Command.Parameters["@IDNF"].Direction = ParameterDirection.Output;
                Command.ExecuteNonQuery();

                // Only TipoNF "0" writes the new id back to tbpedidovenda; other types leave the
                // order unlinked.
                if (stTipoNF.Equals("0"))
                {
                    using (SqlCommand Command2 = new SqlCommand())
                    {
                        Command2.Connection = Conn;
                        Command2.Transaction = Tran;
                        Command2.CommandType = CommandType.Text;
                        Command2.CommandText = "update tbpedidovenda set tbnotafiscal_id = @tbNotaFiscal_id where tbpedidovenda_id = @idPedido";
                        Command2.Parameters.AddWithValue("@idPedido", stIdPedido);
                        Command2.Parameters.AddWithValue("@tbNotaFiscal_id", Command.Parameters["@IDNF"].Value);
                        Command2.ExecuteNonQuery();
                    }
                }

                return Convert.ToInt32(Command.Parameters["@IDNF"].Value);
            }
        }

        /// <summary>
        /// Saves a note's transport footer and additional data through
        /// fiscal.spGravaRodapeNotaFiscal in its own connection and transaction. Any failure is
        /// rolled back and swallowed, so callers cannot tell whether the footer was saved.
        /// </summary>
        public void ProcGravaRodapeNF(string stBanco, int idNF, string stNome, string stFrete, string stPlaca, string stUF, string stCNPJ, string stEndereco, string stMunicipio, string stIE, string stQtde, string stEspecie,
                                    string stMarca, string stNumero, string stPesoBruto, string stPesoLiquido, string stDadosAdicionais)
        {
            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand Command = new SqlCommand("fiscal.spGravaRodapeNotaFiscal"))
                    {
                        Command.Connection = Conn;
                        Command.Transaction = Tran;
                        Command.CommandTimeout = 3600;
                        Command.CommandType = CommandType.StoredProcedure;
                        Command.Parameters.Add(new SqlParameter("@idnf", idNF));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_Nome", stNome));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_Frete", stFrete));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_Placa", stPlaca));
                        // stUF fills both the plate state and the carrier state parameters; there
                        // is no separate plate-state argument.
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_PlacaUF", stUF));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_CNPJ", stCNPJ));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_Endereco", stEndereco));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_Municipio", stMunicipio));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_UF", stUF));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_IE", stIE));
                        // Empty quantity and weights become "0"; the other fields are sent as
                        // given, empty strings included.
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_Qtde", stQtde == string.Empty ? "0" : stQtde));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_Especie", stEspecie));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_Marca", stMarca));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_Numero", stNumero));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_PesoBruto", stPesoBruto == string.Empty ? "0" : stPesoBruto));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscalRodape_PesoLiquido", stPesoLiquido == string.Empty ? "0" : stPesoLiquido));
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscal_DadosAdicionais", stDadosAdicionais));
                        Command.ExecuteNonQuery();
                    }

                    Tran.Commit();
                    Conn.Close();
                }
                catch
                {
                    Tran.Rollback();
                    Conn.Close();
                }
            }
        }

        public RetornoErro ProcGerarNFECF(string stBanco, int idPedido)
        {
            RetornoErro Retorno = new RetornoErro();

            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand Command = new SqlCommand("SP_FL_GeraNFECF"))
                    {
                        Command.Connection = Conn;
                        Command.Transaction = Tran;
                        Command.CommandTimeout = 3600;
                        Command.CommandType = CommandType.StoredProcedure;
                        Command.Parameters.Add(new SqlParameter("@IDPedidoVenda", idPedido));
                        Command.Parameters.Add(new SqlParameter("@IDNF", SqlDbType.BigInt));
                        Command.Parameters["@IDNF"].Direction = ParameterDirection.Output;
                        Command.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 4));
                        Command.Parameters["@Erro"].Direction = ParameterDirection.Output;
                        Command.Parameters.Add(new SqlParameter("@Msg", SqlDbType.VarChar, 200));
                        Command.Parameters["@Msg"].Direction = ParameterDirection.Output;
                        Command.ExecuteNonQuery();

                        Retorno.stErro = Command.Parameters["@Erro"].Value.ToString();
                        Retorno.stMensagemRetorno = Command.Parameters["@Msg"].Value.ToString();
                    }

                    // The commit happens whatever Erro says; only an exception rolls back and
                    // gives "01".
                    Tran.Commit();
                    Conn.Close();
                }
                catch (Exception ex)
                {
                    Retorno.stErro = "01";
                    Retorno.stMensagemRetorno = ex.Message;
                    Tran.Rollback();
                    Conn.Close();
                }
            }

            return Retorno;
        }

        /// <summary>
        /// Returns the rows of vw_PendenciaDocFiscal for a branch and caixa closing, or null when
        /// there are none.
        /// </summary>
        public DataTable RetornaPedidosPendentesDocFiscal(string stBanco, int idFilial, int idCaixaFechamento)
        {
            DataTable dtPedidos = fnBanco.execute(string.Format(@"select * from vw_PendenciaDocFiscal where idFilial = {0} and idCaixa = {1}", idFilial, idCaixaFechamento), stBanco);
            if (dtPedidos != null && dtPedidos.Rows.Count > 0)
            {
                return dtPedidos;
            }

            return null;
        }

        /// <summary>
        /// Runs SP_FL_DocumentoFiscalVenda for one order with EFManual "1" and the given ECF setup.
        /// </summary>
        public RetornoErro ProcGeraDocFiscal(string stBanco, int idPedido, int idECF)
        {
            RetornoErro Retorno = new RetornoErro();

            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand Command = new SqlCommand())
                    {
                        Command.Connection = Conn;
                        Command.Transaction = Tran;
                        Command.CommandType = CommandType.StoredProcedure;
                        Command.CommandText = "SP_FL_DocumentoFiscalVenda";
                        Command.Parameters.Add(new SqlParameter("@IDPedido", idPedido));
                        Command.Parameters.Add(new SqlParameter("@EFManual", "1"));
                        Command.Parameters.Add(new SqlParameter("@tbSetupECF_ID", idECF));
                        Command.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 4));
                        Command.Parameters["@Erro"].Direction = ParameterDirection.Output;
                        Command.Parameters.Add(new SqlParameter("@Msg", SqlDbType.VarChar, 200));
                        Command.Parameters["@Msg"].Direction = ParameterDirection.Output;
                        Command.ExecuteNonQuery();

                        Retorno.stErro = Command.Parameters["@Erro"].Value.ToString();
                        Retorno.stMensagemRetorno = Command.Parameters["@Msg"].Value.ToString();

                        // Only "00" commits; here an empty code rolls back, while
                        // ProcEmiteNotaManual and GravaEmissaoSAT accept an empty code.
                        if (!Retorno.stErro.Equals("00"))
                        {
                            Tran.Rollback();
                        }
                        else
                        {
                            Tran.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tran.Rollback();
                    Retorno.stErro = "01";
                    Retorno.stMensagemRetorno = ex.Message;
                }

                Conn.Close();
            }

            return Retorno;
        }

        /// <summary>
        /// Generates fiscal documents for every order selected below in one transaction, without an
        /// ECF setup. The per-order Erro and Msg outputs are not read, so "00" only means no
        /// exception was thrown; any exception rolls back the documents of all orders.
        /// </summary>
        public RetornoErro ProcGeraDocFiscalTodosPedidos(string stBanco)
        {
            RetornoErro Retorno = new RetornoErro();

            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    // Selects today's received orders that have neither coupon nor note and no
                    // caixa movement in a payment form flagged Carteira. This query runs through
                    // fnBanco.execute on a separate connection, outside Tran.
                    DataTable dtPedidos = fnBanco.execute(@"select pv.tbPedidoVenda_id [idPedido] from tbPedidoVenda pv where convert(date, tbPedidoVenda_DTPedido) = convert(date, getdate())
                                                            and tbPedidoVenda_Recebido = 1
                                                            and tbCupomFiscal_id is null
                                                            and tbNotaFiscal_id is null
                                                            and not exists(
                                                                         select top 1 cm.tbCaixaMovimento_id
                                                                         from tbCaixaMovimento cm
                                                                         join tbPedidoVendaCaixa cx on cx.tbCaixaMovimento_id = cm.tbCaixaMovimento_id
                                                                         join tbCaixaFormas cf on cf.tbCaixaFormas_id = cm.tbCaixaFormas_id
                                                                         where cx.tbPedidoVenda_id = pv.tbPedidoVenda_id
                                                                             and isnull(cf.tbCaixaFormas_Carteira, 0) = 1
                                                                        )", stBanco);

                    // An empty selection runs no commands and still commits and returns "00".
                    foreach (DataRow drPedido in dtPedidos.Rows)
                    {
                        using (SqlCommand Command = new SqlCommand())
                        {
                            Command.Connection = Conn;
                            Command.Transaction = Tran;
                            Command.CommandType = CommandType.StoredProcedure;
                            Command.CommandText = "SP_FL_DocumentoFiscalVenda";
                            Command.Parameters.Add(new SqlParameter("@IDPedido", drPedido["idPedido"].ToString()));
                            Command.Parameters.Add(new SqlParameter("@EFManual", "1"));
                            Command.Parameters.Add(new SqlParameter("@tbSetupECF_ID", DBNull.Value));
                            Command.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 4));
                            Command.Parameters["@Erro"].Direction = ParameterDirection.Output;
                            Command.Parameters.Add(new SqlParameter("@Msg", SqlDbType.VarChar, 200));
                            Command.Parameters["@Msg"].Direction = ParameterDirection.Output;
                            
                            Command.ExecuteNonQuery();
                        }
                    }

                    Retorno.stErro = "00";
                    Retorno.stMensagemRetorno = "";

                    Tran.Commit();
                }
                catch (Exception ex)
                {
                    Tran.Rollback();
                    Retorno.stErro = "01";
                    Retorno.stMensagemRetorno = ex.Message;
                }

                Conn.Close();
            }

            return Retorno;
        }

        /// <summary>
        /// Returns the rows of fiscal.fnEmissorCupomFiscal for a coupon, or null when there are
        /// none.
        /// </summary>
        public DataTable EmissorCupomFiscal(string stBanco, int idCupom)
        {
            DataTable dtCupomFiscal = fnBanco.execute(string.Format("select * from fiscal.fnEmissorCupomFiscal({0})", idCupom), stBanco);

            if (dtCupomFiscal != null && dtCupomFiscal.Rows.Count > 0)
            {
                return dtCupomFiscal;
            }

            return null;
        }

        /// <summary>
        /// Stores a coupon number in its own transaction; failures are rolled back and not
        /// reported.
        /// </summary>
        public void AtualizaNumeroCupom(string stBanco, int idCupom, string stNumero)
        {
            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand Command = new SqlCommand())
                    {
                        Command.Connection = Conn;
                        Command.Transaction = Tran;
                        Command.CommandType = CommandType.Text;
                        // The number goes in as a parameter, while the int id is formatted into
                        // the text.
                        Command.CommandText = string.Format("update tbcupomfiscal set tbcupomfiscal_numerocupom = @numero where tbcupomfiscal_id = {0}", idCupom);
                        Command.Parameters.AddWithValue("@numero", stNumero);
                        Command.ExecuteNonQuery();
                    }

                    Tran.Commit();
                }
                catch (Exception ex)
                {
                    Tran.Rollback();
                }
                finally
                {
                    if (Conn.State == ConnectionState.Open)
                    {
                        Conn.Close();
                    }
                }
            }

        }



        #region - CF-e -- SAT
        /// <summary>
        /// Builds the CF-e issuance XML for a note from the rows of fiscal.fnEmitirCFe_Sat; returns
        /// string.Empty when there are none.
        /// </summary>
        public string RetornaXMLSAT(string stBanco, string stIdNF, string stMD5, string stIdSAT)
        {

            DataTable dtXML = fnBanco.execute(string.Format("select xml_cfe from fiscal.fnEmitirCFe_Sat('{0}', '{1}', '{2}') order by id", EscapaSql(stIdNF), EscapaSql(stMD5), EscapaSql(stIdSAT)), stBanco);

            if (dtXML != null && dtXML.Rows.Count > 0)
            {
                System.Text.StringBuilder sbXML = new System.Text.StringBuilder();
                // Fragments are appended in the id order set by the query, so row order is text
                // order.
                foreach (DataRow drXML in dtXML.Rows)
                {
                    sbXML.Append(drXML["xml_cfe"].ToString());
                }

                // Line feeds are removed, including any inside text values; carriage returns are
                // kept.
                string stXML = sbXML.ToString().Replace("\n", string.Empty);

                return stXML;
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the CF-e cancellation XML in SQL from the stored CF-e key, the branch CNPJ digits
        /// and the SAT setup signature. The CNPJ is the branch's own unless tbFiliais_IDSintegra
        /// points to another branch, whose CNPJ is used instead. numeroCaixa is fixed at 001, and
        /// emit, dest and total are left empty.
        /// </summary>
        public string RetornaXMLCancCFe(string stBanco, string stIdNF, string stIdSAT)
        {
            DataTable dtXML = fnBanco.execute("select '<?xml version=\"1.0\" encoding=\"UTF-8\"?><CFeCanc><infCFe chCanc=\"'+tbSATCFe_Chave+'\"><ide><CNPJ>'+" +
                                            "case when f.tbFiliais_IDSintegra is null Then dbo.SoDigitos(f.tbFiliais_CNPJ) else (select dbo.SoDigitos(f2.tbfiliais_CNPJ) from tbfiliais f2 where f2.tbfiliais_id = f.tbFiliais_IDSintegra) end+'</CNPJ>" +
                                            "<signAC>'+(select tbSatSetup_Assinatura from fiscal.tbsatsetup where tbSatSetup_id = '" + EscapaSql(stIdSAT) + "')+'</signAC>" +
                                            "<numeroCaixa>001</numeroCaixa></ide><emit /><dest>'+" +
                                            "'</dest><total/></infCFe></CFeCanc>'" +
                                            " from fiscal.tbSATCFe cfe" +
                                            " join tbnotafiscal nf on nf.tbnotafiscal_id = cfe.tbNotaFiscal_id" +
                                            " join tbfiliais f on f.tbfiliais_id = nf.tbFiliais_id" +
                                            " where cfe.tbNotaFiscal_id = '" + EscapaSql(stIdNF) + "'", stBanco);

            if (dtXML != null && dtXML.Rows.Count > 0)
            {
                // Only the first row is used; if any concatenated part is NULL, such as a missing
                // setup signature, the whole value is NULL and its text is empty.
                string stXML = dtXML.Rows[0][0].ToString();

                return stXML;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the stored SAT response XML of the note's first CF-e row, or empty when there is
        /// none.
        /// </summary>
        public string RetornaXMLCFe(string stBanco, string stIdNF)
        {

            DataTable dtXML = fnBanco.execute(string.Format(@"select * from fiscal.tbSATCFe where tbNotaFiscal_id = '{0}'", EscapaSql(stIdNF)), stBanco);

            if (dtXML != null && dtXML.Rows.Count > 0)
            {
                return dtXML.Rows[0]["tbSATCFe_XmlRetorno"].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Records a SAT issuance: confirms the note with SP_FL_ConfirmaEmissaoNF and inserts the
        /// CF-e row with status E in one transaction, commits only when Erro is "00" or empty, and
        /// then notifies the integrations for a linked order.
        /// </summary>
        public RetornoErro GravaEmissaoSAT(string stBanco, string stIdFilial, string stIdNF, string stIdUsuario, string stBase64Emissao, string stEmissao, string stChave, string stValorTotal, string stAssinaturaQRCode, string stXmlEmissao, string stNumeroSessao, string idSetupSat)
        {
            RetornoErro Retorno = new RetornoErro();

            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand Command = new SqlCommand("SP_FL_ConfirmaEmissaoNF"))
                    {
                        Command.Connection = Conn;
                        Command.Transaction = Tran;
                        Command.CommandTimeout = 3600;
                        Command.CommandType = CommandType.StoredProcedure;
                        // Ids arrive as strings and are converted to bigint or int when the
                        // command runs; a non-numeric value throws and ends as "01".
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscal_id", SqlDbType.BigInt)).Value = stIdNF;
                        Command.Parameters.Add(new SqlParameter("@tbFilial", SqlDbType.Int)).Value = stIdFilial;
                        Command.Parameters.Add(new SqlParameter("@tbUsuarios_id", SqlDbType.Int)).Value = stIdUsuario;
                        // The note number is "CFe-" plus six characters starting at index 34 of
                        // the key, so the key must be at least 40 characters long or Substring
                        // throws.
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscal_NotaFiscal", SqlDbType.VarChar, 10)).Value = "CFe-" + stChave.Substring(34, 6);
                        // stEmissao is read as yyyyMMddHHmmss and rearranged into dd/MM/yyyy
                        // HH:mm:ss text, so it needs at least 14 characters; the text is converted
                        // to DateTime when the command runs.
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscal_DTEmissao", SqlDbType.DateTime)).Value = string.Format("{0}/{1}/{2} {3}:{4}:{5}", stEmissao.Substring(6, 2), stEmissao.Substring(4, 2), stEmissao.Substring(0, 4), stEmissao.Substring(8, 2), stEmissao.Substring(10, 2), stEmissao.Substring(12, 2));
                        Command.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 2)).Value = DBNull.Value;
                        Command.Parameters["@Erro"].Direction = ParameterDirection.Output;
                        Command.Parameters.Add(new SqlParameter("@msg", SqlDbType.VarChar, 1000)).Value = DBNull.Value;
                        Command.Parameters["@msg"].Direction = ParameterDirection.Output;
                        Command.ExecuteNonQuery();
                        Retorno.stErro = Command.Parameters["@Erro"].Value.ToString();
                        Retorno.stMensagemRetorno = Command.Parameters["@msg"].Value.ToString();
                    }

                    // The insert runs before the Erro check, so a refused confirmation still
                    // inserts the row, and the rollback below removes both.
                    using (SqlCommand Command = new SqlCommand())
                    {
                        Command.Connection = Conn;
                        Command.Transaction = Tran;
                        Command.CommandTimeout = 3600;
                        Command.CommandType = CommandType.Text;
                        Command.CommandText = @"INSERT INTO Fiscal.tbSATCFe(tbNotaFiscal_id, tbSATCFe_NumeroSessao, tbSATCFe_XmlRetorno, tbSATCFe_Base64, tbSATCFe_Chave, tbSATCFe_TotalCFe, tbSATCFe_AssinaturaQRCode, tbSATCFe_DTEmissao, tbSATCFe_Status, tbSATSetup_Id) 
                                                                  VALUES (@tbNotaFiscal_id, @tbSATCFe_NumeroSessao, @tbSATCFe_XmlRetorno, @tbSATCFe_Base64, @tbSATCFe_Chave, @tbSATCFe_TotalCFe, @tbSATCFe_AssinaturaQRCode, @tbSATCFe_DTEmissao, @tbSATCFe_Status, @tbSATSetup_Id);";
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscal_id", SqlDbType.BigInt)).Value = stIdNF;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_NumeroSessao", SqlDbType.BigInt)).Value = stNumeroSessao;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_XmlRetorno", SqlDbType.VarChar)).Value = stXmlEmissao;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_Base64", SqlDbType.VarChar)).Value = stBase64Emissao;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_Chave", SqlDbType.VarChar, 47)).Value = stChave;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_TotalCFe", SqlDbType.Money)).Value = Convert.ToDouble(stValorTotal);
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_AssinaturaQRCode", SqlDbType.VarChar, 1000)).Value = stAssinaturaQRCode;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_DTEmissao", SqlDbType.DateTime)).Value = string.Format("{0}/{1}/{2} {3}:{4}:{5}", stEmissao.Substring(6, 2), stEmissao.Substring(4, 2), stEmissao.Substring(0, 4), stEmissao.Substring(8, 2), stEmissao.Substring(10, 2), stEmissao.Substring(12, 2));
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_Status", SqlDbType.Char, 1)).Value = "E";
                        Command.Parameters.Add(new SqlParameter("@tbSATSetup_Id", SqlDbType.BigInt)).Value = idSetupSat;
                        Command.ExecuteNonQuery();
                    }

                    if ((Retorno.stErro != "00") && (Retorno.stErro != ""))
                    {
                        Tran.Rollback();
                    }
                    else
                    {
                        Tran.Commit();


                        // This runs after the commit. A failure here goes to the catch, which
                        // skips the rollback of the committed transaction and reports "01" even
                        // though the issuance is saved.
                        DataTable dtPedido = fnBanco.execute(string.Format("select tbpedidovenda_Id from tbpedidovenda where tbnotafiscal_id = {0}", stIdNF), stBanco);
                        
                        if (dtPedido != null && dtPedido.Rows.Count > 0)
                        {
                            var integracao = new IntegracaoGarteRia();
                            integracao.EnviaDadosTim(stBanco, long.Parse(dtPedido.Rows[0][0].ToString()));

                            var toutboxApi = new IntegracaoApiLordeRia();
                            toutboxApi.EnviaConfirmacaoToutbox(stBanco, Convert.ToInt64(dtPedido.Rows[0][0]));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Before the commit, Tran.Connection is set, so an exception in either command
                    // rolls back the confirmation and the insert together.
                    if (Tran.Connection != null) Tran.Rollback();
                    Retorno.stErro = "01";
                    Retorno.stMensagemRetorno = ex.Message;
                }
                finally
                {
                    if (Conn.State == ConnectionState.Open)
                    {
                        Conn.Close();
                    }
                }
            }

            return Retorno;
        }

        /// <summary>
        /// Returns the first cell of fiscal.fnMovimentoNFCeSat for a branch and date, or empty when
        /// there is no row.
        /// </summary>
        public string RetornaMovimentoSAT(string stBanco, string stIdFilial, string stDataMovimento)
        {

            DataTable dtXML = fnBanco.execute(string.Format("select * from fiscal.fnMovimentoNFCeSat('{0}', '{1}')", EscapaSql(stIdFilial), EscapaSql(stDataMovimento)), stBanco);

            if (dtXML != null && dtXML.Rows.Count > 0)
            {
                return dtXML.Rows[0][0].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Grava os dados de uma emissão feita manualmente diretamente com SAT
        /// </summary>
        public bool GravaXmlSATAvulso(string stBanco, string stIdFilial, string stIdNF, string stBase64Emissao, string stEmissao, string stChave, string stValorTotal, string stAssinaturaQRCode, string stXmlEmissao, string stNumeroSessao, string stStatus, string idSetupSat)
        {
            // Starts true and turns false only when a step throws.
            bool retorno = true;

            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand Command = new SqlCommand())
                    {
                        Command.Connection = Conn;
                        Command.Transaction = Tran;
                        Command.CommandTimeout = 3600;
                        Command.CommandType = CommandType.Text;
                        Command.CommandText = @"INSERT INTO Fiscal.tbSATCFe(tbNotaFiscal_id, tbSATCFe_NumeroSessao, tbSATCFe_XmlRetorno, tbSATCFe_Base64, tbSATCFe_Chave, tbSATCFe_TotalCFe, tbSATCFe_AssinaturaQRCode, tbSATCFe_DTEmissao, tbSATCFe_Status, tbSATSetup_Id) 
                                                                  VALUES (@tbNotaFiscal_id, @tbSATCFe_NumeroSessao, @tbSATCFe_XmlRetorno, @tbSATCFe_Base64, @tbSATCFe_Chave, @tbSATCFe_TotalCFe, @tbSATCFe_AssinaturaQRCode, @tbSATCFe_DTEmissao, @tbSATCFe_Status, @tbSATSetup_Id);";
                        Command.Parameters.Add(new SqlParameter("@tbNotaFiscal_id", SqlDbType.BigInt)).Value = stIdNF;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_NumeroSessao", SqlDbType.BigInt)).Value = stNumeroSessao;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_XmlRetorno", SqlDbType.VarChar)).Value = stXmlEmissao;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_Base64", SqlDbType.VarChar)).Value = stBase64Emissao;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_Chave", SqlDbType.VarChar, 47)).Value = stChave;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_TotalCFe", SqlDbType.Money)).Value = Convert.ToDouble(stValorTotal);
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_AssinaturaQRCode", SqlDbType.VarChar, 1000)).Value = stAssinaturaQRCode;
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_DTEmissao", SqlDbType.DateTime)).Value = string.Format("{0}/{1}/{2} {3}:{4}:{5}", stEmissao.Substring(6, 2), stEmissao.Substring(4, 2), stEmissao.Substring(0, 4), stEmissao.Substring(8, 2), stEmissao.Substring(10, 2), stEmissao.Substring(12, 2));
                        // Unlike GravaEmissaoSAT, the status comes from the caller, and the note
                        // is not confirmed here.
                        Command.Parameters.Add(new SqlParameter("@tbSATCFe_Status", SqlDbType.Char, 1)).Value = stStatus;
                        Command.Parameters.Add(new SqlParameter("@tbSATSetup_Id", SqlDbType.BigInt)).Value = idSetupSat;
                        Command.ExecuteNonQuery();

                        Tran.Commit();
                    }
                }
                catch (Exception ex)
                {
                    Tran.Rollback();
                    retorno = false;
                }
                finally
                {
                    if (Conn.State == ConnectionState.Open)
                    {
                        Conn.Close();
                    }
                }
            }

            return retorno;
        }

        /// <summary>
        /// Renders the SAT receipt PDF for a note: reads folders and report credentials, takes the
        /// key and QR data from the latest stored CF-e XML, writes QR and barcode PNGs named after
        /// the key, renders the remote report with their URLs, then deletes the images. Returns
        /// null when the database entry or the CF-e XML is missing; any exception becomes an
        /// ArgumentException.
        /// </summary>
        public byte[] GetExtratoSAT(string stBanco, long idNF)
        {
            try
            {
                AcessoBrisania ado = new AcessoBrisania();
                // RetornaBancoDTSScripts supplies the folders, server and login used below; null
                // ends the method with null.
                DataTable dtDados = ado.RetornaBancoDTSScripts(stBanco);

                if (dtDados == null)
                {
                    return null;
                }

                //Retorna os dados para gerar o QR Code e o codigo de barras
                DataTable dtXML = fnBanco.execute(string.Format(@"declare @xml XML
                                                                    select top 1 @xml = tbSATCFe_XmlRetorno
                                                                    from fiscal.tbSATCFe
                                                                    where tbNotaFiscal_id = {0}
                                                                    order by tbSATCFe_DTEmissao desc
                                                                    select  top 1        
                                                                            C.cabec.value('(infCFe/@Id)[1]', 'nvarchar(max)') Chave,
		                                                                    C.cabec.value('(infCFe/@Id)[1]', 'nvarchar(max)') + '|' +
		                                                                    C.cabec.value('(infCFe/ide/dEmi)[1]', 'nvarchar(max)') +
                                                                            C.cabec.value('(infCFe/ide/hEmi)[1]', 'nvarchar(max)') + '|' +
		                                                                    C.cabec.value('(infCFe/total/vCFe)[1]', 'nvarchar(max)') + '|' +
                                                                            isnull(C.cabec.value('(infCFe/dest/CPF)[1]', 'nvarchar(max)'), '') + '|' +
                                                                            (select top 1 tbSATCFe_AssinaturaQRCode from fiscal.tbSATCFe where tbNotaFiscal_id = {0} order by tbSATCFe_DTEmissao desc) DadosQRCode
                                                                    from @xml.nodes('/CFe') as C(cabec)", idNF), stBanco);

                // The query keeps the newest CF-e row by emission date and builds the QR data as
                // key|date and time|total|CPF|signature. Example: key K, date D, time H, total
                // 10.50, no CPF, signature S gives "K|DH|10.50||S"; a missing CPF becomes an empty
                // field.
                if (dtXML.Rows.Count == 0)
                {
                    return null;
                }

                // Files are written to PastaFisica while the report gets URLs under PastaVirtual
                // plus "Upload/", so the two must reach the same folder for the images to load.
                string stPastaFisica = dtDados.Rows[0]["PastaFisica"].ToString();
                string stPastaVirtual = dtDados.Rows[0]["PastaVirtual"].ToString() + "Upload/";
                string stChave = dtXML.Rows[0]["Chave"].ToString();

                // Old images with the same key are deleted first, so files from an earlier render
                // are replaced.
                if (System.IO.File.Exists(stPastaFisica + stChave + "_qr.png")) System.IO.File.Delete(stPastaFisica + stChave + "_qr.png");
                
                //Gera o QR Code
                QRCodeGenerator QRGenerator = new QRCodeGenerator();
                // The QR code uses error correction level Q and 20 pixels per module.
                QRCodeData QRCodeData = QRGenerator.CreateQrCode(dtXML.Rows[0]["DadosQRCode"].ToString(), QRCodeGenerator.ECCLevel.Q);
                QRCoder.QRCode QrCode = new QRCoder.QRCode(QRCodeData);
                Bitmap QRCodeImage = QrCode.GetGraphic(20);
                QRCodeImage.Save(stPastaFisica + stChave + "_qr.png");
                QRCodeImage.Dispose();

                if (System.IO.File.Exists(stPastaFisica + stChave + "_br.png")) System.IO.File.Delete(stPastaFisica + stChave + "_br.png");

                //Gera o codigo de barras
                BarcodeDraw barcodeDraw = new Code128BarcodeDraw(Code128Checksum.Instance);
                // The Code 128 barcode, with its checksum, encodes the key with every "CFe"
                // removed, drawn with a bar height of 70 and a scale of 1.
                barcodeDraw.Draw(stChave.Replace("CFe", ""), 70, 1).Save(stPastaFisica + stChave + "_br.png");

                Microsoft.Reporting.WebForms.ReportViewer viewReport = new Microsoft.Reporting.WebForms.ReportViewer();
                viewReport.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Remote;
                // The report path is fixed, and the server URL comes from the
                // RelatoriosReportServer app setting, which must be set or the Uri line throws.
                viewReport.ServerReport.ReportPath = "/Brisania 5.5/Administrativo/Fiscal/ExtratoSat";
                string stURL = ConfigurationManager.AppSettings["RelatoriosReportServer"];
                viewReport.ServerReport.ReportServerUrl = new Uri(stURL.ToString());
                viewReport.ServerReport.ReportServerCredentials = new ReportServerCredentials();

                List<Microsoft.Reporting.WebForms.ReportParameter> pr = new List<Microsoft.Reporting.WebForms.ReportParameter>();
                // The report connects to its data source with the server, user and password from
                // dtDados, plus the database name and note id.
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("MyServer", dtDados.Rows[0]["Servidor"].ToString()));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("UserName", dtDados.Rows[0]["User"].ToString()));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("PassWord", dtDados.Rows[0]["Senha"].ToString()));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("Banco", stBanco));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("IdNF", idNF.ToString()));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("UrlQRCode", stPastaVirtual + stChave + "_qr.png"));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("UrlBarCode", stPastaVirtual + stChave + "_br.png"));
                viewReport.ServerReport.SetParameters(pr);
                viewReport.ServerReport.GetParameters();

                string encType;
                string extenção;
                string mime;
                Microsoft.Reporting.WebForms.Warning[] Warnings;
                string[] streamids;

                // Rendered as PDF with default device settings; only the bytes are used.
                byte[] bytes = viewReport.ServerReport.Render("PDF", null, out encType, out extenção, out mime, out streamids, out Warnings);

                // The images are deleted only after a successful render; when anything throws they
                // stay in the folder until the next render with the same key.
                System.IO.File.Delete(stPastaFisica + stChave + "_qr.png");
                System.IO.File.Delete(stPastaFisica + stChave + "_br.png");

                return bytes;

            }
            catch (Exception ex)
            {
                // The original exception is not kept; callers get an ArgumentException with no
                // message.
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Renders the cancellation receipt with the same steps as GetExtratoSAT, but with two sets
        /// of images: one from the issuance row (status E) and one from the cancellation row
        /// (status C, root CFeCanc).
        /// </summary>
        public byte[] GetExtratoSATCancelamento(string stBanco, long idNF)
        {
            try
            {
                AcessoBrisania ado = new AcessoBrisania();
                DataTable dtDados = ado.RetornaBancoDTSScripts(stBanco);

                if (dtDados == null)
                {
                    return null;
                }

                //Retorna o XML da emissao para gerar o QR Code e o codigo de barras
                DataTable dtXML = fnBanco.execute(string.Format(@"declare @xml XML
                                                                    select @xml = tbSATCFe_XmlRetorno
                                                                    from fiscal.tbSATCFe
                                                                    where tbNotaFiscal_id = {0} and tbSATCFe_Status = 'E'
                                                                    select  top 1        
                                                                            C.cabec.value('(infCFe/@Id)[1]', 'nvarchar(max)') Chave,
		                                                                    C.cabec.value('(infCFe/@Id)[1]', 'nvarchar(max)') + '|' +
		                                                                    C.cabec.value('(infCFe/ide/dEmi)[1]', 'nvarchar(max)') +
                                                                            C.cabec.value('(infCFe/ide/hEmi)[1]', 'nvarchar(max)') + '|' +
		                                                                    C.cabec.value('(infCFe/total/vCFe)[1]', 'nvarchar(max)') + '|' +
                                                                            isnull(C.cabec.value('(infCFe/dest/CPF)[1]', 'nvarchar(max)'), '') + '|' +
                                                                            (select top 1 tbSATCFe_AssinaturaQRCode from fiscal.tbSATCFe where tbNotaFiscal_id = {0} and tbSATCFe_Status = 'E') DadosQRCode
                                                                    from @xml.nodes('/CFe') as C(cabec)", idNF), stBanco);

                //Retorna o XML do cancelamento para gerar o QR Code e o codigo de barras
                DataTable dtXMLCanc = fnBanco.execute(string.Format(@"declare @xml XML
                                                                                select @xml = tbSATCFe_XmlRetorno
                                                                                from fiscal.tbSATCFe
                                                                                where tbNotaFiscal_id = {0} and tbSATCFe_Status = 'C'
                                                                                select  top 1        
                                                                                        C.cabec.value('(infCFe/@Id)[1]', 'nvarchar(max)') Chave,
                                                                                        C.cabec.value('(infCFe/@Id)[1]', 'nvarchar(max)') + '|' +
                                                                                        C.cabec.value('(infCFe/ide/dEmi)[1]', 'nvarchar(max)') +
                                                                                        C.cabec.value('(infCFe/ide/hEmi)[1]', 'nvarchar(max)') + '|' +
                                                                                        C.cabec.value('(infCFe/total/vCFe)[1]', 'nvarchar(max)') + '|' +
                                                                                        isnull(C.cabec.value('(infCFe/dest/CPF)[1]', 'nvarchar(max)'), '') + '|' +
                                                                                        (select top 1 tbSATCFe_AssinaturaQRCode from fiscal.tbSATCFe where tbNotaFiscal_id = {0} and tbSATCFe_Status = 'C') DadosQRCode
                                                                                from @xml.nodes('/CFeCanc') as C(cabec)", idNF), stBanco);

                // Both rows are required, or null is returned. Neither query orders the rows
                // assigned to @xml, so with several rows of one status, which one is used is not
                // fixed.
                if (dtXML.Rows.Count == 0 || dtXMLCanc.Rows.Count == 0)
                {
                    return null;
                }

                string stPastaFisica = dtDados.Rows[0]["PastaFisica"].ToString();
                string stPastaVirtual = dtDados.Rows[0]["PastaVirtual"].ToString() + "Upload/";
                string stChave = dtXML.Rows[0]["Chave"].ToString();
                // The two keys name separate files, so the issuance and cancellation images can
                // sit in the folder side by side.
                string stChaveCanc = dtXMLCanc.Rows[0]["Chave"].ToString();

                if (System.IO.File.Exists(stPastaFisica + stChave + "_qr.png")) System.IO.File.Delete(stPastaFisica + stChave + "_qr.png");
                if (System.IO.File.Exists(stPastaFisica + stChaveCanc + "_qr.png")) System.IO.File.Delete(stPastaFisica + stChaveCanc + "_qr.png");

                //Gera o QR Code
                QRCodeGenerator QRGenerator = new QRCodeGenerator();

                QRCodeData QRCodeData = QRGenerator.CreateQrCode(dtXML.Rows[0]["DadosQRCode"].ToString(), QRCodeGenerator.ECCLevel.Q);
                QRCoder.QRCode QrCode = new QRCoder.QRCode(QRCodeData);
                Bitmap QRCodeImage = QrCode.GetGraphic(20);
                QRCodeImage.Save(stPastaFisica + stChave + "_qr.png");
                QRCodeImage.Dispose();

                QRCodeData QRCodeDataCanc = QRGenerator.CreateQrCode(dtXMLCanc.Rows[0]["DadosQRCode"].ToString(), QRCodeGenerator.ECCLevel.Q);
                QRCoder.QRCode QrCodeCanc = new QRCoder.QRCode(QRCodeDataCanc);
                Bitmap QRCodeImageCanc= QrCodeCanc.GetGraphic(20);
                QRCodeImageCanc.Save(stPastaFisica + stChaveCanc + "_qr.png");
                QRCodeImageCanc.Dispose();

                if (System.IO.File.Exists(stPastaFisica + stChave + "_br.png")) System.IO.File.Delete(stPastaFisica + stChave + "_br.png");
                if (System.IO.File.Exists(stPastaFisica + stChaveCanc + "_br.png")) System.IO.File.Delete(stPastaFisica + stChaveCanc + "_br.png");

                //Gera o codigo de barras
                BarcodeDraw barcodeDraw = new Code128BarcodeDraw(Code128Checksum.Instance);
                barcodeDraw.Draw(stChave.Replace("CFe", ""), 70, 1).Save(stPastaFisica + stChave + "_br.png");
                barcodeDraw.Draw(stChaveCanc.Replace("CFe", ""), 70, 1).Save(stPastaFisica + stChaveCanc + "_br.png");

                Microsoft.Reporting.WebForms.ReportViewer viewReport = new Microsoft.Reporting.WebForms.ReportViewer();
                viewReport.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Remote;
                viewReport.ServerReport.ReportPath = "/Brisania 5.5/Administrativo/Fiscal/ExtratoSatCancelamento";
                string stURL = ConfigurationManager.AppSettings["RelatoriosReportServer"];
                viewReport.ServerReport.ReportServerUrl = new Uri(stURL.ToString());
                viewReport.ServerReport.ReportServerCredentials = new ReportServerCredentials();

                List<Microsoft.Reporting.WebForms.ReportParameter> pr = new List<Microsoft.Reporting.WebForms.ReportParameter>();
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("MyServer", dtDados.Rows[0]["Servidor"].ToString()));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("UserName", dtDados.Rows[0]["User"].ToString()));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("PassWord", dtDados.Rows[0]["Senha"].ToString()));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("Banco", stBanco));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("IdNF", idNF.ToString()));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("UrlQRCode", stPastaVirtual + stChave + "_qr.png"));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("UrlBarCode", stPastaVirtual + stChave + "_br.png"));
                // The two extra URL parameters carry the cancellation images.
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("UrlQRCodeCancelamento", stPastaVirtual + stChaveCanc + "_qr.png"));
                pr.Add(new Microsoft.Reporting.WebForms.ReportParameter("UrlBarCodeCancelamento", stPastaVirtual + stChaveCanc + "_br.png"));
                viewReport.ServerReport.SetParameters(pr);
                viewReport.ServerReport.GetParameters();

                string encType;
                string extenção;
                string mime;
                Microsoft.Reporting.WebForms.Warning[] Warnings;
                string[] streamids;

                byte[] bytes = viewReport.ServerReport.Render("PDF", null, out encType, out extenção, out mime, out streamids, out Warnings);

                // All four files are deleted after the render; a failure earlier leaves them
                // behind.
                System.IO.File.Delete(stPastaFisica + stChave + "_qr.png");
                System.IO.File.Delete(stPastaFisica + stChave + "_br.png");
                System.IO.File.Delete(stPastaFisica + stChaveCanc + "_qr.png");
                System.IO.File.Delete(stPastaFisica + stChaveCanc + "_br.png");

                return bytes;

            }
            catch (Exception ex)
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Stores the fiscal response id on the VFP-e row matched by note id and NSU. A null id or
        /// NSU is sent as an empty string, so a null NSU only matches rows with an empty NSU.
        /// Failures are rolled back and not reported.
        /// </summary>
        public void AtualizaRespostaFiscal(string stBanco, int idNF, string idPagamento, string idRespostaFiscal)
        {
            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand Command = new SqlCommand())
                    {
                        Command.Connection = Conn;
                        Command.Transaction = Tran;
                        Command.CommandType = CommandType.Text;
                        Command.CommandText = string.Format("update tbNotaFiscalVFPe set tbNotaFiscalVFPe_IdRespostaFiscal = @idRespostaFiscal where tbNotaFiscal_Id = {0} and tbNotaFiscalVFPe_NSU = @idPagamento", idNF);
                        Command.Parameters.AddWithValue("@idRespostaFiscal", (object)idRespostaFiscal ?? string.Empty);
                        Command.Parameters.AddWithValue("@idPagamento", (object)idPagamento ?? string.Empty);
                        Command.ExecuteNonQuery();
                    }

                    Tran.Commit();
                }
                catch (Exception ex)
                {
                    Tran.Rollback();
                }
                finally
                {
                    if (Conn.State == ConnectionState.Open)
                    {
                        Conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a cancellation XML row stamped with the server time; null values become empty
        /// strings, and failures are rolled back without being reported.
        /// </summary>
        public void GravaXmlCancelamento(string stBanco, string stXML, string stIdNota)
        {
            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand Command = new SqlCommand())
                    {
                        Command.Connection = Conn;
                        Command.Transaction = Tran;
                        Command.CommandTimeout = 3600;
                        Command.CommandType = CommandType.Text;
                        Command.CommandText = @"INSERT INTO tbNotaFiscalCancelada (tbNotaFiscal_id, tbNotaFiscalCancelada_XML, tbNotaFiscalCancelada_DataCancelamento)
                                                            VALUES (@idNota, @xml, getdate())";
                        Command.Parameters.AddWithValue("@idNota", (object)stIdNota ?? string.Empty);
                        Command.Parameters.AddWithValue("@xml", (object)stXML ?? string.Empty);
                        Command.ExecuteNonQuery();

                        Tran.Commit();
                    }
                }
                catch
                {
                    Tran.Rollback();
                }
                finally
                {
                    if (Conn.State == ConnectionState.Open)
                    {
                        Conn.Close();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Doubles single quotes so a value fits inside a quoted SQL literal, so d'agua becomes
        /// d''agua; null stays null, which string.Format renders as empty. It only covers values
        /// placed inside quotes.
        /// </summary>
        private static string EscapaSql(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }
    }
}
