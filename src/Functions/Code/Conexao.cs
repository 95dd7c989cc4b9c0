/*
 * Resolves per-database and per-host settings from a configuration loaded once from
 * Configurador.xml in the web application root. ConfigurationInstance deserializes that file on
 * first use and caches it in a static field. Each lookup then scans its Items, matching NomeBanco
 * against a database name or Dominio against the host of the current HTTP request. Lookups return
 * connection strings, the whole item or single fields, with empty or default values when nothing
 * matches. HttpContext.Current is needed to load the file and on every call of the host-based
 * properties.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;


namespace Functions.Code
{    
    public  class Conexao
    {
        /// <summary>
        /// Public and writable, so other code can set or replace the cached configuration; the
        /// getter loads the file only while this is null.
        /// </summary>
        public static Configuration _ConfigurationInstance;

        static Object _locker = new Object();
        public static object lockRead = new object();

        /// <summary>
        /// Same as FindConnectionDatabase, so it returns null when no item has that NomeBanco.
        /// </summary>
        public static string ConnectionString(string stBanco)
        {
            return FindConnectionDatabase(stBanco);
        }


        /// <summary>
        /// Configuração dinamica da string de conexão
        /// </summary>
        /// <param name="ipServer"></param>
        /// <param name="banco"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string GetConnectionFromDataBase(string ipServer, string banco, string user, string password)
        {
            // Builds the string from the arguments alone, without reading the configuration. Pool
            // size is fixed at 50 max and 5 min, and connection lifetime at 300 seconds.
            return string.Format("Data Source={0};Initial Catalog={1};Persist Security Info=True;User ID={2};Password={3};Language=brazilian;Pooling=True;Max Pool Size=50;Min Pool Size=5;Connection lifetime=300",
                                                        ipServer,
                                                        banco,
                                                        user,
                                                        password);
        }

        /// <summary>
        /// Metado que  procura por uma configuração de banco no Configurador.xml
        /// </summary>
        /// <param name="stDatabase"></param>
        /// <returns></returns>
        public static string FindConnectionDatabase(string stDatabase)
        {
            // Only the first item whose NomeBanco equals stDatabase (case-sensitive) is used. Max
            // Pool Size comes from that item's MaxPool, while the other settings match
            // GetConnectionFromDataBase. No match gives null.
            var connectionString = (from item in ConfigurationInstance.Items
                                    where item.NomeBanco == stDatabase
                                    select "Data Source=" + item.BancoDados + ";Initial Catalog=" + item.NomeBanco + ";Persist Security Info=True;User ID=" + item.UsuarioBanco + ";Password=" + item.SenhaBanco + ";Language=brazilian;Pooling=True;Max Pool Size=" + item.MaxPool + ";Min Pool Size=5;Connection lifetime=300").FirstOrDefault();

            return connectionString;
        }

        /// <summary>
        /// Metado que  procura por uma configuração de banco no Configurador.xml
        /// </summary>
        /// <param name="stDatabase"></param>
        /// <returns></returns>
        public static ConfigurationItem FindConnection(string stDatabase)
        {
            // Returns null when no item matches.
            return (from item in ConfigurationInstance.Items
                    where item.NomeBanco == stDatabase
                    select item).FirstOrDefault();
        }

        public static Configuration ConfigurationInstance
        {
            get
            {
                // The lock ensures that concurrent first calls load the file only once.
                lock (lockRead)
                {
                    if (_ConfigurationInstance == null)
                    {
                        _ConfigurationInstance = Configuration.Deserialize(
                            File.ReadAllText(
                                HttpContext.Current.Server.MapPath("~/Configurador.xml")
                            )
                        );
                    }
                }

                return _ConfigurationInstance;
            }
        }


        public static string Dominio
        {
            get
            {
                lock (_locker)
                {
                    int idx = 0;
                    // If no item's Dominio equals the request host, idx ends at Items.Count and
                    // the indexing below throws, which the catch turns into an empty string.
                    for (idx = 0; idx < ConfigurationInstance.Items.Count; idx++) { if (ConfigurationInstance.Items[idx].Dominio == System.Web.HttpContext.Current.Request.Url.DnsSafeHost) { break; } }
                    try
                    {

                        return ConfigurationInstance.Items[idx].Dominio.ToString().ToUpper();
                    }
                    catch { return ""; }
                }
            }
        }

        public static string TemaOperadora
        {
            get
            {
                lock (_locker)
                {
                    int idx = 0;
                    for (idx = 0; idx < ConfigurationInstance.Items.Count; idx++) { if (ConfigurationInstance.Items[idx].Dominio == System.Web.HttpContext.Current.Request.Url.DnsSafeHost) { break; } }
                    try
                    {
                        // Example: an Operadora of "army" uppercases to "ARMY" and returns "army".
                        // Unlisted values, a null Operadora or no host match give an empty string.
                        switch (ConfigurationInstance.Items[idx].Operadora.ToString().ToUpper())
                        {
                            case "TIM": return "blue";
                            case "CLARO": return "red";
                            case "NEXTEL": return "orange";
                            case "VIVO": return "purple";
                            case "AZULCLARO": return "azulclaro";
                            case "PINK": return "pink";
                            case "ARMY": return "army";
                            case "OI": return "lilas";
                            default: return string.Empty;
                        }
                    }
                    catch { return string.Empty; }
                }
            }
        }

        public static string PastaCliente(string stBanco)
        {
            lock (_locker)
            {
                int idx = 0;
                // Same search by database name: no match leaves idx at Items.Count, so the catch
                // returns the default folder path.
                for (idx = 0; idx < ConfigurationInstance.Items.Count; idx++) { if (ConfigurationInstance.Items[idx].NomeBanco == stBanco) { break; } }
                try
                {
                    // The stored folder is returned uppercased; the fallback below is not.
                    return ConfigurationInstance.Items[idx].PastaCliente.ToString().ToUpper();
                }
                catch { return "~/PastaCliente/Padrao"; }
            }
        }

        public static string Host(string stBanco)
        {
            lock (_locker)
            {
                int idx = 0;
                // No match or a null field gives an empty string here and in User and Pass.
                for (idx = 0; idx < ConfigurationInstance.Items.Count; idx++) { if (ConfigurationInstance.Items[idx].NomeBanco == stBanco) { break; } }
                try
                {
                    return ConfigurationInstance.Items[idx].BancoDados.ToString();
                }
                catch { return ""; }
            }
        }

        public static string User(string stBanco)
        {
            lock (_locker)
            {
                int idx = 0;
                for (idx = 0; idx < ConfigurationInstance.Items.Count; idx++) { if (ConfigurationInstance.Items[idx].NomeBanco == stBanco) { break; } }
                try
                {
                    return ConfigurationInstance.Items[idx].UsuarioBanco.ToString();
                }
                catch { return ""; }
            }
        }

        public static string Pass(string stBanco)
        {
            lock (_locker)
            {
                int idx = 0;
                for (idx = 0; idx < ConfigurationInstance.Items.Count; idx++) { if (ConfigurationInstance.Items[idx].NomeBanco == stBanco) { break; } }
                try
                {
                    return ConfigurationInstance.Items[idx].SenhaBanco.ToString();
                }
                catch { return ""; }
            }
        }

        public static string DominioAntigo
        {
            get
            {
                lock (_locker)
                {
                    int idx = 0;
                    // Matched by request host as in Dominio; no match or a null value gives an
                    // empty string.
                    for (idx = 0; idx < ConfigurationInstance.Items.Count; idx++) { if (ConfigurationInstance.Items[idx].Dominio == System.Web.HttpContext.Current.Request.Url.DnsSafeHost) { break; } }
                    try
                    {
                        return ConfigurationInstance.Items[idx].DominioAntigo.ToString().ToUpper();
                    }
                    catch { return ""; }
                }
            }
        }
    }
}
