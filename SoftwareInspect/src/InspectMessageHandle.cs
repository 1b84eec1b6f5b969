/*
 * Handles one WebSocket session of a software inspection server: on connect it asks the client for
 * its ini version, and each text message is parsed as JSON, logged with any password masked, and
 * dispatched on msg_type. Inspection results matching ConnectClient.ID are counted once per user
 * name under a shared lock, then passed to a Notifier as a ClientInfo built by Parse. Exit
 * requests are checked against the configured password. Version reports are compared with the
 * server ini's VerNum, and the ini file is sent when the client's version is lower. ConnectClient
 * holds static state shared by all sessions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoftwareInspect.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SoftwareInspect
{
    /// <summary>
    /// Static state read and written by every session; the list is changed only under
    /// InspectMessageHandle.cntLockFinishedCount.
    /// </summary>
    public static class ConnectClient
    {
        /// <summary>
        /// Derived from the list length, so it counts user names that have reported a matching
        /// result and not exited, not open sockets.
        /// </summary>
        public static int ConnectedCount
        {
            get
            {
                return ConnectClientList.Count;
            }
        }

        public static List<String> ConnectClientList = new List<String>();

        /// <summary>
        /// Incremented once per user name added to the list; a successful exit removes the name but
        /// leaves this count, so the same user reporting again is counted again.
        /// </summary>
        public static int FinishedCount = 0;
        /// <summary>
        /// Compared ordinally with the "id" of each inspection result; results with any other id
        /// are ignored.
        /// </summary>
        public static String ID = "";

        // 保存的excel数据条数
        public static int xlsDataCount = 0;

        public static int Count = 100;

        public static int start = 0;

    }

    public class InspectMessageHandle : WebSocketBehavior
    {
        /// <summary>
        /// Returns null for a null object; a missing "softwares" key yields an empty array, and
        /// each missing field of an entry becomes "". Each array entry is read as a JObject, so the
        /// array must hold objects.
        /// </summary>
        public static ClientInfo Parse(JObject jObj)
        {
            List<SoftwareInfo> softwares = new List<SoftwareInfo>();

            if (jObj == null)
            {
                return null;
            }

            String mac = jObj["mac"]?.ToString();
            foreach (JObject jObjS in jObj.ContainsKey("softwares") ? (JArray)jObj["softwares"] : new JArray())
            {
                string type = jObjS.ContainsKey("type") ? jObjS["type"].ToString() : "";
                string name = jObjS.ContainsKey("name") ? jObjS["name"]?.ToString() : "";
                String version = jObjS.ContainsKey("version") ? jObjS["version"]?.ToString() : "";
                String id = jObjS.ContainsKey("id") ? jObjS["id"]?.ToString() : "";
                String date = jObjS.ContainsKey("date") ? jObjS["date"]?.ToString() : "";

                softwares.Add(new SoftwareInfo() { Type = type, Name = name, Version = version, Id = id, Date = date });
            }
            // Mac stays null when the message has no "mac" key.
            return new ClientInfo() { Mac = mac, Softwares = softwares.ToArray() };

        }

        /// <summary>
        /// 连接建立后，将最新的ini版本信息发送Client。
        /// </summary>
        protected override void OnOpen()
        {
            // Only MsgType is set here; the version comparison happens when a message of the same
            // type comes back through OnMessage.
            base.OnOpen();
            ToClientMsg inspectVersion = new ToClientMsg();
            inspectVersion.MsgType = MESSAGETYPE.INIVERSION_MSGTYPE;
            base.Send(JsonConvert.SerializeObject(inspectVersion));
            LogHelper.WriteLog("建立连接,检查客户端ini版本");
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                if (e.IsText)
                {
                    // Text that is not valid JSON throws JsonReaderException, which is caught and
                    // logged at the end of this method.
                    JObject jObj = (JObject)JsonConvert.DeserializeObject(e.Data);

                    String user_name = jObj.ContainsKey("user_name") ? jObj["user_name"].ToString(): "";
                    // msg_type must be present and numeric.
                    MESSAGETYPE msgType = (MESSAGETYPE)jObj["msg_type"].ToObject<int>();

                    // The peer IP is looked up in a table built from this machine's own network
                    // data when the session object is created; unknown IPs log the "无" fallback.
                    string ip = Context.UserEndPoint.Address.ToString();

                    String mac = "无";
                    if (_dictIpMac.ContainsKey(ip))
                    {
                        mac = _dictIpMac[ip];
                    }

                    String logData = e.Data;
                    // Masking is done on a deep clone so jObj keeps the real password for the exit
                    // check below.
                    if (jObj.ContainsKey("password"))
                    {
                        JObject logObj = (JObject)jObj.DeepClone();
                        logObj["password"] = "***";
                        logData = logObj.ToString(Formatting.None);
                    }

                    LogHelper.WriteLog($"OnMessage：FinishedCount:{ConnectClient.FinishedCount}--ConnectedCount:{ConnectClient.ConnectedCount} ClientIP: {ip}, IP解析的Mac: {mac}, ClientData：{logData}");

                    switch (msgType)
                    {

                        case MESSAGETYPE.INSPECTRESULT_MSGTYPE:
                            {
                                if (String.CompareOrdinal((jObj["id"]).ToString(), ConnectClient.ID) == 0)
                                {
                                    // Each session has its own handler instance but the list is
                                    // static, so the lock makes the check-then-add atomic across
                                    // sessions.
                                    lock (cntLockFinishedCount)
                                    {
                                        if (ConnectClient.ConnectClientList.IndexOf(user_name) < 0)
                                        {
                                            // 同一个用户重复连接时，只能记录一次FinishedCount
                                            ConnectClient.ConnectClientList.Add(user_name);
                                            ConnectClient.FinishedCount++;

                                            // Notify runs inside the lock, so notifications from
                                            // concurrent sessions are serialized.
                                            nf.Notify(Parse(jObj));
                                        }
                                    }
                                }
                                break;
                            }
                        case MESSAGETYPE.EXITINSPECT_MSGTYPE:
                            {
                                // A missing password is compared as "", so it succeeds only if the
                                // configured password equals "".
                                bool ret = ((jObj.ContainsKey("password") ? jObj["password"].ToString() : "") == CfgHelper.Password());
                                ToClientMsg exitInspect = new ToClientMsg();

                                exitInspect.MsgType = MESSAGETYPE.EXITINSPECT_MSGTYPE;
                                exitInspect.Result = ret;

                                if (ret)
                                {
                                    // 与加入时同一把锁，列表只在一把锁下修改
                                    lock (cntLockFinishedCount)
                                    {
                                        // 认证成功Client退出后，将用户从已连接列表中移除
                                        if (ConnectClient.ConnectedCount > 0)
                                        {
                                            ConnectClient.ConnectClientList.Remove(user_name);
                                        }

                                    }
                                }
                                // The reply is sent whether or not the password matched, with
                                // Result carrying the outcome.
                                base.Send(exitInspect.ToString());
                            }
                            break;

                        case MESSAGETYPE.INIVERSION_MSGTYPE:
                            {
                                String version = string.Empty;
                                try
                                {
                                    version = jObj["version"].ToString();
                                    // Double.Parse follows the current culture; a missing or
                                    // non-numeric version throws and is logged by the catch below.
                                    // Example: client "1.2" with server VerNum 1.3 sends the file.
                                    double cVer = Double.Parse(version);
                                    LogHelper.WriteLog($"客户端ini版本{version}");

                                    // readIniVersion returns 0 when the server file is missing or
                                    // malformed, so then only a negative client version triggers a
                                    // send.
                                    if (cVer < readIniVersion())
                                    {
                                        // 向客户端发送最新的ini文件
                                        String iniFile = Path.GetFullPath(".\\SoftwareInspect\\checkSoftList.ini");
                                        System.IO.FileInfo checkfile = new System.IO.FileInfo(iniFile);
                                        if (checkfile.Exists)
                                        {
                                            // The file goes out as a binary frame; the log line
                                            // below is written even when the file does not exist.
                                            base.Send(checkfile);
                                        }
                                        LogHelper.WriteLog($"服务端下发ini文件{iniFile}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.WriteLog($"客户端ini版本解析错误{ex.Message}");
                                }
                            }
                            break;

                        default:
                            {
                                LogHelper.WriteLog($"invalid msg type {msgType}");
                            }
                            break;

                    }
                }
            }
            catch (JsonReaderException jsonEx)
            {
                LogHelper.WriteLog("Message is not valid json! " + jsonEx.Message);
            }
        }

        /// <summary>
        /// Closing does not touch ConnectClientList, so a user stays counted until an authenticated
        /// exit.
        /// </summary>
        protected override void OnClose(CloseEventArgs e)
        {
            Console.WriteLine($"client close !");
            base.OnClose(e);
        }

        /// <summary>
        /// Created per session instance, so each connection gets its own Notifier.
        /// </summary>
        private Notifier nf = new Notifier();
        private List<ClientInfo> clientInfos = new List<ClientInfo>();

        static public object cntLockClientCount = new object();
        static public object cntLockFinishedCount = new object();
        // 获取mac地址，用于解析IP
        private Dictionary<string, string> _dictIpMac = NetworkHelper.GetAllMacAddressesAndIppairs();

        // 解析ini文件:版本
        private double readIniVersion()
        {
            // 读取文件的前两行
            List<String> fileStringList = new List<string>();

            // 服务端ini文件
            string iniFile = Path.GetFullPath(".\\SoftwareInspect\\checkSoftList.ini");
            LogHelper.WriteLog($"服务端ini文件：{iniFile}");

            // Reads at most the first two lines; the first must be exactly "[VersionInfo]" and the
            // second must start with "VerNum", and the text after its first "=" is trimmed and
            // parsed. Example: "VerNum = 2.5" returns 2.5.
            if (File.Exists(iniFile))
            {
                using (StreamReader sr = new StreamReader(File.Open(iniFile, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    // Stops after two lines or at end of file, whichever comes first.
                    for (int i = 0; !sr.EndOfStream && i < 2; i++)
                    {
                        fileStringList.Add(sr.ReadLine());
                    }
                }
                if (fileStringList.Count >= 2)
                {
                    string line1 = fileStringList[0];
                    string line2 = fileStringList[1];

                    if (line1.Equals("[VersionInfo]"))
                    {
                        int indexNum = line2.IndexOf("VerNum");
                        if (indexNum == 0)
                        {
                            indexNum = line2.IndexOf("=");
                            if (indexNum != -1)
                            {
                                string checkVerNum = (line2.Substring(indexNum + 1, line2.Length - indexNum - 1));
                                LogHelper.WriteLog($"服务端ini版本信息：{checkVerNum}");
                                // A non-numeric value throws here; OnMessage's version handler
                                // catches and logs it.
                                return (Double.Parse(checkVerNum.Trim()));
                            }
                        }
                    }
                }
                else
                {
                    // Shown only when the file has fewer than two lines; a wrong header or second
                    // line returns 0 with no dialog. The message box blocks this handler until
                    // dismissed.
                    MessageBox.Show(string.Format("配置文件<{0}>配置错误！", iniFile), "正版软件检查工具");
                }
            }
            else
            {
                // A missing file also blocks on a dialog before returning 0.
                MessageBox.Show(string.Format("配置文件<{0}>不存在！", iniFile), "正版软件检查工具");
            }
            return 0;
        }
    }

}
