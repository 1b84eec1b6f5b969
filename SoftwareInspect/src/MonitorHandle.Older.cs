/*
 * Handles a WebSocket session that starts, stops and queries a software inspection. Each text
 * message is parsed as JSON and dispatched on msg_type. A start request records the task id, arms
 * a one-shot timer and starts inspection; a stop request ends it and replies with persons and
 * software read from the database. A result request returns the same data only for the current
 * task once the timer is off. The timer is static and the task id lives in
 * MainWindow.TaskIdManager, so all sessions share them; expiry stops inspection as a stop request
 * would. Replies carry a code: 0 success, 1000 still running, 1001 not running, 1002 bad
 * parameters, 1003 wrong task.
 */
using WebSocketSharp;
using WebSocketSharp.Server;
using System;
using System.Collections.Generic;
using SoftwareInspect.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Timers;

namespace SoftwareInspect
{
    public class MonitorHandle : WebSocketBehavior
    {
        /// <summary>
        /// Static, so a start from any session replaces this reference and a stop from any session
        /// stops the current timer.
        /// </summary>
        static System.Timers.Timer timer;
        protected override void OnOpen()
        {
            base.OnOpen();
        }

        /// <summary>
        /// Builds a reply whose payload holds only a code and task id. It serves refusals for every
        /// message type as well as a successful start.
        /// </summary>
        private void SendResult(MESSAGETYPE msgType, string id, string taskId, int code = 0, bool r = true)
        {
            ToWebClientStartMsg msg = new ToWebClientStartMsg
            {
                MsgType = msgType,
                Id = id,
                Result = r,
                payload = new StartResponse
                {
                    Code = code,
                    TaskId = taskId,
                }
            };
            LogHelper.WriteLog(string.Format("inspect is working, ignore this request"));
            Send(JsonConvert.SerializeObject(msg));
        }

        /// <summary>
        /// Opens the database at CfgHelper.DbPath, reads the person and software lists, and sends
        /// them in the payload together with the code and task id.
        /// </summary>
        private void SendStopResult(MESSAGETYPE msgType, string id, string taskId, int code = 0, bool r = true)
        {
            string dbFile = CfgHelper.DbPath();
            using (var db = new DBHelper(dbFile, true))
            {
                List<PersonalInfo> persons;
                List<SoftwareInfo> softwares;
                db.readPersonsAndSoftwares(out persons, out softwares);
                ToWebClientResultMsg wr = new ToWebClientResultMsg();
                wr.MsgType = msgType;
                wr.Result = r;
                wr.Id = id;
                wr.payload = new InspectResult() { Code = code, 
                                            TaskId = taskId, 
                                            persons = persons, 
                                            SoftwareInfoList =  softwares};
                var msg = JsonConvert.SerializeObject(wr);
                LogHelper.WriteLog(string.Format("Inspect result: {0}", msg));
                Send(msg);
            }
        }
        private void StartTimer(double time)
        {
            LogHelper.WriteLog(string.Format("启动检测定时器"));
            timer = new System.Timers.Timer();
            // With AutoReset false the timer fires once after the interval, which bounds how long
            // an inspection runs unless it is stopped earlier.
            timer.AutoReset = false;
            timer.Elapsed += Timer_Elapsed;
            timer.Interval = time;
            timer.Enabled = true;
        }

        private void StopTimer()
        {
            LogHelper.WriteLog(string.Format("关闭检测定时器"));
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer.Enabled = false;
            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                if (e.IsText)
                {
                    LogHelper.WriteLog(string.Format("client msg = {0}", e.Data));
                    // Text that is not JSON throws JsonReaderException, which is caught below and
                    // only logged, so the client gets no reply. msg_type is read as an int and
                    // cast to the enum.
                    var rawMessage = (JObject)JsonConvert.DeserializeObject(e.Data);
                    MESSAGETYPE msgType = (MESSAGETYPE)rawMessage["msg_type"].ToObject<int>();
                    switch (msgType)
                    {
                        case MESSAGETYPE.WEB_START_MSGTYPE:
                            {
                                // 校验task_id是否存在
                                if (!rawMessage.ContainsKey("taskId"))
                                {
                                    SendResult(MESSAGETYPE.WEB_START_MSGTYPE, "WebStart", "", 1002, false);
                                    return;
                                }
                                // 校验task_id是否存在
                                string taskId = rawMessage["taskId"].ToObject<string>();
                                if (string.IsNullOrEmpty(taskId))
                                {
                                    SendResult(MESSAGETYPE.WEB_START_MSGTYPE, "WebStart", "", 1002, false);
                                    return;
                                }
                                // 校验定时检测时间
                                double timeInterval = 60000;
                                // time is given in seconds: for example, 30 becomes 30000 ms.
                                // Without the field the default of 60000 ms (60 s) holds.
                                if (rawMessage.ContainsKey("time"))
                                {
                                    // 单位 s
                                    timeInterval = rawMessage["time"].ToObject<int>() * 1000.0;
                                }
                                // 定时器只接受 1 到 int.MaxValue 毫秒
                                if (timeInterval <= 0 || timeInterval > int.MaxValue)
                                {
                                    // For example, a time of 3000000 s gives 3e9 ms, above
                                    // int.MaxValue, so it is refused here just like 0 or a
                                    // negative value.
                                    SendResult(MESSAGETYPE.WEB_START_MSGTYPE, "WebStart", taskId, 1002, false);
                                    return;
                                }
                                // If an inspection is already running, the same task id is refused
                                // with 1000, while a different id first stops the running one so
                                // the new task replaces it.
                                if (MainWindow.getMainWindow()._startCheck) {
                                    if (MainWindow.TaskIdManager.GetTaskId() == taskId) {
                                        SendResult(MESSAGETYPE.WEB_START_MSGTYPE, "WebStart", taskId, 1000, false);
                                        return;
                                    }
                                    // 中断后继任务
                                    handleWebStop(e.Data);
                                }
                                // The task id is recorded before starting, so later stop and
                                // result requests are matched against it.
                                MainWindow.TaskIdManager.SetTaskId(taskId);
                                
                                handleWebStart(timeInterval);
                                // Success is reported only after the timer is armed and inspection
                                // has started.
                                SendResult(MESSAGETYPE.WEB_START_MSGTYPE, "WebStart", taskId, 0, true);
                                break;
                            }
                        case MESSAGETYPE.WEB_STOP_MSGTYPE:
                            {
                                if (!MainWindow.getMainWindow()._startCheck) {
                                    // Replies with whatever task id is stored, which may belong to
                                    // a task that has already ended.
                                    SendResult(MESSAGETYPE.WEB_STOP_MSGTYPE, "WebStop", MainWindow.TaskIdManager.GetTaskId(), 1001, false);
                                    return;
                                }
                                
                                handleWebStop(e.Data);
                                // The database is read after inspection and the timer are stopped,
                                // and the reply carries the task id still stored.
                                SendStopResult(MESSAGETYPE.WEB_STOP_MSGTYPE, "WebStop", MainWindow.TaskIdManager.GetTaskId(), 0, true);
                                break;
                            }
                        case MESSAGETYPE.WEB_RESULT_MSGTYPE:
                            {
                                // 校验task_id是否存在
                                if (!rawMessage.ContainsKey("taskId"))
                                {
                                    SendResult(MESSAGETYPE.WEB_RESULT_MSGTYPE, "WebResult", "", 1002, false);
                                    return;
                                }
                                // 校验task_id是否存在
                                string taskId = rawMessage["taskId"].ToObject<string>();
                                if (string.IsNullOrEmpty(taskId))
                                {
                                    SendResult(MESSAGETYPE.WEB_RESULT_MSGTYPE, "WebResult", "", 1002, false);
                                    return;
                                }
                                // Only the current task's results are served; any other id gets
                                // 1003.
                                if (MainWindow.TaskIdManager.GetTaskId() != taskId)
                                {
                                    SendResult(MESSAGETYPE.WEB_RESULT_MSGTYPE, "WebResult", taskId, 1003, false);
                                    return;
                                }
                                // While the timer is enabled the task counts as running and
                                // results are refused with 1000. StopTimer and a one-shot expiry
                                // both leave it disabled.
                                if (timer.Enabled)
                                {
                                    SendResult(MESSAGETYPE.WEB_RESULT_MSGTYPE, "WebResult", taskId, 1000, false);
                                    return;
                                }
                                SendStopResult(MESSAGETYPE.WEB_RESULT_MSGTYPE, "WebResult", taskId, 0, true);
                                break;
                            }
                    }
                }
            }
            catch (JsonReaderException ioe)
            {
                LogHelper.WriteLog("Message is not valid json! " + ioe.Message);
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LogHelper.WriteLog(string.Format("定时器停止检测！"));
            // Expiry runs the same stop path as a web stop request, but sends no result to any
            // client.
            handleWebStop(null);
            try
            {
                // Closes the timer that fired, which is the static one unless another start has
                // replaced it in the meantime.
                System.Timers.Timer timer = (System.Timers.Timer)sender;
                timer.Close();
            }
            catch (Exception) { 
                LogHelper.WriteLog(string.Format("Inspect result: {0}", MainWindow.TaskIdManager.GetTaskId()));
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
        }

        private void handleWebStart(double time)
        {
            LogHelper.WriteLog(string.Format("开始处理云端启动正版检测请求"));
            StartTimer(time);
            // The timer is armed before inspection starts, so the time limit counts from this
            // call.
            MainWindow.startInspect();
        }

        private void handleWebStop(String data)
        {
            LogHelper.WriteLog(string.Format("开始处理云端停止正版检测请求"));
            // Stops the shared timer first and then inspection; the start, stop and expiry paths
            // all come through here.
            StopTimer();
            MainWindow.stopInspect();
        }
    }
}
