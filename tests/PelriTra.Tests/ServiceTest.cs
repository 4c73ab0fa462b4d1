/*
 * Shared test fixture for the PelriTra service. Service exposes the protected lifecycle handlers,
 * and ServiceTest resets the log, the event files and config.ini before each test. Its helpers
 * write and reread the platform's JSON data file, read private static timers by reflection, and
 * run SQL against the MySQL or SQL Server database named in environment variables. All tests share
 * one xUnit collection, so they run one at a time against the service's static state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using MySql.Data.MySqlClient;
using Xunit;
using zalvoto_tools;

namespace PelriTra.Tests
{
    //PelriTra as the service control manager drives it
    public class Service : global::PelriTra.PelriTra
    {
        /// <summary>
        /// Public wrappers let tests call OnStart, OnPause, OnContinue and OnStop directly; start
        /// gets an empty argument list.
        /// </summary>
        public void Start() { OnStart(new string[0]); }
        public void Pause() { OnPause(); }
        public void Continue() { OnContinue(); }
        public void StopService() { OnStop(); }
    }

    //Each test writes config.ini beside the program and the platform stand-in's data (run.sh starts the stand-ins,
    //MariaDB and Redis and names them in PLATFORM_DATA, MYSQL_DB, MSSQL_DB, REDIS_SERVER, MONO_EVENTLOG_TYPE)
    [Collection("one service")]
    public abstract class ServiceTest : IDisposable
    {
        protected static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string PlatformData = Environment.GetEnvironmentVariable("PLATFORM_DATA");
        /// <summary>
        /// The variable holds "local:" followed by the event-log folder; if it is unset, Substring
        /// on null throws in the type initializer and every test fails.
        /// </summary>
        static readonly string EventDir = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        protected readonly Service service = new Service();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with no log file, no
        /// event files and a config of posttype POST, useTimer 0 and appkey K1.
        /// </summary>
        protected ServiceTest()
        {
            File.Delete(Path.Combine(Dir, "logs.txt"));
            if (Directory.Exists(EventDir))
                Directory.Delete(EventDir, true);
            Ini("POST", "0");
        }

        public void Dispose()
        {
            // A null t_main, as after StopService, means there is nothing left to stop.
            if (Timer("t_main") != null)
                service.StopService();
        }

        /// <summary>
        /// synchronous is appended raw after the appkey line, so callers pass whole "key=value\n"
        /// lines.
        /// </summary>
        protected static void Ini(string posttype, string useTimer, string appkey = "K1", string synchronous = "")
        {
            File.WriteAllText(Path.Combine(Dir, "config.ini"), "[system]\nposttype=" + posttype + "\nuseTimer=" + useTimer
                + "\nuseRedis=1\nwriteLogs=1\nredisServer=" + Environment.GetEnvironmentVariable("REDIS_SERVER")
                + "\n[synchronous]\nappkey=" + appkey + "\n" + synchronous);
        }

        protected static string CurrentSystem()
        {
            // The null default lets a test tell a missing key from an empty value.
            return IniFiles.ReadString("system", "current_system", null);
        }

        protected static string Log()
        {
            string file = Path.Combine(Dir, "logs.txt");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        protected static string Events()
        {
            return Directory.Exists(EventDir) ? string.Join("\n", Directory.GetFiles(EventDir, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";
        }

        protected static System.Timers.Timer Timer(string name)
        {
            // Reads a private static field of PelriTra by name; a misspelled name gives a null
            // FieldInfo and then a NullReferenceException.
            return (System.Timers.Timer)typeof(global::PelriTra.PelriTra).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        protected static void WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms for up to seconds × 10 checks, so a value of 10 means about 10 s.
            // It returns silently on timeout, and the caller's assertions report the failure.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
        }

        //a company of the platform, with its parameters as name, value pairs
        protected static Dictionary<string, object> Company(params string[] parameters)
        {
            // Arguments alternate name and value, and an odd count throws IndexOutOfRangeException
            // on the last pair; appkey K1 matches Ini's default.
            var list = new List<object>();
            for (int i = 0; i < parameters.Length; i += 2)
                list.Add(new Dictionary<string, object> { { "transname", parameters[i] }, { "transvalue", parameters[i + 1] } });
            return new Dictionary<string, object> { { "appkey", "K1" }, { "companyid", "C1" }, { "companyname", "测试公司" }, { "parameters", list } };
        }

        //the local database's parameters, then the others
        protected static string[] Db(string db, params string[] parameters)
        {
            return new[] { "localdb", db == "mysql" ? Environment.GetEnvironmentVariable("MYSQL_DB") : Environment.GetEnvironmentVariable("MSSQL_DB"),
                "localdbtype", db }.Concat(parameters).ToArray();
        }

        protected static void Platform(Dictionary<string, object> company, Dictionary<string, string> files = null)
        {
            // Replaces the data file with this single company and a map from file path to Base64
            // content for downloadable files.
            File.WriteAllText(PlatformData, Json.Serialize(new Dictionary<string, object> { { "companies", new[] { company } }, { "files", files ?? new Dictionary<string, string>() } }));
        }

        protected static Dictionary<string, object> PlatformCompany()
        {
            var data = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(PlatformData));
            // Rereads the file to see the marks written back by the service's calls, such as
            // "accepted".
            return (Dictionary<string, object>)((object[])data["companies"])[0];
        }

        //values of one column of the platform's rows that carry the given mark ("accepted" or "delivered")
        protected static string[] Marked(object rows, string mark, string column)
        {
            // rows is the deserialized object[] of row dictionaries; Where keeps every row that
            // has the mark key at all, whatever its value.
            return ((object[])rows).Cast<Dictionary<string, object>>().Where(r => r.ContainsKey(mark)).Select(r => r[column].ToString()).ToArray();
        }

        protected void Start()
        {
            service.Start();
        }

        //the local database: "mysql" (MariaDB) or "mssql" (the SQL Server stand-in)
        protected static IDbConnection Connect(string db)
        {
            IDbConnection conn = db == "mysql" ? (IDbConnection)new MySqlConnection(Environment.GetEnvironmentVariable("MYSQL_DB"))
                : new SqlConnection(Environment.GetEnvironmentVariable("MSSQL_DB"));
            conn.Open();
            return conn;
        }

        protected static void Execute(string db, params string[] statements)
        {
            // One connection runs the statements in order; the first failing statement throws and
            // the rest are skipped.
            using (IDbConnection conn = Connect(db))
                foreach (string statement in statements)
                {
                    IDbCommand cmd = conn.CreateCommand();
                    cmd.CommandText = statement;
                    cmd.ExecuteNonQuery();
                }
        }

        //rows as their values joined by '|'
        protected static List<string> Query(string db, string sql)
        {
            var rows = new List<string>();
            using (IDbConnection conn = Connect(db))
            {
                IDbCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // A NULL column reads as DBNull, whose text is empty, so a row (A1, NULL) becomes
                // "A1|".
                using (IDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
            }
            return rows;
        }

        //the tables (and, on MySQL, the procedures) the sync tests write into
        protected static void Schema(string db)
        {
            string[] tables = { "jobs", "waits", "engineers", "proc_new", "proc_oa_leave", "proc_oa_trip",
                "proc_exec_app_message_feedback_add", "proc_exec_app_message_reply_add", "proc_exec_files_add" };
            // Dropping the tables first makes each test start from empty tables, and engineers
            // gets three code-to-name rows for the mapping tests.
            Execute(db, tables.Select(t => "drop table if exists " + t).ToArray());
            Execute(db, "create table jobs(record_number varchar(50), engineerid varchar(200), memo varchar(200), state varchar(20))",
                "create table waits(record_number varchar(50), engineerid varchar(200))",
                "create table engineers(code varchar(20), name varchar(50))",
                "insert into engineers values('ae1', '王五')",
                "insert into engineers values('e1', '张三')",
                "insert into engineers values('e2', '李四')");
            // mssql gets only the three shared tables; the proc_ tables and the procedures are
            // created on MySQL only.
            if (db != "mysql")
                return;
            // Each procedure stores its inputs and returns the id through returnparm, and the sync
            // tests expect that returned id to be marked accepted.
            Execute(db, "create table proc_new(id varchar(50), title varchar(200))",
                "create table proc_oa_leave(id varchar(50), person varchar(50))",
                "create table proc_oa_trip(id varchar(50), city varchar(50))",
                "drop procedure if exists proc_new", "drop procedure if exists proc_oa_leave", "drop procedure if exists proc_oa_trip",
                "create procedure proc_new(in id varchar(50), in title varchar(200), out returnparm varchar(2048)) begin insert into proc_new values(id, title); set returnparm = id; end",
                "create procedure proc_oa_leave(in id varchar(50), in person varchar(50), out returnparm varchar(2048)) begin insert into proc_oa_leave values(id, person); set returnparm = id; end",
                "create procedure proc_oa_trip(in id varchar(50), in city varchar(50), out returnparm varchar(2048)) begin insert into proc_oa_trip values(id, city); set returnparm = id; end");
        }
    }
}
