/*
 * Writes timestamped lines to a per-day text log under the application data folder, emptying the
 * file once it grows past 50 MB. WriteLog serializes writers through a shared lock and never lets
 * a write failure escape. TryClearLog applies the same size rule on its own. MockLog replays
 * client software reports from a chosen server log file into the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SoftwareInspect.Utils
{
    public class LogHelper
    {
        /// <summary>
        /// Shared lock, so concurrent WriteLog calls in this process append one at a time and their
        /// size checks and truncations do not interleave.
        /// </summary>
        public static object loglock = new object();
        private const long MaxLogFileSize = 50 * 1024 * 1024; // 50MB

        /// <summary>
        /// Prefixes the local time, then appends to today's file. If the file exceeds
        /// MaxLogFileSize, it is emptied first and a marker line is written ahead of the entry.
        /// Failures inside the write go only to the console.
        /// </summary>
        public static void WriteLog(string txt) {
            txt = txt.Insert(0, DateTime.Now.ToString() + " ");
            var path = GetLogFile();

            try {
                lock (loglock) {
                    bool clearedIt = false;
                    var fileInfo = new FileInfo(path);
                    if (fileInfo.Exists && fileInfo.Length > MaxLogFileSize)
                    {
                        File.WriteAllText(path, "");
                        clearedIt = true;
                    }
                    using (StreamWriter writer = new StreamWriter(path, true))
                    {
                        using (TextWriter tw = TextWriter.Synchronized(writer))
                        {
                            if (clearedIt)
                                tw.WriteLine("{0}: 清理过之前的log", DateTime.Now.ToString());
                            tw.WriteLine(txt);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("WriteLog失败：{0}", e.Message);
            }
        }

        /// <summary>
        /// Empties today's log if it is over MaxLogFileSize, without taking loglock and without
        /// writing a marker line.
        /// </summary>
        public static void TryClearLog()
        {
            var path = GetLogFile();

            try
            {
                var fileInfo = new FileInfo(path);
                if (fileInfo.Exists && fileInfo.Length > MaxLogFileSize)
                {
                    File.WriteAllText(path, "");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("WriteLog失败：{0}", e.Message);
            }
        }

        /// <summary>
        /// Builds ApplicationData\SoftwareInspect\Log\&lt;today&gt;.txt, creating the Log folder if
        /// needed; the name comes from FormatDate, so each day starts a new file.
        /// </summary>
        public static String GetLogFile()
        {
            string dir = Path.Combine(SoftwareInspectConfig.GetBaseDir(), "Log");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return Path.Combine(dir, string.Format("{0}.txt", SoftwareInspectConfig.Today()));
        }

        /// <summary>
        /// Same folder and date as GetLogFile, with 'net' added before the extension, giving a
        /// separate daily file.
        /// </summary>
        public static String GetNetLogFile()
        {
            string dir = Path.Combine(SoftwareInspectConfig.GetBaseDir(), "Log");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return Path.Combine(dir, string.Format("{0}net.txt", SoftwareInspectConfig.Today()));
        }

        /// <summary>
        /// Lets the user pick a server log and scans it line by line. Each line holding both
        /// 'OnMessage' and 'ClientData' has the text after the last 'ClientData' parsed as JSON.
        /// Messages with msg_type 512 become one ClientInfo of the sender's MAC and its software
        /// entries, written to the database at CfgHelper.DbPath(). No exception is caught here.
        /// </summary>
        public static void MockLog()
        {
            var dlg = new OpenFileDialog();
            dlg.RestoreDirectory = true;
            dlg.CheckFileExists = true;
            dlg.Multiselect = false;
            dlg.Title = "请选择服务器端的log文件";
            dlg.Filter = "服务器端log文件(*.txt)|*.txt";

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                using (StreamReader sr = new StreamReader(dlg.FileName, true))
                {
                    string messageLine = null;

                    while ((messageLine = sr.ReadLine()) != null)
                    {
                        var hasOnMessage = messageLine.Contains("OnMessage");
                        var hasClientData = messageLine.Contains("ClientData");

                        if (hasOnMessage && hasClientData)
                        {
                            var idxMsgStart = messageLine.LastIndexOf("ClientData");
                            // The + 1 skips the single separator character after 'ClientData'.
                            var message = messageLine.Substring(idxMsgStart + "ClientData".Length + 1);

                            var jobj = (JObject)JsonConvert.DeserializeObject(message);
                            var userName = jobj.ContainsKey("user_name") ? (jobj["user_name"]).ToString() : "";
                            var msgtype = jobj["msg_type"].ToObject<int>();

                            if (msgtype == 512)
                            {
                                var softwares = new List<SoftwareInfo>();
                                var mac = jobj["mac"]?.ToString();
                                var softwareArray = jobj.ContainsKey("softwares") ? (JArray)jobj["softwares"] : null;

                                foreach (var token in softwareArray)
                                {
                                    var item = (JObject)token;
                                    // Missing fields become empty strings.
                                    var type = item.ContainsKey("type") ? item["type"].ToString() : "";
                                    var name = item.ContainsKey("name") ? item["name"]?.ToString() : "";
                                    var version = item.ContainsKey("version") ? item["version"]?.ToString() : "";
                                    var id = item.ContainsKey("id") ? item["id"]?.ToString() : "";
                                    var date = item.ContainsKey("date") ? item["date"]?.ToString() : "";
                                    softwares.Add(new SoftwareInfo() { Type = type, Name = name, Version = version, Id = id, Date = date });
                                }

                                var info = new ClientInfo() { Mac = mac, Softwares = softwares.ToArray() };
                                var infos = new List<ClientInfo>();
                                infos.Add(info);
                                var dbPath = CfgHelper.DbPath();
                                // A separate database connection is opened and disposed for each
                                // matching line.
                                using (var db = new DBHelper(dbPath, true))
                                {
                                    db.writeSoftwareInfo(infos);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    internal enum MockState : int { Idle, Checking };
}
