// Stand-in for the ISOR RM library: partner tasks from table RM_TASK, texts from RmUtil.restext.
using System;
using System.Data;
using System.Data.Common;
using System.Resources;
using Oracle.DataAccess.Client;

namespace RM
{
    public static class TaskDb
    {
        public static DataTable GetPartnerTasks(OracleConnection conn, int idPartner, int idUser, string[] taskTypeCodes,
            bool onlyMine, DateTime from, DateTime to, string state, string objectTypeCode, string code, int page, int pageSize)
        {
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT * FROM RM_TASK WHERE IDPARTNER = @P AND TASKTYPECODE = ANY(@T) AND STATE = @S
                AND FULFILLMENTTERM BETWEEN @F AND @TO ORDER BY FULFILLMENTTERM, IDTASK LIMIT @N OFFSET @O";
            object[] values = { idPartner, taskTypeCodes, state, from, to, pageSize, (page - 1) * pageSize };
            string[] names = { "P", "T", "S", "F", "TO", "N", "O" };
            for (int i = 0; i < names.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = names[i];
                p.Value = values[i];
                cmd.Parameters.Add(p);
            }
            DataTable dt = new DataTable();
            using (DbDataReader reader = cmd.ExecuteReader())
                dt.Load(reader);
            return dt;
        }
    }

    public static class RmUtil
    {
        private static readonly ResourceManager resources = new ResourceManager("RM.RmUtil", typeof(RmUtil).Assembly);

        public static string GetString(string key)
        {
            return resources.GetString(key);
        }
    }
}
