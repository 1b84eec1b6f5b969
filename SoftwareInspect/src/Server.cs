/*
 * Runs the WebSocket side of the inspection server. Each client connection gets a MessageHandle,
 * which decodes JSON text messages by their msg_type and answers them: it checks the client's list
 * version, checks an exit password, or checks whether the client's MAC addresses are still due for
 * inspection. An uploaded inspection result is parsed into a ClientInfo, resolved to the MAC that
 * matches the Excel roster or the database, and handed to the shared static Notifier. The
 * Notifier's background task drains its queue, writes each result to the database and records the
 * MAC in the static sets that isCheckMac and GetMatchedPersonMac read, so an address stops being
 * due once it is saved. These static sets and the IP-to-MAC table are shared by every connection
 * and by the Notifier thread.
 */
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoftwareInspect.Utils;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SoftwareInspect
{
    /// <summary>
    /// One instance serves each WebSocket session. Instance fields belong to that connection, while
    /// static fields are shared by every session and by the Notifier's worker.
    /// </summary>
    public class MessageHandle : WebSocketBehavior
    {
        /// <summary>
        /// _sync guards tasks. With maxThreadCount at 1, handleResult blocks once a second reply
        /// task is tracked, until at least one tracked send has finished.
        /// </summary>
        private object _sync = new object();
        private List<Task> tasks = new List<Task>();
        private int maxThreadCount = 1;

        /// <summary>
        /// A single queue shared by all sessions. Its worker starts when this class is first used,
        /// and it accepts results only while the main window's check is running.
        /// </summary>
        public static Notifier nf = new Notifier();

        //Ini文件中的版本，低版本的客户端需要更新
        private static double iniVersion = readIniVersion();

        /// <summary>
        /// Fixed replies reused for every client. StartInspect goes to a client whose list version
        /// is current, and EndInspect acknowledges each received result.
        /// </summary>
        private static ToClientMsg StartInspectMsg = new ToClientMsg
        {
            MsgType = MESSAGETYPE.STARTINSPECT_MSGTYPE,
            Result = true,
            Id = "StartInspect"
        };

        private static ToClientMsg EndInspectMsg = new ToClientMsg
        {
            MsgType = MESSAGETYPE.ENDINSPECT_MSGTYPE,
            Result = true,
            Id = "EndInspect"
        };

        public static int xlsDataCount = 100; //Excel中人员总数设定值，默认值为100个人

        /// <summary>
        /// Written from OnMessage and from the Notifier thread; recvMacList is locked on itself
        /// around those writes.
        /// </summary>
        public static HashSet<string> recvMacList = new HashSet<string>();      //所有已经上报的物理地址MAC列表
        public static HashSet<string> saveDBMacList = new HashSet<string>();    //所有已经保存到数据库的Mac地址
        /// <summary>
        /// Keys are the remote IPAddress values without the port, so several connections from one
        /// host share one entry. Access is guarded by SyncRoot.
        /// </summary>
        public static Hashtable ConnectIpMac = new Hashtable();                 //connectIpMac表存放Client端的IP + Mac对应表 <connectIp, mac>

        /// <summary>
        /// 客户端上传的数据格式转化
        /// </summary>
        /// <param name="jObj">输入的JSON格式的软件信息</param>
        /// <returns></returns>
        public static ClientInfo Parse(JObject jObj)
        {
            // Returns null only for a null object. A missing softwares array gives an empty
            // Softwares array, and fields missing on an entry become empty strings.
            List<SoftwareInfo> li = new List<SoftwareInfo>();
            if (jObj == null) return null;

            //物理地址
            string mac = jObj["mac"]?.ToString();

            // The cast throws if softwares is present but is not an array; likewise each item must
            // be a JSON object.
            JArray jsonsoftwares = jObj.ContainsKey("softwares") ? (JArray)jObj["softwares"] : null;
            //解析client端的JSON消息
            if (jsonsoftwares != null)
            {
                foreach (JToken item in jsonsoftwares)
                {
                    JObject jSoftwareObj = (JObject)item;
                    string type = jSoftwareObj.ContainsKey("type") ? jSoftwareObj["type"].ToString() : "";
                    string name = jSoftwareObj.ContainsKey("name") ? jSoftwareObj["name"]?.ToString() : "";
                    string version = jSoftwareObj.ContainsKey("version") ? jSoftwareObj["version"]?.ToString() : "";
                    string id = jSoftwareObj.ContainsKey("id") ? jSoftwareObj["id"]?.ToString() : "";
                    string date = jSoftwareObj.ContainsKey("date") ? jSoftwareObj["date"]?.ToString() : "";

                    li.Add(new SoftwareInfo() { Type = type, Name = name, Version = version, Id = id, Date = date });
                }
            }

            return new ClientInfo()
            {
                Mac = mac,
                Softwares = li.ToArray()
            }; ;
        }

        /// <summary>
        /// 所有保存在DB中和验证文件中MAC地址匹配读取，返回某个MAC地址
        /// </summary>
        /// <param name="realMacs"></param>
        /// <returns></returns>
        public static String GetMatchedPersonMac(string realMacs)
        {
            // A value of exactly 17 characters is returned unchanged, with no lookup. Anything
            // else is split on ';', and the first part found in either the Excel roster or the
            // saved set is returned. For example, "A;B" with only B in _xlsMac returns "B"; if no
            // part matches, the whole input comes back.
            if (realMacs.Length == 17)
            {
                return realMacs;
            }
            else
            {
                foreach (var split in realMacs.Split(new[] { ';' }))
                {
                    if (MainWindow._xlsMac.Contains(split))
                    {
                        return split;
                    }
                    else if (saveDBMacList.Contains(split))
                    {
                        return split;
                    }
                }
            }
            return realMacs;
        }


        /// <summary>
        /// 检查MAC是否在验证文件中，如果在则可以开始检查
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public static bool isCheckMac(string mac)
        {
            // True only when an address is on the roster and not yet saved to the database, so
            // once the Notifier stores a MAC, that client is no longer answered on CHECKMAC.
            if (string.IsNullOrEmpty(mac))
            {
                return false;
            }
            // A 17-character value is checked whole. Anything else is split on ';', and a single
            // qualifying part is enough.
            if (mac.Length == 17)
            {
                if (MainWindow._xlsMac.Contains(mac) && !saveDBMacList.Contains(mac))
                {
                    return true;
                }
                return false;
            }
            foreach (var split in mac.Split(new[] { ';' }))
            {
                if (MainWindow._xlsMac.Contains(split) && !saveDBMacList.Contains(split))
                {
                    return true;
                }
            }
            return false;
        }

        protected override void OnOpen()
        {
            base.OnOpen();
            // Registers the peer IP with an empty MAC placeholder, which handleResult fills in
            // later. An entry left by an earlier connection from the same IP keeps its MAC.
            lock (ConnectIpMac.SyncRoot)
            {
                if (!(ConnectIpMac.ContainsKey(Context.UserEndPoint.Address)))
                {
                    ConnectIpMac.Add(Context.UserEndPoint.Address, "");
                }
            }
            LogHelper.WriteLog(string.Format("OnOpen: {0}", Context.UserEndPoint.Address));
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                // Only text frames are handled; binary frames are ignored. Only JSON syntax errors
                // are caught below, so a message without msg_type or with a non-object root throws
                // out of OnMessage. Unknown types fall through the switch with no reply.
                if (e.IsText)
                {
                    JObject jMsg = (JObject)JsonConvert.DeserializeObject(e.Data);
                    MESSAGETYPE msgType = (MESSAGETYPE)jMsg["msg_type"].ToObject<int>();

                    switch (msgType)
                    {
                        //处理接收到的客户端检测消息
                        case MESSAGETYPE.INSPECTRESULT_MSGTYPE:
                            String mac = (String)jMsg.GetValue("mac");
                            // The raw uploaded string is recorded before any resolution, so this
                            // set can hold a ';'-joined string as well as the single address the
                            // Notifier adds after saving.
                            lock (recvMacList)
                            {
                                recvMacList.Add(mac); //从Client端接受到的消息
                                LogHelper.WriteLog(String.Format("接收到检测结果，MAC数量：{0},检测的mac地址为{1}", recvMacList.Count, mac));
                            }

                            //检测当前Mac地址
                            if (MainWindow._xlsMac.Contains(mac))
                            {
                                LogHelper.WriteLog(String.Format("检测到MAC地址：{0}", mac));
                            }

                            // handleResult parses e.Data again instead of reusing jMsg.
                            handleResult(e.Data);
                            break;

                        //处理退出检测密码
                        case MESSAGETYPE.EXITINSPECT_MSGTYPE:
                            checkExitPwd(e.Data);
                            break;

                        //处理版本升级消息
                        case MESSAGETYPE.INIVERSION_MSGTYPE:
                            checkIniFile(e.Data);
                            break;

                        //处理检查Mac消息
                        case MESSAGETYPE.CHECKMAC_MSGTYPE:
                            // mac_list may be ';'-separated. When no listed address is due,
                            // nothing is sent back. When one is due, the same message goes to
                            // checkIniFile, so it must also carry a version field.
                            String macs = (String)jMsg.GetValue("mac_list");
                            if (isCheckMac(macs))
                            {
                                checkIniFile(e.Data);
                            }
                            else
                            {
                                //不检查
                            }
                            break;

                        //服务端下发的开始检查命令
                        case MESSAGETYPE.WEB_START_MSGTYPE:
                            handleWebStart(e.Data);
                            break;

                        //服务端下发的停止检查服务处理
                        case MESSAGETYPE.WEB_STOP_MSGTYPE:
                            handleWebStop(e.Data);
                            break;
                    }
                }
            }
            catch (JsonReaderException ex)
            {
                LogHelper.WriteLog("Message is not valid json! " + ex.Message);
            }
        }

        /// <summary>
        /// 服务端下发的开始检查命令：
        /// </summary>
        /// <param name="data"></param>
        private void handleWebStart(string data)
        {
            LogHelper.WriteLog(string.Format("开始处理云端启动正版检测请求"));
            // The payload is not read; starting is delegated entirely to MainWindow.
            MainWindow.startInspect();
        }

        /// <summary>
        /// 服务端下发的停止检查命令：
        /// </summary>
        /// <param name="data"></param>
        private void handleWebStop(string data)
        {
            LogHelper.WriteLog(string.Format("开始处理云端停止正版检测请求"));
            // The payload is not read; stopping is delegated entirely to MainWindow.
            MainWindow.stopInspect();
        }

        /// <summary>
        /// 服务端下发的检查命令：
        /// </summary>
        /// <param name="data"></param>
        private void handleWebInspect(string data)
        {
        }




        /// <summary>
        /// 处理检测的客户端的检测结果上传
        /// </summary>
        /// <param name="data"></param>
        protected void handleResult(string data)
        {
            //解析结果
            ClientInfo message = Parse((JObject)JsonConvert.DeserializeObject(data));
            // Resolution runs only while an address is still due; otherwise the uploaded string is
            // kept. Notify then enqueues only while the check is running, yet the connection table
            // update and the EndInspect reply below happen either way.
            if (isCheckMac(message.Mac))  //特殊情况处理，多个IP地址返回串，获得匹配的MAC 
            {
                message.Mac = GetMatchedPersonMac(message.Mac);
            }

            //处理检测结果，保存检测结果数据到数据库
            nf.Notify(message);

            //将当前的MAC地址对应的IP地址放入对应的连接表中...
            lock (ConnectIpMac.SyncRoot)
                ConnectIpMac[Context.UserEndPoint.Address] = message.Mac;


           // Check receives the address plus the port, whereas ConnectIpMac is keyed by the IP
           // alone.
           var ipMac = string.Format("{0}:{1}", Context.UserEndPoint.Address, Context.UserEndPoint.Port);
            Check.AddCheckDeviceInfo(message.Mac, ipMac);

            LogHelper.WriteLog(string.Format("接收到检测结果，连接地址地址：{0},检测的软件数量为{1}", Context.UserEndPoint.Address, message.Softwares.Length));


            // The EndInspect reply is sent on a pool task, and a failed send is only logged. Once
            // more than maxThreadCount tasks are tracked, the call waits for any one to finish and
            // then keeps only tasks still in the Running state. With the default of 1, a second
            // result waits until a send has completed.
            lock (_sync)
            {
                tasks.Add(Task.Factory.StartNew(() =>
                {
                    try
                    {
                        Send(EndInspectMsg.ToString());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("发送消息时发生异常: " + ex.Message);
                        LogHelper.WriteLog("发送消息时发生异常: " + ex.Message);
                    }
                }));
                if (tasks.Count > maxThreadCount)
                {
                    Task.WaitAny(tasks.ToArray());
                    tasks = tasks.Where(t => t.Status == TaskStatus.Running).ToList();
                }
            }
        }

        /// <summary>
        ///  处理退出检查的验证
        /// </summary>
        /// <param name="data"></param>
        protected void checkExitPwd(string data)
        {
            JObject jMsg = (JObject)JsonConvert.DeserializeObject(data);

            //密码比对成功后发送开始检测的消息
            var password = jMsg.ContainsKey("password") ? jMsg["password"].ToString() : "";

            // A missing password field compares as an empty string. The comparison is exact and
            // case-sensitive, and the client always gets an EXITINSPECT reply carrying the
            // outcome.
            bool isPasswordOk = password == SoftwareInspect.Utils.CfgHelper.Password();

            //发送是否退出的消息到客户端
            ToClientMsg jToClientMsg = new ToClientMsg()
            {
                MsgType = MESSAGETYPE.EXITINSPECT_MSGTYPE,
                Result = isPasswordOk
            };
            Send(jToClientMsg.ToString());
        }

        /// <summary>
        /// 检查Ini是否需要更新
        /// </summary>
        /// <param name="data"></param>
        protected void checkIniFile(string data)
        {
            try
            {
                JObject jMsg = (JObject)JsonConvert.DeserializeObject(data);
                string version = jMsg["version"].ToString();

                // double.Parse follows the current culture. A missing or non-numeric version lands
                // in the outer catch, which only logs, so the client gets no reply.
                double clientVersion = double.Parse(version);

                LogHelper.WriteLog(String.Format("客户端{0},ini版本{1}", Context.UserEndPoint, version));
                try
                {
                    LogHelper.WriteLog(String.Format("客户端{0},ini版本{1},{2}", Context.UserEndPoint, version, MessageHandle.iniVersion));

                    // A client below the server version gets the list file; for example, client 1
                    // against server 2. An equal or newer client gets StartInspect instead. An
                    // outdated client gets no start message here, and if the file is missing
                    // nothing is sent, though the log line is still written.
                    if (clientVersion < iniVersion)
                    {
                        //ini文件路径
                        string iniPath = @".\SoftwareInspect\checkSoftList.ini";
                        // Resolved against the process's current directory, which is the same path
                        // readIniVersion reads at startup.
                        string iniFullPath = System.IO.Path.GetFullPath(iniPath);
                        FileInfo iniFileInfo = new FileInfo(iniFullPath);
                        // Send(FileInfo) transmits the file's bytes as a binary frame.
                        if (iniFileInfo.Exists)
                            Send(iniFileInfo);
                        LogHelper.WriteLog(String.Format("服务端下发ini文件{0},客户端IP：{1}", iniFullPath, Context.UserEndPoint));
                    }
                    else
                    {
                        Send(JsonConvert.SerializeObject(StartInspectMsg));
                    }

                }
                catch (Exception ex)
                {
                    // The ternary only chooses which action the log names.
                    LogHelper.WriteLog(String.Format("Send {0} 错误 {1}", (clientVersion < iniVersion) ? "ini文件" : "检查消息", ex.Message));
                }


            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(String.Format("客户端ini版本解析错误{0}", ex.Message));
            }


        }

        /// <summary>
        /// 获取服务端的ini文件中的版本信息
        /// </summary>
        /// <returns></returns>
        public static double readIniVersion()
        {
            // Called once, through the static iniVersion initializer, so an edited file changes
            // the compared version only after the process restarts.
            string line = String.Empty;
            List<String> contents = new List<String>();
            string iniPath = @".\SoftwareInspect\checkSoftList.ini";
            string iniFullPath = System.IO.Path.GetFullPath(iniPath);
            LogHelper.WriteLog(String.Format("服务端ini文件：{0}", iniFullPath));
            //检查ini文件是否存在
            if (File.Exists(iniFullPath))
            {
                // Only the first two lines are read. FileShare.Read lets other readers open the
                // file meanwhile, and the stream is closed when the reader is disposed.
                FileStream fi = File.Open(iniFullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using (StreamReader reader = new StreamReader(fi))
                {
                    int readLine = 0;
                    while (!reader.EndOfStream)
                    {
                        contents.Add(reader.ReadLine());
                        ++readLine;
                        if (readLine >= 2) break;
                    }
                }

                // Line one must equal [VersionInfo] exactly, and line two must start with VerNum.
                // The text after the first '=' is trimmed and parsed: "VerNum = 1" gives " 1",
                // then 1. A wrong header or key returns 0 without a message box; a missing file or
                // fewer than two lines shows one first.
                if (contents.Count >= 2)
                {
                    //第一行和第二行需要满足以下条件
                    String t1 = contents[0];
                    String t2 = contents[1];

                    //[VersionInfo]
                    //VerNum = 1
                    if (t1.Equals("[VersionInfo]"))
                    {
                        int index = t2.IndexOf("VerNum");
                        if (index == 0)
                        {
                            index = t2.IndexOf("=");
                            if (index != -1)
                            {
                                String version = t2.Substring(index + 1, t2.Length - index - 1);
                                LogHelper.WriteLog(String.Format("服务端ini版本信息：{0}", version));
                                return double.Parse(version.Trim());
                            }
                        }
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show(String.Format("配置文件<{0}>配置错误！", iniFullPath), "正版软件检查工具");
                }
            }
            else
            {
                System.Windows.MessageBox.Show(String.Format("配置文件<{0}>不存在！", iniFullPath), "正版软件检查工具");
            }
            // With 0, any client reporting a non-negative version counts as current and is told to
            // start.
            return 0;
        }

        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
        }
    }

    /// <summary>
    /// Single-consumer queue: Notify enqueues from socket threads, and one loop started by the
    /// constructor dequeues and saves each result.
    /// </summary>
    public class Notifier : IDisposable
    {
        /// <summary>
        /// Read by Notify on socket threads and cleared by Close on another.
        /// </summary>
        private volatile bool _enabled;

        /// <summary>
        /// Set by the worker as its final step, so Close can wait until the loop has fully exited.
        /// </summary>
        private ManualResetEvent _exited;

        private ConcurrentQueue<ClientInfo> _queue;

        private CancellationTokenSource _cancellationTokenSource;

        private Task _processingTask;

        public Notifier()
        {
            _enabled = true;
            _exited = new ManualResetEvent(false);
            _queue = new ConcurrentQueue<ClientInfo>();
            _cancellationTokenSource = new CancellationTokenSource();
            _processingTask = Task.Factory.StartNew(() => ProcessQueue(_cancellationTokenSource.Token));
        }

        public int Count { get => _queue.Count; }

        private void ProcessQueue(CancellationToken cancellationToken)
        {
            // Polls instead of blocking: an empty queue costs a 50 ms sleep per pass, and
            // cancellation is noticed after the current item or sleep. Items still queued when
            // cancelled are left unprocessed.
            while (!cancellationToken.IsCancellationRequested)
            {
                if (_queue.TryDequeue(out var message))
                {
                    //明确一下当前Mac地址保存到数据库中的数据需要和配置文件中匹配..因此在这里采用获得正确的Mac地址..
                    try
                    {
                        //物理地址检查，取出有效的Mac物理地址
                        String mac = message.Mac;
                        // Results queued while their address was no longer due still hold the raw
                        // ';'-joined string, so the MAC is resolved again here. A fresh DBHelper
                        // is opened for each message and disposed after the write.
                        message.Mac = MessageHandle.GetMatchedPersonMac(mac);
                        using (var db = new DBHelper(CfgHelper.DbPath(), true))
                        {
                            //写入Client中的数据
                            db.writeSoftwareOneInfo(message);
                            // From now on isCheckMac is false for this MAC. The add happens only
                            // after writeSoftwareOneInfo returns without throwing.
                            MessageHandle.saveDBMacList.Add(message.Mac);
                            lock (MessageHandle.recvMacList)
                                MessageHandle.recvMacList.Add(message.Mac);
                            //UI 显示....
                            MainWindow.UpdateCount();
                        }

                        //处理结果中Mac和匹配上的Mac地址不相符合....
                        if (mac.IndexOf(message.Mac) < 0)
                        {
                            LogHelper.WriteLog("MAC地址: " + message.Mac + ",与上传的《计算机使用情况表》不符!");
                        }



                    }
                    catch (Exception ex)
                    {
                        // Any failure drops only this message; the loop goes on to the next item.
                        LogHelper.WriteLog("InspectMessage错误: " + ex.Message);
                    }

                }
                else
                {
                    Thread.Sleep(50);
                }
            }

            _exited.Set();
        }

        /// <summary>
        /// Messages arriving while the notifier is disabled, or while the main window's _startCheck
        /// is false, are discarded without any log.
        /// </summary>
        public void Notify(ClientInfo message)
        {
            if (_enabled && MainWindow.getMainWindow()._startCheck)
            {
                _queue.Enqueue(message);
            }
        }

        /// <summary>
        /// Polls every 50 ms and returns false once the timeout passes with items still pending. An
        /// empty queue means only that every item was dequeued; the last one may still be
        /// mid-write.
        /// </summary>
        public bool WaitForQueueEmpty(TimeSpan timeout)
        {
            DateTime start = DateTime.Now;
            while (_queue.Count > 0)
            {
                if (DateTime.Now - start > timeout)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Drops pending items without saving them.
        /// </summary>
        public void Clear()
        {
            while (_queue.TryDequeue(out var message))
            {
            }
        }

        /// <summary>
        /// A call after Close has completed returns at once. The order matters: clearing _enabled
        /// stops new enqueues before the loop is cancelled and awaited.
        /// </summary>
        public void Close()
        {
            if (!_enabled)
                return;
            _enabled = false;
            _cancellationTokenSource.Cancel();
            _processingTask.Wait();
            _exited.WaitOne();
            _exited.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
