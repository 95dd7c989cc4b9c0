// Stand-in for SQL Server used to run the service here (SQL Server can't be had on this machine).
// A TDS 7.4 listener for Mono's System.Data.SqlClient that runs the T-SQL it receives on
// PostgreSQL, one PostgreSQL database per catalog (catalog name lower-cased).
//
// Usage (from the repository root, after stubs/SqlServer/start-postgres.sh):
//   dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll --port 14330
//     --pg "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres"
//     --load PAINEL_ELNELOR=src/App_Data/Sql/PAINEL_ELNELOR.sql,stubs/SqlServer/data/PAINEL_ELNELOR.sql
//     --load EMPRESA_DEMO=src/App_Data/Sql/Empresa.sql,stubs/SqlServer/data/EMPRESA_DEMO.sql
//     --load EMPRESA_TIM=src/App_Data/Sql/Empresa.sql,stubs/SqlServer/data/EMPRESA_TIM.sql
//     [--verbose]
// Each --load drops and re-creates that database, then runs the T-SQL files (batches split on GO
// lines) through the same translation as the client's requests. Prints "listening on
// 127.0.0.1:PORT" once ready.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Npgsql;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 14330; string pg = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres"; bool verbose = false;
            var loads = new List<(string db, string[] files)>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--pg": pg = args[++i]; break;
                    case "--verbose": verbose = true; break;
                    case "--load":
                        var kv = args[++i].Split('=', 2);
                        loads.Add((kv[0], kv[1].Split(',', StringSplitOptions.RemoveEmptyEntries)));
                        break;
                    default: Console.Error.WriteLine("unknown argument: " + args[i]); return 2;
                }
            }
            try
            {
                foreach (var (db, files) in loads) Load(pg, db, files);
            }
            catch (Exception e) { Console.Error.WriteLine("loading failed: " + e.Message); return 1; }
            NpgsqlConnection.ClearAllPools();

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"listening on 127.0.0.1:{port}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                Task.Factory.StartNew(() => new TdsConnection(client, pg, verbose).Run(), TaskCreationOptions.LongRunning);
            }
        }

        static void Load(string pgBase, string db, string[] files)
        {
            string name = db.ToLowerInvariant();
            using (var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(pgBase) { Database = "postgres", Pooling = false }.ToString()))
            {
                admin.Open();
                Run(admin, $"drop database if exists \"{name}\" with (force)");
                Run(admin, $"create database \"{name}\" template template0 encoding 'UTF8' lc_collate 'C' lc_ctype 'C'");
            }
            using var c = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(pgBase) { Database = name, Pooling = false }.ToString());
            c.Open();
            Run(c, $"create collation {Translator.Collation} (provider = icu, locale = 'und-u-ks-level2', deterministic = false)");
            foreach (var f in files)
            {
                foreach (var batch in Regex.Split(File.ReadAllText(f), @"^\s*go\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    Batch b;
                    try { b = Translator.Translate(batch, db); }
                    catch (TranslateException e) { throw new Exception($"{f}: {e.Message}"); }
                    foreach (var st in b.Stmts)
                    {
                        try { Run(c, st.Sql); }
                        catch (PostgresException e) { throw new Exception($"{f}: {e.MessageText}\n  in: {st.Sql}"); }
                    }
                    foreach (var d in b.Drops) Run(c, "drop table if exists " + d);
                }
            }
            Run(c, Translator.ResyncIdentities);
            Console.WriteLine($"loaded {db} from {string.Join(", ", files)}");
        }

        static void Run(NpgsqlConnection c, string sql)
        {
            using var cmd = new NpgsqlCommand(sql, c);
            cmd.ExecuteNonQuery();
        }
    }
}
