/*
 * Keeps the program's settings as a JSON file in the base directory, serialized with
 * DataContractJsonSerializer. getConfig loads the file on first use, or creates and saves a
 * default one if it is absent, and caches the result in _cfg. The accessor methods all read from
 * that cache. Changes made to the file afterwards are not reread, and SaveConfig writes the cached
 * object back over the file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Runtime.Serialization.Json;

namespace SoftwareInspect.Utils
{
    public class CfgHelper
    {
        /// <summary>
        /// Cached settings, null until the first getConfig call; SaveConfig writes nothing while it
        /// is still null.
        /// </summary>
        private static SoftwareInspectConfig _cfg = null;
        private const string _cfgFileName = @"SoftwareInspect.cfg";

        /// <summary>
        /// WriteObject leaves the stream positioned at its end. WriteTo in saveCfgByObject still
        /// copies the whole buffer, but getObjectByCfg reads from the current position, so a caller
        /// must set Position to 0 before passing this stream there.
        /// </summary>
        public static MemoryStream getCfgByObject(object obj)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());

            MemoryStream ms = new MemoryStream();
            serializer.WriteObject(ms, obj);

            return ms;
        }
        /// <summary>
        /// Writes obj as JSON to the file, replacing any existing file.
        /// </summary>
        public static void saveCfgByObject(object obj, string cfgFileName)
        {
            // A null, empty or blank file name makes the call do nothing, with no error and no
            // file written.
            if(string.IsNullOrWhiteSpace(cfgFileName))
            {
                return;
            }

            MemoryStream ms = getCfgByObject(obj);
            if (File.Exists(cfgFileName))
            {
                // The stream below is opened with FileMode.CreateNew, which throws if the file
                // exists, so the old file has to be deleted first.
                File.Delete(cfgFileName);
            }
            using (FileStream fs = new FileStream(cfgFileName, FileMode.CreateNew))
            {
                ms.WriteTo(fs);
            }
        }
        
        public static T getObjectByCfg<T>(MemoryStream stream)
        {
            DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(T));
            return (T)deserializer.ReadObject(stream);
        }
        
        public static T getObjectByCfg<T>(string jsonString)
        {
            // The text is encoded as UTF-8 before it reaches the serializer.
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));

            return getObjectByCfg<T>(ms);
        }

        /// <summary>
        /// The whole file is copied into memory, and the copy is rewound to position 0 so the
        /// serializer starts at the first byte. A missing file or invalid JSON throws to the
        /// caller.
        /// </summary>
        internal static SoftwareInspectConfig getObjectByCfg(string cfgFileName)
        {
            using (var fs = new FileStream(cfgFileName, FileMode.Open, FileAccess.Read))
            {
                MemoryStream ms = new MemoryStream();
                fs.Position = 0;
                fs.CopyTo(ms);
                ms.Position = 0;
                var cfg = getObjectByCfg<SoftwareInspectConfig>(ms);
                return cfg;
            }
        }
       
        #region 内部公共方法
        /// <summary>
        /// On the first call the result is either a new default config, which is written out at
        /// once, or the parsed file; later calls return the same cached instance.
        /// </summary>
        public static SoftwareInspectConfig getConfig()
        {
            if (_cfg == null)
            {
                string curDir = SoftwareInspectConfig.GetBaseDir();
                string cfgPath = Path.Combine(curDir, _cfgFileName);
                if (!File.Exists(cfgPath))
                {
                    // 无配置文件则生成一个
                    _cfg = new SoftwareInspectConfig();
                    SaveConfig();
                }
                else
                {
                    _cfg = getObjectByCfg(cfgPath);
                }
            }
            return _cfg;
        }
        public static string DbPath()
        {
            // The stored DbPath is resolved against the base directory; as Path.Combine does, an
            // absolute DbPath is returned as it stands.
            return Path.Combine(SoftwareInspectConfig.GetBaseDir(), getConfig().DbPath);
        }
        public static string Password()
        {
            return getConfig().Password;
        }
        public static string IP()
        {
            return getConfig().IP;
        }
        public static string CheckDate()
        {
            return getConfig().CheckDate;
        }

        public static string CompanyName()
        {
            return getConfig().CompanyName;
        }
        
        public static string ClientPath()
        {
            return Path.Combine(SoftwareInspectConfig.GetBaseDir(), getConfig().ClientPath);
        }

        public static string ClientConfig()
        {
            return Path.Combine(ClientPath(), getConfig().ClientConfig);
        }

        public static string Port()
        {
            return getConfig().Port;
        }

        public static bool TryParsePort(string text, out int port)
        {
            // NumberStyles.None allows digits only, so "80" passes, while " 80", "+80", "0" and
            // "70000" all return false.
            return int.TryParse(text, System.Globalization.NumberStyles.None, null, out port) && port >= 1 && port <= 65535;
        }

        public static int InspectPort()
        {
            int port;
            // A missing, non-numeric or out-of-range Port setting falls back to 8007.
            return TryParsePort(Port(), out port) ? port : 8007;
        }

        public static void SaveConfig()
        {
            if (_cfg != null)
            {
                string curDir = SoftwareInspectConfig.GetBaseDir();
                string cfgPath = Path.Combine(curDir, _cfgFileName);
                // The base directory is created first so the file write cannot fail for a missing
                // folder.
                if (!Directory.Exists(curDir))
                {
                    Directory.CreateDirectory(curDir);
                }
                saveCfgByObject(_cfg, cfgPath);
            }
        }

        #endregion
    }

}
