/*
 * Takes the first waiting folder action row from ID_FOLDERACTION, moves it to state 3 and loads
 * its fields into this object. For MONITORINGREVIEW actions it also loads the child rows from
 * ID_MONITORINGREVIEW as MonitoringReviewTask objects. The caller checks Exist, then records the
 * outcome with SaveExecuted or SaveError, and per task with SaveExecutedTask or SaveErrorTask.
 * Every method works through the DBLib passed in by the caller.
 */
using cz.belletix.db;
using cz.belletix.isor.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;


namespace Core.FolderAction.WinService
{
    public class FolderActionRequest
    {
        private static readonly ILog log = LogManager.GetLogger("FolderActionWinService");

        /// <summary>
        /// With IdFolder 12, Action APPROVE and User "u", this gives "Folder(12) APPROVE u".
        /// </summary>
        public string Info { get { return String.Format("Folder({0}) {1} {2}", IdFolder, Action, User); } }
        /// <summary>
        /// IdFolderAction is set only when GetNextWaiting found a row, so false means nothing was
        /// waiting and the other properties keep their defaults.
        /// </summary>
        public bool Exist { get { return IdFolderAction.HasValue; } }
        public long? IdFolderAction { get; set; }
        public long IdFolder { get; set; }
        public ActionCode Action { get; set; }
        public long IdUser { get; set; }
        public string User { get; set; }
        public string NextStepCode { get; set; }
        public long? IdUserNextOwner { get; set; }
        public List<MonitoringReviewTask> MonitoringReviews { get; set; }

        public string FolderCode { get; set; }

        public string ActionName {
            get {
                switch (Action)
                {
                    case ActionCode.NEW_VERSION: return "vytvoření nové verze";
                    case ActionCode.APPROVE: return "schválení složky";
                    case ActionCode.MONITORINGREVIEW: return "generování úkolů na review a monitoring";
                    // Any ActionCode other than the three listed throws here rather than returning
                    // a text.
                    default: throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// The constructor queries and updates the database; if no row is in state 2, it only
        /// leaves Exist false and writes no log entry.
        /// </summary>
        public FolderActionRequest(DBLib db)
        {
            GetNextWaiting(db);

            if (Exist)
                log.Info("Start processed new request " + Info);
        }

        /// <summary>
        /// Moves the action to state 5 and stores ex.ToString(), which includes the stack trace and
        /// inner exceptions, passed through CutString with 3600.
        /// </summary>
        internal void SaveError(DBLib db, Exception ex)
        {
            string sql = @"UPDATE ID_FOLDERACTION SET IDFOLDERACTIONSTATE = 5, EXECUTEDAT = @NOW, ERRORMSG = @E WHERE IDFOLDERACTION = @ID";
            ParameterCollection pc = new ParameterCollection(db);
            pc.AddLong("ID", IdFolderAction);
            pc.AddString("E", ex.ToString().CutString(3600));
            pc.AddDateTime("NOW", DateTime.Now);
            db.ExecuteNonQuery(sql, pc);
        }

        /// <summary>
        /// Moves the action to state 4 and stamps EXECUTEDAT with local time from DateTime.Now.
        /// </summary>
        internal void SaveExecuted(DBLib db)
        {
            string sql = @"UPDATE ID_FOLDERACTION SET IDFOLDERACTIONSTATE = 4, EXECUTEDAT = @NOW WHERE IDFOLDERACTION = @ID";
            ParameterCollection pc = new ParameterCollection(db);
            pc.AddLong("ID", IdFolderAction);
            pc.AddDateTime("NOW", DateTime.Now);
            db.ExecuteNonQuery(sql, pc);
        }

        private void GetNextWaiting(DBLib db)
        {
            // All rows in state 2 are read, but only the first is used: the earliest REQUESTEDAT,
            // with ACTIONCODE ordering rows requested at the same time.
            string sql = @"SELECT A.*, F.CODE FOLDERCODE FROM ID_FOLDERACTION A JOIN RM_FOLDER F ON F.IDFOLDER = A.IDFOLDER WHERE A.IDFOLDERACTIONSTATE = 2 ORDER BY A.REQUESTEDAT, A.ACTIONCODE";
            DataTable dt = db.GetDataTable(sql, null);

            if (dt.Rows.Count > 0)
            {
                // The row is moved to state 3 and given EXECSTARTEDAT before its columns are
                // parsed, so the update has already been run if a later conversion throws.
                sql = @"UPDATE ID_FOLDERACTION SET IDFOLDERACTIONSTATE = 3, EXECSTARTEDAT = @NOW WHERE IDFOLDERACTION = @ID"; 
                ParameterCollection pc = new ParameterCollection(db);
                pc.AddLong("ID", dt.Rows[0]["IDFOLDERACTION"]);
                pc.AddDateTime("NOW", DateTime.Now);
                db.ExecuteNonQuery(sql, pc);

                IdFolderAction = Convert.ToInt64(dt.Rows[0]["IDFOLDERACTION"]);

                IdFolder = Convert.ToInt64(dt.Rows[0]["IDFOLDER"]);
                FolderCode = dt.Rows[0]["FOLDERCODE"].ToString();
                // Parsing ignores case, and a code that names no ActionCode member throws an
                // ArgumentException.
                Action = (ActionCode)Enum.Parse(typeof(ActionCode), dt.Rows[0]["ACTIONCODE"].ToString(), true);
                IdUser = Convert.ToInt64(dt.Rows[0]["IDUSER"]);
                User = dt.Rows[0]["USERNAME"].ToString();
                // A DBNull value turns into an empty string here, while IDUSEROWNER is read as a
                // nullable long.
                NextStepCode = dt.Rows[0]["NEXTSTEPCODE"].ToString();
                IdUserNextOwner = Util.GetNullableLong(dt.Rows[0]["IDUSEROWNER"]);

                // Called only when a row was found, so MonitoringReviews stays null when Exist is
                // false.
                LoadMonitoringTasks(db);
            }
        }

        private void LoadMonitoringTasks(DBLib db)
        {
            // A new list is created for every action, so actions other than MONITORINGREVIEW get
            // an empty list, not null.
            MonitoringReviews = new List<MonitoringReviewTask>();

            if (Action == ActionCode.MONITORINGREVIEW)
            {
                string sql = @"SELECT * FROM ID_MONITORINGREVIEW WHERE IDFOLDERACTION = @ID ORDER BY IDMONITORINGREVIEW";
                ParameterCollection pc = new ParameterCollection(db);
                pc.AddLong("ID", IdFolderAction);

                DataTable dt = db.GetDataTable(sql, pc);

                foreach (DataRow row in dt.Rows)
                {
                    // Rows are added in IDMONITORINGREVIEW order; the task action code is parsed
                    // without regard to case, and IDTASK, IDPARTNER and TASKTERM may be null.
                    MonitoringReviews.Add(new MonitoringReviewTask(
                        Convert.ToInt64(row["IDMONITORINGREVIEW"]),
                        row["TASKTYPECODE"].ToString(),
                        (TaskAction)Enum.Parse(typeof(TaskAction), row["ACTIONCODE"].ToString(), true),
                        Util.GetNullableLong(row["IDTASK"]),
                        Util.GetNullableLong(row["IDPARTNER"]),
                        Util.GetNullableDate(row["TASKTERM"])));
                }
            }
        }

        /// <summary>
        /// The task table has no state column here, so a failed task differs from an executed one
        /// only by having ERRORMSG set alongside EXECUTEDAT.
        /// </summary>
        internal void SaveErrorTask(DBLib db, long idMonitoringReview, Exception ex)
        {
            string sql = @"UPDATE ID_MONITORINGREVIEW SET EXECUTEDAT = @NOW, ERRORMSG = @E WHERE IDMONITORINGREVIEW = @ID";
            ParameterCollection pc = new ParameterCollection(db);
            pc.AddLong("ID", idMonitoringReview);
            pc.AddString("E", ex.ToString().CutString(3600));
            pc.AddDateTime("NOW", DateTime.Now);
            db.ExecuteNonQuery(sql, pc);
        }

        internal void SaveExecutedTask(DBLib db, long idMonitoringReview)
        {
            string sql = @"UPDATE ID_MONITORINGREVIEW SET EXECUTEDAT = @NOW WHERE IDMONITORINGREVIEW = @ID";
            ParameterCollection pc = new ParameterCollection(db);
            pc.AddLong("ID", idMonitoringReview);
            pc.AddDateTime("NOW", DateTime.Now);
            db.ExecuteNonQuery(sql, pc);
        }
    }

    /// <summary>
    /// Holds one ID_MONITORINGREVIEW row; the constructor copies each argument to the matching
    /// property unchanged.
    /// </summary>
    public class MonitoringReviewTask
    {
        public long IdMonitoringReview { get; set; }
        public string TaskTypeCode { get; set; }
        public TaskAction Action { get; set; }
        public long? IdTask { get; set; }
        public long? IdPartner { get; set; }
        public DateTime? Term { get; set; }

        public MonitoringReviewTask(long idMonitoringReview, string taskTypeCode, TaskAction action, long? idTask, long? idPartner, DateTime? term)
        {
            IdMonitoringReview = idMonitoringReview;
            TaskTypeCode = taskTypeCode;
            Action = action;
            IdTask = idTask;
            IdPartner = idPartner;
            Term = term;
        }
    }
}
