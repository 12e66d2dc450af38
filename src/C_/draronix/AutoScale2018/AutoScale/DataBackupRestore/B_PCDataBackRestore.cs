/*
 * Server-side backup, restore and housekeeping for the SQL Server instance reached through DB,
 * whose static DBIP and DBName decide which server and database every statement runs against. It
 * lists user databases, backs them up to timestamped .BAK files, restores a database after ending
 * every session on it, and keeps a single-table backup configuration (create, check, read, insert,
 * update). It also tests a network share by temporarily enabling xp_cmdshell and running net use,
 * and rebuilds linked-server definitions. Each call builds a fresh DB instance and a fresh
 * parameter array, because an SqlParameter can belong to only one command.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using ScaleBLL;

namespace DataBackupRestore
{
    public class B_PCDataBackRestore
    {
        /// <summary>
        /// Null values become empty strings, so a null model property is stored as '' rather than
        /// NULL, and SqlParameter always gets a value.
        /// </summary>
        private static SqlParameter CreateParameter(string name, object value)
        {
            return new SqlParameter(name, value ?? string.Empty);
        }

        /// <summary>
        /// Double quotes are removed because each value is placed between double quotes in the net
        /// use command line built in CheckNetworkMapping; null becomes an empty string.
        /// </summary>
        private static string RemoveQuotes(string value)
        {
            return value == null ? string.Empty : value.Replace("\"", string.Empty);
        }

        public DataTable GetSysDataBase()
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                // filename from sysdatabases is the physical path of each database's primary data
                // file, returned as column FileName beside DBName.
                sql.AppendLine(" select name DBName,[filename] [FileName] From master.dbo.sysdatabases  ");
                // System databases and the report server databases are excluded, so only user
                // databases are listed, sorted by name.
                sql.AppendLine(" where name not in ('master','tempdb','model','msdb','ReportServer','ReportServerTempDB','ReportServer$SQLEXPRESS','ReportServer$SQLEXPRESSTempDB') ");
                sql.AppendLine(" order by name ");
                return new DB().ExecuteDataTable(sql.ToString());               
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 数据库备份
        /// </summary>
        /// <param name="DataBaseNameList"></param>
        /// <param name="BackupPath"></param>
        /// <param name="dTime"></param>
        /// <returns></returns>
        public bool DataBaseBackup(System.Collections.ArrayList DataBaseNameList, string BackupPath, DateTime dTime)
        {
            bool result = false;
            StringBuilder cmdText = new StringBuilder();

            string backupname = string.Empty;
            try
            {
                // Databases are backed up one at a time, each on its own connection; if one fails,
                // those before it keep their .BAK files and the method still returns false.
                foreach (string DBName in DataBaseNameList)
                {
                    cmdText.Clear();
                    // Name pattern is DBName_yyMMdd_HHmmss.BAK in BackupPath, all files from one
                    // call sharing the same dTime stamp; a database named Scale gets Scale_
                    // followed by six date digits, an underscore and six time digits. Two calls
                    // within the same second produce the same name.
                    backupname = System.IO.Path.Combine(BackupPath, DBName + "_" + dTime.ToString("yyMMdd") + "_" + dTime.ToString("HHmmss") + ".BAK");
                    
                    cmdText.AppendLine("  BACKUP DATABASE @DBName TO DISK = @backupname ");
                    SqlParameter[] parameters = 
                    {
                        CreateParameter("@DBName", DBName),
                        CreateParameter("@backupname", backupname)
                    };
                    // Database name and file path go in as parameters, which BACKUP DATABASE
                    // accepts as variables; the path is resolved on the SQL Server machine, not on
                    // this client.
                    new DB().ExecuteNonQuery(cmdText.ToString(), CommandType.Text, parameters);
                }
                result = true;
            }
            catch (Exception ex)
            {
                // On any failure a short message goes to the readme log and the exception to the
                // error log; nothing is rethrown, so callers only see false.
                System.Collections.ArrayList mesAr = new System.Collections.ArrayList();   //日志内容
                mesAr.Add("数据库备份失败");
                Log.GetIns().WriteReadmeLog(mesAr, Log.LogType.System);
                Log.GetIns().WriteErrorLog(ex, Log.LogType.System);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// 数据库还原
        /// </summary>
        /// <param name="bakFile"></param>
        /// <param name="dataBaseName"></param>
        /// <param name="restorePath"></param>
        /// <returns></returns>
        public bool DataBaseRestore(string bakFile, string dataBaseName, string restorePath)
        {
            bool result = false;

            try
            {
                StringBuilder sql = new StringBuilder();
                // The batch switches to master first because the session cannot be using the
                // database that is about to be replaced.
                sql.AppendLine(" use master; ");
                sql.AppendLine(" declare @dbname sysname  ");
                sql.AppendLine("  SET @dbname=@dataBaseName ");
                sql.AppendLine("  declare @s nvarchar(1000)  ");
                // A cursor walks every session connected to the target database and runs kill on
                // each, since RESTORE ... WITH REPLACE needs exclusive use of the database.
                sql.AppendLine("  declare tb cursor local for  ");
                sql.AppendLine("  select s='kill '+cast(spid as varchar)  ");
                sql.AppendLine("  from master..sysprocesses  ");
                sql.AppendLine("  where dbid=db_id(@dbname)   ");
                sql.AppendLine("  open tb  ");
                sql.AppendLine("  fetch next from tb into @s  ");
                sql.AppendLine("  while @@fetch_status=0  ");
                sql.AppendLine("  begin  ");
                sql.AppendLine("  exec(@s)  ");
                sql.AppendLine("  fetch next from tb into @s  ");
                sql.AppendLine("  end  ");
                sql.AppendLine("  close tb  ");
                sql.AppendLine("  deallocate tb  ");
                // REPLACE overwrites the existing database and RECOVERY leaves it online; the
                // whole batch, including the kills, runs as one command.
                sql.AppendLine(" restore database  @dataBaseName From disk = @bakFile ");
                sql.AppendLine("  WITH REPLACE, RECOVERY,");
                // MOVE takes logical file names: the data file must be named exactly as the
                // database and the log file as the database name plus _log, otherwise the restore
                // fails. For a database Scale and restorePath D:\Data the files go to
                // D:\Data\Scale.mdf and D:\Data\Scale_log.ldf.
                sql.AppendLine("  MOVE @dataBaseName TO @dataFile,  ");
                sql.AppendLine("  MOVE @logName TO @logFile ");

                SqlParameter[] parameters = 
                {
                    CreateParameter("@dataBaseName", dataBaseName),
                    CreateParameter("@bakFile", bakFile),
                    CreateParameter("@dataFile", System.IO.Path.Combine(restorePath, string.Format("{0}.mdf", dataBaseName))),
                    CreateParameter("@logName", string.Format("{0}_log", dataBaseName)),
                    CreateParameter("@logFile", System.IO.Path.Combine(restorePath, string.Format("{0}_log.ldf", dataBaseName)))
                };
                new DB().ExecuteNonQuery(sql.ToString(), CommandType.Text, parameters);

                result = true;
            }
            catch (Exception ex)
            {
                // The failure message includes the database name; the exception is logged and
                // swallowed, and the method returns false.
                System.Collections.ArrayList mesAr = new System.Collections.ArrayList();   //日志内容
                mesAr.Add(string.Format("数据库【{0}】还原失败", dataBaseName));
                Log.GetIns().WriteReadmeLog(mesAr, Log.LogType.System);
                Log.GetIns().WriteErrorLog(ex, Log.LogType.System);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// 获取数据库备份配置信息
        /// </summary>
        /// <returns></returns>
        public DataTable GetDBBackupConfig()
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                // All rows of the configuration table are returned with the columns the model uses
                // plus UpdateTime; Retain1 and Retain2 are not read.
                sql.AppendLine(" select [id],[AutoBackup],[ScaleType],[BackupTime],[BackupPath]");
                sql.AppendLine(" ,[NetworkStorage],[NetworkRootPath],[NetworkSubPath],[NetworkUserName],[NetworkPwd]");
                sql.AppendLine(" ,[DeleteFileWeeks],[UpdateTime]");
                sql.AppendLine(" from t_SYS_DBBackupConfig");
                return new DB().ExecuteDataTable(sql.ToString());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 添加数据库备份配置
        /// </summary>
        /// <returns></returns>
        public int AddDBBackupConfig(DBAutoBackupConfigModel dbAutoBackupConfigModel)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.AppendLine(" insert into t_SYS_DBBackupConfig ([AutoBackup],[ScaleType],[BackupTime],[BackupPath]");
                sql.AppendLine(" ,[NetworkStorage],[NetworkRootPath],[NetworkSubPath],[NetworkUserName],[NetworkPwd]");
                sql.AppendLine(" ,[DeleteFileWeeks],[UpdateTime])");
                sql.AppendLine(" values ( ");

                sql.AppendLine(" @AutoBackup");
                sql.AppendLine(" ,@ScaleType");
                sql.AppendLine(" ,@BackupTime");
                sql.AppendLine(" ,@BackupPath");
                sql.AppendLine(" ,@NetworkStorage");
                sql.AppendLine(" ,@NetworkRootPath");
                sql.AppendLine(" ,@NetworkSubPath");
                sql.AppendLine(" ,@NetworkUserName");
                sql.AppendLine(" ,@NetworkPwd");
                sql.AppendLine(" ,@DeleteFileWeeks");
                sql.AppendLine(" ,@UpdateTime");

                sql.AppendLine(" )");
                SqlParameter[] parameters = 
                {
                    CreateParameter("@AutoBackup", dbAutoBackupConfigModel.AutoBackup ? 1 : 0),
                    CreateParameter("@ScaleType", dbAutoBackupConfigModel.ScaleType),
                    CreateParameter("@BackupTime", dbAutoBackupConfigModel.BackupTime),
                    CreateParameter("@BackupPath", dbAutoBackupConfigModel.BackupPath),
                    CreateParameter("@NetworkStorage", dbAutoBackupConfigModel.NetworkStorage ? 1 : 0),
                    CreateParameter("@NetworkRootPath", dbAutoBackupConfigModel.NetworkRootPath),
                    CreateParameter("@NetworkSubPath", dbAutoBackupConfigModel.NetworkSubPath),
                    CreateParameter("@NetworkUserName", dbAutoBackupConfigModel.NetworkUserName),
                    CreateParameter("@NetworkPwd", dbAutoBackupConfigModel.NetworkPwd),
                    CreateParameter("@DeleteFileWeeks", dbAutoBackupConfigModel.DeleteFileWeeks),
                    CreateParameter("@UpdateTime", DateTime.Now)
                };
                // Returns the affected row count from ExecuteNonQuery, normally 1; the new
                // identity id is not returned.
                return new DB().ExecuteNonQuery(sql.ToString(), CommandType.Text, parameters);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 修改数据库备份配置
        /// </summary>
        /// <param name="dbAutoBackupConfigModel"></param>
        /// <returns></returns>
        public int UptDBBackupConfig(DBAutoBackupConfigModel dbAutoBackupConfigModel)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.AppendLine(" update t_SYS_DBBackupConfig set");
                sql.AppendLine(" [AutoBackup]=@AutoBackup");
                sql.AppendLine(" ,[ScaleType]=@ScaleType");
                sql.AppendLine(" ,[BackupTime]=@BackupTime");
                sql.AppendLine(" ,[BackupPath]=@BackupPath");
                sql.AppendLine(" ,[NetworkStorage]=@NetworkStorage");
                sql.AppendLine(" ,[NetworkRootPath]=@NetworkRootPath");
                sql.AppendLine(" ,[NetworkSubPath]=@NetworkSubPath");
                sql.AppendLine(" ,[NetworkUserName]=@NetworkUserName");
                sql.AppendLine(" ,[NetworkPwd]=@NetworkPwd");
                sql.AppendLine(" ,[DeleteFileWeeks]=@DeleteFileWeeks");
                sql.AppendLine(" ,[UpdateTime]=@UpdateTime");
                // Only the row with the model's id changes; an id with no row updates nothing and
                // the method returns 0.
                sql.AppendLine(" where id=@id");
                SqlParameter[] parameters = 
                {
                    CreateParameter("@AutoBackup", dbAutoBackupConfigModel.AutoBackup ? 1 : 0),
                    CreateParameter("@ScaleType", dbAutoBackupConfigModel.ScaleType),
                    CreateParameter("@BackupTime", dbAutoBackupConfigModel.BackupTime),
                    CreateParameter("@BackupPath", dbAutoBackupConfigModel.BackupPath),
                    CreateParameter("@NetworkStorage", dbAutoBackupConfigModel.NetworkStorage ? 1 : 0),
                    CreateParameter("@NetworkRootPath", dbAutoBackupConfigModel.NetworkRootPath),
                    CreateParameter("@NetworkSubPath", dbAutoBackupConfigModel.NetworkSubPath),
                    CreateParameter("@NetworkUserName", dbAutoBackupConfigModel.NetworkUserName),
                    CreateParameter("@NetworkPwd", dbAutoBackupConfigModel.NetworkPwd),
                    CreateParameter("@DeleteFileWeeks", dbAutoBackupConfigModel.DeleteFileWeeks),
                    CreateParameter("@UpdateTime", DateTime.Now),
                    CreateParameter("@id", dbAutoBackupConfigModel.id)
                };
                return new DB().ExecuteNonQuery(sql.ToString(), CommandType.Text, parameters);
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// 共享文件夹是否可连接状态
        /// </summary>
        /// <param name="NetworkRootPath"></param>
        /// <param name="NetworkUserName"></param>
        /// <param name="NetworkPwd"></param>
        /// <returns>  53  没找到网络路径     86或1326    用户名或密码不正确    空 可连接到共享文件夹    其他 net use 的错误信息 </returns>
        public string CheckNetworkMapping(string NetworkRootPath, string NetworkUserName, string NetworkPwd)
        {
            
            string result = string.Empty;// 53  没找到网络路径  86或1326   用户名或密码不正确    空 可连接到共享文件    其他 错误信息
            // Starts at 1 so that if reading the current setting fails, the finally block does not
            // switch xp_cmdshell off.
            int cmdShellInUse = 1;    //xp_cmdshell 原来的设置
            try
            {
                StringBuilder sql = new StringBuilder();
                // Advanced options must be shown before xp_cmdshell can be read or changed through
                // sp_configure.
                sql.AppendLine(" sp_configure 'show advanced options', 1  ");
                sql.AppendLine(" RECONFIGURE ");
                new DB().ExecuteNonQuery(sql.ToString());
                sql.Clear();
                // The current value_in_use is saved so the finally block can restore the server to
                // the state it had before this call.
                sql.AppendLine(" select convert(int, value_in_use) from sys.configurations where name = 'xp_cmdshell' ");
                cmdShellInUse = Convert.ToInt32(new DB().ExecuteScalar(sql.ToString()));
                sql.Clear();
                sql.AppendLine(" sp_configure 'xp_cmdshell', 1 ");
                sql.AppendLine(" RECONFIGURE ");
                new DB().ExecuteNonQuery(sql.ToString());
                sql.Clear();
                sql.AppendLine(" declare @cmd nvarchar(4000) ");
                // net use maps the share to drive Z: with the given password and user, each
                // wrapped in double quotes; the command runs on the SQL Server machine under its
                // service account, not on the client.
                sql.AppendLine(" set @cmd=N'net use Z: \"'+@rootPath+N'\" \"'+@pwd+N'\" /user:\"'+@userName+N'\"' ");
                sql.AppendLine(" exec master..xp_cmdshell @cmd ");
                SqlParameter[] parameters = 
                {
                    CreateParameter("@rootPath", RemoveQuotes(NetworkRootPath)),
                    CreateParameter("@pwd", RemoveQuotes(NetworkPwd)),
                    CreateParameter("@userName", RemoveQuotes(NetworkUserName))
                };
                // xp_cmdshell returns each output line as a row in one column, with NULL rows for
                // blank lines.
                DataTable dt=new DB().ExecuteDataTable(sql.ToString(), CommandType.Text, parameters); 

                // More than three output rows is taken as an error report, and the first row is
                // searched for an error number.
                if (dt.Rows.Count > 3)    //截取到错误信息  则为链接失败
                {
                    // Checks use substring matching in this order, so a first row containing both
                    // 53 and 86 yields "53"; 1326 is reported as "86". For "System error 1326 has
                    // occurred." the result is "86".
                    if (dt.Rows[0][0].ToString().Contains("53"))
                    {
                        result = "53";
                    }
                    else if (dt.Rows[0][0].ToString().Contains("86") || dt.Rows[0][0].ToString().Contains("1326"))
                    {
                        result = "86";
                    }
                    else    //其他错误（如盘符已被占用）
                    {
                        // Any other error text is returned as it is, so callers must treat any
                        // non-empty value other than 53 or 86 as a raw message.
                        result = dt.Rows[0][0].ToString();
                    }
                }
                else   //如果连接没有出错则为正确 否则则错误信息
                {
                    // When none of the error numbers appears, the mapping is treated as
                    // successful, the result stays empty and drive Z: is disconnected again so
                    // later checks can reuse the letter.
                    if (!dt.Rows[0][0].ToString().Contains("53") && !dt.Rows[0][0].ToString().Contains("86") && !dt.Rows[0][0].ToString().Contains("1326"))
                    {
                        result = string.Empty;
                        sql.Clear();
                        sql.AppendLine(" exec master..xp_cmdshell 'net use Z: /delete'  ");//del网络连接
                        new DB().ExecuteNonQuery(sql.ToString());
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // xp_cmdshell is switched off again only if it was off before; show advanced
                // options is left on.
                if (cmdShellInUse == 0)    //原来关闭的 xp_cmdshell 用完后再关闭
                {
                    new DB().ExecuteNonQuery(" sp_configure 'xp_cmdshell', 0 RECONFIGURE ");
                }
            }
            
            return result;
        }

        /// <summary>
        /// 判定备份配置表是否存在
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public bool isExistDBBackupConfig(string tableName = "t_SYS_DBBackupConfig")
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                // sysobjects is read from the database selected by DB.DBName, or master when it is
                // blank, so the check depends on that setting.
                sql.AppendLine("select count(1) ct from sysobjects ");
                sql.AppendLine(" where name=@tableName");
                SqlParameter[] parameters = { CreateParameter("@tableName", tableName) };
                // Any object with that name counts, not only tables, and a count above zero
                // returns true.
                if (Convert.ToInt32(new DB().ExecuteScalar(sql.ToString(), CommandType.Text, parameters)) > 0) return true;

                return false;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// 创建数据备份配置表
        /// </summary>
        /// <returns></returns>
        public bool CreateDBConfigTable()
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                // Columns match GetDBBackupConfig and the insert and update statements, with id as
                // an identity primary key and two unused Retain columns.
                sql.AppendLine(" CREATE TABLE [dbo].[t_SYS_DBBackupConfig](");
                sql.AppendLine(" [id] [int] IDENTITY(1,1) NOT NULL,");
                sql.AppendLine(" [AutoBackup] [bit] NOT NULL,");
                sql.AppendLine(" [ScaleType] [varchar](10) NOT NULL,");
                sql.AppendLine(" [BackupTime] [varchar](10) NOT NULL,");
                sql.AppendLine(" [BackupPath] [varchar](500) NOT NULL,");
                sql.AppendLine(" [NetworkStorage] [bit] NULL,");
                sql.AppendLine(" [NetworkRootPath] [varchar](500) NULL,");
                sql.AppendLine(" [NetworkSubPath] [varchar](200) NULL,");
                sql.AppendLine(" [NetworkUserName] [varchar](50) NULL,");
                sql.AppendLine(" [NetworkPwd] [varchar](50) NULL,");
                sql.AppendLine(" [DeleteFileWeeks] [int] NULL,");
                sql.AppendLine(" [UpdateTime] [datetime] NULL,");
                sql.AppendLine(" [Retain1] [nvarchar](50) NULL,");
                sql.AppendLine(" [Retain2] [nvarchar](50) NULL,");
                sql.AppendLine("  CONSTRAINT [PK_t_SYS_DBBackupConfig_1] PRIMARY KEY CLUSTERED ");
                sql.AppendLine(" ( [id] ASC )");
                sql.AppendLine(" WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]");
                sql.AppendLine(" ) ON [PRIMARY]");
                new DB().ExecuteNonQuery(sql.ToString());
                return true;
            }
            catch
            {
                // Every failure, including the table already existing, becomes false with no
                // logging, so call isExistDBBackupConfig first to tell the cases apart.
                return false;
            }

        }

        /// <summary>
        /// 获取关联服务器信息
        /// </summary>
        /// <returns></returns>
        public DataTable GetDBLinkServers()
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                // server_id 0 is the local server, so only linked servers are listed, as
                // ServerName and ServerIP.
                sql.AppendLine(" select name ServerName,data_source ServerIP from sys.servers");
                sql.AppendLine(" where server_id > 0");
                return new DB().ExecuteDataTable(sql.ToString());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 修改关联数据服务器信息
        /// </summary>
        /// <param name="dtDBLinkServers"></param>
        /// <returns></returns>
        public bool UpdateDBLinkServer(DataTable dtDBLinkServers)
        {
            bool result = false;
            try
            {
                StringBuilder sql = new StringBuilder();
                
                foreach (DataRow dr in dtDBLinkServers.Rows)
                {
                    // Each row is processed as a separate batch; a failure stops the loop, leaves
                    // earlier rows applied and returns false with the exception discarded.
                    sql.Clear();
                    // Declared as varchar(20), so a server name longer than 20 characters is
                    // silently truncated when assigned and the shortened name is used throughout
                    // the batch.
                    sql.AppendLine(" declare @serverName varchar(20),@serverIP varchar(50)");
                    sql.AppendLine(" set @serverName=@serverNameValue");
                    sql.AppendLine(" set @serverIP =@serverIPValue");
                    // An existing linked server of the same name is dropped together with its
                    // login mappings, so the definition is always rebuilt from the row.
                    sql.AppendLine(" if exists(select 1 from master.dbo.sysservers where srvname=@serverName)");
                    sql.AppendLine(" begin");
                    sql.AppendLine("   exec sp_dropserver @serverName,'droplogins' ");
                    sql.AppendLine(" end");

                    // SQLOLEDB is used as provider with ServerIP as data source, and logins are
                    // then mapped to the remote sa account for all local users.
                    sql.AppendLine(" exec sp_addlinkedserver @serverName,'','SQLOLEDB',@serverIP ");
                    sql.AppendLine(" exec sp_addlinkedsrvlogin @serverName,'false',null,'sa','<DB_PASSWORD>' ");
                    // rpc and rpc out are enabled so remote procedure calls can go through this
                    // linked server in both directions.
                    sql.AppendLine(" exec master.dbo.sp_serveroption @server=@serverName, @optname=N'rpc', @optvalue=N'true'");
                    sql.AppendLine(" exec master.dbo.sp_serveroption @server=@serverName, @optname=N'rpc out', @optvalue=N'true'");

                    SqlParameter[] parameters = 
                    {
                        CreateParameter("@serverNameValue", dr["ServerName"].ToString()),
                        CreateParameter("@serverIPValue", dr["ServerIP"].ToString())
                    };
                    // ExecuteScalar is used only to run the batch; its result is ignored.
                    new DB().ExecuteScalar(sql.ToString(), CommandType.Text, parameters);
                }
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
    }
}
