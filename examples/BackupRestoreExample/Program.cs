/*
 * Reads the database address from the app configuration into DB.DBIP, then runs one
 * DataBackupRestore operation chosen by the first argument and prints its result. Each case also
 * requires an exact argument count. The exception is backup, which takes a folder plus one or more
 * database names. Any other input, including no arguments at all, falls through to the usage line.
 * Config makes sure the backup-config table exists, then adds or updates a single config row.
 * Print writes any DataTable as a tab-separated header line followed by its rows.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using DataBackupRestore;

namespace BackupRestoreExample
{
    /// <summary>
    /// 示例：像 AutoScale.exe 那样调用本库，一个命令做一件事并打印结果
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            DB.DBIP = new AppConfig().GetAppConfigValue("DBIP");
            B_PCDataBackRestore backRestore = new B_PCDataBackRestore();
            // The when guards mean a known verb with the wrong count matches no case. For example,
            // "restore a.bak db" has 3 arguments, not 4, so only the usage line is printed.
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "list" when args.Length == 1:
                    Print(backRestore.GetSysDataBase());
                    return;
                case "restore" when args.Length == 4:
                    Console.WriteLine(backRestore.DataBaseRestore(args[1], args[2], args[3]));
                    return;
                case "config" when args.Length == 2:
                    Config(backRestore, args[1]);
                    return;
                case "share" when args.Length == 4:
                    // The result is printed between brackets, so an empty result shows as [].
                    Console.WriteLine("[" + backRestore.CheckNetworkMapping(args[1], args[2], args[3]) + "]");
                    return;
                case "links" when args.Length == 3:
                    DataTable servers = new DataTable();
                    servers.Columns.Add("ServerName");
                    servers.Columns.Add("ServerIP");
                    servers.Rows.Add(args[1], args[2]);
                    Console.WriteLine(backRestore.UpdateDBLinkServer(servers));
                    Print(backRestore.GetDBLinkServers());
                    return;
                case "copy" when args.Length == 3:
                    FilesOperation.copyDirectory(args[1], args[2]);
                    Console.WriteLine("copied");
                    return;
                case "save" when args.Length == 4:
                    Console.WriteLine(new FilesOperation().SaveFile(args[1], args[2], args[3]));
                    return;
                case "backup" when args.Length > 2:
                    // Everything after the folder is a database name. For example, "backup D:\bak
                    // db1 db2" passes the list [db1, db2], folder D:\bak and the current time.
                    Console.WriteLine(backRestore.DataBaseBackup(new ArrayList(args.Skip(2).ToArray()), args[1], DateTime.Now));
                    return;
            }
            Console.WriteLine("commands: list | backup FOLDER DB... | restore BAK NAME FOLDER | config BACKUPFOLDER | share ROOT USER PWD | links NAME IP | copy SRC DST | save FOLDER FILE TEXT");
        }

        /// <summary>
        /// 备份配置：表不存在则创建；第一次添加，之后修改该行
        /// </summary>
        private static void Config(B_PCDataBackRestore backRestore, string backupPath)
        {
            if (!backRestore.isExistDBBackupConfig())
            {
                backRestore.CreateDBConfigTable();
            }
            DataTable config = backRestore.GetDBBackupConfig();
            DBAutoBackupConfigModel model = new DBAutoBackupConfigModel { AutoBackup = true, ScaleType = "PC", BackupTime = "00:00:00", BackupPath = backupPath, DeleteFileWeeks = 1 };
            if (config.Rows.Count == 0)
            {
                backRestore.AddDBBackupConfig(model);
            }
            else
            {
                // Only the first row's id is reused, so an existing row is updated instead of a
                // second row being added. The cast requires id to be stored as an int.
                model.id = (int)config.Rows[0]["id"];
                backRestore.UptDBBackupConfig(model);
            }
            Print(backRestore.GetDBBackupConfig());
        }

        private static void Print(DataTable table)
        {
            Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in table.Rows)
            {
                Console.WriteLine(string.Join("\t", row.ItemArray));
            }
        }
    }
}
