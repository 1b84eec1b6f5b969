/*
 * Handles JSON commands from a web client over a WebSocket to start an inspection, stop it, and
 * fetch its results. `msg_type` selects the command. A start validates `taskId` and an optional
 * duration in seconds (default 60), stops a running check that has a different task id, records
 * the new id, arms a one-shot timer and calls `MainWindow.startInspect`. When the timer fires, or
 * a stop arrives, the inspection is stopped. Stop and result replies carry the person and software
 * lists read from the database, and the task id lives in `MainWindow.TaskIdManager`.
 */
using SoftwareInspect.Utils;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;

using WebSocketSharp;
using WebSocketSharp.Server;
using System.Timers;

namespace SoftwareInspect
{
    public class MonitorHandle : WebSocketBehavior
    {
        /// <summary>
        /// The timer is static, so one timer is shared by every session of this behavior. Result
        /// requests read its `Enabled` flag to tell whether the timed check is still running.
        /// </summary>
        private static System.Timers.Timer timer;
        protected override void OnOpen()
        {
            base.OnOpen();
        }
        /// <summary>
        /// Replies with a status-only message. In the branches below, code 1002 marks a missing or
        /// invalid parameter, 1000 a check that is still running, 1001 a stop with no check
        /// running, 1003 a task id mismatch, and the default 0 success.
        /// </summary>
        private void SendResult(MESSAGETYPE msgType, String id, String taskId,int code = 0, Boolean r = true)
        {
            var msg = new ToWebClientStartMsg
            {
                MsgType = msgType,
                Id = id,
                Result = r,
                payload = new StartResponse
                {
                    Code = code,
                    TaskId = taskId
                }
            };
            LogHelper.WriteLog(string.Format("inspect is working, ignore this request"));
            Send(JsonConvert.SerializeObject(msg));
        }
        /// <summary>
        /// Reads every person and software record from the database file and sends them to this
        /// session with the code and task id. The database is disposed once the reply has been
        /// sent.
        /// </summary>
        private void SendStopResult(MESSAGETYPE msgType, String id, String taskId, int code = 0, Boolean r = true)
        {
            string dbpath = CfgHelper.DbPath();
            List<PersonalInfo> persons;
            List<SoftwareInfo> softwareinfos;
            using (DBHelper db = new DBHelper(dbpath, true))
            {
                db.readPersonsAndSoftwares(out persons, out softwareinfos);
                var msg = new ToWebClientResultMsg();
                msg.MsgType = msgType;
                msg.Result = r;
                msg.Id = id;
                // add result payload
                msg.payload = new InspectResult
                {
                    Code = code,
                    TaskId = taskId,
                    persons = persons,
                    SoftwareInfoList = softwareinfos
                };
                string result = JsonConvert.SerializeObject(msg);
                LogHelper.WriteLog(string.Format("Inspect result: {0}", result));
                Send(result);
            }
            
        }
        /// <summary>
        /// With `AutoReset` false the timer fires once after `time` milliseconds. `Elapsed` then
        /// runs on a thread-pool thread, because no synchronizing object is set.
        /// </summary>
        private void StartTimer(double time)
        {
            LogHelper.WriteLog(string.Format("启动检测定时器"));
            timer = new System.Timers.Timer();
            //设置是执行一次（false）还是一直执行(true)
            timer.AutoReset = false;
            //设置触发事件
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            //设置执行时间单位为毫秒(1min = 60000ms)
            timer.Interval = time;
            //是否执行System.Timers.Timer.Elapsed事件 
            timer.Enabled = true;
        }
        /// <summary>
        /// The null check covers a stop that arrives before any start has created a timer.
        /// </summary>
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
        /// <summary>
        /// Only text frames are handled. Message types with no matching case fall through the
        /// switch with no reply.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                if (e.IsText)
                {
                    LogHelper.WriteLog(string.Format("client msg = {0}", e.Data));
                    // The cast requires the message to be a JSON object at the top level.
                    JObject jo = (JObject)JsonConvert.DeserializeObject(e.Data);
                    MESSAGETYPE msgType = (MESSAGETYPE)jo["msg_type"].ToObject<Int32>();
                    switch (msgType)
                    {
                        case MESSAGETYPE.WEB_START_MSGTYPE:
                            string taskId;
                            if (!jo.ContainsKey("taskId"))
                            {
                                SendResult(msgType, "WebStart", "", 1002, false);
                                return;
                            }
                            taskId = jo["taskId"].ToObject<string>();
                            if (string.IsNullOrEmpty(taskId))
                            {
                                SendResult(msgType, "WebStart", "", 1002, false);
                                return;
                            }
                            double time = 60000;
                            if (jo.ContainsKey("time"))
                            {
                                // `time` is given in seconds, so 30 becomes 30000 ms. The
                                // multiplication is done in double so the range check can reject
                                // large values: 3000000 s gives 3e9 ms, which is above
                                // `Int32.MaxValue`.
                                time = jo["time"].ToObject<Int32>()*1000.0;
                            }
                            /// 定时器只接受 1 到 Int32.MaxValue 毫秒
                            if (time <= 0 || time > Int32.MaxValue)
                            {
                                SendResult(msgType, "WebStart", taskId, 1002, false);
                                return;
                            }
                            // A start carrying the running task id is refused with 1000 and
                            // nothing restarts. A different task id stops the current timer and
                            // inspection first.
                            if (MainWindow.getMainWindow()._startCheck)
                            {
                                /// 如果当前在检测，检测taskid是否一致
                                if(MainWindow.TaskIdManager.GetTaskId() == taskId)
                                {
                                    SendResult(msgType, "WebStart",taskId, 1000, false);
                                    return;
                                }
                                else
                                {
                                    /// 终止之前的检测进程，执行本次的检测进程
                                    handleWebStop(e.Data);
                                }
                            }
                            // The task id is recorded before inspection starts, so later stop and
                            // result requests can compare against it.
                            MainWindow.TaskIdManager.SetTaskId(taskId);
                            handleWebStart(time);
                            SendResult(msgType, "WebStart", taskId);
                            break;
                        case MESSAGETYPE.WEB_STOP_MSGTYPE:
                            /// 如果当前不在检测中，直接返回
                            if(!MainWindow.getMainWindow()._startCheck)
                            {
                                // With nothing running, the reply carries whatever task id was
                                // last recorded.
                                SendResult(msgType, "WebStop", MainWindow.TaskIdManager.GetTaskId(), 1001, false);
                                return;
                            }
                            handleWebStop(e.Data);
                            // A stop replies with the results straight away, under the task id
                            // that was just stopped.
                            SendStopResult(msgType, "WebStop", MainWindow.TaskIdManager.GetTaskId());
                            break;
                        case MESSAGETYPE.WEB_RESULT_MSGTYPE:
                            if (!jo.ContainsKey("taskId"))
                            {
                                SendResult(msgType, "WebResult", "", 1002, false);
                                return;
                            }
                            string taskid;
                            taskid = jo["taskId"].ToObject<string>();
                            if (string.IsNullOrEmpty(taskid))
                            {
                                SendResult(msgType, "WebResult", "", 1002, false);
                                return;
                            }
                            /// 如果检测进程中的taskId 不是相同的，不能获取结果
                            if (MainWindow.TaskIdManager.GetTaskId() != taskid)
                            {
                                // Results are released only for the task id currently recorded.
                                SendResult(msgType, "WebResult", taskid, 1003, false);
                                return;
                            }   
                            // For a one-shot timer, `Enabled` turns false when it fires. A timer
                            // that is still enabled therefore means the timed check has not
                            // finished, and the reply is 1000.
                            if (timer.Enabled)
                            {
                                SendResult(msgType, "WebResult", taskid, 1000, false);
                                return;
                            }
                            SendStopResult(msgType, "WebResult", taskid);
                            break;
                    }
                }
            }
            catch (JsonReaderException exp)
            {
                LogHelper.WriteLog("Message is not valid json! " + exp.Message);
            }
        }
        /// <summary>
        /// Runs when the start duration runs out. It stops the inspection and closes the timer, and
        /// the results remain available through result requests.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LogHelper.WriteLog(string.Format("定时器停止检测！"));
            handleWebStop(null);
            try
            {
                System.Timers.Timer t = (System.Timers.Timer)sender;
                t.Close();
            }
            catch (Exception)
            {
                LogHelper.WriteLog(string.Format("Inspect result: {0}", MainWindow.TaskIdManager.GetTaskId()));
            }
        }
        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
        }
        /// <summary>
        /// The timer is armed before inspection starts, so the duration counts from this point.
        /// </summary>
        private void handleWebStart(double time)
        {
            LogHelper.WriteLog(string.Format("开始处理云端启动正版检测请求"));
            StartTimer(time); 
            MainWindow.startInspect();
        }
        private void handleWebStop(string data)
        {
            LogHelper.WriteLog(string.Format("开始处理云端停止正版检测请求"));
            StopTimer();
            MainWindow.stopInspect();
        }
    }
}
