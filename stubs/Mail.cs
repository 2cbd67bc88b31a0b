// Stand-in for the ISOR mail service RB.Isor.Common.Services: queues the mail in table MAIL_QUEUE.
using System;
using cz.belletix.db;

namespace RB.Isor.Common.Services
{
    public static class Mail
    {
        public static bool SendEmail(DBLib db, string subject, string body, string mailTo, out Exception exception)
        {
            return Queue(db, subject, body, mailTo, null, out exception);
        }

        public static bool SendEmail(DBLib db, string subject, string body, long idUser, out Exception exception)
        {
            return Queue(db, subject, body, null, idUser, out exception);
        }

        private static bool Queue(DBLib db, string subject, string body, string mailTo, long? idUser, out Exception exception)
        {
            exception = null;
            try
            {
                ParameterCollection pc = new ParameterCollection(db);
                pc.AddString("MAILTO", mailTo);
                pc.AddLong("IDUSER", idUser);
                pc.AddString("SUBJECT", subject);
                pc.AddString("BODY", body);
                db.ExecuteNonQuery(@"INSERT INTO MAIL_QUEUE (MAILTO, SUBJECT, BODY, CREATEDAT)
                    SELECT COALESCE(@MAILTO, (SELECT EMAIL FROM RM_USER WHERE IDUSER = @IDUSER)), @SUBJECT, @BODY, now()", pc);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }
    }
}
