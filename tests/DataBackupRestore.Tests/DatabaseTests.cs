/*
 * Runs B_PCDataBackRestore and DB against a SqlServer instance that each test starts with its own
 * temporary data folder holding two empty .mdf files. The constructor points the static DB.DBIP
 * and DB.DBName at that server, so every B_PCDataBackRestore call and every new DB() in a test
 * reaches it. Because those fields are static, the tests cannot run side by side. Dispose stops
 * the server and deletes both the data folder and the Log folder under the base directory, so
 * SystemLog sees only what the current test wrote.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using DataBackupRestore;
using SqlServerStandIn;
using Xunit;

namespace DataBackupRestore.Tests
{
    /// <summary>
    /// 每个测试一个新的 SQL Server 替身：空闲端口，临时数据文件夹中有 DB1、DB2 两个空库
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Ends with a directory separator because file names below are appended by plain string
        /// concatenation; tests that need the bare form trim it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
        private readonly SqlServer _server;
        private readonly B_PCDataBackRestore _backRestore = new B_PCDataBackRestore();

        public DatabaseTests()
        {
            Directory.CreateDirectory(_folder);
            // The tests expect each empty .mdf file here to show up as a user database, DB1 before
            // DB2, with its file path.
            File.WriteAllText(_folder + "DB1.mdf", "");
            File.WriteAllText(_folder + "DB2.mdf", "");
            // Port 0 lets the server take a free port, which is read back through Port; the user
            // name and password are the account that CheckNetworkMapping is tested against.
            _server = new SqlServer(0, _folder, "backup", "secret");
            _server.Start();
            DB.DBIP = "127.0.0.1," + _server.Port;
            DB.DBName = "DB1";
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(_folder, true);
            string log = AppDomain.CurrentDomain.BaseDirectory + "Log";
            if (Directory.Exists(log))
            {
                Directory.Delete(log, true);
            }
        }

        private static string SystemLog()
        {
            // Reads today's log, one file per day named yyyyMMdd.log under Log/System in the base
            // directory.
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "System", DateTime.Now.ToString("yyyyMMdd") + ".log"));
        }

        private static DBAutoBackupConfigModel Config(string backupPath)
        {
            return new DBAutoBackupConfigModel { AutoBackup = true, ScaleType = "Truck", BackupTime = "02:00:00", BackupPath = backupPath, NetworkUserName = "backup", DeleteFileWeeks = 2 };
        }

        [Fact]
        public void GetSysDataBaseListsUserDataBasesInOrder()
        {
            DataTable dataBases = _backRestore.GetSysDataBase();
            Assert.Equal(new[] { "DB1", "DB2" }, dataBases.Rows.Cast<DataRow>().Select(r => (string)r["DBName"]));
            Assert.Equal(_folder + "DB2.mdf", dataBases.Rows[1]["FileName"]);
        }

        [Fact]
        public void DataBaseBackupWritesABakFilePerDataBase()
        {
            // With this time each file must be named database, underscore, yyMMdd, underscore,
            // HHmmss, then .BAK; the folder is passed without its trailing separator and the files
            // still land inside it.
            DateTime time = new DateTime(2026, 12, 11, 8, 5, 9);
            Assert.True(_backRestore.DataBaseBackup(new ArrayList { "DB1", "DB2" }, _folder.TrimEnd(Path.DirectorySeparatorChar), time));
            Assert.True(File.Exists(_folder + "DB1_261211_080509.BAK"));
            Assert.True(File.Exists(_folder + "DB2_261211_080509.BAK"));
        }

        [Fact]
        public void DataBaseRestoreBringsBackTheTableAsAtTheBackup()
        {
            string restorePath = _folder + "restore";
            Directory.CreateDirectory(restorePath);
            // The config row is written before the backup and changed after it, so reading
            // /backup/a again proves the restore put the table back as it was at backup time.
            _backRestore.CreateDBConfigTable();
            _backRestore.AddDBBackupConfig(Config("/backup/a"));
            Assert.True(_backRestore.DataBaseBackup(new ArrayList { "DB1" }, _folder, DateTime.Now));
            string bak = Directory.GetFiles(_folder, "DB1_*.BAK").Single();
            DBAutoBackupConfigModel changed = Config("/backup/b");
            changed.id = 1;
            _backRestore.UptDBBackupConfig(changed);

            // The third argument is where the restored files go; the last two asserts check that
            // the log and data files are there and that DB1 now reports the new .mdf path.
            Assert.True(_backRestore.DataBaseRestore(bak, "DB1", restorePath));
            Assert.Equal("/backup/a", _backRestore.GetDBBackupConfig().Rows[0]["BackupPath"]);
            Assert.True(File.Exists(Path.Combine(restorePath, "DB1_log.ldf")));
            Assert.Equal(Path.Combine(restorePath, "DB1.mdf"), _backRestore.GetSysDataBase().Rows[0]["FileName"]);
        }

        [Fact]
        public void DataBaseRestoreFromAMissingFileFailsAndLogs()
        {
            Assert.False(_backRestore.DataBaseRestore(_folder + "none.BAK", "DB1", _folder));
            string log = SystemLog();
            Assert.Contains("数据库【DB1】还原失败", log);
            Assert.Contains("none.BAK", log);
        }

        [Fact]
        public void DBBackupConfigIsCreatedAddedReadAndUpdated()
        {
            // A second CreateDBConfigTable returns false instead of recreating the table, and Add
            // returns the single affected row.
            Assert.False(_backRestore.isExistDBBackupConfig());
            Assert.True(_backRestore.CreateDBConfigTable());
            Assert.True(_backRestore.isExistDBBackupConfig());
            Assert.False(_backRestore.CreateDBConfigTable());
            Assert.Equal(1, _backRestore.AddDBBackupConfig(Config("/backup/a")));

            DataRow row = _backRestore.GetDBBackupConfig().Rows[0];
            // The first row gets id 1, and UpdateTime is filled in on insert, checked to within
            // one minute of now.
            Assert.Equal(1, row["id"]);
            Assert.Equal(true, row["AutoBackup"]);
            Assert.Equal("/backup/a", row["BackupPath"]);
            Assert.Equal(2, row["DeleteFileWeeks"]);
            Assert.True(Math.Abs(((DateTime)row["UpdateTime"] - DateTime.Now).TotalMinutes) < 1);

            DBAutoBackupConfigModel changed = Config("/backup/b");
            changed.id = 1;
            changed.AutoBackup = false;
            Assert.Equal(1, _backRestore.UptDBBackupConfig(changed));
            row = _backRestore.GetDBBackupConfig().Rows[0];
            Assert.Equal(false, row["AutoBackup"]);
            Assert.Equal("/backup/b", row["BackupPath"]);
        }

        [Fact]
        public void CheckNetworkMappingTellsReachableMissingPathAndWrongAccount()
        {
            Assert.Equal("", _backRestore.CheckNetworkMapping(_folder, "backup", "secret"));
            // Results come back as text: an empty string when the mapping works, 53 for the path
            // that doesn't exist and 86 for the wrong password.
            Assert.Equal("53", _backRestore.CheckNetworkMapping(_folder + "none", "backup", "secret"));
            Assert.Equal("86", _backRestore.CheckNetworkMapping(_folder, "backup", "wrong"));
            // After the checks a direct xp_cmdshell call must fail, so the next statement enables
            // it with sp_configure before mapping drive Z: to the folder itself.
            Assert.Throws<SqlException>(() => new DB().ExecuteNonQuery("exec master..xp_cmdshell 'net use Z: /delete'"));

            new DB().ExecuteNonQuery("sp_configure 'xp_cmdshell', 1 RECONFIGURE exec master..xp_cmdshell 'net use Z: \"" + _folder + "\" \"secret\" /user:\"backup\"'");
            // With Z: already mapped, the check returns the whole error line rather than a bare
            // number.
            Assert.Equal("System error 85 has occurred.", _backRestore.CheckNetworkMapping(_folder, "backup", "secret"));
        }

        [Fact]
        public void UpdateDBLinkServerReplacesLinkedServers()
        {
            DataTable servers = new DataTable();
            servers.Columns.Add("ServerName");
            servers.Columns.Add("ServerIP");
            servers.Rows.Add("Scale1", "127.0.0.2");
            Assert.True(_backRestore.UpdateDBLinkServer(servers));
            // Calling again with a changed IP must replace the linked server, leaving one row
            // rather than two.
            servers.Rows[0]["ServerIP"] = "127.0.0.3";
            Assert.True(_backRestore.UpdateDBLinkServer(servers));

            DataTable linked = _backRestore.GetDBLinkServers();
            Assert.Single(linked.Rows);
            Assert.Equal("Scale1", linked.Rows[0]["ServerName"]);
            Assert.Equal("127.0.0.3", linked.Rows[0]["ServerIP"]);
        }

        [Fact]
        public void ExecuteSqlTran_1KeepsAllOrRollsBackAndThrows()
        {
            _backRestore.CreateDBConfigTable();
            string insert = "insert into t_SYS_DBBackupConfig ([AutoBackup],[ScaleType],[BackupTime],[BackupPath]) values (1,'PC','01:00:00','{0}')";
            Assert.True(new DB().ExecuteSqlTran_1(new ArrayList { string.Format(insert, "a"), string.Format(insert, "b") }));
            // The second statement targets a table that doesn't exist, so the call throws and the
            // insert of c before it is rolled back; only a and b remain.
            Assert.Throws<SqlException>(() => new DB().ExecuteSqlTran_1(new ArrayList { string.Format(insert, "c"), "insert into t_None ([id]) values (1)" }));

            Assert.Equal(new object[] { "a", "b" }, _backRestore.GetDBBackupConfig().Rows.Cast<DataRow>().Select(r => r["BackupPath"]));
        }

        [Fact]
        public void DataBaseBackupWithNoServerFailsAndLogs()
        {
            // With the server stopped the connection fails; the method returns false and logs the
            // error along with its own name.
            _server.Stop();
            Assert.False(_backRestore.DataBaseBackup(new ArrayList { "DB1" }, _folder, DateTime.Now));
            string log = SystemLog();
            Assert.Contains("数据库备份失败", log);
            Assert.Contains("DataBaseBackup", log);
        }
    }
}
