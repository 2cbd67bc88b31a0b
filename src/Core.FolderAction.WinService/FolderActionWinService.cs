/*
 * Windows service that polls for folder action requests on a background thread. OnStart opens the
 * shared Db connections, reads WinServiceDelay as a number of seconds and starts ServiceMain.
 * ServiceMain waits for that delay, hands the next request to a fresh Executor and repeats. OnStop
 * signals a ManualResetEvent that ends the wait, then waits up to ten seconds for the thread. A
 * failure in any cycle is logged and mailed to the ErrorSendTo address from configuration, and
 * polling continues.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using System.ComponentModel;
using System.Threading;

using log4net;

namespace Core.FolderAction.WinService
{
    public class FolderActionWinService : ServiceBase
    {
        private static readonly ILog log = LogManager.GetLogger("FolderActionWinService");

        protected Thread mThread = null;
        /// <summary>
        /// Signalled only by OnStop; ServiceMain's timed wait on it also serves as the pause
        /// between cycles.
        /// </summary>
        protected ManualResetEvent mShutDownEvent = null;
        /// <summary>
        /// Built from mWinServiceDelay taken as whole seconds.
        /// </summary>
        protected TimeSpan mDelay;
        protected int mWinServiceDelay;

        /// <summary>
        /// Created once in OnStart and shared by every Executor the loop creates.
        /// </summary>
        protected Db mDb;


        private IContainer components = null;

        public FolderActionWinService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] aArgs)
        {
            log.Info("*** Start of Service ***");
            try
            {
                mDb = new Db();

                string vWinServiceDelay = System.Configuration.ConfigurationManager.AppSettings["WinServiceDelay"];
                // A missing or empty setting fails the start. A value such as "30" becomes a
                // 30-second pause before each request.
                if (vWinServiceDelay == string.Empty || vWinServiceDelay == null) throw new Exception("WinService Delay must be specified in configuration file.");

                try
                {
                    mWinServiceDelay = Convert.ToInt32(vWinServiceDelay);
                }
                catch (Exception)
                {
                    // Any non-integer text fails the start with this message instead of the
                    // conversion error.
                    throw new Exception("WinService Delay must be integer number value.");
                }

                mDelay = new TimeSpan(0, 0, 0, mWinServiceDelay, 0);

                // Created non-signalled before the thread starts, because ServiceMain waits on it
                // straight away.
                mShutDownEvent = new ManualResetEvent(false);
                ThreadStart vThreadMethodStart = new ThreadStart(ServiceMain);
                mThread = new Thread(vThreadMethodStart);
                mThread.Start();
                log.Info("--- Thread for ServiceMain started ---");

                base.OnStart(aArgs);
            }
            catch (Exception excp)
            {
                log.Error("ERROR ", excp);
                try
                {
                    log.InfoFormat("Mail: Došlo k chybě {0} ve službě {1}, MailTo: {2}", excp.Message
                        , ConfigurationManager.AppSettings.Get("ServiceInstanceName")
                        , System.Configuration.ConfigurationManager.AppSettings.Get("ErrorSendTo"));
                    Exception e;
                    RB.Isor.Common.Services.Mail.SendEmail(mDb.dbESSRCB, "Chyba Core.FolderAction,WinService!",
                        "Došlo k chybě " + excp.Message + " ve službě " + ConfigurationManager.AppSettings.Get("ServiceInstanceName") + " \n" + excp.ToString()
                        , System.Configuration.ConfigurationManager.AppSettings.Get("ErrorSendTo"), out e);
                }
                catch (Exception e)
                {
                    log.Error(e);
                }
                // Rethrown after the mail attempt so the service control manager sees the start
                // fail.
                throw;
            }
        }

        protected override void OnStop()
        {
            if (mShutDownEvent != null)
                mShutDownEvent.Set();
            if (mThread != null)
                mThread.Join(10000);
            log.Info("--- Stop of Sevice ---");
            base.OnStop();
        }

        protected void ServiceMain()
        {
            bool vShouldExit = false;

            log.Info("--- SeviceMain started ---");

            while (true)
            {
                Executor vExecutor = null;
                try
                {
                    // The pause comes first in each cycle, so the first request is handled one
                    // delay after start. A stop signal ends the wait early and leaves the loop.
                    vShouldExit = mShutDownEvent.WaitOne(mDelay, true);
                    if (vShouldExit)
                    {
                        return;
                    }

                    // A new Executor for every cycle, all using the same Db.
                    vExecutor = new Executor(mDb);
                    vExecutor.ExecuteNextRequest();
                }
                catch (Exception excp)
                {
                    // Errors from a cycle, including those ExecuteNextRequest rethrows, are logged
                    // and mailed without ending the loop.
                    log.Error("ServiceMain - ", excp);
                    try
                    {
                        log.InfoFormat("Mail: Došlo k chybě {0} ve službě {1}, MailTo: {2}", excp.Message
                            ,ConfigurationManager.AppSettings.Get("ServiceInstanceName")
                            , ConfigurationManager.AppSettings.Get("ErrorSendTo"));
                        Exception e;
                        RB.Isor.Common.Services.Mail.SendEmail(mDb.dbESSRCB, "Chyba Core.FolderAction,WinService!",
                            "Došlo k chybě " + excp.Message + " ve službě " + ConfigurationManager.AppSettings.Get("ServiceInstanceName") + " \n" + excp.ToString()
                            , System.Configuration.ConfigurationManager.AppSettings.Get("ErrorSendTo"), out e);
                    }
                    catch (Exception e)
                    {
                        log.Error(e);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName comes from ServiceInstanceName, the same key the installer reads, so the
        /// running service matches the registered name.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = ConfigurationManager.AppSettings.Get("ServiceInstanceName");
        }
    }
}
