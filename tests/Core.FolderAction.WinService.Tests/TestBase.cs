/*
 * Shared fixture for the service tests. One static Npgsql connection, opened from the ESSRCB
 * connection string, serves every helper. A static local HttpListener stands in for the EDL
 * service by recording the query string of each request it receives. Each test's constructor
 * empties the request, review and mail queues and clears the recorded queries. It then seeds new
 * users and a folder with three verified documents, an active SALESRISK step and a checklist row,
 * keeping their ids in readonly fields. Parallel runs are disabled for the assembly because the
 * connection, listener and tables are shared.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.FolderAction.WinService.Tests
{
    /// <summary>
    /// Each test starts with an empty queue and mail queue and one folder ready for approval in database isor_test;
    /// the EDL semaphore service is a listener that records the queries it gets.
    /// </summary>
    public abstract class TestBase
    {
        private static readonly NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["ESSRCB"].ConnectionString);
        private static readonly HttpListener edl = new HttpListener();
        protected static readonly List<string> EdlQueries = new List<string>();

        protected readonly long Folder, Requester, Am, Owner, Lpam, LevelIII, MainProc, NrdDocument;

        static TestBase()
        {
            // Runs once per test run; the first BeginGetContext starts the chain of accepts that
            // OnEdlRequest keeps going.
            connection.Open();
            edl.Prefixes.Add("http://127.0.0.1:18089/");
            edl.Start();
            edl.BeginGetContext(OnEdlRequest, null);
        }

        private static void OnEdlRequest(IAsyncResult ar)
        {
            // Stores the query without its leading '?', so '?a=1' becomes 'a=1', and closes the
            // response with an empty reply. It then re-arms the listener; an exception before that
            // point would stop all later recording.
            HttpListenerContext context = edl.EndGetContext(ar);
            lock (EdlQueries) EdlQueries.Add(context.Request.Url.Query.TrimStart('?'));
            context.Response.Close();
            edl.BeginGetContext(OnEdlRequest, null);
        }

        protected TestBase()
        {
            // Only these three tables are cleared; users, folders, documents, steps, tasks and
            // client reviews from earlier tests stay, so each test works on its own new folder.
            Scalar("DELETE FROM ID_MONITORINGREVIEW; DELETE FROM ID_FOLDERACTION; DELETE FROM MAIL_QUEUE");
            lock (EdlQueries) EdlQueries.Clear();
            Requester = User("requester");
            Am = User("am");
            Owner = User("owner");
            Lpam = User("lpam");
            LevelIII = User("leveliii");
            // One more than the highest IDMAINAPPPROC, or 1 on an empty table, so the new folder
            // has a main procedure of its own; with 12 the folder's CODE is 'F-12'.
            MainProc = Id("SELECT COALESCE(MAX(IDMAINAPPPROC), 0) + 1 FROM RM_FOLDER");
            Folder = Id(@"INSERT INTO RM_FOLDER (CODE, STATE, GROUPTITLE, IDMAINAPPPROC, IDUSERAM, IDUSERLPAM, IDUSERLEVELIII)
                VALUES ('F-' || @p0, 'INPROCESS', 'Skupina', @p0, @p1, @p2, @p3) RETURNING IDFOLDER", MainProc, Am, Lpam, LevelIII);
            foreach (string template in new[] { "C_STAP/001", "C_CSTA/001" })
                Scalar("INSERT INTO RM_DOCUMENT (IDFOLDER, TEMPLATECODE, STATE, RESOLUTION) VALUES (@p0, @p1, 'VERIFIED', 'POSITIVE')", Folder, template);
            // The C_NRD document gets no RESOLUTION, and its id is kept for tests that add client
            // reviews or change its state.
            NrdDocument = Id("INSERT INTO RM_DOCUMENT (IDFOLDER, TEMPLATECODE, STATE) VALUES (@p0, 'C_NRD/001', 'VERIFIED') RETURNING IDDOCUMENT", Folder);
            Scalar("INSERT INTO WF_STEP (IDFOLDER, STEPCODE, IDOWNER, STATE) VALUES (@p0, 'SALESRISK', @p1, 'ACTIVE')", Folder, Requester);
            // A positional insert, so the values fill RM_CHECKLIST's columns in their declared
            // order.
            Scalar("INSERT INTO RM_CHECKLIST VALUES (@p0, @p1, 'note', 'comment')", Folder, MainProc);
        }

        private static long User(string name)
        {
            // The email is the short name plus '@localhost', so 'am' gets 'am@localhost'; tests
            // find mails by this address.
            return Id("INSERT INTO RM_USER (SHORTNAME, EMAIL) VALUES (@p0, @p0 || '@localhost') RETURNING IDUSER", name);
        }

        protected static object Scalar(string sql, params object[] args)
        {
            // Parameters are named p0, p1 and so on in argument order, and null is sent as DBNull.
            // ExecuteScalar returns the first column of the first row, or null when there are no
            // rows.
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                return cmd.ExecuteScalar();
            }
        }

        protected static long Id(string sql, params object[] args)
        {
            // Convert.ToInt64 gives 0 for null, that is, for no row, and throws for DBNull.
            return Convert.ToInt64(Scalar(sql, args));
        }

        protected static string[] Mails(string mailTo)
        {
            DataTable dt = new DataTable();
            // A NULL subject or body makes the joined text NULL, which DBNull.ToString turns into
            // an empty string; mails come oldest first by IDMAIL.
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT SUBJECT || ' ' || BODY FROM MAIL_QUEUE WHERE MAILTO = @p0 ORDER BY IDMAIL", connection))
            {
                cmd.Parameters.AddWithValue("p0", mailTo);
                dt.Load(cmd.ExecuteReader());
            }
            return dt.Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();
        }

        protected long Queue(string action, long? owner = null)
        {
            // clock_timestamp() changes on every call, unlike now() inside a transaction, so
            // successive requests get increasing REQUESTEDAT values.
            return Id(@"INSERT INTO ID_FOLDERACTION (IDFOLDER, ACTIONCODE, IDUSER, USERNAME, NEXTSTEPCODE, IDUSEROWNER, REQUESTEDAT)
                VALUES (@p0, @p1, @p2, 'requester', 'MONITORING', @p3, clock_timestamp()) RETURNING IDFOLDERACTION", Folder, action, Requester, owner);
        }

        protected static long State(long idFolderAction)
        {
            // A missing request reads as 0 through Id.
            return Id("SELECT IDFOLDERACTIONSTATE FROM ID_FOLDERACTION WHERE IDFOLDERACTION = @p0", idFolderAction);
        }

        protected static void ExecuteNextRequest()
        {
            // Each call builds a new Executor over a new Db, so nothing carries over between
            // calls.
            new Executor(new Db()).ExecuteNextRequest();
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 200 ms each, about 20 seconds, then checks once more so
            // that a late success still passes.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(200);
            Assert.True(condition());
        }

        protected class Service : FolderActionWinService
        {
            /// <summary>
            /// OnStart and OnStop are protected, so this subclass exposes them. Stop hides the
            /// inherited Stop with new, and Running needs access to the base class's mThread field.
            /// </summary>
            public void Start() { OnStart(null); }
            public new void Stop() { OnStop(); }
            public bool Running { get { return mThread != null && mThread.IsAlive; } }
        }
    }
}
