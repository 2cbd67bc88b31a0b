/*
 * Builds the database access objects for the service from two named connection strings in the
 * application configuration file. ESSRCB and WF each become a DBLib, and a separate Oracle
 * connection is opened on the ESSRCB string. Any failure stops construction with an exception that
 * names the connection and keeps the original as the inner exception.
 */
using cz.belletix.db;
using System;
using System.Configuration;

namespace Core.FolderAction.WinService
{
    public class Db
    {
        internal ConnectionStringSettings sESSRCB;
        internal ConnectionStringSettings sWF;

        public DBLib dbESSRCB { get; set; }
        public DBLib dbWF { get; set; }
        public Oracle.DataAccess.Client.OracleConnection dbOracle { get; set; }
        /// <summary>
        /// Both connection strings are read before any connection is attempted, so a missing
        /// configuration entry fails before anything is opened.
        /// </summary>
        public Db()
        {
            sESSRCB = GetConnString("ESSRCB");
            sWF = GetConnString("WF");

            try
            {
                dbESSRCB = DBLib.CreateDBLib(sESSRCB.ProviderName, string.Empty, sESSRCB.ConnectionString);
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("DB connection ESSRCB can not be created. {0}", ex.Message), ex);
            }

            try
            {
                dbWF = DBLib.CreateDBLib(sWF.ProviderName, string.Empty, sWF.ConnectionString);
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("DB connection WF can not be created. {0}", ex.Message), ex);
            }

            try
            {
                // Uses the same connection string as dbESSRCB and is opened at once, so a bad
                // ESSRCB string or an unreachable server fails here, inside the constructor.
                dbOracle = new Oracle.DataAccess.Client.OracleConnection(sESSRCB.ConnectionString);
                dbOracle.Open();
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("DB connection Oracle can not be created. {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// ConnectionStrings returns null for a name that is not configured; that case and an empty
        /// connection string both throw instead of returning.
        /// </summary>
        protected ConnectionStringSettings GetConnString(string name)
        {
            var settings = ConfigurationManager.ConnectionStrings[name];
            if (settings == null || String.IsNullOrEmpty(settings.ConnectionString))
            {
                throw new Exception(
                    String.Format("Connection string '{0}' must be specified in configuration file.", name));
            }
            return settings;
        }
    }
}
