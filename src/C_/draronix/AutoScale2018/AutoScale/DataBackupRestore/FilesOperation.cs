/*
 * File system helpers: SaveFile appends text to a file, creating its folder first, while the
 * static methods create a directory and copy a directory tree recursively. SaveFile serialises
 * writers on the same instance with a lock and reports failure as false instead of throwing.
 * copyDirectory copies the files of each folder through copyFile and then recurses into
 * subfolders, overwriting files that already exist at the destination.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace DataBackupRestore
{
    public class FilesOperation
    {
        /// <summary>
        /// Per-instance lock, so only SaveFile calls on the same FilesOperation object are
        /// serialised; separate instances can write the same file at once.
        /// </summary>
        private object lockHelper = new object();

        /// <summary>
        /// 以指定编码（默认utf-8），保存指定的内容到指定路径所在的文件
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="fileName">文件名</param>
        /// <param name="content">文件内容</param>
        /// <returns></returns>
        public bool SaveFile(string path, string fileName, string content,string encoding="UTF-8")
        {
            try
            {
                bool result = false; 

                // Every error inside the lock, including an unknown encoding name, leaves result
                // false; the outer catch returns false for anything else.
                lock (lockHelper)
                {
                    try
                    {
                        // Its return value is ignored because false also means the folder already
                        // exists, which is fine for appending.
                        CreateDirectory(path);
                        // FileMode.Append creates the file if missing and otherwise writes after
                        // the existing content, so repeated calls accumulate text.
                        using (FileStream _stream = new FileStream(Path.Combine(path, fileName), FileMode.Append, FileAccess.Write))
                        {
                            using (StreamWriter _writer = new StreamWriter(_stream, Encoding.GetEncoding(encoding)))
                            {
                                _writer.Write(content);
                            }
                        }
                        result = true;
                    }
                    catch
                    {
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 创建路径
        /// </summary>
        /// <param name="path"></param>
        public static bool CreateDirectory(string path)
        {
            try
            {
                // Returns true only when the folder was just created; an existing folder or a
                // creation error both give false.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 复制文件夹（及文件夹下所有子文件夹和文件）
        /// </summary>
        /// <param name="sourceDirectory">待复制的文件夹路径</param>
        /// <param name="destDirectory">目标路径</param>
        public static void copyDirectory(string sourceDirectory, string destDirectory)
        {
            // A missing source folder is created empty, so the copy then only creates the
            // destination and copies nothing.
            if (!Directory.Exists(sourceDirectory))
            {
                Directory.CreateDirectory(sourceDirectory);
            }
            if (!Directory.Exists(destDirectory))
            {
                Directory.CreateDirectory(destDirectory);
            }

            //file在此文件夹中执行
            copyFile(sourceDirectory, destDirectory);
            //dir在此文件夹中执行
            string[] directoryPaths = Directory.GetDirectories(sourceDirectory);
            foreach (string directoryPath in directoryPaths)
            {
                // The subfolder path relative to the source is appended to the destination; with
                // source C:\A\ and subfolder C:\A\B, the rest is B and the copy goes to
                // destDirectory\B.
                string destDirectoryPath = destDirectory + Path.DirectorySeparatorChar + directoryPath.Substring(sourceDirectory.Length);
                copyDirectory(directoryPath, destDirectoryPath);
            }
        }

        /// <summary>
        /// 复制文件
        /// </summary>
        /// <param name="sourceDirectory"></param>
        /// <param name="destDirectory"></param>
        public static void copyFile(string sourceDirectory, string destDirectory)
        {
            string[] filePaths = Directory.GetFiles(sourceDirectory);

            foreach (string filePath in filePaths)
            {
                string destFilePath = destDirectory + Path.DirectorySeparatorChar + filePath.Substring(sourceDirectory.Length);

                // Both branches overwrite: an existing destination file is replaced, and a missing
                // one is created.
                if (File.Exists(destFilePath))
                {
                    File.Copy(filePath, destFilePath, true);
                }
                else
                {
                    File.Copy(filePath, destFilePath);
                }
            }
        }         
    }
}
