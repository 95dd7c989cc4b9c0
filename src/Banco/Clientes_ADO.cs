/*
 * Reads and writes customer rows in tbClientes, and fills address fields from a postal-code table.
 * The two ConsultaCliente overloads run the same lookup and map the first matching row onto a
 * Cliente. One goes through a database name handed to fnBanco.execute, the other through a
 * caller's SqlConnection and SqlTransaction. GravaAlteraDadosClienteCompleto first calls the
 * database-name lookup to choose between insert and update, then runs a parameterized command on
 * the caller's connection and transaction and reports the outcome as a string. BuscaCep queries a
 * separate database through its own connection and copies street, district, city and state onto a
 * new Cliente.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace wsCaixa.Banco
{
    public class Clientes_ADO
    {
        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal built with
        /// string.Format; for example, O'Hara becomes O''Hara. A null input returns null, which
        /// string.Format inserts as an empty string, so the query then compares against ''.
        /// </summary>
        private static string EscapaSql(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Looks a customer up by stCPFCNPJ using the database name stBanco. The result is never
        /// null: when fnBanco.execute returns null or no rows, every property of the returned
        /// Cliente stays at its empty-string default. GravaAlteraDadosClienteCompleto relies on
        /// this to detect a missing customer.
        /// </summary>
        public Cliente ConsultaCliente(string stBanco, string stCPFCNPJ)
        {
            Cliente cliente = new Cliente();
            
            // Every column is wrapped in isnull, so no DBNull reaches the mapping below. A NULL
            // sex becomes 'M', and style 103 turns the birth date into dd/mm/yyyy text such as
            // 05/03/1990. The WHERE strips '-' and '.' from the stored value only, so the argument
            // must already be digits only: a stored 111.222.333-44 matches 11122233344 but not
            // 111.222.333-44.
            string stSQL = string.Format(@"select    isnull(c.tbClientes_CpfCnpj, '') CpfCnpj,
                                                                            isnull(c.tbClientes_Nome, '') nome,
		                                                                    isnull(convert(varchar(10),c.tbClientes_DTNascimento, 103), '') nascimento,
                                                                            isnull(c.tbClientes_Sexo, 'M') sexo,
                                                                            isnull(c.tbClientes_cep, '') cep,
                                                                            isnull(c.tbClientes_Logradouro, '') logradouro,
                                                                            isnull(c.tbClientes_EndNumero, '') numero,
                                                                            isnull(c.tbClientes_EndComplemento, '') complemento,
                                                                            isnull(c.tbClientes_Bairro, '') bairro,
                                                                            isnull(c.tbClientes_Cidade, '') cidade,
                                                                            isnull(c.tbClientes_uf, '') uf,
                                                                            isnull(c.tbClientes_email, '') email,
                                                                            isnull(c.tbClientes_Fone1, '') fone,
                                                                            isnull(c.tbClientes_Celular, '') celular,
                                                                            isnull(c.tbClientes_Contato, '') contato,
                                                                            isnull(c.tbClientes_Observacao, '') obs,
                                                                            isnull(c.tbClientes_RGIE, '') rg
                                                                    from tbclientes c where replace(replace(tbclientes_cpfcnpj,'-', ''), '.', '') = '{0}'", EscapaSql(stCPFCNPJ));
            DataTable dtConsulta = fnBanco.execute(stSQL, stBanco);
            // Only the first row is read; if several stored values reduce to the same digits, the
            // others are ignored.
            if (dtConsulta != null && dtConsulta.Rows.Count > 0)
            {
                cliente.CPFCNPJ = dtConsulta.Rows[0]["CpfCnpj"].ToString();
                cliente.Nome = dtConsulta.Rows[0]["nome"].ToString();
                cliente.Nascimento = dtConsulta.Rows[0]["nascimento"].ToString();
                cliente.Sexo = dtConsulta.Rows[0]["sexo"].ToString();
                cliente.Cep = dtConsulta.Rows[0]["cep"].ToString();
                cliente.Logradouro = dtConsulta.Rows[0]["logradouro"].ToString();
                cliente.Numero = dtConsulta.Rows[0]["numero"].ToString();
                cliente.Complemento = dtConsulta.Rows[0]["complemento"].ToString();
                cliente.Bairro = dtConsulta.Rows[0]["bairro"].ToString();
                cliente.Cidade = dtConsulta.Rows[0]["cidade"].ToString();
                cliente.Uf = dtConsulta.Rows[0]["uf"].ToString();
                cliente.Email = dtConsulta.Rows[0]["email"].ToString();
                cliente.Fone = dtConsulta.Rows[0]["fone"].ToString();
                cliente.Celular = dtConsulta.Rows[0]["celular"].ToString();
                cliente.Contato = dtConsulta.Rows[0]["contato"].ToString();
                cliente.Observacoes = dtConsulta.Rows[0]["obs"].ToString();
                cliente.Rg = dtConsulta.Rows[0]["rg"].ToString();
            }
            return cliente;
        }

        /// <summary>
        /// Same query and mapping as the overload above, but run through
        /// fnBanco.executeComTransacao on the caller's open connection within Tran. The caller
        /// keeps ownership of Conn and Tran.
        /// </summary>
        public Cliente ConsultaCliente(SqlConnection Conn, SqlTransaction Tran, string stCPFCNPJ)
        {
            Cliente cliente = new Cliente();
            string stSQL = string.Format(@"select    isnull(c.tbClientes_CpfCnpj, '') CpfCnpj,
                                                                            isnull(c.tbClientes_Nome, '') nome,
		                                                                    isnull(convert(varchar(10),c.tbClientes_DTNascimento, 103), '') nascimento,
                                                                            isnull(c.tbClientes_Sexo, 'M') sexo,
                                                                            isnull(c.tbClientes_cep, '') cep,
                                                                            isnull(c.tbClientes_Logradouro, '') logradouro,
                                                                            isnull(c.tbClientes_EndNumero, '') numero,
                                                                            isnull(c.tbClientes_EndComplemento, '') complemento,
                                                                            isnull(c.tbClientes_Bairro, '') bairro,
                                                                            isnull(c.tbClientes_Cidade, '') cidade,
                                                                            isnull(c.tbClientes_uf, '') uf,
                                                                            isnull(c.tbClientes_email, '') email,
                                                                            isnull(c.tbClientes_Fone1, '') fone,
                                                                            isnull(c.tbClientes_Celular, '') celular,
                                                                            isnull(c.tbClientes_Contato, '') contato,
                                                                            isnull(c.tbClientes_Observacao, '') obs,
                                                                            isnull(c.tbClientes_RGIE, '') rg
                                                                    from tbclientes c where replace(replace(tbclientes_cpfcnpj,'-', ''), '.', '') = '{0}'", EscapaSql(stCPFCNPJ));
            DataTable dtConsulta = fnBanco.executeComTransacao(stSQL, Conn, Tran, false);
            if (dtConsulta != null && dtConsulta.Rows.Count > 0)
            {
                cliente.CPFCNPJ = dtConsulta.Rows[0]["CpfCnpj"].ToString();
                cliente.Nome = dtConsulta.Rows[0]["nome"].ToString();
                cliente.Nascimento = dtConsulta.Rows[0]["nascimento"].ToString();
                cliente.Sexo = dtConsulta.Rows[0]["sexo"].ToString();
                cliente.Cep = dtConsulta.Rows[0]["cep"].ToString();
                cliente.Logradouro = dtConsulta.Rows[0]["logradouro"].ToString();
                cliente.Numero = dtConsulta.Rows[0]["numero"].ToString();
                cliente.Complemento = dtConsulta.Rows[0]["complemento"].ToString();
                cliente.Bairro = dtConsulta.Rows[0]["bairro"].ToString();
                cliente.Cidade = dtConsulta.Rows[0]["cidade"].ToString();
                cliente.Uf = dtConsulta.Rows[0]["uf"].ToString();
                cliente.Email = dtConsulta.Rows[0]["email"].ToString();
                cliente.Fone = dtConsulta.Rows[0]["fone"].ToString();
                cliente.Celular = dtConsulta.Rows[0]["celular"].ToString();
                cliente.Contato = dtConsulta.Rows[0]["contato"].ToString();
                cliente.Observacoes = dtConsulta.Rows[0]["obs"].ToString();
                cliente.Rg = dtConsulta.Rows[0]["rg"].ToString();
            }
            return cliente;
        }

        /// <summary>
        /// Inserts the customer when no row matches cliente.CPFCNPJ and updates it otherwise, on
        /// the caller's connection and transaction, which this method neither commits nor rolls
        /// back. Returns an empty string on success and a fixed message when the command throws, so
        /// the caller must check the returned string to learn whether the write happened.
        /// </summary>
        public string GravaAlteraDadosClienteCompleto(SqlConnection Conn, SqlTransaction Tran, string stBanco, Cliente cliente)
        {
            string stRetorno = string.Empty;
            string stSQL = string.Empty;
            Cliente clienteConsulta = new Cliente();
            // The existence check uses the stBanco overload rather than Conn and Tran, and it sits
            // outside the try. A null cliente or a failing lookup therefore throws to the caller
            // instead of producing the message. Because the lookup strips punctuation only from
            // stored values, cliente.CPFCNPJ must be digits only for an existing customer to be
            // found.
            clienteConsulta = ConsultaCliente(stBanco, cliente.CPFCNPJ);
            // An empty CPFCNPJ means no row matched, because ConsultaCliente leaves the default
            // empty string when nothing is found.
            if (clienteConsulta.CPFCNPJ.Equals(string.Empty))
            {
                // Both statements use the same parameter names, so the single parameter list below
                // serves either branch. The insert also writes tbClientes_CPFCNPJ, while the
                // update uses it only as the key.
                stSQL = @"insert tbClientes (tbClientes_CPFCNPJ, tbClientes_Nome, tbClientes_cep,
                                                                 tbClientes_Logradouro, tbClientes_EndNumero, tbClientes_EndComplemento,
                                                                 tbClientes_Bairro, tbClientes_Cidade, tbClientes_UF, tbClientes_email,
                                                                 tbClientes_Fone1, tbClientes_FoneComercial, tbClientes_Celular,tbClientes_Contato, tbClientes_RGIE,
                                                                 tbClientes_Sexo, tbClientes_DTNascimento, tbClientes_EstadoCivil,
                                                                 tbClientes_ExpData, tbClientes_ExpEstado, tbClientes_ExpOrgao)
                                                           values (@tbClientes_CPFCNPJ, @tbClientes_Nome, @tbClientes_cep,
                                                                 @tbClientes_Logradouro, @tbClientes_EndNumero, @tbClientes_EndComplemento,
                                                                 @tbClientes_Bairro, @tbClientes_Cidade, @tbClientes_UF, @tbClientes_email,
                                                                 @tbClientes_Fone1, @tbClientes_FoneComercial, @tbClientes_Celular,@tbClientes_Contato,
                                                                 @tbClientes_RGIE, @tbClientes_Sexo, @tbClientes_DTNascimento, @tbClientes_EstadoCivil,
                                                                 @tbClientes_ExpData, @tbClientes_ExpEstado, @tbClientes_ExpOrgao)";
            }
            else
            {
                // The key comparison here uses the raw stored value, without the '-' and '.'
                // stripping the lookup applies. A row is updated only when its stored CPFCNPJ text
                // equals cliente.CPFCNPJ exactly.
                stSQL = @"update tbClientes set                                                                                                                                        
                                                                    tbClientes_Nome = @tbClientes_Nome,
                                                                    tbClientes_cep = @tbClientes_cep,
                                                                    tbClientes_Logradouro = @tbClientes_Logradouro,
                                                                    tbClientes_EndNumero = @tbClientes_EndNumero,
                                                                    tbClientes_EndComplemento = @tbClientes_EndComplemento,
                                                                    tbClientes_Bairro = @tbClientes_Bairro,
                                                                    tbClientes_Cidade = @tbClientes_Cidade,
                                                                    tbClientes_uf = @tbClientes_uf,
                                                                    tbClientes_email = @tbClientes_email,
                                                                    tbClientes_Fone1 = @tbClientes_Fone1,
                                                                    tbClientes_FoneComercial = @tbClientes_FoneComercial,
                                                                    tbClientes_Celular = @tbClientes_Celular,
                                                                    tbClientes_Contato = @tbClientes_Contato,
                                                                    tbClientes_RGIE = @tbClientes_RGIE,
                                                                    tbClientes_Sexo = @tbClientes_Sexo,
                                                                    tbClientes_DTNascimento = @tbClientes_DTNascimento,
                                                                    tbClientes_EstadoCivil = @tbClientes_EstadoCivil,
                                                                    tbClientes_ExpData = @tbClientes_ExpData,
                                                                    tbClientes_ExpEstado = @tbClientes_ExpEstado,
                                                                    tbClientes_ExpOrgao = @tbClientes_ExpOrgao
                                                            where tbClientes_CPFCNPJ = @tbClientes_CPFCNPJ";
            }
            try
            {
                // The using block disposes only the command; Conn and Tran stay open for the
                // caller's later steps.
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = Conn;
                    cmd.Transaction = Tran;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = stSQL;
                    cmd.Parameters.AddWithValue("@tbClientes_CPFCNPJ", cliente.CPFCNPJ);
                    cmd.Parameters.AddWithValue("@tbClientes_Nome", cliente.Nome);
                    cmd.Parameters.AddWithValue("@tbClientes_cep", cliente.Cep);
                    cmd.Parameters.AddWithValue("@tbClientes_Logradouro", cliente.Logradouro);
                    cmd.Parameters.AddWithValue("@tbClientes_EndNumero", cliente.Numero);
                    cmd.Parameters.AddWithValue("@tbClientes_EndComplemento", cliente.Complemento);
                    cmd.Parameters.AddWithValue("@tbClientes_Bairro", cliente.Bairro);
                    cmd.Parameters.AddWithValue("@tbClientes_Cidade", cliente.Cidade);
                    cmd.Parameters.AddWithValue("@tbClientes_UF", cliente.Uf);
                    cmd.Parameters.AddWithValue("@tbClientes_email", cliente.Email);
                    cmd.Parameters.AddWithValue("@tbClientes_Fone1", cliente.Fone);
                    // The commercial phone and the RG/IE column are always written as empty
                    // strings, whatever the Cliente holds. So cliente.Rg, which ConsultaCliente
                    // reads back as rg, is not saved by this method.
                    cmd.Parameters.AddWithValue("@tbClientes_FoneComercial", "");
                    cmd.Parameters.AddWithValue("@tbClientes_Celular", cliente.Celular);
                    cmd.Parameters.AddWithValue("@tbClientes_Contato", cliente.Contato);
                    cmd.Parameters.AddWithValue("@tbClientes_RGIE", "");
                    cmd.Parameters.AddWithValue("@tbClientes_Sexo", cliente.Sexo);
                    cmd.Parameters.AddWithValue("@tbClientes_DTNascimento", cliente.Nascimento);
                    // The Exp* columns and EstadoCivil have no Cliente property. They are set to
                    // NULL or empty on both insert and update, replacing any stored values when
                    // updating.
                    cmd.Parameters.AddWithValue("@tbClientes_ExpData", DBNull.Value);
                    cmd.Parameters.AddWithValue("@tbClientes_ExpEstado", string.Empty);
                    cmd.Parameters.AddWithValue("@tbClientes_ExpOrgao", string.Empty);
                    cmd.Parameters.AddWithValue("@tbClientes_EstadoCivil", string.Empty);
                    cmd.ExecuteNonQuery();
                    return string.Empty;
                }
            }
            catch
            {
                // Any exception from building or running the command ends up here; its details are
                // dropped and only this fixed text reaches the caller.
                return "Não foi inserir/alterar os dados do cliente informado. Erro no método Clientes_ADO.GravaAlteraDadosClienteCompleto. Acione a equipe de Suporte!";
            }
        }

        /// <summary>
        /// Fills a new Cliente with street, district, city and state for a postal code; only Cep
        /// and those four fields are set, and the rest stay empty. Unlike the other methods, it
        /// takes no database name or connection and reads through its own fixed connection string.
        /// </summary>
        public Cliente BuscaCep(string stCEP)
        {
            Cliente cliente = new Cliente();
            string stSQL = @"select c.cep_logradouro LOGRADOURO,c.cep_cidade CIDADE,c.cep_bairro BAIRRO,c.cep_uf UF from TB_CEP c where c.cep_cep = @cep";

            DataSet ds = new DataSet();
            // SqlDataAdapter opens and closes the connection itself during Fill, and the using
            // block disposes the adapter afterwards.
            using (SqlDataAdapter dAdapter = new SqlDataAdapter(stSQL, "Data Source=192.168.11.29;Initial Catalog=CEP;Persist Security Info=True;User ID=usuario_web;Password=SENHA_PLACEHOLDER;Pooling=True;Max Pool Size=50;Min Pool Size=5;Connection lifetime=300"))
            {
                // Spaces, hyphens and dots are removed before comparing, so 01310-100 and
                // 01.310-100 both search for 01310100. A null stCEP throws here.
                dAdapter.SelectCommand.Parameters.AddWithValue("@cep", stCEP.Replace(" ", "").Replace("-", "").Replace(".", ""));
                dAdapter.Fill(ds);
            }
            // Fill creates the result table even when no row matches, so Tables[0] exists and an
            // unknown code simply skips the block below.
            DataTable dtConsulta = ds.Tables[0];
            if (dtConsulta.Rows.Count > 0)
            {
                // Cep keeps the caller's original text, punctuation included, not the stripped
                // value used in the query.
                cliente.Cep = stCEP;
                cliente.Logradouro = dtConsulta.Rows[0]["LOGRADOURO"].ToString();
                cliente.Bairro = dtConsulta.Rows[0]["BAIRRO"].ToString();
                cliente.Cidade = dtConsulta.Rows[0]["CIDADE"].ToString();
                cliente.Uf = dtConsulta.Rows[0]["UF"].ToString();
            }

            return cliente;
        }
    }
}
