/*
 * Reads one value from the appSettings section of the application's XML config file in the base
 * directory. GetAppConfigValue picks which of two config file names exists, and GetConfigValue
 * then loads that file and scans the appSettings children for an element whose key attribute
 * matches. The XmlDataDocument and XmlReaderSettings are kept as fields, so every call reuses them
 * and reloads the document. Exceptions from file access or a malformed file are rethrown to the
 * caller.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Windows.Forms;
using ScaleBLL;

namespace DataBackupRestore
{
    public class AppConfig
    {
        /// <summary>
        /// Shared by every GetConfigValue call on this instance; each call loads the file into it
        /// again, replacing the previous content.
        /// </summary>
        private XmlDataDocument xmlData = new XmlDataDocument();
        private XmlReaderSettings settings = new XmlReaderSettings();

        /// <summary>
        /// 读取配置文件中的指定的值
        /// </summary>
        /// <returns>返回具体值</returns>
        public string GetAppConfigValue(string key)
        {
            #region 读取配置文件
            string _returnValue = string.Empty;
            try
            {
                // AutoScale.exe.config takes priority; AutoWeighingSystem.exe.config is read only
                // when the first is absent, and if neither exists the result is an empty string
                // without touching the disk further.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "AutoScale.exe.config"))
                {
                    _returnValue = GetConfigValue("AutoScale.exe.config", key);
                }
                else if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "AutoWeighingSystem.exe.config"))
                {
                    _returnValue = GetConfigValue("AutoWeighingSystem.exe.config", key);
                }
                else
                {
                    _returnValue = string.Empty;
                }
            }
            catch
            {
                throw;
            }
            #endregion

            return _returnValue;
        }

        /// <summary>
        /// 读取配置文件中的指定的值
        /// </summary>
        /// <returns>返回具体值</returns>
        public string GetConfigValue(string AppConfigName, string key = "DBIP")
        {
            #region 读取配置文件
            string _returnValue = string.Empty;
            try
            {
                // Comments must be skipped because every child of appSettings is cast to
                // XmlElement below, and a comment node would make that cast throw.
                settings.IgnoreComments = true;
                //加载和读取XML文件
                XmlReader r = XmlReader.Create(AppDomain.CurrentDomain.BaseDirectory + AppConfigName, settings);
                xmlData.Load(r);

                //返回根节点
                XmlNode rootnode = xmlData.SelectSingleNode("configuration");

                //访问appSettings子节点
                XmlNode keynode = rootnode.SelectSingleNode("appSettings");

                //获取节点appSettings下的所有子节点
                XmlNodeList keyChildnodes = keynode.ChildNodes;
                foreach (XmlNode knode in keyChildnodes)
                {
                    //转换为xmlelement类型数据
                    XmlElement keyele = (XmlElement)knode;
                    // The attribute is compared exactly (case-sensitive); an element without a key
                    // attribute yields an empty string and so matches only an empty key.
                    switch (keyele.GetAttribute("key"))
                    {
                        case string name when name == key:
                            _returnValue = keyele.GetAttribute("value");
                            break;
                        default:
                            break;
                    }

                    // The scan stops at the first match whose value is not blank; a match with a
                    // blank value keeps scanning, so a later entry with the same key can supply
                    // the value.
                    if (!string.IsNullOrWhiteSpace(_returnValue))
                    {
                        break;
                    }

                }
                r.Close();
            }
            catch
            {
                throw;
            }
            #endregion

            return _returnValue;
        }
    }
}
