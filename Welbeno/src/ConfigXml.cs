/*
 * Keeps a set of named text settings in one XML document on disk, with an optional backup copy of
 * the same document. LoadFile builds an instance whose constructor loads the main file, falls back
 * to the backup, and otherwise starts an empty document that exists only in memory. Reads go
 * through per-instance caches, so each key is read from the document at most once per cache. The
 * int, decimal and bool methods are built on GetString and SetString. Each changed value is
 * written into its node and the whole document is saved to both files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using LogHelper;

namespace Welbeno
{
    /// <summary>
    /// 封装的XML文件读写类，用于统一的配置文件读写.
    /// </summary>
    public class ConfigXml
    {
        /// <summary>
        /// 加载并构建一个配置文件
        /// </summary>
        /// <param name="path">配置文件储存的目录名</param>
        /// <param name="fileName">配置文件文件名</param>
        /// <param name="bakName">配置文件备份的文件名</param>
        /// <returns></returns>
        public static ConfigXml LoadFile(string path, string fileName, string bakName = null)
        {
            // Every call builds a new instance with empty caches, so two instances for the same
            // file cache separately and do not see each other's changes.
            return new ConfigXml(path, fileName, bakName);
        }

        /// <summary>
        /// 配置文件的完善目录
        /// </summary>
        public string PathConfig { get; private set; }
        /// <summary>
        /// 配置文件的备份文件的完整目录
        /// </summary>
        public string PathConfigBak { get; private set; }
        private XmlDocument xmlDocument;
        private int processId;
        /// <summary>
        /// Every XPath lookup starts from this fixed root name, so a loaded file whose root element
        /// has another name yields no nodes and every read returns its default.
        /// </summary>
        private string rootName;
        private string configDirectory;

        private string configFileName;
        /// <summary>
        /// Holds the default value too when a key has no usable text, not only text read from the
        /// document.
        /// </summary>
        private Dictionary<string, string> stringValues;
        private Dictionary<string, bool> boolValues;
        private Dictionary<string, int> intValues;
        private Dictionary<string, decimal> decimalValues;
        /// <summary>
        /// These locks are static, so they are shared by every instance, while the caches are per
        /// instance. The typed methods also take stringLock, under which SetString drops typed values.
        /// </summary>
        private static readonly object stringLock = new object();
        private static readonly object boolLock = new object();
        private static readonly object intLock = new object();
        private static readonly object decimalLock = new object();
        private ConfigXml(string path, string fileName, string bakName)
        {
            // Used only to tag log lines, so lines from several processes sharing one file can be
            // told apart.
            processId = Process.GetCurrentProcess().Id;   //正在使用的进程的ID，用于日志标识
            intValues = new Dictionary<string, int>();
            decimalValues = new Dictionary<string, decimal>();
            configDirectory = path;  //配置文件目录
            rootName = "ConfigRoot";
            configFileName = fileName;  //配置文件名称
            // With a blank backup name PathConfigBak stays null, and both the fallback load and
            // the backup save are skipped.
            if (!string.IsNullOrWhiteSpace(bakName))
            {
                PathConfigBak = Path.Combine(configDirectory, bakName);
            }
            stringValues = new Dictionary<string, string>();
            boolValues = new Dictionary<string, bool>();
            PathConfig = Path.Combine(configDirectory, configFileName);
            // A missing file only produces an empty in-memory document; nothing reaches the disk
            // until Save runs.
            if (!File.Exists(PathConfig))
            {
                CreateNewXmlFile();
            }
            else
            {
                try
                {
                    xmlDocument = new XmlDocument();
                    // With no resolver, Load does not fetch any external DTD or entity that the
                    // file refers to.
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(PathConfig);
                }
                catch (Exception e)
                {
                    // The main file failed to load, so the backup is tried next; if it is missing,
                    // fails too or is not configured, an empty document is used instead.
                    LogHelper.Log.Error($"XML Lock[{processId}]:" + " lock=true, and Use Backup", e);
                    if (!string.IsNullOrWhiteSpace(PathConfigBak))
                    {
                        if (File.Exists(PathConfigBak))
                        {
                            try
                            {
                                xmlDocument = new XmlDocument();
                                xmlDocument.XmlResolver = null;
                                xmlDocument.Load(PathConfigBak);
                            }
                            catch (Exception e_backup)
                            {
                                LogHelper.Log.Error($"XML Lock[{processId}]:" + " lock=true, and Use Backup", e_backup);
                                // The next Save overwrites both the main and the backup file with
                                // this empty document.
                                CreateNewXmlFile();
                            }
                        }
                        else
                        {
                            CreateNewXmlFile();
                        }
                    }
                    else
                    {
                        CreateNewXmlFile();
                    }
                }
            }
        }

        /// <summary>
        /// Builds only the root element in memory and does not write anything to disk.
        /// </summary>
        private void CreateNewXmlFile()
        {
            xmlDocument = new XmlDocument();
            XmlElement xmlRoot = xmlDocument.CreateElement(rootName);
            xmlDocument.AppendChild(xmlRoot);
            LogHelper.Log.Info($"XML Lock[{processId}]:" + " Create New File " + configFileName, null);
        }

        /// <summary>
        /// 保存配置文记录
        /// </summary>
        public void Save()
        {
            try
            {
                // Both writes are attempted on their own, and a failure is logged as Fatal and
                // swallowed, so the caller is never told. After a load from the backup, this write
                // restores the main file.
                xmlDocument.Save(PathConfig);
            }
            catch (Exception e)
            {
                LogHelper.Log.Fatal($"XML Lock[{processId}]:" + " Save", e);
            }

            //备份配置文件的保存
            if (!string.IsNullOrWhiteSpace(PathConfigBak))
            {
                try
                {
                    xmlDocument.Save(PathConfigBak);
                }
                catch (Exception bak_e)
                {
                    LogHelper.Log.Fatal($"XML Lock[{processId}]:" + " Save Backup, ", bak_e);
                }
            }
        }

        #region public string get/set(string key)
        /// <summary>
        /// 读写操作的指定名称的配置项的值，通过[]的索引方式进行
        /// </summary>
        /// <param name="key">配置项名称</param>
        /// <returns></returns>
        public string this[string key]
        {
            // Reads use the empty string as the default, so a missing key reads as "".
            get { return GetString(key); }
            set { SetString(key, value); }
        }
        /// <summary>
        /// 获取一个指定XPath格式的Xml的节对象，如果不存在，则返回null
        /// </summary>
        /// <param name="key">XPath方式的名称表达</param>
        /// <returns>返回对应的节对象</returns>
        public XmlNode GetXmlNode(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) { return null; }
            // The key is joined under the root as a relative XPath, such as "a/b" giving
            // "ConfigRoot/a/b", and the first matching node in document order is returned.
            return xmlDocument.SelectSingleNode(rootName + "/" + key);
        }
        /// <summary>
        /// 获取一个指定XPath格式的Xml的节对象，如果不存在，则创建并返回对应的对象
        /// </summary>
        /// <param name="key">XPath方式的名称表达</param>
        /// <returns>返回对应的节对象，创建新对象时，是个空内容的节点</returns>
        public XmlNode GetOrCreateXmlNode(string key)
        {
            XmlNode node = GetXmlNode(key);
            if (node != null){ return node;}            //返回查询到的配置节点

            // A path key such as "a/b" gets its last name created under its parent path, which is
            // found or created the same way; a plain key goes directly under the root element.
            int slash = key.LastIndexOf('/');
            // Trace for "a/b" when nothing exists yet: slash is 1, so element "b" is created. The
            // recursion for "a" finds no slash and appends "a" under the root, and then "b" is
            // appended under "a".
            node = xmlDocument.CreateElement(key.Substring(slash + 1));
            (slash < 0 ? xmlDocument.SelectSingleNode(rootName) : GetOrCreateXmlNode(key.Substring(0, slash))).AppendChild(node);
            return node;                //返回创建的新配置节点
        }

        /// <summary>
        /// 在指定的Xml节点下创建一个子节点
        /// </summary>
        /// <param name="node"></param>
        /// <param name="key">XML节点的名称</param>
        /// <returns>新创建的节点，如果原始的节点为空，则返回null</returns>
        public XmlElement CreateXmlNode(XmlNode node, string key)
        {
            // There is no check for an existing child with the same name, so duplicates can
            // appear, and GetXmlNode returns only the first of them.
            if (node == null) { return null; }
            XmlElement elem = xmlDocument.CreateElement(key);    //创建一个xml节对象
            node.AppendChild(elem);
            return elem;
        }
        /// <summary>
        /// 获取指定key的配置项的值，如果配置项不存在，则返回_default默认值
        /// </summary>
        /// <param name="key">配置项的名称</param>
        /// <param name="_default">当配置项不存在时，返回的默认值</param>
        /// <returns>配置项的值</returns>
        public string GetString(string key, string _default = "")
        {
            lock (stringLock)
            {
                // A cached key is answered without touching the document, so later changes to the
                // file on disk are not seen by this instance.
                if (stringValues.ContainsKey(key))
                {
                    return stringValues[key];
                }
                string _value = GetXmlNode(key)?.InnerText;
                // Blank text counts as missing, and the default is cached. After
                // GetString("x","a") on a missing node, GetString("x","b") still returns "a".
                if (string.IsNullOrWhiteSpace(_value)) { _value = _default; }
                stringValues.Add(key, _value);
                return _value;
            }
        }
        /// <summary>
        /// 设置(更改)制定key的配置项的值。如果不存在，则设置新值
        /// </summary>
        /// <param name="key">配置项的名称</param>
        /// <param name="value">配置项的新值</param>
        public void SetString(string key, string value)
        {
            lock (stringLock)
            {
                // A null value is stored and written as "".
                value = value ?? ""; //确保，传递过来的参数value值不能为null，即使为null，也要转换为""

                if (stringValues.ContainsKey(key))
                {
                    // An unchanged value returns without writing or saving. The comparison is only
                    // against the cache, so a key not yet cached is always written and saved, even
                    // if the document already holds the same text.
                    if (stringValues[key] != value)
                        stringValues[key] = value;
                    else
                        return;
                }
                else
                {
                    stringValues.Add(key, value);
                }
                // The typed values read from the old text are dropped, so the next typed read parses
                // the new one.
                intValues.Remove(key);
                boolValues.Remove(key);
                decimalValues.Remove(key);
                // Creates the node and any missing parent path before setting its text.
                GetOrCreateXmlNode(key).InnerText = value;

                // Every changed value saves the whole document to both files, so a batch of sets
                // costs one save per changed key.
                Save();

                LogHelper.Log.Info($"XML Lock[{processId}]:" + $" Set Value is '{value ?? ""}' Key is '{key}' ", null);
            }
        }

        /// <summary>
        /// 获取指定key的配置项的int值，如果配置项不存在，则返回_default默认值
        /// </summary>
        /// <param name="key">配置项的名称</param>
        /// <param name="_default">当配置项不存在时，返回的默认值</param>
        /// <returns>配置项的int值</returns>
        public int GetInt(string key, int _default = 0)
        {
            // All six typed methods take their own lock before stringLock, always in that order.
            // Monitor locks are reentrant, so the nested GetString and SetString take stringLock
            // again on the same thread without blocking.
            lock (intLock) lock (stringLock)
            {
                if (intValues.ContainsKey(key))
                {
                    return intValues[key];
                }
                else
                {
                    int _value;
                    // Parsing uses the current culture: "42" gives 42, while "4.5", "abc" or a
                    // missing node give the default. A missing node also leaves "" cached in
                    // stringValues.
                    if (!int.TryParse(GetString(key), out _value))
                    {
                        _value = _default;
                    }
                    // A parse failure caches the default, so a later call with another default
                    // still returns the first one.
                    intValues.Add(key, _value);
                    return _value;
                }
            }
        }
        /// <summary>
        /// 设置(更改)制定key的配置项的int值。如果不存在，则设置新值
        /// </summary>
        /// <param name="key">配置项的名称</param>
        /// <param name="value">配置项的int新值</param>
        public void SetInt(string key, int value)
        {
            lock (intLock) lock (stringLock)
            {
                if (intValues.ContainsKey(key))
                {
                    // The same value returns without writing or saving.
                    if (intValues[key] == value) { return; }
                    intValues[key] = value;
                }
                else
                {
                    intValues.Add(key, value);
                }
                // Unless the cached text already equals the new text, SetString removes the entry
                // just stored, and the next GetInt parses the written text again.
                SetString(key, value + "");
            }
        }

        /// <summary>
        /// 获取指定key的配置项的decimal值，如果配置项不存在，则返回_default默认值
        /// </summary>
        /// <param name="key">配置项的名称</param>
        /// <param name="_default">当配置项不存在时，返回的默认值</param>
        /// <returns>配置项的decimal值</returns>
        public decimal GetDecimal(string key, decimal _default = 0M)
        {
            lock (decimalLock) lock (stringLock)
            {
                if (decimalValues.ContainsKey(key))
                {
                    return decimalValues[key];
                }
                else
                {
                    decimal _value;
                    // SetDecimal writes value + "" with the current culture as well, so text
                    // written under one culture may fail to parse under another and fall back to
                    // the default.
                    if (!decimal.TryParse(GetString(key), out _value))
                    {
                        _value = _default;
                    }
                    decimalValues.Add(key, _value);
                    return _value;
                }
            }
        }
        /// <summary>
        /// 设置(更改)制定key的配置项的decimal值。如果不存在，则设置新值
        /// </summary>
        /// <param name="key">配置项的名称</param>
        /// <param name="value">配置项的decimal新值</param>
        public void SetDecimal(string key, decimal value)
        {
            lock (decimalLock) lock (stringLock)
            {
                if (decimalValues.ContainsKey(key))
                {
                    if (decimalValues[key] == value) { return; }
                    decimalValues[key] = value;
                }
                else
                {
                    decimalValues.Add(key, value);
                }
                // A decimal keeps its scale, so 1.50m is written as "1.50" in a culture whose
                // separator is '.'.
                SetString(key, value + "");
            }
        }
        /// <summary>
        /// 获取指定key的配置项的bool值，如果配置项不存在，则返回_default默认值
        /// </summary>
        /// <param name="key">配置项的名称</param>
        /// <param name="_default">当配置项不存在时，返回的默认值</param>
        /// <returns>配置项的bool值</returns>
        public bool GetBool(string key, bool _default = false)
        {
            lock (boolLock) lock (stringLock)
            {
                if (boolValues.ContainsKey(key))
                {
                    return boolValues[key];
                }
                else
                {
                    //访问一次，生成一次，并且数据默认为_default
                    string _text = GetString(key);
                    // Only the exact lowercase text "true" gives true; "True", "1" and "yes" give
                    // false, and blank text keeps _default.
                    if (!string.IsNullOrWhiteSpace(_text))
                    {
                        _default = _text == "true";
                    }
                    boolValues.Add(key, _default);
                }
                // _default has been overwritten with the parsed value, so it serves as the result
                // here.
                return _default;
            }
        }
        /// <summary>
        /// 设置(更改)指定key的配置项的bool值。如果不存在，则设置新值
        /// </summary>
        /// <param name="key">配置项的名称</param>
        /// <param name="value">配置项的新值</param>
        public void SetBool(string key, bool value)
        {
            lock (boolLock) lock (stringLock)
            {
                if (boolValues.ContainsKey(key))
                {
                    if (boolValues[key] == value) { return; }
                    boolValues[key] = value;
                }
                else
                {
                    boolValues.Add(key, value);
                }
                // The lowercase text matches the exact comparison in GetBool, so a value written
                // here reads back the same.
                SetString(key, value ? "true" : "false");
            }
        }

        #endregion
    }
}
