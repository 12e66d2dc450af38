/*
 * Thin ADO.NET wrapper around SQL Server that the backup and restore code goes through for every
 * statement. The target server and database come from the static DBIP and DBName, shared by all
 * instances, so they must be set before the first query; a blank DBName falls back to master. Each
 * call opens its own connection, attaches any given parameters, runs the command and closes the
 * connection, rethrowing SqlException. ExecuteSqlTran_1 runs a list of statements in a single
 * transaction.
 */
using System;
using ScaleBLL;
using System.Data.SqlClient;
using System.Data;

namespace DataBackupRestore
{
    /// <summary>
    /// 数据库操作
    /// </summary>
    public class DB
    {
        /// <summary>
        /// Static, so one assignment affects every DB instance and every connection string built
        /// afterwards.
        /// </summary>
        private static string _ip;
        public static string DBIP
        {
            get { return _ip; }
            set { _ip = value; } 
        }

        private static string _dbName;
        public static string DBName
        {
            get { return _dbName; }
            set { _dbName = value; }
        }

        private string connectionString
        {
            get
            {
                // Empty or whitespace DBName connects to master; otherwise the named database
                // becomes the initial catalog. The same fixed sa login is used either way.
                if (string.IsNullOrWhiteSpace(DBName))
                    return string.Format("Data Source={0};Initial Catalog=master;User ID=sa;Pwd=<DB_PASSWORD>", DBIP);
                else
                     return string.Format("Data Source={0};Initial Catalog={1};User ID=sa;Pwd=<DB_PASSWORD>", DBIP, DBName);
            }
        }

        #region 新函数
        /// <summary>
        /// 返回数据表
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public DataTable ExecuteDataTable(string sql)
        {
            try
            {
                return ExecuteDataTable(sql, CommandType.Text, null);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 功能函数。
        /// 返回数据表。
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="commandtype">命令类型</param>
        /// <param name="parameters">参数</param>
        /// <returns></returns>
        public DataTable ExecuteDataTable(string sql, CommandType commandtype, SqlParameter[] parameters)
        {
            DataTable dt = new DataTable();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand comm = new SqlCommand(sql, conn))
                {
                    try
                    {
                        comm.CommandType = commandtype;
                        if (parameters != null)
                        {
                            // SqlParameter objects are added as they are; one that is already in
                            // another command's collection makes Add throw, so callers must pass a
                            // fresh array per call.
                            foreach (SqlParameter p in parameters)
                            {
                                comm.Parameters.Add(p);
                            }
                        }
                        // Fill opens and closes the connection itself, so no explicit Open is
                        // needed here.
                        SqlDataAdapter da = new SqlDataAdapter(comm);
                        da.Fill(dt);
                    }
                    catch (SqlException ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        conn.Close();
                        comm.Connection.Close();
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// 功能函数。
        /// 执行一条不返回结果的SQL命令。
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sql)
        {
            try
            {
                return ExecuteNonQuery(sql, CommandType.Text, null);
            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// 功能函数。
        /// 执行一条不返回结果的SQL命令。
        /// </summary>
        /// <param name="sql">SQL语句。</param>
        /// <param name="commandType">命令类型。</param>
        /// <param name="parameters">可变参。</param>
        /// <returns>返回受影响的行数。</returns>
        public int ExecuteNonQuery(string sql, CommandType commandType, SqlParameter[] parameters)
        {
            int num = 0;
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand(sql, conn);
            cmd.CommandType = commandType;
            if (parameters != null)
            {
                foreach (SqlParameter p in parameters)
                {
                    cmd.Parameters.Add(p);
                }
            }
            try
            {
                // The connection is opened explicitly and closed in finally whatever the outcome;
                // the returned count is whatever ExecuteNonQuery reports for the batch.
                conn.Open();
                num = cmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                throw ex;
            }
            finally
            {
                conn.Close();
            }
            return num;
        }

        /// <summary>
        /// 功能函数。
        /// 执行一条返回第一条记录第一列的SQL命令。
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public object ExecuteScalar(string sql)
        {
            try
            {
                return ExecuteScalar(sql, CommandType.Text, null);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 功能函数。
        /// 执行一条返回第一条记录第一列的SQL命令。
        /// </summary>
        /// <param name="sql">SQL语句。</param>
        /// <param name="commandType">命令类型。</param>
        /// <param name="parameters">可变参。</param>
        /// <returns>返回第一条记录第一列。</returns>
        public object ExecuteScalar(string sql, CommandType commandType, SqlParameter[] parameters)
        {
            object o = null;
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand(sql, conn);
            cmd.CommandType = commandType;
            if (parameters != null)
            {
                foreach (SqlParameter p in parameters)
                {
                    cmd.Parameters.Add(p);
                }
            }
            try
            {
                conn.Open();
                // Returns the first column of the first row, or null when the query produces no
                // rows.
                o = cmd.ExecuteScalar();
            }
            catch (SqlException ex)
            {
                throw ex;
            }
            finally
            {
                conn.Close();
                cmd.Connection.Close();
            }
            return o;
        }
        #endregion

        /// <summary>
        /// Runs every statement in the list on one connection inside one transaction, committing
        /// only if all succeed.
        /// </summary>
        public bool ExecuteSqlTran_1(System.Collections.ArrayList SqlList)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            conn.Open();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            SqlTransaction tran = conn.BeginTransaction();
            cmd.Transaction = tran;

            try
            {
                for (int n = 0; n < SqlList.Count; n++)
                {
                    string cmdText = SqlList[n].ToString();
                    // Entries whose trimmed text is shorter than two characters, such as empty
                    // strings, are skipped rather than sent to the server.
                    if (cmdText.Trim().Length > 1)
                    {
                        cmd.CommandText = cmdText;
                        cmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
                return true;
            }
            catch (SqlException e)
            {
                // On an SqlException all earlier statements in the list are rolled back and the
                // exception is rethrown, so nothing from the list stays applied.
                tran.Rollback();
                throw e;
            }
            finally
            {
                conn.Close();
                cmd.Connection.Close();
            }
        }

    }
}
