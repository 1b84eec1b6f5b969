/*
 * Runs the WebSocket side of the inspection server: incoming text frames are parsed as JSON and
 * routed on their msg_type field. Inspection results are turned into ClientInfo, their address is
 * matched against MainWindow._xlsMac and the set of addresses already saved, and they are passed
 * to the shared Notifier, which writes them to the database in the background; the client is then
 * sent EndInspect from a pool task. Version and check-MAC messages compare the client's ini
 * version with iniVersion, which is read once from checkSoftList.ini, and the reply is either the
 * newer file or StartInspect. The static sets and the IP table are shared by every instance, and
 * each has its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using WebSocketSharp;
using WebSocketSharp.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Collections;
using SoftwareInspect.Utils;
using System.Web;

namespace SoftwareInspect
{
    /// <summary>
    /// Instance fields such as tasks belong to the instance serving one session, while all static
    /// fields are shared across connections.
    /// </summary>
    public class MessageHandle : WebSocketBehavior
    {
        public MessageHandle()
        {

        }
       
        /// <summary>
        /// Static field initialisers run in textual order, so this Notifier and its background
        /// consumer exist before iniVersion is read; handleResult only enqueues into it.
        /// </summary>
        public static Notifier nf = new Notifier();
        /// <summary>
        /// Read once when the type is initialised, so later edits to the ini file are not seen
        /// until the process restarts; stays 0.0 when the file is missing or its header does not
        /// match.
        /// </summary>
        private static double iniVersion = readIniVersion();

        /// <summary>
        /// Reused for every client; checkIniFile serialises it with JsonConvert when the client's
        /// ini version is current.
        /// </summary>
        private static ToClientMsg StartInspectMsg = new ToClientMsg()
        {
            MsgType = MESSAGETYPE.STARTINSPECT_MSGTYPE,
            Result = true,
            Id = "StartInspect"
        };

        /// <summary>
        /// Sent back after each inspection result through ToString, from a pool task started in
        /// handleResult.
        /// </summary>
        private static ToClientMsg EndInspectMsg = new ToClientMsg()
        {
            MsgType = MESSAGETYPE.ENDINSPECT_MSGTYPE,
            Result = true,
            Id = "EndInspect"
        };

        /// <summary>
        /// Pending sends for this instance, guarded by _sync; once more than maxThreadCount are
        /// held, handleResult blocks until one finishes.
        /// </summary>
        private List<Task> tasks = new List<Task>();
        private int maxThreadCount = 1;
        private object _sync = new object();

        public static int xlsDataCount = 100;
        /// <summary>
        /// Holds raw addresses from OnMessage and resolved ones from Notifier; both callers lock on
        /// the set itself.
        /// </summary>
        public static HashSet<string> recvMacList = new HashSet<string>();
        /// <summary>
        /// The helpers below take saveDBMacListLock around every read and write of this set.
        /// </summary>
        public static HashSet<string> saveDBMacList = new HashSet<string>();
        private static readonly object saveDBMacListLock = new object();

        public static int SavedDBMacCount
        {
            get
            {
                lock (saveDBMacListLock)
                {
                    return saveDBMacList.Count;
                }
            }
        }

        public static void AddSavedDBMac(string mac)
        {
            lock (saveDBMacListLock)
            {
                saveDBMacList.Add(mac);
            }
        }

        public static void ClearSavedDBMacList()
        {
            lock (saveDBMacListLock)
            {
                saveDBMacList.Clear();
            }
        }

        public static bool SavedDBMacContains(string mac)
        {
            lock (saveDBMacListLock)
            {
                return saveDBMacList.Contains(mac);
            }
        }

        /// <summary>
        /// Returns a copy that can be enumerated without the lock; a null comparer gives the
        /// default string comparison.
        /// </summary>
        public static HashSet<string> GetSavedDBMacSnapshot(IEqualityComparer<string> comparer)
        {
            lock (saveDBMacListLock)
            {
                return comparer == null
                    ? new HashSet<string>(saveDBMacList)
                    : new HashSet<string>(saveDBMacList, comparer);
            }
        }

        public static List<string> GetSavedDBMacListSnapshot()
        {
            lock (saveDBMacListLock)
            {
                return saveDBMacList.ToList();
            }
        }

        /// <summary>
        /// Maps a client's remote IP to the last address it reported; OnOpen adds an empty string,
        /// and handleResult fills it in. Because the key is the IP alone, two clients on one host
        /// share an entry.
        /// </summary>
        public static Hashtable ConnectIpMac = new Hashtable();

        /// <summary>
        /// Returns null for null input. A missing mac gives a null Mac, a missing softwares array
        /// gives an empty Softwares array, and each missing field of a software entry becomes an
        /// empty string. An element that is not a JSON object makes the cast throw.
        /// </summary>
        public static ClientInfo Parse(JObject jObj)
        {
            List<SoftwareInfo> softwares = new List<SoftwareInfo>();
            if (jObj == null)
                return null;

            string mac = jObj["mac"]?.ToString();

            JArray jarr = jObj.ContainsKey("softwares") ? (JArray)jObj["softwares"] : null;

            if (jarr != null)
            {
                foreach (JToken t in jarr)
                {
                    JObject tObj = (JObject)t;

                    string type = tObj.ContainsKey("type") ? tObj["type"].ToString() : "";

                    string name = tObj.ContainsKey("name") ? tObj["name"]?.ToString() : "";

                    string version = tObj.ContainsKey("version") ? tObj["version"]?.ToString() : "";

                    string id = tObj.ContainsKey("id") ? tObj["id"]?.ToString() : "";

                    string date = tObj.ContainsKey("date") ? tObj["date"]?.ToString() : "";

                    softwares.Add(new SoftwareInfo() { Type = type, Name = name, Version = version, Id = id, Date = date });
                }
            }
            return new ClientInfo() { Mac = mac, Softwares = softwares.ToArray() };
        }

        /// <summary>
        /// realMacs must not be null. A 17-character value comes back unchanged. Otherwise it is
        /// split on ';' and the first part found in the spreadsheet list or the saved set wins; for
        /// "a;b", where only b is listed, the result is "b". If no part matches, the whole string
        /// is returned.
        /// </summary>
        public static  string GetMatchedPersonMac(string realMacs)
        {
            // 非原机型
            if (realMacs.Length == 17) 
                return realMacs;

            // 原机型
            foreach (string realMac in realMacs.Split(';'))
            {
                if (MainWindow._xlsMac.Contains(realMac) || SavedDBMacContains(realMac))
                    return realMac;
            }

            return realMacs;
        }

        /// <summary>
        /// True only when some address is in the spreadsheet list and has not yet been saved to the
        /// database; null or empty gives false.
        /// </summary>
        public static bool isCheckMac(string mac)
        {
            if (string.IsNullOrEmpty(mac))
                return false;

            // 非原机型
            if (mac.Length == 17)
                return MainWindow._xlsMac.Contains(mac) && !SavedDBMacContains(mac);

            // 原机型
            foreach (string realMac in mac.Split(';'))
            {
                if (MainWindow._xlsMac.Contains(realMac) && !SavedDBMacContains(realMac))
                    return true;
            }

            return false;
        }

        protected override  void OnOpen()
        {
            base.OnOpen();

            lock (ConnectIpMac.SyncRoot)
            {
                if (!ConnectIpMac.ContainsKey(Context.UserEndPoint.Address))
                {
                    ConnectIpMac.Add(Context.UserEndPoint.Address, "");
                }
            }
            LogHelper.WriteLog(String.Format("OnOpen: {0}", Context.UserEndPoint.Address));
        }

        /// <summary>
        /// Only text frames are handled, and only JSON syntax errors are caught here. A msg_type
        /// with no case is ignored without a reply.
        /// </summary>
        protected override  void OnMessage(MessageEventArgs e)
        {
            try
            {
                if (e.IsText)
                {
                    JObject jObj = (JObject)JsonConvert.DeserializeObject(e.Data);
                    switch ((MESSAGETYPE)jObj["msg_type"].ToObject<int>())
                    {
                        case MESSAGETYPE.INSPECTRESULT_MSGTYPE:
                            // The raw value, which may be a ';'-separated list, is recorded before
                            // any matching; Notifier later adds the resolved address as well.
                            string mac = (string)jObj.GetValue("mac");
                            lock (recvMacList)
                            {
                                recvMacList.Add(mac);
                                LogHelper.WriteLog(String.Format("接收到检测结果，MAC数量：{0},检测的mac地址为{1}", recvMacList.Count, mac));
                            }
                            if (MainWindow._xlsMac.Contains(mac))
                            {
                                LogHelper.WriteLog(String.Format("检测到MAC地址：{0}", mac));
                            }
                            handleResult(e.Data);
                            break;
                        case MESSAGETYPE.EXITINSPECT_MSGTYPE:
                            checkExitPwd(e.Data);
                            break;
                        case MESSAGETYPE.INIVERSION_MSGTYPE:
                            checkIniFile(e.Data);
                            break;
                        // A client whose addresses are all outside the spreadsheet or already
                        // saved gets no reply at all.
                        case MESSAGETYPE.CHECKMAC_MSGTYPE:
                            string macs = (string)jObj.GetValue("mac_list");
                            if (isCheckMac(macs))//过滤非excel表中mac地址
                            {
                                checkIniFile(e.Data);
                            }
                            break;
                        case MESSAGETYPE.WEB_START_MSGTYPE:
                            handleWebStart(e.Data);
                            break;
                        case MESSAGETYPE.WEB_STOP_MSGTYPE:
                            handleWebStop(e.Data);
                            break;
                    }
                }
            }
            catch (JsonReaderException jex)
            {
                LogHelper.WriteLog("Message is not valid json! " + jex.Message);
            }

        }


        protected override  void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
        }

        private void handleWebStart(string data)
        {
            LogHelper.WriteLog("开始处理云端启动正版检测请求");
            MainWindow.startInspect();
        }

        private void handleWebStop(string data)
        {
            LogHelper.WriteLog("开始处理云端停止正版检测请求");
            MainWindow.stopInspect();
        }

        private void handleWebInspect(string data)
        {
        }


        /// <summary>
        /// 处理检测结果
        /// </summary>
        /// <param name="data"></param>
        protected void  handleResult(string  data)
        {
            // Deserialises the frame a second time, since OnMessage passes only the text. The
            // address is narrowed to one matched entry only while it still needs checking;
            // Notifier resolves it again before writing.
            ClientInfo info = Parse((JObject)JsonConvert.DeserializeObject(data));
            if (isCheckMac(info.Mac)) 
            { 
                info.Mac = GetMatchedPersonMac(info.Mac);
            }
            // Notify drops the result unless inspection has been started, but the IP table and
            // check-device record below are still updated.
            nf.Notify(info);
            lock (ConnectIpMac.SyncRoot)
                ConnectIpMac[Context.UserEndPoint.Address] = info.Mac;
           
            // The port is added so that two clients behind the same IP get distinct device keys.
            string devKey = string.Format("{0}:{1}", Context.UserEndPoint.Address, Context.UserEndPoint.Port);
            Check.AddCheckDeviceInfo(info.Mac, devKey);
            LogHelper.WriteLog(String.Format("接收到检测结果，连接地址地址：{0},检测的软件数量为{1}", Context.UserEndPoint.Address, info.Softwares.Length));
            //放到队列中
            lock (_sync)
            {
                // 异步发送
                tasks.Add(Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // A send failure is only logged and never reaches the caller.
                        Send(EndInspectMsg.ToString());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("发送消息时发生异常: " + e.Message);
                        LogHelper.WriteLog("发送消息时发生异常: " + e.Message);
                    }
                }));

                // 客户端数量大于线程数量，等待一段时间
                if (tasks.Count > maxThreadCount)
                {
                    Task.WaitAny(tasks.ToArray());
                    tasks = tasks.Where(t => t.Status == TaskStatus.Running).ToList();
                }
            }
        }

        protected void  checkExitPwd(string  data)
        {
            JObject jObj = (JObject)JsonConvert.DeserializeObject(data);
            // A missing password field is compared as an empty string.
            string password = jObj.ContainsKey("password") ? jObj["password"].ToString() : "";
            bool  result = password == CfgHelper.Password();
            // The acknowledgement has no Id; Result alone tells the client whether the password
            // matched CfgHelper.Password().
            ToClientMsg ack = new ToClientMsg()
            {
                MsgType = MESSAGETYPE.EXITINSPECT_MSGTYPE,
                Result = result
            };
            Send(ack.ToString());
        }

        protected void checkIniFile(string data)
        {
            try
            {
                // The outer catch covers a missing or non-numeric version field; double.Parse uses
                // the current culture. The inner catch covers send failures.
                JObject jObj = (JObject)JsonConvert.DeserializeObject(data);
                string version = jObj["version"].ToString();
                double clientVersion = double.Parse(version);
                LogHelper.WriteLog(String.Format("客户端{0},ini版本{1}", Context.UserEndPoint, version));

                try
                {
                    LogHelper.WriteLog(String.Format("客户端{0},ini版本{1},{2}", Context.UserEndPoint, version, iniVersion));
                    if (clientVersion < iniVersion)
                    {
                        // The relative path is resolved against the process's current directory,
                        // the same way readIniVersion resolves it.
                        string path = @".\SoftwareInspect\checkSoftList.ini";
                        string fullpath = Path.GetFullPath(path);
                        FileInfo f = new FileInfo(fullpath);
                        // If the file has gone missing since start-up, nothing is sent, but the
                        // log line below is still written.
                        if (f.Exists)
                            Send(f);
                        LogHelper.WriteLog(String.Format("服务端下发ini文件{0},客户端IP：{1}", fullpath, Context.UserEndPoint));
                    }
                    else
                    {
                        Send(JsonConvert.SerializeObject(StartInspectMsg));
                    }
                }
                catch (Exception e)
                {
                    LogHelper.WriteLog(String.Format("Send {0} 错误 {1}", clientVersion < iniVersion ? "ini文件" : "检查消息", e.Message));
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(String.Format("客户端ini版本解析错误{0}", e.Message));

            }


        }

        /// <summary>
        /// Reads at most two lines. The first must be exactly "[VersionInfo]", and the second must
        /// start with "VerNum"; everything after its first '=' is trimmed and parsed, so "VerNum =
        /// 2.1" gives 2.1. Any other layout falls through to 0.0. A non-numeric value throws, and
        /// because this runs from a static initialiser, the error surfaces as a
        /// TypeInitializationException.
        /// </summary>
        public static double readIniVersion()
        {
            List<string> lines = new List<string>();
            string path = @".\SoftwareInspect\checkSoftList.ini";
            string fullpath = Path.GetFullPath(path);

            LogHelper.WriteLog(String.Format("服务端ini文件：{0}", fullpath));
            if (File.Exists(fullpath) == true)
            {
                // The StreamReader takes ownership of this stream and closes it when it is
                // disposed.
                FileStream fStream = File.Open(fullpath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using (StreamReader sr = new StreamReader(fStream))
                {
                    int line_c = 0;
                    while (!sr.EndOfStream && line_c < 2)
                    {
                        lines.Add(sr.ReadLine());
                        line_c++;
                    }
                }
                if (lines.Count >= 2)
                {
                    string line1 = lines[0];
                    string line2 = lines[1];

                    if (line1.Equals("[VersionInfo]"))
                    {
                        int i = line2.IndexOf("VerNum");
                        if (i == 0)
                        {
                            i = line2.IndexOf("=");
                            if (i != -1)
                            {
                                string versionStr = line2.Substring(i + 1, line2.Length - i - 1);
                                LogHelper.WriteLog(String.Format("服务端ini版本信息：{0}", versionStr));
                                return double.Parse(versionStr.Trim());
                            }
                        }
                    }
                }
                else
                {
                    // Only a file with fewer than two lines shows this box; a wrong header returns
                    // 0.0 silently.
                    MessageBox.Show(string.Format("配置文件<{0}>配置错误！", fullpath), "正版软件检查工具");
                }
            }
            else
            {
                MessageBox.Show(string.Format("配置文件<{0}>不存在！", fullpath), "正版软件检查工具");
            }
            return 0.0;

        }

    }
}
