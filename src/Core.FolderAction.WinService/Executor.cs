/*
 * Takes the next pending folder action request from the ESSRCB database and carries it out against
 * the folder workflow, handling at most one request per call. ExecuteNextRequest dispatches on the
 * request's action code: NEW_VERSION clones the folder, APPROVE runs Approve and then
 * CloseApprovedProcedure, and MONITORINGREVIEW creates, replans or deletes monitoring tasks. NEXT,
 * or any other code, throws NotImplementedException. Approve, MonitoringReview and
 * CloseApprovedProcedure each open a transaction on both the ESSRCB and WF connections and commit
 * both on success. On failure they roll both back, record the error on the request and rethrow.
 * Only after a request completes without an exception does an HTTP call ask the EDL service to
 * reload the folder's state.
 */
using cz.belletix.ISRCorporateBase;
using cz.belletix.isor.Utils;
using log4net;
using System;
using System.Configuration;
using System.Data;
using System.Net;

namespace Core.FolderAction.WinService
{
    /// <summary>
    /// Holds only the Db connections handed in by the service and values read from configuration.
    /// The service creates a new instance for each polling cycle, so no request state carries over
    /// between calls.
    /// </summary>
    public class Executor
    {
        /// <summary>
        /// Note written into the client standpoint document when CloseApprovedProcedure closes that
        /// step automatically.
        /// </summary>
        private const string strVyjKlienta = "Krok Vyjádření Sales byl uzavřen automatickým procesem při schválení procedury";
        /// <summary>
        /// Stored as the next-review value instead of a date when a partner has more than one
        /// in-process REVIEWEX task.
        /// </summary>
        private const string strNRD_MoreTasks = "Existuje více úkolů";
        /// <summary>
        /// Format arguments: {0} is the folder code and {1} is the folder group title; mailed to
        /// the folder owner after an automatic close.
        /// </summary>
        private const string strMail_Body_ESS_CLOSE = "Bylo ukončeno zpracování složky s kódem: {0} pro partnera: {1}";
        private const string strMail_Subject_ESS_CLOSE = "Ukončení zpracování složky";
        /// <summary>
        /// Only logged, when ApproveFolder or VerifyAllDocumentStates returns false during the
        /// automatic close.
        /// </summary>
        private const string strErrorMsg_DocsNotApproved = "Složka není ověřena, klikněte na tlačítko Ověřit.";
        /// <summary>
        /// Prefix for the non-zero code returned by CloseProcess.
        /// </summary>
        private const string strNoCloseProcess = "Nepodařilo se uzavřít. Návratový kód: ";

        private static readonly ILog log = LogManager.GetLogger("FolderActionWinService");

        private Db mDb;
        /// <summary>
        /// Application base URL. It is passed to the workflow calls and to RePlaneMRTask, where
        /// GetTaskUrl prefixes it to task links.
        /// </summary>
        private string applicationUrl = ConfigurationManager.AppSettings.Get("ISOR_URL");
        /// <summary>
        /// Base URL of the EDL state service; the actionCode and objectId query parameters are
        /// appended for each request.
        /// </summary>
        private string wsUrl = ConfigurationManager.AppSettings["EDLSemaphorStateUrl"];

        internal Executor(Db db)
        {
            mDb = db;
        }

        internal void ExecuteNextRequest()
        {
            // Constructed from the ESSRCB connection alone. When Exist is false nothing else runs,
            // so a cycle with no work makes no further calls.
            FolderActionRequest req = new FolderActionRequest(mDb.dbESSRCB);

            if (req.Exist)
            {
                try
                {
                    switch (req.Action)
                    {
                        case ActionCode.NEW_VERSION:
                            NewVersion(req);
                            break;
                        // Approve and the close run in separate transactions. If
                        // CloseApprovedProcedure fails, the approval already committed stays in
                        // place and only the close is rolled back.
                        case ActionCode.APPROVE:
                            Approve(req);
                            CloseApprovedProcedure(req);
                            break;
                        case ActionCode.MONITORINGREVIEW:
                            MonitoringReview(req);
                            break;
                        // NEXT has no case, so it lands here as well; the exception then goes
                        // through the catch below like any other failure.
                        default: throw new NotImplementedException();
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);

                    // Tells the requesting user by mail. A failure to send is only logged, so it
                    // cannot replace the original exception.
                    try
                    {
                        Exception mex;
                        RB.Isor.Common.Services.Mail.SendEmail(mDb.dbESSRCB, "ISOR - Chyba při zpracování požadavku", String.Format("Při zpracování Vašeho požadavku {0} na složce {1} došlo k neočekávané chybě {2}. Podrobnosti o chybě byly zaznamenány v logu a byl informován aplikační support.", req.ActionName, req.FolderCode, ex.Message), req.IdUser, out mex);
                    }
                    catch(Exception eex) { log.Error(eex); }

                    // Rethrown so that ServiceMain also logs it and mails the configured support
                    // address; the EDL reload below is skipped.
                    throw ex;
                }
				// INFS-4645 - obnovit stav semaforu v EDL
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create($"{wsUrl}?actionCode=ReloadEssFolder&objectId={req.IdFolder}");
				// Reached only after a successful action. The response body is never read and the
				// response is closed at once. An error status from the service throws WebException
				// here, after the request was already saved as executed.
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				response.Close();
			}
        }

        /// <summary>
        /// Clones the folder into a new version without opening a transaction on either connection.
        /// On failure the error is stored on the request and the exception is rethrown.
        /// </summary>
        private void NewVersion(FolderActionRequest req)
        {
            try
            {
                log.Debug("NewVersion " + req.IdFolder);

                isrEssApprovalFolder folder = new isrEssApprovalFolder(mDb.dbESSRCB, mDb.dbWF, req.IdFolder, "CZ");
                log.Debug("NewVersion " + req.IdFolder + " folder created");

                folder.CloneFolder(req.IdUser, req.User);
                log.Debug("NewVersion " + req.IdFolder + " CloneFolder done");

                req.SaveExecuted(mDb.dbESSRCB);
                log.Debug("NewVersion " + req.IdFolder + " Request saved as executed");
            }
            catch (Exception ex)
            {
                log.Error(ex);
                req.SaveError(mDb.dbESSRCB, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Order matters here. The step template code, the sales risk resolution of the C_STAP/001
        /// document and the latest main approval procedure id are read first. Those same values
        /// then feed the calls made after the folder has moved to its next step. A next step is
        /// generated only when none exists yet. IdUserNextOwner.Value throws
        /// InvalidOperationException when the request has no next owner, and that rolls everything
        /// back.
        /// </summary>
        private void Approve(FolderActionRequest req)
        {
            try
            {
                // Both connections form one unit of work: ESSRCB is committed before WF, and both
                // are rolled back together on error.
                mDb.dbESSRCB.BeginTransaction();
                mDb.dbWF.BeginTransaction();

                log.Debug("Approve " + req.IdFolder);

                isrEssApprovalFolder folder = new isrEssApprovalFolder(mDb.dbESSRCB, mDb.dbWF, req.IdFolder, "CZ");
                log.Debug("Approve " + req.IdFolder + " folder created");

                string stApTypeCode = isrFolder.GetActiveStepTemplateCode(mDb.dbESSRCB, mDb.dbWF, req.IdFolder);
                log.Debug("Approve " + req.IdFolder + " GetActiveStepTemplateCode done");

                string stSalesRisk = isrStandpoint.GetCurrentStepResolution(mDb.dbESSRCB, mDb.dbWF, isrFolder.GetFolderDocumentId(mDb.dbESSRCB, req.IdFolder, false, "C_STAP/001"));
                log.Debug("Approve " + req.IdFolder + " GetCurrentStepResolution done");
                long idMainAppProc = isrEssApprovalFolder.GetLatestIdMainApprovalProcedure(mDb.dbESSRCB, req.IdFolder, true);
                log.Debug("Approve " + req.IdFolder + " GetLatestIdMainApprovalProcedure done");
                if (!isrFolder.ExistFolderNextStep(mDb.dbESSRCB, mDb.dbWF, req.IdFolder))
                {
                    folder.GenerateNewStep(req.NextStepCode, req.IdUser);
                    log.Debug("Approve " + req.IdFolder + " GenerateNewStep done");
                }

                folder.AproveSalesRisk(stApTypeCode, stSalesRisk);
                log.Debug("Approve " + req.IdFolder + " AproveSalesRisk done");

                folder.AproveAndMoveNext(req.IdUserNextOwner.Value, req.IdUser, req.User, applicationUrl, req.NextStepCode);
                log.Debug("Approve " + req.IdFolder + " AproveAndMoveNext done");

                folder.SendLimitsToCRM(stApTypeCode, stSalesRisk, req.IdUser, req.User);
                log.Debug("Approve " + req.IdFolder + " SendLimitsToCRM done");

                folder.SendMailToTeamHeadAndGoToMonitoringReview(req.IdUserNextOwner.Value, stApTypeCode, req.NextStepCode, stSalesRisk, applicationUrl, req.IdUser, idMainAppProc);
                log.Debug("Approve " + req.IdFolder + " SendMailToTeamHeadAndGoToMonitoringReview done");

                isrChecklist.ClearNotesInChecklist(mDb.dbESSRCB, req.IdFolder, idMainAppProc, req.User, true);
                log.Debug("Approve " + req.IdFolder + " ClearNotesInChecklist done");

                isrChecklist.ClearCommentInChecklist(mDb.dbESSRCB, req.IdFolder, idMainAppProc, req.User, true);
                log.Debug("Approve " + req.IdFolder + " ClearCommentInChecklist done");

                // Marking the request executed is part of the same transaction, so a rollback also
                // leaves the request unexecuted.
                req.SaveExecuted(mDb.dbESSRCB);
                log.Debug("Approve " + req.IdFolder + " Request saved as executed");

                mDb.dbESSRCB.CommitTransaction();
                mDb.dbWF.CommitTransaction();
            }
            catch (Exception ex)
            {
                log.Error(ex);

                mDb.dbESSRCB.RollbackTransaction();
                mDb.dbWF.RollbackTransaction();

                // Called after both rollbacks, so the error record is not part of the discarded
                // transaction.
                req.SaveError(mDb.dbESSRCB, ex);
                // Wrapped with the same message, keeping the original as InnerException.
                throw new Exception(ex.Message,ex);
            }
        }

        /// <summary>
        /// Applies every task change listed on the request in order, all inside one transaction on
        /// both connections.
        /// </summary>
        private void MonitoringReview(FolderActionRequest req)
        {
            // Tracks the task the loop last reached so the catch can attach the error to it. It
            // stays null when the failure happens before the first task.
            long? idMonitoringReview = null;
            try
            {
                mDb.dbESSRCB.BeginTransaction();
                mDb.dbWF.BeginTransaction();

                log.Debug("MonitoringReview " + req.IdFolder + " cnt " + req.MonitoringReviews.Count);

                // The last level III and LPAM ids are looked up once and passed as author and
                // fulfiller to every task. CREATE and REPLAN call .Value on the level III id and
                // so throw InvalidOperationException when it is null, while the LPAM id may stay
                // null.
                long? idStepFLIII = isrEssApprovalFolder.GetLastFolderLevelIII(mDb.dbESSRCB, mDb.dbWF, req.IdFolder);
                log.Debug("MonitoringReview " + req.IdFolder + " GetLastFolderLevelIII done");

                long? idStepFLPAM = isrEssApprovalFolder.GetLastFolderLPAM(mDb.dbESSRCB, mDb.dbWF, req.IdFolder);
                log.Debug("MonitoringReview " + req.IdFolder + " GetLastFolderLPAM done");

                foreach (MonitoringReviewTask task in req.MonitoringReviews)
                {
                    idMonitoringReview = task.IdMonitoringReview;
                    switch (task.Action)
                    {
                        case TaskAction.CREATE:
                            // MONITORINGEX tasks get object type PARTNER and every other type gets
                            // CORPPARTNERFOLDERS.
                            string assignType = task.TaskTypeCode == "MONITORINGEX" ? "PARTNER" : "CORPPARTNERFOLDERS";
                            TaskDb.CreateNewMRTask(mDb.dbESSRCB, task.TaskTypeCode, task.IdPartner.Value, assignType, task.Term.Value, idStepFLIII.Value, idStepFLPAM, req.IdUser, req.User, req.IdFolder);
                            log.Debug("MonitoringReview " + req.IdFolder + " CreateNewMRTask done");
                            break;
                        case TaskAction.REPLAN:
                            TaskDb.RePlaneMRTask(mDb.dbESSRCB, task.TaskTypeCode, task.IdTask.Value, task.Term.Value, idStepFLIII.Value, idStepFLPAM, req.IdUser, req.User, applicationUrl, req.IdFolder);
                            log.Debug("MonitoringReview " + req.IdFolder + " RePlaneMRTask done");
                            break;
                        case TaskAction.DELETE:
                            TaskDb.DeleteTask(mDb.dbESSRCB, task.IdTask.Value, req.IdUser, req.User, req.IdFolder);
                            log.Debug("MonitoringReview " + req.IdFolder + " DeleteTask done");
                            break;
                    }

                    // Each task is marked executed as soon as it is applied. These marks roll back
                    // together with everything else if a later step fails.
                    req.SaveExecutedTask(mDb.dbESSRCB, task.IdMonitoringReview);
                    log.Debug("MonitoringReview " + req.IdFolder + " SaveExecutedTask done");
                }

                req.SaveExecuted(mDb.dbESSRCB);
                log.Debug("MonitoringReview " + req.IdFolder + " Request saved as executed");

                mDb.dbESSRCB.CommitTransaction();
                mDb.dbWF.CommitTransaction();
            }
            catch (Exception ex)
            {
                log.Error(ex);

                mDb.dbESSRCB.RollbackTransaction();
                mDb.dbWF.RollbackTransaction();

                req.SaveError(mDb.dbESSRCB, ex);
                // The task last reached by the loop gets the task-level error. When the failure
                // comes after the loop, that is the final task even though it completed.
                if (idMonitoringReview.HasValue)
                    req.SaveErrorTask(mDb.dbESSRCB, idMonitoringReview.Value, ex);

                throw ex;
            }
        }
        /// <summary>
        /// Automatic close that follows a successful approval. It always writes the fixed note to
        /// the C_CSTA/001 client standpoint. It continues only when ApproveFolder returns true and
        /// then VerifyAllDocumentStates also does; the second is not called if the first fails.
        /// </summary>
        private void CloseApprovedProcedure(FolderActionRequest req)
    {
            try
            {
                mDb.dbESSRCB.BeginTransaction();
                mDb.dbWF.BeginTransaction();

                log.Debug("Aut. Close " + req.IdFolder);
                isrEssApprovalFolder folder = new isrEssApprovalFolder(mDb.dbESSRCB, mDb.dbWF, req.IdFolder, "CZ");
                log.Debug("Aut. Close " + req.IdFolder + " folder created");

                // Read before the folder state changes, and reused for the client review lookup
                // and the simplified review check.
                long idMainAppProc = isrEssApprovalFolder.GetLatestIdMainApprovalProcedure(mDb.dbESSRCB, req.IdFolder, true);
                log.Debug("Aut. Close " + req.IdFolder + " GetLatestIdMainApprovalProcedure done");

                long idDoc = isrFolder.GetFolderDocumentId(mDb.dbESSRCB, req.IdFolder, false, "C_CSTA/001");
                isrClientStandpoint csta = new isrClientStandpoint(mDb.dbESSRCB, idDoc);
                csta.Note = strVyjKlienta;
                csta.Save(req.IdUser, req.User);
                log.Debug("Aut. Close " + req.IdFolder + " InsertClientStandpoin done");

                // If either check fails, the error is only logged and the transaction still
                // commits. The standpoint note is kept and no error is recorded on the request.
                if (folder.ApproveFolder(req.IdUser, req.User) && folder.VerifyAllDocumentStates())
                {
                    log.Debug("Aut. Close " + req.IdFolder + " ApproveFolder and VerifyAllDocumentStates done");
                    long idUserFolderOwner = isrEssApprovalFolder.GetLastFolderAM(mDb.dbESSRCB, mDb.dbWF, req.IdFolder);
                    string owner = isrEssApprovalFolder.GetUserShortName(mDb.dbESSRCB, idUserFolderOwner);

                    // A non-zero code from CloseProcess is only logged. The transaction still
                    // commits, and the folder state is not set to CLOSED.
                    long noteError = folder.CloseProcess(mDb.dbWF, idUserFolderOwner, owner, true);
                    if (noteError != 0) log.Error("Aut. Close " + strNoCloseProcess + noteError.ToString());
                    else
                    {
                        log.Debug("Aut. Close " + req.IdFolder + " CloseProcess done");
                        folder.SetFolderState("CLOSED", req.IdUser, req.User, true);
                        log.Debug("Aut. Close " + req.IdFolder + " SetFolderState done");

                        idDoc = isrFolder.GetFolderDocumentId(mDb.dbESSRCB, req.IdFolder, false, "C_NRD/001");

                        // Each row carries an IDPARTNER, used both for the task lookup and for the
                        // saved review.
                        DataTable dt = isrNextReviewDoc.GetClientReviews(mDb.dbESSRCB, idDoc, idMainAppProc, "CZ", true);
                        foreach (DataRow row in dt.Rows)
                        {
                            string strODoc = "";

                            DataTable tasks = RM.TaskDb.GetPartnerTasks(mDb.dbOracle, Convert.ToInt32(row["IDPARTNER"]), (int)req.IdUser, new string[] { "REVIEWEX" }, false, DateTime.MinValue, DateTime.MaxValue, "INPROCESS", "*", "*", 1, 999);
                            log.Debug("Aut. Close " + req.IdFolder + " GetPartnerTasks for " + row["IDPARTNER"].ToString() + " Count: " + tasks.Rows.Count.ToString());
                            // No in-process REVIEWEX task means nothing is saved for that partner.
                            // Exactly one task stores its FULFILLMENTTERM as a short date, and two
                            // or more store the strNRD_MoreTasks text instead of a date.
                            if (tasks.Rows.Count > 0)
                            {
                                strODoc = (tasks.Rows.Count == 1 ? Convert.ToDateTime(tasks.Rows[0]["FULFILLMENTTERM"]).ToShortDateString() : strNRD_MoreTasks);
                                isrNextReviewDoc.SaveClientReview(mDb.dbESSRCB, idDoc, Convert.ToInt64(row["IDPARTNER"]), null, null, null, null, null, null, null, null, null, null, null, null,req.IdUser, req.User, false, string.IsNullOrEmpty(strODoc) ? null : strODoc);
                                log.Debug("Aut. Close " + req.IdFolder + " SaveClientReview done");
                            }
                        }

                        bool isSimpRev = isrEssApprovalFolder.IsMainApprovalProcedureSimpRev(mDb.dbESSRCB, idMainAppProc);
                        log.Debug("Aut. Close " + req.IdFolder + " IdUser: " + req.IdUser.ToString() + " LastFolderAM: " + idUserFolderOwner.ToString() +  " IsSimplifiedReview: " + isSimpRev.ToString());
                        // The owner is mailed only when someone else made the request and the main
                        // procedure is not a simplified review. For example, with owner 17 and
                        // requester 17, no mail is sent.
                        if (req.IdUser != idUserFolderOwner && !isSimpRev)
                        {
                            Exception eex;
                            string sGroupTitle = isrFolder.GetFolderGroupTitle(mDb.dbESSRCB, req.IdFolder);
                            string sBody = string.Format(strMail_Body_ESS_CLOSE, folder.Code, sGroupTitle);
                            RB.Isor.Common.Services.Mail.SendEmail(mDb.dbESSRCB, strMail_Subject_ESS_CLOSE, sBody, idUserFolderOwner, out eex);
                            log.Debug("Aut. Close " + req.IdFolder + " Send Mail to " + idUserFolderOwner.ToString());
                        }
                    }
                }
                else log.Error("Aut. Close " + strErrorMsg_DocsNotApproved);

                mDb.dbESSRCB.CommitTransaction();
                mDb.dbWF.CommitTransaction();
            }
            catch (Exception ex)
            {
                log.Error(ex);

                mDb.dbESSRCB.RollbackTransaction();
                mDb.dbWF.RollbackTransaction();

                req.SaveError(mDb.dbESSRCB, ex);
                // The approval committed earlier is untouched; only the close is rolled back and
                // recorded as an error on the request.
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
