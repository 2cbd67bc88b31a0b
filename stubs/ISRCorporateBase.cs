// Stand-in for the ISOR core cz.belletix.ISRCorporateBase over the stand-in tables of isor.sql.
// The CRM and the team heads are not rebuilt: the calls that reach them only log.
using System;
using System.Data;
using cz.belletix.db;
using cz.belletix.isor.Utils;
using log4net;

namespace cz.belletix.ISRCorporateBase
{
    internal static class Query
    {
        private static ParameterCollection Params(DBLib db, long id, string text, long? other)
        {
            ParameterCollection pc = new ParameterCollection(db);
            pc.AddLong("ID", id);
            pc.AddString("TEXT", text);
            pc.AddLong("OTHER", other);
            return pc;
        }

        internal static DataTable Rows(DBLib db, string sql, long id, string text = null)
        {
            return db.GetDataTable(sql, Params(db, id, text, null));
        }

        internal static object Scalar(DBLib db, string sql, long id, string text = null)
        {
            DataTable dt = Rows(db, sql, id, text);
            return dt.Rows.Count > 0 ? dt.Rows[0][0] : null;
        }

        internal static int Execute(DBLib db, string sql, long id, string text = null, long? other = null)
        {
            return db.ExecuteNonQuery(sql, Params(db, id, text, other));
        }
    }

    public class isrEssApprovalFolder
    {
        private static readonly ILog log = LogManager.GetLogger("ISRCorporateBase");

        private readonly DBLib db;
        private readonly DBLib dbWF;
        private readonly long idFolder;

        public string Code { get; private set; }

        public isrEssApprovalFolder(DBLib db, DBLib dbWF, long idFolder, string lang)
        {
            this.db = db;
            this.dbWF = dbWF;
            this.idFolder = idFolder;
            object code = Query.Scalar(db, "SELECT CODE FROM RM_FOLDER WHERE IDFOLDER = @ID", idFolder);
            if (code == null) throw new Exception("Folder " + idFolder + " does not exist.");
            Code = code.ToString();
        }

        public void CloneFolder(long idUser, string user)
        {
            Query.Execute(db, @"INSERT INTO RM_FOLDER (CODE, VERSION, STATE, GROUPTITLE, IDMAINAPPPROC, SIMPREV, IDUSERAM, IDUSERLPAM, IDUSERLEVELIII)
                SELECT CODE, VERSION + 1, STATE, GROUPTITLE, IDMAINAPPPROC, SIMPREV, IDUSERAM, IDUSERLPAM, IDUSERLEVELIII FROM RM_FOLDER WHERE IDFOLDER = @ID", idFolder);
        }

        public bool ApproveFolder(long idUser, string user)
        {
            return Query.Execute(db, "UPDATE RM_FOLDER SET STATE = 'APPROVED' WHERE IDFOLDER = @ID", idFolder) > 0;
        }

        public bool VerifyAllDocumentStates()
        {
            return Convert.ToInt64(Query.Scalar(db, "SELECT COUNT(*) FROM RM_DOCUMENT WHERE IDFOLDER = @ID AND STATE IS DISTINCT FROM 'VERIFIED'", idFolder)) == 0;
        }

        public void SetFolderState(string state, long idUser, string user, bool check)
        {
            Query.Execute(db, "UPDATE RM_FOLDER SET STATE = @TEXT WHERE IDFOLDER = @ID", idFolder, state);
        }

        public void GenerateNewStep(string stepCode, long idUser)
        {
            Query.Execute(dbWF, "INSERT INTO WF_STEP (IDFOLDER, STEPCODE, STATE) VALUES (@ID, @TEXT, 'NEW')", idFolder, stepCode);
        }

        public void AproveAndMoveNext(long idNextOwner, long idUser, string user, string appUrl, string nextStepCode)
        {
            Query.Execute(dbWF, "UPDATE WF_STEP SET STATE = 'DONE' WHERE IDFOLDER = @ID AND STATE = 'ACTIVE'", idFolder);
            Query.Execute(dbWF, "UPDATE WF_STEP SET STATE = 'ACTIVE', IDOWNER = @OTHER WHERE IDFOLDER = @ID AND STATE = 'NEW' AND STEPCODE = @TEXT",
                idFolder, nextStepCode, idNextOwner);
        }

        public long CloseProcess(DBLib dbWF, long idUser, string user, bool check)
        {
            return Query.Execute(dbWF, "UPDATE WF_STEP SET STATE = 'CLOSED' WHERE IDFOLDER = @ID", idFolder) > 0 ? 0 : 1;
        }

        public void AproveSalesRisk(string stApTypeCode, string stSalesRisk)
        {
            log.InfoFormat("AproveSalesRisk(idFolder:{0}, {1}, {2}) reaches the CRM: not rebuilt", idFolder, stApTypeCode, stSalesRisk);
        }

        public void SendLimitsToCRM(string stApTypeCode, string stSalesRisk, long idUser, string user)
        {
            log.InfoFormat("SendLimitsToCRM(idFolder:{0}, {1}, {2}) reaches the CRM: not rebuilt", idFolder, stApTypeCode, stSalesRisk);
        }

        public void SendMailToTeamHeadAndGoToMonitoringReview(long idNextOwner, string stApTypeCode, string nextStepCode,
            string stSalesRisk, string appUrl, long idUser, long idMainAppProc)
        {
            log.InfoFormat("SendMailToTeamHeadAndGoToMonitoringReview(idFolder:{0}, idNextOwner:{1}) reaches the team heads: not rebuilt", idFolder, idNextOwner);
        }

        public static long GetLatestIdMainApprovalProcedure(DBLib db, long idFolder, bool check)
        {
            return Convert.ToInt64(Query.Scalar(db, "SELECT IDMAINAPPPROC FROM RM_FOLDER WHERE IDFOLDER = @ID", idFolder));
        }

        public static long GetLastFolderAM(DBLib db, DBLib dbWF, long idFolder)
        {
            return Convert.ToInt64(Query.Scalar(db, "SELECT IDUSERAM FROM RM_FOLDER WHERE IDFOLDER = @ID", idFolder));
        }

        public static long? GetLastFolderLPAM(DBLib db, DBLib dbWF, long idFolder)
        {
            return Util.GetNullableLong(Query.Scalar(db, "SELECT IDUSERLPAM FROM RM_FOLDER WHERE IDFOLDER = @ID", idFolder));
        }

        public static long? GetLastFolderLevelIII(DBLib db, DBLib dbWF, long idFolder)
        {
            return Util.GetNullableLong(Query.Scalar(db, "SELECT IDUSERLEVELIII FROM RM_FOLDER WHERE IDFOLDER = @ID", idFolder));
        }

        public static bool IsMainApprovalProcedureSimpRev(DBLib db, long idMainAppProc)
        {
            return Convert.ToInt64(Query.Scalar(db, "SELECT COUNT(*) FROM RM_FOLDER WHERE IDMAINAPPPROC = @ID AND SIMPREV", idMainAppProc)) > 0;
        }

        public static string GetUserShortName(DBLib db, long idUser)
        {
            return Convert.ToString(Query.Scalar(db, "SELECT SHORTNAME FROM RM_USER WHERE IDUSER = @ID", idUser));
        }
    }

    public static class isrFolder
    {
        public static string GetActiveStepTemplateCode(DBLib db, DBLib dbWF, long idFolder)
        {
            return Convert.ToString(Query.Scalar(dbWF, "SELECT STEPCODE FROM WF_STEP WHERE IDFOLDER = @ID AND STATE = 'ACTIVE'", idFolder));
        }

        public static bool ExistFolderNextStep(DBLib db, DBLib dbWF, long idFolder)
        {
            return Convert.ToInt64(Query.Scalar(dbWF, "SELECT COUNT(*) FROM WF_STEP WHERE IDFOLDER = @ID AND STATE = 'NEW'", idFolder)) > 0;
        }

        public static long GetFolderDocumentId(DBLib db, long idFolder, bool check, string templateCode)
        {
            return Convert.ToInt64(Query.Scalar(db, "SELECT IDDOCUMENT FROM RM_DOCUMENT WHERE IDFOLDER = @ID AND TEMPLATECODE = @TEXT", idFolder, templateCode));
        }

        public static string GetFolderGroupTitle(DBLib db, long idFolder)
        {
            return Convert.ToString(Query.Scalar(db, "SELECT GROUPTITLE FROM RM_FOLDER WHERE IDFOLDER = @ID", idFolder));
        }
    }

    public static class isrStandpoint
    {
        public static string GetCurrentStepResolution(DBLib db, DBLib dbWF, long idDocument)
        {
            return Convert.ToString(Query.Scalar(db, "SELECT RESOLUTION FROM RM_DOCUMENT WHERE IDDOCUMENT = @ID", idDocument));
        }
    }

    public static class isrChecklist
    {
        public static void ClearNotesInChecklist(DBLib db, long idFolder, long idAppProc, string user, bool check)
        {
            Query.Execute(db, "UPDATE RM_CHECKLIST SET NOTE = NULL WHERE IDFOLDER = @ID AND IDAPPPROC = @OTHER", idFolder, null, idAppProc);
        }

        public static void ClearCommentInChecklist(DBLib db, long idFolder, long idAppProc, string user, bool check)
        {
            Query.Execute(db, "UPDATE RM_CHECKLIST SET COMMENTTEXT = NULL WHERE IDFOLDER = @ID AND IDAPPPROC = @OTHER", idFolder, null, idAppProc);
        }
    }

    public class isrClientStandpoint
    {
        private readonly DBLib db;
        private readonly long idDocument;

        public string Note { get; set; }

        public isrClientStandpoint(DBLib db, long idDocument)
        {
            this.db = db;
            this.idDocument = idDocument;
        }

        public void Save(long idUser, string user)
        {
            Query.Execute(db, "UPDATE RM_DOCUMENT SET NOTE = @TEXT WHERE IDDOCUMENT = @ID", idDocument, Note);
        }
    }

    public static class isrNextReviewDoc
    {
        public static DataTable GetClientReviews(DBLib db, long idDocument, long idMainAppProc, string lang, bool check)
        {
            return Query.Rows(db, "SELECT IDPARTNER, NEXTREVIEW FROM RM_CLIENTREVIEW WHERE IDDOCUMENT = @ID ORDER BY IDPARTNER", idDocument);
        }

        public static void SaveClientReview(DBLib db, long idDocument, long idPartner, object p1, object p2, object p3, object p4,
            object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12,
            long idUser, string user, bool check, string nextReview)
        {
            Query.Execute(db, "UPDATE RM_CLIENTREVIEW SET NEXTREVIEW = @TEXT WHERE IDDOCUMENT = @ID AND IDPARTNER = @OTHER", idDocument, nextReview, idPartner);
        }
    }
}
