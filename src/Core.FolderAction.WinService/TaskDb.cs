/*
 * Wraps RM_TASK_PKG stored procedures for monitoring-review tasks: deleting a task, generating a
 * system task, and replanning a task's term and owners. Each method fills a ParameterCollection on
 * the given connection, adds the current local time as aNow and executes the procedure.
 * CreateNewMRTask only shapes arguments for GenerateSystemTask. RePlaneMRTask also mails the
 * fulfiller when the new term is near enough, building a link to the task with GetTaskUrl.
 */
using cz.belletix.db;
using log4net;
using System;
using System.Data;
using System.Data.Common;
using System.Text;

namespace Core.FolderAction.WinService
{
    class TaskDb
    {
        private static readonly ILog log = LogManager.GetLogger("FolderActionWinService");

        /// <summary>
        /// Smazani tasku
        /// </summary>
        public static void DeleteTask(DBLib db, long idTask, long idUser, string user, long idFolder)
        {
            // The folder id is only logged. The procedure receives the task id, the acting user
            // and the current local time.
            log.InfoFormat("DeleteTask(idFolder:{0}, idTask:{1}, idUser:{2}, user:{3})", idFolder, idTask, idUser, user);

            var aParams = new ParameterCollection(db);
            aParams.AddLong("aIdTask", idTask);
            aParams.AddLong("aIdUser", idUser);
            aParams.AddDateTime("aNow", DateTime.Now);
            aParams.AddString("aUser", user);

            db.ExecuteProcedure("RM_TASK_PKG.DeleteTask", aParams);
        }

        /// <summary>
        /// Metoda pro generovani systemovych tasku
        /// </summary>
        public static void GenerateSystemTask(DBLib db, string taskTypeCode, string descr, string note,
            long idObject, string objectTypeCode, DateTime taskTerm, long? idLimit, long? idPartner, string bgNumber,
            long idAuthor, long? idNextOwner, long? idNextUG, string nextUGCode, long idUser, string user)
        {
            ParameterCollection aParams = new ParameterCollection(db);
            aParams.AddString("aTaskTypeCode", taskTypeCode);
            aParams.AddString("aDescription", descr);
            aParams.AddString("aNote", note);
            aParams.AddLong("aIdObject", idObject);
            aParams.AddString("aObjectTypeCode", objectTypeCode);
            aParams.AddDateTime("aFulFillTerm", taskTerm);
            aParams.AddLong("aIdLimit", idLimit);
            aParams.AddLong("aIdPartner", idPartner);
            aParams.AddString("aBGNumber", bgNumber);
            aParams.AddLong("aIdAuthor", idAuthor);
            aParams.AddLong("aIdNextOwner", idNextOwner);
            aParams.AddLong("aIdNextUG", idNextUG);
            aParams.AddString("aNextUGCode", nextUGCode);

            aParams.AddLong("aIdUser", idUser);
            aParams.AddString("aUser", user);
            aParams.AddDateTime("aNow", DateTime.Now);

            // Output parameters are seeded with typed values (Int64.MinValue, an empty string).
            // aTaskCode is a fixed-length string of size 39, so its value comes back padded and is
            // trimmed below.
            DbParameter outIdTask = aParams.Add("aIdTask", Int64.MinValue);
            outIdTask.Direction = ParameterDirection.Output;
            DbParameter outTaskCode = aParams.Add("aTaskCode", string.Empty);
            outTaskCode.DbType = DbType.StringFixedLength;
            outTaskCode.Direction = ParameterDirection.Output;
            outTaskCode.Size = 39;
            DbParameter outIdFrstStep = aParams.Add("aIdFrstStep", Int64.MinValue);
            outIdFrstStep.Direction = ParameterDirection.Output;

            db.ExecuteProcedure("RM_TASK_PKG.GenerateSystemTask", aParams);

            // The new task id and code are read after execution and are only logged.
            long idTask = Convert.ToInt64(outIdTask.Value);
            string taskCode = outTaskCode.Value.ToString().Trim();

            log.InfoFormat("GenerateSystemTask (taskType:{0}, idTask:{1}, code:{2})", taskTypeCode, idTask,
                taskCode);
        }

        /// <summary>
        /// Vygenerovani noveho tasku po schvaleni RM
        /// </summary>
        public static void CreateNewMRTask(DBLib db, string taskTypeCode, long idPartner, 
            string objectTypeCode, DateTime taskTerm, long idAuthor, long? idFulFiller, 
            long idUser, string user, long idFolder)
        {
            // Creates the task with an empty description and a note naming the folder id.
            // idPartner serves as both the task object and the partner, and no limit or next user
            // group is set.
            log.InfoFormat("CreateNewMRTask(idFolder:{0}, taskTypeCode:{1}, idPartner:{2}, taskTerm:{3}, idAuthor:{4}, idFulFiller:{5}, idUser:{6}, user:{7})"
                , idFolder, taskTypeCode, idPartner, taskTerm, idAuthor, idFulFiller, idUser, user);

            // Vygenerovani tasku
            TaskDb.GenerateSystemTask(db, taskTypeCode, "", "Automaticky vygenerovaný úkol při schválení složky " + idFolder.ToString()
                , idPartner, objectTypeCode, taskTerm, null,
                idPartner, "", idAuthor, idFulFiller, null, "", idUser, user);
        }

        /// <summary>
        /// Prenastaveni tasku u schvalene KDSS
        /// </summary>
        public static void RePlaneMRTask(DBLib db, string taskTypeCode, long idTask, 
            DateTime taskTerm, long idAuthor, long? idFulFiller, long idUser, string user, string appUrl, long idFolder)
        {
            log.InfoFormat("RePlaneMRTask(idFolder:{0}, taskTypeCode:{1}, idTask:{2}, taskTerm:{3}, idAuthor:{4}, idFulFiller:{5}, idUser:{6}, user:{7})"
                , idFolder, taskTypeCode, idTask, taskTerm, idAuthor, idFulFiller, idUser, user);

            // The new term, author and fulfiller are set in one procedure call before any mail is
            // considered.
            ParameterCollection aParams = new ParameterCollection(db);
            aParams.AddLong("aIdTask", idTask);
            aParams.AddDateTime("aTerm", taskTerm);
            aParams.AddLong("aIdAuthor", idAuthor);
            aParams.AddLong("aIdFulFiller", idFulFiller);
            aParams.AddLong("aIdUser", idUser);
            aParams.AddString("aUser", user);
            aParams.AddDateTime("aNow", DateTime.Now);

            db.ExecuteProcedure("RM_TASK_PKG.RePlaneMRTask", aParams);

            // No fulfiller means no mail. REVIEWEX mails when the term lies within one month
            // before or after now: 20 days ago or 25 days ahead qualifies, 40 days ahead does not.
            // MONITORINGEX mails for any term up to one month ahead, which includes every past
            // term.
            if (idFulFiller != null)
            {
                // Odeslani notifikacniho mailu restoru Monitoringu
                if (taskTypeCode == "REVIEWEX"
                    && (taskTerm >= DateTime.Now.AddMonths(-1) && taskTerm <= DateTime.Now.AddMonths(1)))
                {
                    Exception exc;
                    // A failed send returns false with the exception in exc. It is only logged, so
                    // the replan already executed still stands.
                    if (!RB.Isor.Common.Services.Mail.SendEmail(db, RM.RmUtil.GetString("CheckMR_ReviewNotification_Subject")
                        , RM.RmUtil.GetString("CheckMR_ReviewNotification_Body") + ".\n\n" + GetTaskUrl(idTask, appUrl)
                        , (long)idFulFiller, out exc))
                    {
                        log.Error(exc);
                    }
                }

                // Odeslani notifikacniho mailu restorerovi kontroly smluv
                if (taskTypeCode == "MONITORINGEX"
                    && (taskTerm <= DateTime.Now.AddMonths(1)))
                {
                    Exception exc;
                    if (!RB.Isor.Common.Services.Mail.SendEmail(db, RM.RmUtil.GetString("CheckMR_MonitoringNotification_Subject")
                        , RM.RmUtil.GetString("CheckMR_MonitoringNotification_Body") + ".\n\n" + GetTaskUrl(idTask, appUrl)
                        , (long)idFulFiller, out exc))
                    {
                        log.Error(exc);
                    }
                }
            }
        }

        /// <summary>
        /// URL Tasku
        /// </summary>        
        protected static string GetTaskUrl(object aIdTask, string appUrl)
        {
            // appUrl is joined without a separator, so it needs a trailing slash. Task id 42 gives
            // appUrl + "app/MainFrame.aspx?PgUrl=Rcb/TaskDetailView.ascx&IdTab=KU&IdTask=42".
            string vUrl = appUrl + "app/MainFrame.aspx?" +
                            "PgUrl=Rcb/TaskDetailView.ascx&IdTab=KU&" +
                            "IdTask=" + aIdTask.ToString();

            return vUrl;
        }

    }
}
