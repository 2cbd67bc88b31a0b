// Stand-in for the ISOR data library cz.belletix.db: a provider from DbProviderFactories, one open connection.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace cz.belletix.db
{
    public class DBLib
    {
        internal DbProviderFactory Factory;
        private DbConnection connection;
        private DbTransaction transaction;

        public static DBLib CreateDBLib(string providerName, string schema, string connectionString)
        {
            DBLib db = new DBLib { Factory = DbProviderFactories.GetFactory(providerName) };
            db.connection = db.Factory.CreateConnection();
            db.connection.ConnectionString = connectionString;
            db.connection.Open();
            return db;
        }

        public void BeginTransaction()
        {
            transaction = connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            transaction.Commit();
            transaction = null;
        }

        public void RollbackTransaction()
        {
            transaction?.Rollback();
            transaction = null;
        }

        public DataTable GetDataTable(string sql, ParameterCollection pc)
        {
            DataTable dt = new DataTable();
            using (DbDataReader reader = CreateCommand(sql, CommandType.Text, pc).ExecuteReader())
                dt.Load(reader);
            return dt;
        }

        public int ExecuteNonQuery(string sql, ParameterCollection pc)
        {
            return CreateCommand(sql, CommandType.Text, pc).ExecuteNonQuery();
        }

        public int ExecuteProcedure(string name, ParameterCollection pc)
        {
            return CreateCommand(name, CommandType.StoredProcedure, pc).ExecuteNonQuery();
        }

        private DbCommand CreateCommand(string text, CommandType type, ParameterCollection pc)
        {
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = text;
            cmd.CommandType = type;
            cmd.Transaction = transaction;
            if (pc != null)
                cmd.Parameters.AddRange(pc.ToArray());
            return cmd;
        }
    }

    public class ParameterCollection : List<DbParameter>
    {
        private readonly DBLib db;

        public ParameterCollection(DBLib db)
        {
            this.db = db;
        }

        public DbParameter Add(string name, object value)
        {
            DbParameter p = db.Factory.CreateParameter();
            p.ParameterName = name;
            p.Value = value;
            Add(p);
            return p;
        }

        public DbParameter AddLong(string name, object value)
        {
            DbParameter p = Add(name, value == null || value is DBNull ? (object)DBNull.Value : Convert.ToInt64(value));
            p.DbType = DbType.Int64;
            return p;
        }

        public DbParameter AddString(string name, string value)
        {
            DbParameter p = Add(name, (object)value ?? DBNull.Value);
            p.DbType = DbType.String;
            return p;
        }

        public DbParameter AddDateTime(string name, DateTime value)
        {
            DbParameter p = Add(name, value);
            p.DbType = DbType.DateTime;
            return p;
        }
    }
}
