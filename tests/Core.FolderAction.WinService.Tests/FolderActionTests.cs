/*
 * End-to-end tests of the folder-action service and its request executor, run against the
 * PostgreSQL database that TestBase seeds. Each test queues rows in ID_FOLDERACTION, and for
 * monitoring reviews also in ID_MONITORINGREVIEW, through helpers from TestBase. It then runs them
 * in one of two ways: one ExecuteNextRequest call per request, or starting the Service subclass
 * and polling with WaitFor. Finally it checks request states, folder, step, task and checklist
 * rows, the mails queued in MAIL_QUEUE and the queries recorded by the EDL listener.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace Core.FolderAction.WinService.Tests
{
    public class FolderActionTests : TestBase
    {
        [Fact]
        public void Service_ExecutesWaitingRequests_UntilStopped()
        {
            long request = Queue("NEW_VERSION");
            Service service = new Service();
            service.Start();
            // WaitFor gives the request about 20 seconds to reach state 4; after that the worker
            // thread must still be alive.
            WaitFor(() => State(request) == 4);
            Assert.True(service.Running);

            // Running is read right after Stop returns, so this passes only if OnStop has ended
            // the worker thread before returning.
            service.Stop();

            Assert.False(service.Running);
        }

        [Fact]
        public void Service_WithNonIntegerDelay_DoesNotStartAndMailsTheError()
        {
            string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // The copied config differs only where this exact attribute text appears; if the text
            // is not found, the copy is unchanged and Start is then expected to succeed, failing
            // the test.
            File.WriteAllText(config + ".bad", File.ReadAllText(config).Replace("\"WinServiceDelay\" value=\"1\"", "\"WinServiceDelay\" value=\"x\""));
            // A second AppDomain is needed because ConfigurationManager reads the configuration
            // file of its own domain, so only a domain set up with the .bad copy sees the
            // non-integer delay.
            AppDomain domain = AppDomain.CreateDomain("BadDelay", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config + ".bad" });
            // The object lives in the other domain and is reached through a proxy, so the cast
            // works only if Service can be marshaled across domains.
            Service service = (Service)domain.CreateInstanceAndUnwrap(typeof(Service).Assembly.FullName, typeof(Service).FullName);

            // Assert.Throws<Exception> matches the exact type Exception only, so a derived
            // exception type from Start would fail here.
            Exception error = Assert.Throws<Exception>(() => service.Start());

            Assert.Equal("WinService Delay must be integer number value.", error.Message);
            Assert.False(service.Running);
            AppDomain.Unload(domain);
            // The error mail was queued from the other domain through the same connection string,
            // so it is visible on this connection; Assert.Single also requires exactly one support
            // mail.
            Assert.Contains("WinService Delay must be integer number value.", Assert.Single(Mails("support@localhost")));
        }

        [Fact]
        public void NewVersion_ClonesFolderIntoNextVersion()
        {
            long request = Queue("NEW_VERSION");

            ExecuteNextRequest();

            Assert.Equal(4, State(request));
            Assert.Equal(1, Id("SELECT COUNT(*) FROM ID_FOLDERACTION WHERE EXECUTEDAT IS NOT NULL"));
            // The clone keeps CODE 'F-' plus MainProc and sets VERSION + 1, so expecting 2 implies
            // the seeded folder, inserted without a VERSION, has version 1.
            Assert.Equal(2, Id("SELECT VERSION FROM RM_FOLDER WHERE CODE = 'F-' || @p0 AND IDFOLDER <> @p1", MainProc, Folder));
        }

        [Fact]
        public void Approve_MovesToNextOwnerAndClosesFolder_ThenNextRequestRuns()
        {
            // Partner ids come from Folder, for example Folder 7 gives 71 and 72, which keeps them
            // apart from RM_TASK and RM_CLIENTREVIEW rows that TestBase never clears.
            long one = Folder * 10 + 1, several = Folder * 10 + 2;
            DateTime term = DateTime.Today.AddMonths(3);
            // Partner one gets one REVIEWEX task and partner several gets two with the same term;
            // below, one's NEXTREVIEW must be the term as a short date, and several's must be the
            // fixed text.
            foreach (long partner in new[] { one, several, several })
                Scalar("INSERT INTO RM_TASK (TASKTYPECODE, IDPARTNER, FULFILLMENTTERM, STATE) VALUES ('REVIEWEX', @p0, @p1, 'INPROCESS')", partner, term);
            foreach (long partner in new[] { one, several })
                Scalar("INSERT INTO RM_CLIENTREVIEW (IDDOCUMENT, IDPARTNER) VALUES (@p0, @p1)", NrdDocument, partner);
            long approve = Queue("APPROVE", Owner);
            // The second request must still reach state 4 after the approval has closed the
            // folder.
            long next = Queue("NEW_VERSION");

            ExecuteNextRequest();
            ExecuteNextRequest();

            Assert.Equal(4, State(approve));
            Assert.Equal(4, State(next));
            Assert.Equal(Owner, Id("SELECT IDOWNER FROM WF_STEP WHERE IDFOLDER = @p0 AND STEPCODE = 'MONITORING'", Folder));
            Assert.Equal(0, Id("SELECT COUNT(*) FROM WF_STEP WHERE IDFOLDER = @p0 AND STATE <> 'CLOSED'", Folder));
            Assert.Equal(0, Id("SELECT COUNT(*) FROM RM_CHECKLIST WHERE IDFOLDER = @p0 AND (NOTE IS NOT NULL OR COMMENTTEXT IS NOT NULL)", Folder));
            Assert.StartsWith("Krok Vyjádření Sales byl uzavřen", (string)Scalar("SELECT NOTE FROM RM_DOCUMENT WHERE IDFOLDER = @p0 AND TEMPLATECODE = 'C_CSTA/001'", Folder));
            Assert.Equal("CLOSED", Scalar("SELECT STATE FROM RM_FOLDER WHERE IDFOLDER = @p0", Folder));
            Assert.Equal(term.ToShortDateString(), Scalar("SELECT NEXTREVIEW FROM RM_CLIENTREVIEW WHERE IDPARTNER = @p0", one));
            Assert.Equal("Existuje více úkolů", Scalar("SELECT NEXTREVIEW FROM RM_CLIENTREVIEW WHERE IDPARTNER = @p0", several));
            Assert.StartsWith("Ukončení zpracování složky", Assert.Single(Mails("am@localhost")));
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void Approve_MailsNoAm_WhenRequesterIsAmOrReviewIsSimplified(bool requesterIsAm, bool simplified)
        {
            // The CASE leaves IDUSERAM unchanged unless requesterIsAm is true, which makes the
            // requester the AM; each data row tests one of the two conditions on its own.
            Scalar("UPDATE RM_FOLDER SET SIMPREV = @p1, IDUSERAM = CASE WHEN @p2 THEN @p3 ELSE IDUSERAM END WHERE IDFOLDER = @p0",
                Folder, simplified, requesterIsAm, Requester);
            long request = Queue("APPROVE", Owner);

            ExecuteNextRequest();

            Assert.Equal("CLOSED", Scalar("SELECT STATE FROM RM_FOLDER WHERE IDFOLDER = @p0", Folder));
            Assert.Empty(Mails("am@localhost"));
            Assert.Empty(Mails("requester@localhost"));
        }

        [Fact]
        public void Approve_WithUnverifiedDocument_LeavesFolderApprovedAndOpen()
        {
            // One document that is not VERIFIED makes the stub's VerifyAllDocumentStates false,
            // because it counts documents whose state is distinct from VERIFIED; the request still
            // ends in state 4.
            Scalar("UPDATE RM_DOCUMENT SET STATE = 'DRAFT' WHERE IDDOCUMENT = @p0", NrdDocument);
            long request = Queue("APPROVE", Owner);

            ExecuteNextRequest();

            Assert.Equal(4, State(request));
            Assert.Equal("APPROVED", Scalar("SELECT STATE FROM RM_FOLDER WHERE IDFOLDER = @p0", Folder));
            Assert.Equal("ACTIVE", Scalar("SELECT STATE FROM WF_STEP WHERE IDFOLDER = @p0 AND STEPCODE = 'MONITORING'", Folder));
        }

        [Fact]
        public void MonitoringReview_CreatesReplansAndDeletesTasks()
        {
            long partner = Folder * 10;
            long replanned = Task(partner), deleted = Task(partner);
            DateTime createTerm = DateTime.Today.AddMonths(6), replanTerm = DateTime.Today.AddDays(10);
            long request = Queue("MONITORINGREVIEW");
            // A CREATE row carries a partner and no task; REPLAN and DELETE rows carry a task and
            // no partner, and DELETE has no term.
            Review(request, "MONITORINGEX", "CREATE", null, partner, createTerm);
            Review(request, "REVIEWEX", "REPLAN", replanned, null, replanTerm);
            Review(request, "REVIEWEX", "DELETE", deleted, null, null);

            ExecuteNextRequest();

            Assert.Equal(4, State(request));
            Assert.Equal(0, Id("SELECT COUNT(*) FROM ID_MONITORINGREVIEW WHERE EXECUTEDAT IS NULL"));
            // New and replanned tasks must get the folder's LevelIII user as author and its LPAM
            // as fulfiller, both taken from the seeded RM_FOLDER row.
            Assert.Equal(1, Id(@"SELECT COUNT(*) FROM RM_TASK WHERE IDPARTNER = @p0 AND TASKTYPECODE = 'MONITORINGEX' AND STATE = 'INPROCESS'
                AND FULFILLMENTTERM = @p1 AND IDAUTHOR = @p2 AND IDFULFILLER = @p3", partner, createTerm, LevelIII, Lpam));
            Assert.Equal(1, Id("SELECT COUNT(*) FROM RM_TASK WHERE IDTASK = @p0 AND FULFILLMENTTERM = @p1 AND IDAUTHOR = @p2 AND IDFULFILLER = @p3",
                replanned, replanTerm, LevelIII, Lpam));
            Assert.Equal("DELETED", Scalar("SELECT STATE FROM RM_TASK WHERE IDTASK = @p0", deleted));
            Assert.Contains("IdTask=" + replanned, Assert.Single(Mails("lpam@localhost")));
        }

        [Theory]
        [InlineData("REVIEWEX", 40, false)]
        [InlineData("MONITORINGEX", -400, true)]
        [InlineData("MONITORINGEX", 40, false)]
        public void Replan_NotifiesFulfillerOnlyWithinTheTermWindow(string taskType, int days, bool notified)
        {
            long task = Task(Folder * 10);
            long request = Queue("MONITORINGREVIEW");
            // Only the MONITORINGEX row with a term 400 days in the past expects a mail to the
            // LPAM. The REVIEWEX row and the MONITORINGEX row with a term 40 days ahead expect
            // none.
            Review(request, taskType, "REPLAN", task, null, DateTime.Today.AddDays(days));

            ExecuteNextRequest();

            Assert.Equal(4, State(request));
            Assert.Equal(notified ? 1 : 0, Mails("lpam@localhost").Length);
        }

        [Fact]
        public void MonitoringReview_RowWithoutTask_FailsTheRequestAndRollsBackItsRows()
        {
            long partner = Folder * 10;
            long request = Queue("MONITORINGREVIEW");
            long created = Review(request, "MONITORINGEX", "CREATE", null, partner, DateTime.Today.AddMonths(6));
            // This REPLAN row has neither a task nor a partner and must make the whole request
            // fail.
            long failing = Review(request, "REVIEWEX", "REPLAN", null, null, DateTime.Today);

            // ThrowsAny also accepts derived exception types, unlike Throws.
            Assert.ThrowsAny<Exception>(() => ExecuteNextRequest());

            Assert.Equal(5, State(request));
            Assert.Contains("InvalidOperationException", (string)Scalar("SELECT ERRORMSG FROM ID_FOLDERACTION WHERE IDFOLDERACTION = @p0", request));
            Assert.Contains("InvalidOperationException", (string)Scalar("SELECT ERRORMSG FROM ID_MONITORINGREVIEW WHERE IDMONITORINGREVIEW = @p0", failing));
            // A NULL EXECUTEDAT on the CREATE row and no task left for the partner show that the
            // earlier row's work was rolled back along with the failure.
            Assert.IsType<DBNull>(Scalar("SELECT EXECUTEDAT FROM ID_MONITORINGREVIEW WHERE IDMONITORINGREVIEW = @p0", created));
            Assert.Equal(0, Id("SELECT COUNT(*) FROM RM_TASK WHERE IDPARTNER = @p0", partner));
        }

        [Fact]
        public void FailingRequest_IsMarkedFailedAndMailed_AndServiceGoesOn()
        {
            // APPROVE without an owner is queued before a NEW_VERSION request. The service must
            // mark it state 5, create no MONITORING step and mail both the requester and support,
            // then still run the second request.
            long failing = Queue("APPROVE");
            long next = Queue("NEW_VERSION");
            Service service = new Service();
            service.Start();
            try { WaitFor(() => State(next) == 4); }
            finally { service.Stop(); }

            Assert.Equal(5, State(failing));
            Assert.Contains("InvalidOperationException", (string)Scalar("SELECT ERRORMSG FROM ID_FOLDERACTION WHERE IDFOLDERACTION = @p0", failing));
            Assert.Equal(0, Id("SELECT COUNT(*) FROM WF_STEP WHERE IDFOLDER = @p0 AND STEPCODE = 'MONITORING'", Folder));
            Assert.StartsWith("ISOR - Chyba při zpracování požadavku", Assert.Single(Mails("requester@localhost")));
            Assert.StartsWith("Chyba Core.FolderAction,WinService!", Assert.Single(Mails("support@localhost")));
        }

        [Fact]
        public void ExecutedRequest_ReloadsFolderInEdl()
        {
            Queue("NEW_VERSION");

            ExecuteNextRequest();

            // EdlQueries is filled on the listener's callback thread, so it is read under the same
            // lock; exactly one reload query is expected.
            lock (EdlQueries) Assert.Equal(new[] { "actionCode=ReloadEssFolder&objectId=" + Folder }, EdlQueries);
        }

        [Fact]
        public void Installer_NamesServiceFromExeConfig()
        {
            // Single fails if ProjectInstaller holds no ServiceInstaller or more than one.
            ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();

            Assert.Equal("Core.FolderAction.WinService", installer.ServiceName);
        }

        private static long Task(long partner)
        {
            // Inserts an open REVIEWEX task with a fixed term for the partner and returns its
            // generated IDTASK; task types under test go on the review row, not on the task.
            return Id("INSERT INTO RM_TASK (TASKTYPECODE, IDPARTNER, FULFILLMENTTERM, STATE) VALUES ('REVIEWEX', @p0, '2030-01-01', 'INPROCESS') RETURNING IDTASK", partner);
        }

        private static long Review(long request, string taskType, string action, long? task, long? partner, DateTime? term)
        {
            // Inserts one review row for the request and returns its id; a null task, partner or
            // term is sent as SQL NULL by Scalar.
            return Id(@"INSERT INTO ID_MONITORINGREVIEW (IDFOLDERACTION, TASKTYPECODE, ACTIONCODE, IDTASK, IDPARTNER, TASKTERM)
                VALUES (@p0, @p1, @p2, @p3, @p4, @p5) RETURNING IDMONITORINGREVIEW", request, taskType, action, task, partner, term);
        }
    }
}
