/*
 * Appends timestamped log text to one file per day, under a Log folder in the application base
 * directory with a subfolder per log type. A shared static instance routes both plain message
 * lists and exception reports through one private writer, which serializes folder creation and
 * file appends behind a lock.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace ScaleBLL
{
    /// <summary>
    /// 日志：按类型分文件夹，每天一个文件，写在程序目录的Log文件夹下
    /// </summary>
    public class Log
    {
        private static readonly Log _ins = new Log();
        /// <summary>
        /// Guards Write so concurrent calls on the same instance don't interleave their appended
        /// text.
        /// </summary>
        private readonly object _lockHelper = new object();

        /// <summary>
        /// 日志类型
        /// </summary>
        public enum LogType
        {
            System
        }

        /// <summary>
        /// 获取唯一实例
        /// </summary>
        /// <returns></returns>
        public static Log GetIns()
        {
            return _ins;
        }

        /// <summary>
        /// 写日志，每条信息一行，前加时间
        /// </summary>
        /// <param name="messages">日志内容</param>
        /// <param name="logType">日志类型</param>
        public void WriteReadmeLog(ArrayList messages, LogType logType)
        {
            StringBuilder content = new StringBuilder();
            foreach (object message in messages)
            {
                // Each element becomes one line stamped when it is formatted; an empty list yields
                // empty content, which still creates the folder and file.
                content.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message);
            }
            Write(content.ToString(), logType);
        }

        /// <summary>
        /// 写错误日志：异常信息及堆栈
        /// </summary>
        /// <param name="ex">异常</param>
        /// <param name="logType">日志类型</param>
        public void WriteErrorLog(Exception ex, LogType logType)
        {
            StringBuilder content = new StringBuilder();
            content.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex.Message);
            content.AppendLine(ex.StackTrace);
            Write(content.ToString(), logType);
        }

        /// <summary>
        /// 追加到当天的日志文件
        /// </summary>
        private void Write(string content, LogType logType)
        {
            // The subfolder is the enum member name, so LogType.System writes under Log/System.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", logType.ToString());
            lock (_lockHelper)
            {
                Directory.CreateDirectory(path);
                // The file name is the current local date, so a new file starts at midnight.
                File.AppendAllText(Path.Combine(path, DateTime.Now.ToString("yyyyMMdd") + ".log"), content, Encoding.UTF8);
            }
        }
    }
}
