// SQL Server 的替身（stand-in），不是 SQL Server。
// 只在本机回环地址上讲 DataBackupRestore 所用的那部分 TDS 7.4（不加密），只执行该库发出的语句，其他语句返回错误。
// 数据库是数据文件夹中的 NAME.mdf（表以 DataSet 的 XML 保存，空文件为空库），master 总是存在。
// 用法：mono SqlServer.exe PORT DATAFOLDER SHAREUSER SHAREPWD
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// SQL Server 替身：数据库、关联服务器和配置项在各连接之间共用
    /// </summary>
    public class SqlServer
    {
        private readonly TcpListener _listener;
        private readonly string _shareUser;
        private readonly string _sharePwd;
        private readonly Dictionary<string, string> _dataBases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _linkServers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _pendingConfig = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _config = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _drives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private long _tranId;

        public static void Main(string[] args)
        {
            SqlServer server = new SqlServer(int.Parse(args[0]), args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 数据文件夹中的每个 NAME.mdf 为一个数据库；共享文件夹只认这一个账号
        /// </summary>
        public SqlServer(int port, string dataFolder, string shareUser, string sharePwd)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _shareUser = shareUser;
            _sharePwd = sharePwd;
            _dataBases["master"] = Path.Combine(dataFolder, "master.mdf");
            foreach (string file in Directory.GetFiles(dataFolder, "*.mdf"))
            {
                _dataBases[Path.GetFileNameWithoutExtension(file)] = file;
            }
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private string DataFile(string name)
        {
            string file;
            if (!_dataBases.TryGetValue(name, out file))
            {
                throw new Exception(string.Format("Database '{0}' does not exist.", name));
            }
            return file;
        }

        /// <summary>
        /// 一个连接：读请求，执行，回复
        /// </summary>
        private class Session
        {
            // 语句中的一个值：变量、字符串、数字或 null；ValueGroup 把它作为一组捕获
            private const string ValueGroup = @"(@\w+|N?'(?:[^']|'')*'|-?\d+|null)";
            private const string ValuePattern = @"(?:@\w+|N?'(?:[^']|'')*'|-?\d+|null)";
            private const string Args = @"(?:@\w+\s*=\s*)?" + ValuePattern + @"(?:\s*,\s*(?:@\w+\s*=\s*)?" + ValuePattern + ")*";
            private const string Table = @"(?:\[?dbo\]?\.)?\[?(\w+)\]?";
            private static readonly List<Tuple<Regex, Func<Session, Match, object>>> Statements = new List<Tuple<Regex, Func<Session, Match, object>>>();
            private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
            {
                { "int", typeof(int) }, { "bit", typeof(bool) }, { "varchar", typeof(string) }, { "nvarchar", typeof(string) }, { "datetime", typeof(DateTime) }
            };
            private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

            private readonly SqlServer _server;
            private readonly TcpClient _client;
            private readonly NetworkStream _stream;
            private readonly MemoryStream _buffer = new MemoryStream();
            private readonly BinaryWriter _out;
            private string _loginDb = "master";
            private string _db = "master";
            private Dictionary<string, object> _vars;
            private Dictionary<string, DataSet> _tran;
            private long _tranId;
            private byte _packetId;

            static Session()
            {
                Add(@"use\s+\[?(\w+)\]?", (s, m) => s.Use(m.Groups[1].Value));
                Add(@"declare\s+(\w+)\s+cursor\b.*?\bdeallocate\s+\1\b", (s, m) => null);    // 结束该库的其他会话：替身中没有
                Add(@"declare\s+(@\w+\s+\w+(?:\(\d+\))?(?:\s*,\s*@\w+\s+\w+(?:\(\d+\))?)*)", (s, m) => s.Declare(m));
                Add(@"set\s+(@\w+)\s*=\s*(" + ValuePattern + @"(?:\s*\+\s*" + ValuePattern + ")*)", (s, m) => s.Set(m));
                Add(@"backup\s+database\s+" + ValueGroup + @"\s+to\s+disk\s*=\s*" + ValueGroup, (s, m) => s.Backup(m));
                Add(@"restore\s+database\s+" + ValueGroup + @"\s+from\s+disk\s*=\s*" + ValueGroup + @"\s+with\s+(?:\w+\s*,\s*)*move\s+" + ValueGroup + @"\s+to\s+" + ValueGroup + @"\s*,\s*move\s+" + ValueGroup + @"\s+to\s+" + ValueGroup, (s, m) => s.Restore(m));
                Add(@"(?:exec\s+)?sp_configure\s+" + ValueGroup + @"\s*,\s*" + ValueGroup, (s, m) => s.Configure(m));
                Add(@"reconfigure", (s, m) => s.Reconfigure());
                Add(@"select\s+convert\(int,\s*value_in_use\)\s+from\s+sys\.configurations\s+where\s+name\s*=\s*" + ValueGroup, (s, m) => s.ConfigValue(m));
                Add(@"exec\s+(?:master\.\.)?xp_cmdshell\s+" + ValueGroup, (s, m) => s.CmdShell(m));
                Add(@"if\s+exists\s*\(\s*select\s+1\s+from\s+master\.dbo\.sysservers\s+where\s+srvname\s*=\s*" + ValueGroup + @"\s*\)\s*begin\s+exec\s+sp_dropserver\s+" + ValueGroup + @"\s*,\s*'droplogins'\s+end", (s, m) => s.DropLinkServer(m));
                Add(@"exec\s+sp_addlinkedserver\s+" + ValueGroup + @"\s*,\s*" + ValueGroup + @"\s*,\s*" + ValueGroup + @"\s*,\s*" + ValueGroup, (s, m) => s.AddLinkServer(m));
                Add(@"exec\s+(?:master\.dbo\.)?(?:sp_addlinkedsrvlogin|sp_serveroption)\s+" + Args, (s, m) => null);    // 登录映射和选项：替身中无人读取
                Add(@"select\s+name\s+ServerName\s*,\s*data_source\s+ServerIP\s+from\s+sys\.servers\s+where\s+server_id\s*>\s*0", (s, m) => s.LinkServers());
                Add(@"select\s+name\s+DBName\s*,\s*\[filename\]\s+\[FileName\]\s+from\s+master\.dbo\.sysdatabases\s+where\s+name\s+not\s+in\s*\(([^)]*)\)\s*order\s+by\s+name", (s, m) => s.DataBases(m));
                Add(@"select\s+count\(1\)\s+(\w+)\s+from\s+sysobjects\s+where\s+name\s*=\s*" + ValueGroup, (s, m) => s.CountTable(m));
                Add(@"create\s+table\s+" + Table + @"\s*\(((?:\s*\[\w+\]\s+\[\w+\](?:\(\d+\))?(?:\s+identity\(\d+,\d+\))?\s+(?:not\s+)?null\s*,)+)\s*(?:constraint\s+\[\w+\]\s+primary\s+key\s+clustered\s*\(\s*\[\w+\]\s+asc\s*\)\s*(?:with\s*\([^)]*\)\s*)?(?:on\s+\[primary\]\s*)?)?\)(?:\s*on\s+\[primary\])?", (s, m) => s.CreateTable(m));
                Add(@"select\s+(\[?\w+\]?(?:\s*,\s*\[?\w+\]?)*)\s+from\s+" + Table, (s, m) => s.Select(m));
                Add(@"insert\s+into\s+" + Table + @"\s*\(([^)]*)\)\s*values\s*\(\s*(" + ValuePattern + @"(?:\s*,\s*" + ValuePattern + @")*)\s*\)", (s, m) => s.Insert(m));
                Add(@"update\s+" + Table + @"\s+set\s+(\[?\w+\]?\s*=\s*" + ValuePattern + @"(?:\s*,\s*\[?\w+\]?\s*=\s*" + ValuePattern + @")*)\s+where\s+\[?(\w+)\]?\s*=\s*" + ValueGroup, (s, m) => s.Update(m));
            }

            public Session(SqlServer server, TcpClient client)
            {
                _server = server;
                _client = client;
                _stream = client.GetStream();
                _out = new BinaryWriter(_buffer, Encoding.Unicode);
            }

            private static void Add(string pattern, Func<Session, Match, object> run)
            {
                Statements.Add(Tuple.Create(new Regex(@"\G\s*(?:" + pattern + @")\s*;?", RegexOptions.IgnoreCase | RegexOptions.Singleline), run));
            }

            #region TDS
            public void Run()
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = Read(out type)) != null)
                    {
                        // Requests from all connections run one at a time under a lock on the
                        // shared server object in this stub, unlike SQL Server, which runs
                        // sessions concurrently.
                        lock (_server)
                        {
                            Handle(type, message);
                        }
                        Send();
                    }
                }
                catch (Exception)
                {
                }
                _client.Close();
            }

            /// <summary>
            /// 读一条消息（可跨多个包）；包头状态含重置连接时回到登录时的数据库
            /// </summary>
            private byte[] Read(out byte type)
            {
                MemoryStream message = new MemoryStream();
                byte[] header = new byte[8];
                type = 0;
                do
                {
                    if (!ReadFull(header))
                    {
                        return null;
                    }
                    if (message.Length == 0 && (header[1] & 0x08) != 0)
                    {
                        _db = _loginDb;
                    }
                    type = header[0];
                    byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                    ReadFull(body);
                    message.Write(body, 0, body.Length);
                } while ((header[1] & 0x01) == 0);
                return message.ToArray();
            }

            private bool ReadFull(byte[] data)
            {
                for (int read = 0, n; read < data.Length; read += n)
                {
                    if ((n = _stream.Read(data, read, data.Length - read)) == 0)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// 按 4096 字节的包发出已写的回复
            /// </summary>
            private void Send()
            {
                byte[] data = _buffer.ToArray();
                _buffer.SetLength(0);
                for (int offset = 0; offset < data.Length; offset += 4088)
                {
                    int length = Math.Min(4088, data.Length - offset);
                    byte[] header = { 4, (byte)(offset + length == data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, ++_packetId, 0 };
                    _stream.Write(header, 0, 8);
                    _stream.Write(data, offset, length);
                }
            }

            private void Handle(byte type, byte[] message)
            {
                switch (type)
                {
                    case 0x12:    // PRELOGIN：版本、不支持加密、实例名、MARS
                        _out.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 13, 0, 0, 0, 0, 0, 2, 0, 0 });
                        return;
                    case 0x10:    // LOGIN7
                        // Any login is accepted here: the user name and password in LOGIN7 are
                        // never read, and only the database name is taken from the packet. SQL
                        // Server authenticates them and rejects a wrong password.
                        int length = BitConverter.ToUInt16(message, 70);
                        if (length > 0)
                        {
                            _loginDb = _db = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), length * 2);
                        }
                        Token(0xE3, new byte[] { 1 }, BVarChar(_db), BVarChar("master"));
                        Token(0xE3, new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                        Token(0xE3, new byte[] { 4 }, BVarChar("4096"), BVarChar("4096"));
                        Token(0xAD, new byte[] { 1, 0x74, 0, 0, 4 }, BVarChar("Microsoft SQL Server"), new byte[] { 13, 0, 0, 0 });
                        Done(0, 0, 0);
                        return;
                }
                int headers = BitConverter.ToInt32(message, 0);
                BinaryReader reader = new BinaryReader(new MemoryStream(message, headers, message.Length - headers), Encoding.Unicode);
                try
                {
                    if (type == 0x01)
                    {
                        Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, object>());
                    }
                    else if (type == 0x03)
                    {
                        Rpc(reader);
                    }
                    else if (type == 0x0E)
                    {
                        Transaction(reader.ReadUInt16());
                    }
                    else
                    {
                        throw new Exception("The stand-in does not take TDS packet type " + type + ".");
                    }
                    Done(0, 0, 0);
                }
                catch (Exception ex)
                {
                    // Every failure is sent as error number 50000, state 1, severity 16 with the
                    // exception text. SQL Server sends a specific number for each condition, such
                    // as 208 for an invalid object name.
                    Token(0xAA, BitConverter.GetBytes(50000), new byte[] { 1, 16 }, BitConverter.GetBytes((ushort)ex.Message.Length), Encoding.Unicode.GetBytes(ex.Message), BVarChar("StandIn"), BVarChar(""), BitConverter.GetBytes(1));
                    Done(2, 0, 0);
                }
            }

            /// <summary>
            /// 只接受 sp_executesql：第一个参数为语句，第二个为参数声明，其余为参数值
            /// </summary>
            private void Rpc(BinaryReader reader)
            {
                if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
                {
                    throw new Exception("The stand-in runs no procedure but sp_executesql.");
                }
                reader.ReadUInt16();
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string name = new string(reader.ReadChars(reader.ReadByte()));
                    reader.ReadByte();
                    parameters.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
                }
                Execute((string)parameters[0].Value, parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));
            }

            private static object ReadValue(BinaryReader reader)
            {
                byte type = reader.ReadByte();
                if (type == 0xE7 && reader.ReadUInt16() != 0xFFFF)
                {
                    reader.ReadBytes(5);
                    int length = reader.ReadUInt16();
                    return length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
                }
                if (type == 0x26 || type == 0x6F)
                {
                    reader.ReadByte();
                    int length = reader.ReadByte();
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }
                    if (type == 0x6F)
                    {
                        return BaseDate.AddDays(reader.ReadInt32()).AddMilliseconds(Math.Round(reader.ReadUInt32() / 0.3));
                    }
                    return length == 4 ? (object)reader.ReadInt32() : reader.ReadInt64();
                }
                throw new Exception("The stand-in takes nvarchar, int and datetime parameters only.");
            }

            /// <summary>
            /// 事务管理请求：5 开始，7 提交，8 回滚
            /// </summary>
            private void Transaction(ushort request)
            {
                if (request == 5)
                {
                    _tran = new Dictionary<string, DataSet>(StringComparer.OrdinalIgnoreCase);
                    _tranId = ++_server._tranId;
                    Token(0xE3, new byte[] { 8, 8 }, BitConverter.GetBytes(_tranId), new byte[] { 0 });
                    return;
                }
                if (request != 7 && request != 8 || _tran == null)
                {
                    throw new Exception("The stand-in takes begin, commit and rollback of one transaction only.");
                }
                if (request == 7)
                {
                    foreach (KeyValuePair<string, DataSet> db in _tran)
                    {
                        db.Value.WriteXml(_server.DataFile(db.Key), XmlWriteMode.WriteSchema);
                    }
                }
                _tran = null;
                Token(0xE3, new byte[] { (byte)(request == 7 ? 9 : 10), 0, 8 }, BitConverter.GetBytes(_tranId));
            }

            private void Token(byte token, params byte[][] parts)
            {
                _out.Write(token);
                _out.Write((ushort)parts.Sum(p => p.Length));
                foreach (byte[] part in parts)
                {
                    _out.Write(part);
                }
            }

            /// <summary>
            /// TDS 的 B_VARCHAR：一字节长度加 UTF-16 字符
            /// </summary>
            private static byte[] BVarChar(string value)
            {
                return new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();
            }

            private void Done(ushort status, ushort command, long count)
            {
                _out.Write((byte)0xFD);
                _out.Write(status);
                _out.Write(command);
                _out.Write(count);
            }

            /// <summary>
            /// 结果集：int、bit、nvarchar、datetime 列
            /// </summary>
            private void WriteTable(DataTable table)
            {
                _out.Write((byte)0x81);
                _out.Write((ushort)table.Columns.Count);
                foreach (DataColumn column in table.Columns)
                {
                    _out.Write(0);
                    _out.Write((ushort)1);
                    Type type = column.DataType;
                    _out.Write(type == typeof(int) ? new byte[] { 0x26, 4 } : type == typeof(bool) ? new byte[] { 0x68, 1 } : type == typeof(DateTime) ? new byte[] { 0x6F, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                    _out.Write(BVarChar(column.ColumnName));
                }
                foreach (DataRow row in table.Rows)
                {
                    _out.Write((byte)0xD1);
                    foreach (DataColumn column in table.Columns)
                    {
                        object value = row[column];
                        if (column.DataType == typeof(string))
                        {
                            byte[] text = value == DBNull.Value ? null : Encoding.Unicode.GetBytes((string)value);
                            _out.Write((ushort)(text == null ? 0xFFFF : text.Length));
                            _out.Write(text ?? new byte[0]);
                        }
                        else if (value == DBNull.Value)
                        {
                            _out.Write((byte)0);
                        }
                        else if (value is int)
                        {
                            _out.Write((byte)4);
                            _out.Write((int)value);
                        }
                        else if (value is bool)
                        {
                            _out.Write((byte)1);
                            _out.Write((bool)value);
                        }
                        else
                        {
                            DateTime time = (DateTime)value;
                            _out.Write((byte)8);
                            _out.Write((time.Date - BaseDate).Days);
                            _out.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                        }
                    }
                }
                Done(0x11, 0xC1, table.Rows.Count);
            }
            #endregion

            #region 语句
            /// <summary>
            /// 逐条识别并执行批中的语句；结果集和受影响行数随即写出
            /// </summary>
            private void Execute(string sql, Dictionary<string, object> parameters)
            {
                _vars = parameters;
                for (int position = 0; sql.Substring(position).Trim().Length > 0;)
                {
                    Match match = null;
                    Tuple<Regex, Func<Session, Match, object>> statement = Statements.FirstOrDefault(st => (match = st.Item1.Match(sql, position)).Success);
                    if (statement == null)
                    {
                        throw new Exception(string.Format("Incorrect syntax near '{0}'.", sql.Substring(position).Trim().Split()[0]));
                    }
                    object result = statement.Item2(this, match);
                    if (result is DataTable)
                    {
                        WriteTable((DataTable)result);
                    }
                    else if (result is int)
                    {
                        Done(0x11, 0, (int)result);
                    }
                    position = match.Index + match.Length;
                }
            }

            private object Value(string token)
            {
                if (token.StartsWith("@"))
                {
                    if (!_vars.ContainsKey(token))
                    {
                        throw new Exception(string.Format("Must declare the scalar variable \"{0}\".", token));
                    }
                    return _vars[token];
                }
                if (token.EndsWith("'"))
                {
                    return token.Substring(token.IndexOf('\'') + 1, token.Length - token.IndexOf('\'') - 2).Replace("''", "'");
                }
                return token.ToLower() == "null" ? (object)DBNull.Value : int.Parse(token);
            }

            private string Text(Match m, int group)
            {
                return Convert.ToString(Value(m.Groups[group].Value));
            }

            private List<object> Values(string list)
            {
                return Regex.Matches(list, ValuePattern, RegexOptions.IgnoreCase).Cast<Match>().Select(v => Value(v.Value)).ToList();
            }

            private object Use(string db)
            {
                _server.DataFile(db);
                _db = db;
                return null;
            }

            private object Declare(Match m)
            {
                foreach (Match name in Regex.Matches(m.Groups[1].Value, @"@\w+"))
                {
                    _vars[name.Value] = DBNull.Value;
                }
                return null;
            }

            private object Set(Match m)
            {
                List<object> values = Values(m.Groups[2].Value);
                Value(m.Groups[1].Value);    // 未声明的变量报错
                // Parts joined with + are concatenated as text in this stub, so 1 + 2 gives '12'
                // and a null part becomes an empty string. In SQL Server, 1 + 2 is 3, and with the
                // default CONCAT_NULL_YIELDS_NULL setting any null part makes the result null.
                _vars[m.Groups[1].Value] = values.Count == 1 ? values[0] : string.Concat(values);
                return null;
            }

            private object Backup(Match m)
            {
                string file = _server.DataFile(Text(m, 1));
                // The backup file is a byte copy of the database's XML data file, or an empty file
                // if that data file does not exist yet. It is not the backup format SQL Server
                // writes.
                File.WriteAllBytes(Text(m, 2), File.Exists(file) ? File.ReadAllBytes(file) : new byte[0]);
                return null;
            }

            /// <summary>
            /// 从备份文件写出数据文件和日志文件，此后数据库在第一个 MOVE 的位置
            /// </summary>
            private object Restore(Match m)
            {
                // The backup bytes are written straight over the data-file target and the log
                // target is emptied. There is no check that the database is in use or already
                // exists, whereas SQL Server needs exclusive access to a database it restores
                // over.
                byte[] content = File.ReadAllBytes(Text(m, 2));
                File.WriteAllBytes(Text(m, 4), content);
                File.WriteAllBytes(Text(m, 6), new byte[0]);
                _server._dataBases[Text(m, 1)] = Text(m, 4);
                return null;
            }

            private object Configure(Match m)
            {
                // Any option name and value are stored here. SQL Server's sp_configure rejects
                // unknown names and refuses advanced options such as xp_cmdshell until show
                // advanced options is in effect.
                _server._pendingConfig[Text(m, 1)] = Convert.ToInt32(Value(m.Groups[2].Value));
                return null;
            }

            private object Reconfigure()
            {
                foreach (KeyValuePair<string, int> option in _server._pendingConfig)
                {
                    _server._config[option.Key] = option.Value;
                }
                return null;
            }

            /// <summary>
            /// 只执行 net use 的连接和删除，记下已连接的盘符，输出行同 Windows，空行为 NULL
            /// </summary>
            private object CmdShell(Match m)
            {
                int on;
                if (!_server._config.TryGetValue("show advanced options", out on) || on != 1 || !_server._config.TryGetValue("xp_cmdshell", out on) || on != 1)
                {
                    throw new Exception("SQL Server blocked access to procedure 'sys.xp_cmdshell' because this component is turned off.");
                }
                string command = Text(m, 1);
                Match use = Regex.Match(command, "^net use (\\w:) \"([^\"]*)\" \"([^\"]*)\" /user:\"([^\"]*)\"$", RegexOptions.IgnoreCase);
                Match delete = Regex.Match(command, @"^net use (\w:) /delete$", RegexOptions.IgnoreCase);
                string[] lines;
                if (use.Success && _server._drives.Contains(use.Groups[1].Value))
                {
                    lines = new[] { "System error 85 has occurred.", null, "The local device name is already in use.", null, null };
                }
                else if (use.Success && !Directory.Exists(use.Groups[2].Value))
                {
                    lines = new[] { "System error 53 has occurred.", null, "The network path was not found.", null, null };
                }
                else if (use.Success && (use.Groups[4].Value != _server._shareUser || use.Groups[3].Value != _server._sharePwd))
                {
                    lines = new[] { "System error 1326 has occurred.", null, "The user name or password is incorrect.", null, null };
                }
                else if (use.Success)
                {
                    _server._drives.Add(use.Groups[1].Value);
                    lines = new[] { "The command completed successfully.", null };
                }
                else if (delete.Success)
                {
                    lines = _server._drives.Remove(delete.Groups[1].Value) ? new[] { delete.Groups[1].Value + " was deleted successfully.", null } : new[] { "The network connection could not be found.", null, "More help is available by typing NET HELPMSG 2250.", null, null };
                }
                else
                {
                    throw new Exception("The stand-in's xp_cmdshell runs 'net use' only.");
                }
                DataTable output = new DataTable();
                output.Columns.Add("output", typeof(string));
                foreach (string line in lines)
                {
                    output.Rows.Add((object)line ?? DBNull.Value);
                }
                return output;
            }

            private object ConfigValue(Match m)
            {
                int value;
                DataTable config = new DataTable();
                config.Columns.Add("value_in_use", typeof(int));
                // An option that was never set reads as 0 in this stub. SQL Server returns each
                // option's own default, and no row at all for an unknown name.
                config.Rows.Add(_server._config.TryGetValue(Text(m, 1), out value) ? value : 0);
                return config;
            }

            private object DropLinkServer(Match m)
            {
                if (_server._linkServers.ContainsKey(Text(m, 1)))
                {
                    _server._linkServers.Remove(Text(m, 2));
                }
                return null;
            }

            private object AddLinkServer(Match m)
            {
                if (_server._linkServers.ContainsKey(Text(m, 1)))
                {
                    throw new Exception(string.Format("The server '{0}' already exists.", Text(m, 1)));
                }
                // Only the name and the fourth argument (the data source) are kept; the product
                // and provider arguments are discarded, unlike SQL Server, which records them for
                // the linked server.
                _server._linkServers[Text(m, 1)] = Text(m, 4);
                return null;
            }

            private object LinkServers()
            {
                DataTable servers = new DataTable();
                servers.Columns.Add("ServerName", typeof(string));
                servers.Columns.Add("ServerIP", typeof(string));
                foreach (KeyValuePair<string, string> server in _server._linkServers)
                {
                    servers.Rows.Add(server.Key, server.Value);
                }
                return servers;
            }

            private object DataBases(Match m)
            {
                List<string> excluded = Values(m.Groups[1].Value).Select(Convert.ToString).ToList();
                DataTable dataBases = new DataTable();
                dataBases.Columns.Add("DBName", typeof(string));
                dataBases.Columns.Add("FileName", typeof(string));
                foreach (KeyValuePair<string, string> db in _server._dataBases.OrderBy(d => d.Key, StringComparer.OrdinalIgnoreCase))
                {
                    if (!excluded.Contains(db.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        dataBases.Rows.Add(db.Key, db.Value);
                    }
                }
                return dataBases;
            }

            /// <summary>
            /// 当前库的表在其数据文件中；事务中改动留在内存，提交时写回
            /// </summary>
            private DataSet Load()
            {
                DataSet ds;
                if (_tran != null && _tran.TryGetValue(_db, out ds))
                {
                    return ds;
                }
                string file = _server.DataFile(_db);
                ds = new DataSet("DataBase");
                if (File.Exists(file) && new FileInfo(file).Length > 0)
                {
                    ds.ReadXml(file, XmlReadMode.ReadSchema);
                }
                if (_tran != null)
                {
                    _tran[_db] = ds;
                }
                return ds;
            }

            private void Save(DataSet ds)
            {
                if (_tran == null)
                {
                    ds.WriteXml(_server.DataFile(_db), XmlWriteMode.WriteSchema);
                }
            }

            private DataTable LoadTable(string name)
            {
                DataTable table = Load().Tables[name];
                if (table == null)
                {
                    throw new Exception(string.Format("Invalid object name '{0}'.", name));
                }
                return table;
            }

            private object CountTable(Match m)
            {
                DataTable count = new DataTable();
                count.Columns.Add(m.Groups[1].Value, typeof(int));
                count.Rows.Add(Load().Tables.Contains(Text(m, 2)) ? 1 : 0);
                return count;
            }

            private object CreateTable(Match m)
            {
                DataSet ds = Load();
                if (ds.Tables.Contains(m.Groups[1].Value))
                {
                    throw new Exception(string.Format("There is already an object named '{0}' in the database.", m.Groups[1].Value));
                }
                // The PRIMARY KEY clause is matched but creates no key, so duplicate key values
                // are accepted, unlike SQL Server.
                DataTable table = ds.Tables.Add(m.Groups[1].Value);
                foreach (Match c in Regex.Matches(m.Groups[2].Value, @"\[(\w+)\]\s+\[(\w+)\](?:\((\d+)\))?(\s+identity\((\d+),(\d+)\))?\s+(not\s+)?null", RegexOptions.IgnoreCase))
                {
                    DataColumn column = table.Columns.Add(c.Groups[1].Value, Types[c.Groups[2].Value]);
                    column.AllowDBNull = !c.Groups[7].Success;
                    column.AutoIncrement = c.Groups[4].Success;
                    if (column.AutoIncrement)
                    {
                        column.AutoIncrementSeed = long.Parse(c.Groups[5].Value);
                        column.AutoIncrementStep = long.Parse(c.Groups[6].Value);
                    }
                    if (c.Groups[3].Success)
                    {
                        column.MaxLength = int.Parse(c.Groups[3].Value);
                    }
                }
                Save(ds);
                return null;
            }

            private object Select(Match m)
            {
                // Rows come back in stored order with no filtering, because the pattern ends at
                // the table name. A following WHERE or ORDER BY matches no statement pattern and
                // fails as a syntax error, which would not happen in SQL Server.
                return LoadTable(m.Groups[2].Value).DefaultView.ToTable(false, Regex.Matches(m.Groups[1].Value, @"\w+").Cast<Match>().Select(c => c.Value).ToArray());
            }

            private object Insert(Match m)
            {
                DataTable table = LoadTable(m.Groups[1].Value);
                List<string> columns = Regex.Matches(m.Groups[2].Value, @"\w+").Cast<Match>().Select(c => c.Value).ToList();
                List<object> values = Values(m.Groups[3].Value);
                if (columns.Count != values.Count)
                {
                    throw new Exception("There are fewer columns in the INSERT statement than values specified in the VALUES clause, or more.");
                }
                DataRow row = table.NewRow();
                for (int i = 0; i < columns.Count; i++)
                {
                    row[columns[i]] = ToColumn(table.Columns[columns[i]], values[i]);
                }
                table.Rows.Add(row);
                Save(table.DataSet);
                return 1;
            }

            private object Update(Match m)
            {
                DataTable table = LoadTable(m.Groups[1].Value);
                DataColumn key = table.Columns[m.Groups[3].Value];
                object keyValue = ToColumn(key, Value(m.Groups[4].Value));
                List<DataRow> rows = table.Rows.Cast<DataRow>().Where(r => r[key].Equals(keyValue)).ToList();
                foreach (Match set in Regex.Matches(m.Groups[2].Value, @"\[?(\w+)\]?\s*=\s*(" + ValuePattern + ")", RegexOptions.IgnoreCase))
                {
                    DataColumn column = table.Columns[set.Groups[1].Value];
                    foreach (DataRow row in rows)
                    {
                        row[column] = ToColumn(column, Value(set.Groups[2].Value));
                    }
                }
                Save(table.DataSet);
                return rows.Count;
            }

            private static object ToColumn(DataColumn column, object value)
            {
                if (column == null)
                {
                    throw new Exception("Invalid column name.");
                }
                return value == DBNull.Value ? value : Convert.ChangeType(value, column.DataType);
            }
            #endregion
        }
    }
}
