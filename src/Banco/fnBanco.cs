/*
 * Static ADO.NET helpers for running SQL Server commands. The execute overloads fill a DataSet and
 * return its first table, either on a caller's connection or on a fresh one built from
 * Conexao.ConnectionString for a named database. When filling fails they return null rather than
 * throwing. Preparar and CreateCommand bind parameters under generated names, and ExecuteIn uses
 * CreateCommand to hand an open reader to a callback. executeComTransacao runs inside a caller's
 * transaction and leaves the connection open, and ExecuteInScope picks between it and a fresh
 * connection.
 */
using Functions.Code;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace wsCaixa.Banco
{
    public class fnBanco
    {

        /// <summary>
        /// Runs on the caller's connection; Fill opens it if it is closed and then returns it to
        /// its earlier state. On any error the connection is closed and null is returned, so
        /// callers must test for null. A statement with no result set leaves the DataSet empty, and
        /// indexing table 0 then throws.
        /// </summary>
        public static DataTable execute(string stQuery, SqlConnection Conn)
        {
            var ds = new DataSet();

            using (var cmd = new SqlCommand(stQuery, Conn))
            {
                cmd.Connection = Conn;
                try
                {
                    using (var da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(ds);
                    }
                }
                catch (Exception)
                {
                    Conn.Close();
                    return null;
                }
            }

            return ds.Tables[0];
        }

        /// <summary>
        /// Takes a timeout in seconds. The connection is disposed when the using block ends,
        /// including on the path that returns null. Open is outside the try, so a failure to
        /// connect throws.
        /// </summary>
        public static DataTable execute(string stQuery, int itTimeout, string stNomeBanco)
        {
            var ds = new DataSet();

            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stNomeBanco)))
            {
                Conn.Open();
                using (var cmd = new SqlCommand(stQuery, Conn))
                {
                    cmd.Connection = Conn;
                    cmd.CommandTimeout = itTimeout;
                    try
                    {
                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(ds);
                        }
                    }
                    catch (Exception)
                    {
                        Conn.Close();
                        return null;
                    }
                }
                Conn.Close();
            }
            return ds.Tables[0];
        }

        public static SqlCommand Preparar(string stQuery, params object[] parameters)
        {
            var intIndex = 0;
            var comando = new SqlCommand(stQuery);
            var tamanho = parameters.Length;

            while (intIndex < tamanho)
            {
                var parameterName = $"@p{intIndex}";
                if(stQuery.Contains(parameterName))
                {
                    comando.Parameters.Add(new SqlParameter(parameterName, parameters[intIndex]));
                }
                intIndex++;
            }
            return comando;
        }

        /// <summary>
        /// There is no catch, so any SQL error reaches the caller, and the using block still
        /// disposes the connection.
        /// </summary>
        public static void update(string stQuery, string stNomeBanco)
        {
            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stNomeBanco)))
            {
                Conn.Open();
                using (var cmd = new SqlCommand(stQuery, Conn))
                {
                    cmd.Connection = Conn;
                    cmd.ExecuteNonQuery();
                }
                Conn.Close();
            }
        }

        /// <summary>
        /// Opens a new connection for each call and uses the default timeout. A fill error returns
        /// null.
        /// </summary>
        public static DataTable execute(string stQuery, string stNomeBanco)
        {
            var ds = new DataSet();

            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stNomeBanco)))
            {
                Conn.Open();
                using (var cmd = new SqlCommand(stQuery, Conn))
                {
                    cmd.Connection = Conn;
                    try
                    {
                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(ds);
                        }
                    }
                    catch (Exception)
                    {
                        Conn.Close();
                        return null;
                    }
                }
                Conn.Close();
            }
            return ds.Tables[0];
        }

        /// <summary>
        /// Joins the caller's transaction with a 180-second timeout and leaves the connection open,
        /// so later commands can run in the same transaction. Errors return null unless throws is
        /// true, in which case they propagate.
        /// </summary>
        public static DataTable executeComTransacao(string stQuery, SqlConnection Conn, SqlTransaction Tran, bool throws = false)
        {
            var ds = new DataSet();

            using (var cmd = new SqlCommand(stQuery, Conn))
            {
                cmd.Connection = Conn;
                cmd.Transaction = Tran;
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 180;

                try
                {
                    using (var da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(ds);
                    }
                }
                catch (Exception ex)
                {
                    if (throws) throw ex;
                    return null;
                }
            }
            return ds.Tables[0];
        }

        /// <summary>
        /// The returned connection is open and belongs to the caller, who must dispose it.
        /// </summary>
        public static SqlConnection OpenConnection(string stNomeBanco)
        {
            var connection = new SqlConnection(Conexao.ConnectionString(stNomeBanco));
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            return connection;
        }

        public static SqlCommand CreateCommand(SqlConnection sqlConnection, SqlTransaction sqlTransaction ,string stQuery, params object[] @params)
        {
            var cmd = new SqlCommand(stQuery, sqlConnection);

            if(sqlTransaction != null)
            {
                cmd.Transaction = sqlTransaction;
            }

            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = 180;
            var indexar = 0;
            foreach (var p in @params)
            {
                if (p is object[] kv && kv.Length == 2)
                {
                    cmd.Parameters.AddWithValue(kv[0].ToString(), kv[1] ?? DBNull.Value);
                    continue;
                }
                cmd.Parameters.AddWithValue($"@p{++indexar}", p ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>
        /// Opens a connection for this one call and disposes it once transform returns.
        /// </summary>
        public static E ExecuteIn<E>(string stDatabase, string stQuery, object[] @params, Func<SqlDataReader, E> transform)
        {
            using (var conn = OpenConnection(stDatabase))
            {
                return ExecuteIn<E>(conn, null, stQuery, @params, transform);
            }
        }

        /// <summary>
        /// transform receives the reader before its first Read. The reader is disposed right after
        /// transform returns, so any deferred reading must be finished inside the callback.
        /// </summary>
        public static E ExecuteIn<E>(SqlConnection con, SqlTransaction tran, string stQuery, object[] @params, Func<SqlDataReader, E> transform)
        {
            var value = default(E);
            using (var cmd = CreateCommand(con, tran, stQuery, @params))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    try
                    {
                        value = transform(reader);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// With a transaction, the query runs on the given connection inside it. Without one,
        /// sqlConnection is not used and a new connection to stBanco is opened. Either way, an
        /// error yields null.
        /// </summary>
        public static DataTable ExecuteInScope(string sql, string stBanco, SqlConnection sqlConnection, SqlTransaction sqlTransaction = null)
        {
            if (sqlTransaction != null)
            {
                return executeComTransacao(sql, sqlConnection, sqlTransaction);
            }
            else
            {
                return execute(sql, stBanco);
            }
        }

        /// <summary>
        /// Tests a raw connection string by opening and closing a connection; an exception from
        /// Open yields false.
        /// </summary>
        public static bool Verificar(string stConexao)
        {
            using (var con = new SqlConnection(stConexao))
            {
                try
                {
                    if (con.State != ConnectionState.Open)
                    {
                        con.Open();
                        con.Close();
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Takes ownership of the reader and disposes it. Properties are matched to column names as
        /// in DataConverter, but values are converted straight to the declared property type,
        /// without the nullable and enum handling done there.
        /// </summary>
        public static List<T> ConvertInto<T>(SqlDataReader reader)
        {
            using (reader)
            {
                var list = new List<T>();
                var columns = Enumerable.Range(0, reader.FieldCount).Select((i) =>
                {
                    var name = reader.GetName(i);
                    return name;
                }).ToArray();
                var fields = typeof(T).GetProperties().Where((field) => columns.Contains(field.Name));
                // Each Read produces one new T, and only its non-DBNull columns are assigned.
                while (reader.Read())
                {
                    var item = Activator.CreateInstance<T>();
                    foreach (var field in fields)
                    {
                        var value = reader[field.Name];
                        if (value != DBNull.Value)
                        {
                            field.SetValue(item, Convert.ChangeType(value, field.PropertyType));
                        }
                    }
                    list.Add(item);
                }
                return list;
            }
        }
    }
}
