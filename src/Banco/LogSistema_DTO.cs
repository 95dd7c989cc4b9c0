/*
 * Carries one audit record, the old and new JSON of a changed row plus who changed it and when. It
 * writes that record to LogProjetos.LogSistema in the database named by ST_BANCO_PAINEL. The
 * constructor resolves the database name to an id through GetDataBaseId, so building the object
 * already runs a query. GravaLog then inserts the record on its own connection and transaction.
 * The remaining instance method ignores the record and lists databases with server credentials
 * through the ConnectionStringScripts connection string.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using Functions.Code;

namespace wsCaixa.Banco
{
    public class LogSistema_DTO
    {
        /// <summary>
        /// Name handed to Conexao.ConnectionString and fnBanco.execute to reach the database
        /// holding tbDataBases and the log table.
        /// </summary>
        public const string ST_BANCO_PAINEL = "PAINEL_ELNELOR";

        public long Database_id { get; set; }
        public string DataBaseName { get; set; }
        public DateTime DataHoraRegistro { get; set; }
        public long UsuarioId { get; set; }
        public string NomeUsuario { get; set; }
        public string TabelaRegistro { get; set; }
        public long RegistroId { get; set; }
        public string JSONDadosAntigo { get; set; }
        public string JSONDadosNovo { get; set; }

        public LogSistema_DTO(string databaseName, DateTime dataHoraRegistro, long usuarioId, string nomeUsuario, string tabelaRegistro, long registroId, string jsonDadosAntigo, string jsonDadosNovo)
        {
            // An unknown name leaves Database_id at 0 instead of failing construction.
            Database_id = GetDataBaseId(databaseName);
            DataBaseName = databaseName;
            DataHoraRegistro = dataHoraRegistro;
            UsuarioId = usuarioId;
            NomeUsuario = nomeUsuario;
            TabelaRegistro = tabelaRegistro;
            RegistroId = registroId;
            JSONDadosAntigo = jsonDadosAntigo;
            JSONDadosNovo = jsonDadosNovo;
        }

        public void GravaLog()
        {
            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(ST_BANCO_PAINEL)))
            {
                Conn.Open();

                using (SqlTransaction Tran = Conn.BeginTransaction())
                {
                    // set dateformat dmy runs in the same batch, just before the insert. The
                    // values are bound as typed parameters.
                    string query = @"
                        set dateformat dmy
                        INSERT INTO [LogProjetos].LogSistema(
                            Database_id, DataHoraRegistro, UsuarioId, NomeUsuario, TabelaRegistro, RegistroId, 
                            JSONDadosAntigo, JSONDadosNovo) 
                        VALUES(
                            @Database_id, @DataHoraRegistro, @UsuarioId, @NomeUsuario, @TabelaRegistro, @RegistroId, 
                            @JSONDadosAntigo, @JSONDadosNovo)";

                    try
                    {
                        using (SqlCommand Cmd = new SqlCommand())
                        {
                            Cmd.Connection = Conn;
                            Cmd.Transaction = Tran;
                            Cmd.CommandType = CommandType.Text;
                            Cmd.CommandText = query;
                            Cmd.Parameters.AddWithValue("@Database_id", Database_id);
                            Cmd.Parameters.AddWithValue("@DataHoraRegistro", DataHoraRegistro);
                            Cmd.Parameters.AddWithValue("@UsuarioId", UsuarioId);
                            Cmd.Parameters.AddWithValue("@NomeUsuario", NomeUsuario);
                            Cmd.Parameters.AddWithValue("@TabelaRegistro", TabelaRegistro);
                            Cmd.Parameters.AddWithValue("@RegistroId", RegistroId);
                            // Null JSON is sent as an empty string, because AddWithValue with a
                            // null value leaves the parameter unsent and the command fails.
                            Cmd.Parameters.AddWithValue("@JSONDadosAntigo", (JSONDadosAntigo != null) ? JSONDadosAntigo : string.Empty);
                            Cmd.Parameters.AddWithValue("@JSONDadosNovo", (JSONDadosNovo != null) ? JSONDadosNovo : string.Empty);
                            Cmd.ExecuteNonQuery();
                        }
                        // Commit only after the insert ran. Any exception goes to the rollback and
                        // is not rethrown, so the caller cannot tell a written log from a lost
                        // one.
                        Tran.Commit();
                    }
                    catch (Exception)
                    {
                        Tran.Rollback();
                    }
                }
            }
        }

        public static long GetDataBaseId(string stDataBaseName)
        {
            // Quotes are doubled so the name fits inside the SQL literal: a'b becomes a''b.
            string stNomeSql = stDataBaseName?.Replace("'", "''");
            DataTable dt = fnBanco.execute($@"
                    SELECT d.Id [id] 
                    FROM [dbo].[tbDataBases] d 
                    WHERE d.[DatabaseName] = '{stNomeSql}'", LogSistema_DTO.ST_BANCO_PAINEL);
            // Only the first matching row is used. With none, or with a null table, the id is 0.
            if (dt != null && dt.Rows.Count > 0)
                return long.Parse(dt.Rows[0]["id"].ToString());

            return 0;
        }

        public DataTable RetornaConnectionStringBrisaNia()
        {
            DataSet objds = new DataSet();
            // The insert into the table variable yields no result set, so the final select is the
            // only table filled. The server column is a constant, not read from tbServidores. The
            // CI_AI collation matches names regardless of case and accents.
            using (SqlDataAdapter objda = new SqlDataAdapter(@"declare @Retorno table (DataBaseName varchar(500), Servidor varchar(50), [User] varchar(50), Senha varchar(50))
                               insert into @Retorno (DataBaseName, Servidor, [User], Senha)
                               select 
	                               db.DatabaseName,'192.168.11.29',s.tbServidores_User,s.tbServidores_Pass
                               from sys.databases d
                               join tbDataBases db on db.DatabaseName COLLATE SQL_Latin1_General_CP1_CI_AI = d.name
                               join tbServidores s on s.tbServidores_Id = db.tbServidores_Id
                               where d.state_desc='ONLINE'
                                  and d.name like 'DTS39_TIM%'
                                  and db.Ativo = 1
                               order by d.name

                               select * from @Retorno", ConfigurationManager.ConnectionStrings["ConnectionStringScripts"].ConnectionString.ToString()))
            {
                objda.Fill(objds);
            }
            // Returns null unless exactly one table with at least one row came back.
            if (objds.Tables.Count == 1 && objds.Tables[0].Rows.Count >= 1)
                return objds.Tables[0];
            else
                return null;
        }
    }
}
