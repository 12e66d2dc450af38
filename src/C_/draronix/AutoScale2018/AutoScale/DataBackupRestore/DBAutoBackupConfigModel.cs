/*
 * Plain data holder for one row of t_SYS_DBBackupConfig, passed to AddDBBackupConfig and
 * UptDBBackupConfig, which turn its properties into SQL parameters. Boolean properties are stored
 * as bit 1 or 0, and null strings are saved as empty strings rather than NULL. UpdateTime has no
 * property here; it is always set to the current time when saving.
 */
namespace DataBackupRestore
{
    public class DBAutoBackupConfigModel
    {
        /// <summary>
        /// id
        /// </summary>		
        private int _id;
        /// <summary>
        /// Identity key from the table; ignored on insert, where the database assigns it, and used
        /// as the WHERE key on update.
        /// </summary>
        public int id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// 是否开启自动备份
        /// </summary>		
        private bool _AutoBackup;
        /// <summary>
        /// Saved to a NOT NULL bit column as 1 when true and 0 when false.
        /// </summary>
        public bool AutoBackup
        {
            get { return _AutoBackup; }
            set { _AutoBackup = value; }
        }

        /// <summary>
        /// 配置类型 Truck,Railway,PC
        /// </summary>		
        private string _ScaleType;
        /// <summary>
        /// Column is varchar(10) NOT NULL, so longer values make the insert or update fail.
        /// </summary>
        public string ScaleType
        {
            get { return _ScaleType; }
            set { _ScaleType = value; }
        }

        /// <summary>
        ///  备份时间点 00:00:00
        /// </summary>		
        private string _BackupTime;
        /// <summary>
        /// Kept as text in a varchar(10) NOT NULL column; no time parsing happens in the code that
        /// saves it.
        /// </summary>
        public string BackupTime
        {
            get { return _BackupTime; }
            set { _BackupTime = value; }
        }

        /// <summary>
        /// 默认本地备份位置D:\Backup
        /// </summary>		
        private string _BackupPath;
        public string BackupPath
        {
            get { return _BackupPath; }
            set { _BackupPath = value; }
        }

        /// <summary>
        ///  是否开启网络存储
        /// </summary>		
        private bool _NetworkStorage;
        public bool NetworkStorage
        {
            get { return _NetworkStorage; }
            set { _NetworkStorage = value; }
        }

        /// <summary>
        /// 网络存储根路径 \\192.168.110.100\ShareTwo
        /// </summary>		
        private string _NetworkRootPath;
        public string NetworkRootPath
        {
            get { return _NetworkRootPath; }
            set { _NetworkRootPath = value; }
        }

        /// <summary>
        /// 网络存储子路径 如ShareTwo为子文件夹 则网络存储路径为\\192.168.110.100\ShareTwo\ShareTwo
        /// </summary>		
        private string _NetworkSubPath;
        public string NetworkSubPath
        {
            get { return _NetworkSubPath; }
            set { _NetworkSubPath = value; }
        }

        /// <summary>
        /// 网络存储登录用户名
        /// </summary>		
        private string _NetworkUserName;
        public string NetworkUserName
        {
            get { return _NetworkUserName; }
            set { _NetworkUserName = value; }
        }

        /// <summary>
        /// Saved as plain text in the NetworkPwd varchar(50) column and passed, with double quotes
        /// removed, to net use by CheckNetworkMapping.
        /// </summary>
        private string _NetworkPwd;
        public string NetworkPwd
        {
            get { return _NetworkPwd; }
            set { _NetworkPwd = value; }
        }

        /// <summary>
        /// 保留文件时间周1，2，3，4
        /// </summary>		
        private int _DeleteFileWeeks;
        /// <summary>
        /// Saved to an int column; 0 is stored when the property was never set.
        /// </summary>
        public int DeleteFileWeeks
        {
            get { return _DeleteFileWeeks; }
            set { _DeleteFileWeeks = value; }
        }

    }
}
