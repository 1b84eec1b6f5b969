/*
 * Runs the server side of a software inspection: it collects installed-software reports from
 * client computers over WebSocket, tracks progress against an uploaded roster of persons and MAC
 * addresses, and exports the results into an Excel workbook. The window stores itself in a static
 * field so that the static startInspect, stopInspect and UpdateCount can reach it from other
 * threads and queue their work on its dispatcher. Starting reloads the roster from the local
 * database, rebuilds the MAC lookups, starts the inspection server on port 8007 and shows the
 * share of roster entries that have results. Stopping halts that server and logs mismatches in the
 * background. A separate monitor server on port 8008 is started by the constructor and stopped
 * when the window closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using WebSocketSharp.Server;
using WebSocketSharp;
using SoftwareInspect.Utils;
using System.Web.Script.Serialization;
using Newtonsoft.Json;


namespace SoftwareInspect
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the instance stored by the constructor, or null before any MainWindow has been
        /// constructed.
        /// </summary>
        public static MainWindow getMainWindow()
        {
            return sMainWindow;
        }

        /// <summary>
        /// Relative path, so it is resolved against the process working directory; export copies
        /// this template over the output file before writing any sheet.
        /// </summary>
        private const string _templateFile = ".\\ExcelTemplate\\ComputerChecks.xls";
        /// <summary>
        /// Prefix of the export file name; bn_export_Click appends the configured company name, so
        /// company "A" gives "&lt;prefix&gt;-A.xls".
        /// </summary>
        private const string _outputName = "计算机软件安装情况检查表";
        /// <summary>
        /// Placed between two entries of the same software type inside one check-list cell, leaving
        /// a blank line between them.
        /// </summary>
        private const string _lineBreaker = "\n\n";

        private bool _isInspecting;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True while an inspection runs; ProgressBarButton_Click and the progress button's cursor
        /// depend on it.
        /// </summary>
        public bool IsInspecting
        {
            get
            {
                return this._isInspecting;
            }
            set
            {
                this._isInspecting = value;
            }
        }

        /// <summary>
        /// Assigned in the constructor and re-asserted in stop_inspect_click; every static helper
        /// below reads it, and none of them checks it for null except UpdateCount.
        /// </summary>
        static MainWindow sMainWindow = null;

        /// <summary>
        /// Roster of persons; Upload fills it through a ref argument and start_inspect_click
        /// reloads it from the database. Its Count is the denominator of the progress percentage.
        /// </summary>
        public static ObservableCollection<PersonalInfo> _xlsData = new ObservableCollection<PersonalInfo>();

        // Mac地址列表

        public static HashSet<string> _xlsMac = new HashSet<string>();

        // Mac-Person 字典

        public static Dictionary<string, PersonalInfo> _macPerson = new Dictionary<string, PersonalInfo>();
        // 网络服务器

        public static WebSocketSharp.Server.WebSocketServer _wssv = null;

        /// <summary>
        /// Monitor server on port 8008 with the "/web" service; the inspection server on port 8007
        /// is held in _wssv.
        /// </summary>
        public static WebSocketSharp.Server.WebSocketServer _websv = null;
        /// <summary>
        /// Set during export when no roster row has a name or a department; in that case rows with
        /// both fields blank are kept for the absent list instead of being removed.
        /// </summary>
        private bool _noPerson = false;
        private bool _mocking = false;
        /// <summary>
        /// True from a successful start until stop; UpdateCount does nothing while it is false, and
        /// bn_inspect_Click uses it to choose between start and stop.
        /// </summary>
        public bool _startCheck = false;
        /// <summary>
        /// Latches once results outnumber roster entries, so the mismatch message box appears at
        /// most once per inspection; it is reset at start and by DataLog.
        /// </summary>
        public bool _moreThan100 = false;
        /// <summary>
        /// Time of the last stop, or of construction; bn_inspect_Click ignores clicks within one
        /// second of it.
        /// </summary>
        private DateTime clickTime = DateTime.Now;

        /// <summary>
        /// Replaced with a new instance by every MainWindow constructor; it is static so that other
        /// classes can reach it.
        /// </summary>
        public static TaskIdManager TaskIdManager;
        /// <summary>
        /// Created on the first successful start and reused afterwards; shown by
        /// ProgressBarButton_Click.
        /// </summary>
        private Check checkWindow;
        public MainWindow()
        {
            InitializeComponent();
            LogHelper.WriteLog(string.Format("********************服务端启动********************\n"));
            if (_mocking)
            {
                // Mock mode stays on only on one specific machine name and is switched off
                // everywhere else.
                if (Dns .GetHostName() != "DESKTOP-MJ6MUN5")
                {
                    _mocking = false;
                }
                else
                {
                    LogHelper.WriteLog("----------------------警告: 正处于数据模拟模式，所有数据皆为测试数据（任何情况下不应触发此信息）----------------------");
                }
            }
            if (!_mocking)
            {
            }
            else
            {
                // The title suffix marks a window whose inspection data is mocked.
                this.Title += " - Mock";
            }
            // Clears the results set left over from a previous run, so progress starts from zero.
            MessageHandle.saveDBMacList.Clear();
            this.DataContext = CfgHelper.getConfig();
            // The instance is stored before StartMonitor runs, so the static startInspect,
            // stopInspect and UpdateCount can reach it as soon as the monitor is listening.
            sMainWindow = this;
            TaskIdManager = new Utils.TaskIdManager();
            IsInspecting = false;
            StartMonitor();
        }

        /// <summary>
        /// Queues start_inspect_click on the UI dispatcher with BeginInvoke and returns at once, so
        /// the inspection has not begun yet when this returns; a null sMainWindow makes the
        /// Dispatcher access throw.
        /// </summary>
        public static void startInspect()
        {
            LogHelper.WriteLog("服务端开始执行云端检测");

            MainWindow thisWnd = sMainWindow;
            thisWnd.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
            {
                thisWnd.start_inspect_click();
            }), null);
        }

        /// <summary>
        /// Counterpart of startInspect: it queues stop_inspect_click asynchronously on the UI
        /// thread.
        /// </summary>
        public static void stopInspect()
        {
            MainWindow thisWnd = sMainWindow;
            LogHelper.WriteLog("服务端停止执行云端检测");

            thisWnd.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
            {
                thisWnd.stop_inspect_click();
            }), null);

        }

        /// <summary>
        /// Progress is saved results divided by roster size: 45 results against 50 roster entries
        /// gives 0.9, which sets the bar to 90 and the count text to "45".
        /// </summary>
        public static void UpdateCount()
        {
            MainWindow thisWnd = sMainWindow;
            if (thisWnd != null && thisWnd._startCheck)
            {
                // Adding 0.0 forces floating-point division; with integers, 45 / 50 would give 0.
                double percent = (MessageHandle.saveDBMacList.Count + 0.0 )/ _xlsData.Count;
                // 核对
                if (!thisWnd._moreThan100)
                {
                    // The latch is set before the message box is queued, so a later call sees it
                    // even if the box has not been shown yet; 51 results against 50 entries gives
                    // 1.02, which sets it.
                    thisWnd._moreThan100 = percent > 1;
                    thisWnd.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
                    {
                        if (percent > 1)
                        {

                            MessageBox.Show(thisWnd, "上传的《计算机使用情况表》中的人员数量与实际检测到的数量不一致，\n请导出检查结果核对，并重新上传《计算机使用情况表》检查！");
                        }
                    }), null);
                }
                // Both controls are updated through the dispatcher, so this method can be called
                // from any thread.
                thisWnd.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
                {
                    thisWnd.pb_inspect.Value = Math.Round(percent * 100, 2);
                    thisWnd.tb_count.Text = MessageHandle.saveDBMacList.Count.ToString();
                }), null);
            }
        }

        /// <summary>
        /// Upload.newExcel is a static flag that the Upload dialog leaves for this window after
        /// ShowDialog returns.
        /// </summary>
        private void bn_upload_Click(object sender, RoutedEventArgs e)
        {
            Upload upload = new Upload(ref _xlsData);
            upload.Owner = this;
            upload.ShowDialog();
            // 若导入了新文件，则清空本地数据库
            if (Upload.newExcel)
            {
                // A newly imported roster invalidates the stored results, so the software table
                // and all three client tracking collections are cleared together.
                using (var db = new DBHelper(CfgHelper.DbPath(), true))
                {
                    db.clearSoftwareInfo();
                    MessageHandle.saveDBMacList.Clear();
                    MessageHandle.ConnectIpMac.Clear();
                    MessageHandle.nf.Clear();
                }
                LogHelper.WriteLog(string.Format("Mac数量:{0},Mac列表: {1}", _xlsData.Count
                    , JsonConvert.SerializeObject(_xlsData)));
            }
            // Resets the progress display and hides the results and export controls until the next
            // inspection.
            this.pb_inspect.Visibility = System.Windows.Visibility.Visible;
            this.pb_inspect.Value = 0.0;
            sp_result.Visibility = System.Windows.Visibility.Hidden;
            bn_export.Visibility = System.Windows.Visibility.Hidden;
        }

        private void bn_download_Click(object sender, RoutedEventArgs e)
        {
            Download Download = new Download();
            Download.Owner = this;
            // The dialog binds to the same configuration object as this window.
            Download.DataContext = CfgHelper.getConfig();
            Download.ShowDialog();
        }

        private void bn_setting_Click(object sender, RoutedEventArgs e)
        {
            Setting Setting = new Setting();
            Setting.Owner = this;
            Setting.DataContext = CfgHelper.getConfig();
            Setting.ShowDialog();
        }

        /// <summary>
        /// Starts an inspection. The roster must be loaded and the MAC lookups rebuilt before the
        /// server starts, because incoming results are matched against them.
        /// </summary>
        private void start_inspect_click()
        {
            string path = CfgHelper.DbPath();
            LogHelper.TryClearLog();
            LogHelper.WriteLog(string.Format("=========开始检查========="));
            // Clears the mismatch latch so that the warning can appear again during this run.
            _moreThan100 = false;
            _startCheck = true;
            IsInspecting = true;
            using (var db = new DBHelper(path, true))
            {
                // Reloads the roster from the database into _xlsData, replacing whatever is held
                // in memory.
                db.readPersonData(ref _xlsData);
                db.clearSoftwareInfo();
                MessageHandle.recvMacList.Clear();
                // With an empty roster, the flags are reset and the method returns before the
                // server starts, so the window stays in its stopped state.
                if (_xlsData.Count == 0   )
                {
                    MessageHandle.saveDBMacList.Clear();
                    LogHelper.WriteLog("未上传Mac列表，清空上次检查结果!");
                    _startCheck = false;
                    IsInspecting = false;
                    MessageBox.Show("该软件还未上传《计算机使用情况表》，请尽快上传!");
                    return;
                }

                // Rebuilds saveDBMacList from the database with one MAC per person that has
                // software rows, so clients already stored count towards progress.
                MessageHandle.saveDBMacList.Clear();
                MessageHandle.nf.Clear(); //清除客户端IP映射关系
                Dictionary<long, List<SoftwareInfo>> dictSoftware;
                db.readSoftwares(out dictSoftware);
                foreach (KeyValuePair<long, List<SoftwareInfo>> entry in dictSoftware)
                {
                    string mac = db.getMacByPersonId(entry.Key);
                    MessageHandle.saveDBMacList.Add(mac);
                }
                // The log entry is written only when at least one result was restored from the
                // database.
                if(MessageHandle.saveDBMacList.Count > 0)
                LogHelper.WriteLog(string.Format("本次检查前从本地数据库获取的数量: {0},具体信息:{1}", MessageHandle.saveDBMacList.Count
                    , JsonConvert.SerializeObject(MessageHandle.saveDBMacList)));
            }
            // Both lookups are emptied here and refilled by CheckPersonMac from the reloaded
            // roster.
            _xlsMac.Clear();
            _macPerson.Clear();
            CheckPersonMac();

            // StartServer returns before the server is listening, because it only queues a task.
            StartServer();
            UpdateCount();

            bn_inspect.ToolTip = "停止检查";
            img_status.Source = new BitmapImage(new Uri("Images\\stop.png", UriKind.Relative));
            sp_result.Visibility = System.Windows.Visibility.Visible;
            bn_export.Visibility = System.Windows.Visibility.Hidden;
            // Disables the functions panel until stop_inspect_click enables it again.
            sp_functions.IsEnabled = false;
            if (_mocking)
            {
                LogHelper.MockLog();
            }
            // The Check window is created only once, with this window as its owner.
            if (checkWindow == null)
            {
                checkWindow = new Check();
                checkWindow.Owner = this;
            }

        }

        private void stop_inspect_click()
        {
            // Recording the stop time makes bn_inspect_Click ignore an immediate second click,
            // which would otherwise start a new run.
            clickTime = DateTime.Now;
            if (MainWindow.sMainWindow != this)
                MainWindow.sMainWindow = this;
            string path = CfgHelper.DbPath();
            if (MainWindow.sMainWindow != this)
                MainWindow.sMainWindow = this;

            // StopServer only queues the stop on a task, so the server may still be listening
            // while the rest of this method runs.
            StopServer();
            bn_export.Visibility = System.Windows.Visibility.Visible;
            sp_functions.IsEnabled = true;
            _startCheck = false;
            IsInspecting = false;
            bn_inspect.ToolTip = "开始检查";
            img_status.Source = new BitmapImage(new Uri("Images\\inspect.png", UriKind.Relative));
            // DataLog also runs on a task, so it may still be reading the result collections when
            // Check.ClearCheckResult runs.
            DataLog();
            Check.ClearCheckResult();
        }

        private void bn_inspect_Click(object sender, RoutedEventArgs e)
        {
            // Any click within one second after the last stop or after construction is logged and
            // dropped.
            if (clickTime.AddSeconds(1.0 ) > DateTime.Now)
            {
                LogHelper.WriteLog("连续点击检查按钮");
                return;
            }
            if (!_startCheck )
            {
                start_inspect_click();
            }
            else
            {
                stop_inspect_click();
            }
        }

        /// <summary>
        /// Fills _xlsMac and _macPerson from the roster on a worker task and waits for it, so the
        /// whole call is synchronous. Non-real MACs are logged but still added. When a MAC is
        /// duplicated, the set keeps one entry and the dictionary keeps the later person.
        /// </summary>
        public void CheckPersonMac()
        {
            LogHelper.WriteLog("*****检查虚拟MAC地址*****");
            Task task = System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                foreach (var p in _xlsData)
                {
                    if (!DBHelper.IsRealMac(p.Mac))
                    {
                        LogHelper.WriteLog(string.Format("包含虚拟MAC地址  部门：{0}，姓名：{1}，Mac：{2}", p.Department, p.Name, p.Mac));
                    }
                    _xlsMac.Add(p.Mac);
                    _macPerson[p.Mac] = p;
                }

            });
            task.Wait();
            // Check receives the completed MAC-to-person map only after the task has finished.
            Check.InitUnDetectedDeviceInfo(_macPerson);
        }

        /// <summary>
        /// Creates the monitor server only if none exists, so later calls reuse it. Start sits in
        /// finally, so it runs even after a configuration error has been logged.
        /// </summary>
        private void StartMonitor()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (_websv == null)
                    {
                        _websv = new WebSocketSharp.Server.WebSocketServer(IPAddress.Any, 8008);
                        // In WebSocketSharp, WaitTime bounds the wait for ping and close
                        // responses, and KeepClean makes the server drop inactive sessions
                        // periodically.
                        _websv.WaitTime = TimeSpan.FromSeconds(10);
                        _websv.AddWebSocketService<MonitorHandle>("/web");
                        _websv.Log.Level = LogLevel.Warn;
                        // The monitor server and the inspection server write to the same network
                        // log file.
                        _websv.Log.File = LogHelper.GetNetLogFile();
                        _websv.KeepClean = true;
                    }
                }
                catch (Exception e)
                {
                    LogHelper.WriteLog(string.Format("Start Monitor Error :{0}", e.Message));
                }
                finally
                {
                    _websv.Start();
                }
            });
        }

        /// <summary>
        /// Stops the monitor on a task; a server that is not listening is left alone, and errors
        /// are only logged.
        /// </summary>
        private void StopMonitor()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (_websv != null && _websv.IsListening)
                        _websv.Stop();
                }
                catch (Exception e)
                {
                    LogHelper.WriteLog(string.Format("Stop Monitor Error :{0}", e.Message));
                }
            });
        }

        /// <summary>
        /// Same pattern as StartMonitor for the inspection server on port 8007 with service path
        /// "/". The instance is kept in a static field and restarted on later inspections.
        /// </summary>
        private void StartServer()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (_wssv == null)
                    {
                        _wssv = new WebSocketSharp.Server.WebSocketServer(IPAddress.Any, 8007);
                        _wssv.WaitTime = TimeSpan.FromSeconds(10);
                        _wssv.AddWebSocketService<MessageHandle>("/");
                        _wssv.Log.Level = LogLevel.Warn;
                        _wssv.Log.File = LogHelper.GetNetLogFile();
                        _wssv.KeepClean = true;
                    }
                }
                catch (Exception e)
                {
                    LogHelper.WriteLog(string.Format("Start Server Error :{0}", e.Message));
                }
                finally
                {
                    _wssv.Start();
                }
            });
        }

        /// <summary>
        /// Runs on a task, so stop_inspect_click continues before the server has stopped; errors
        /// are only logged.
        /// </summary>
        private void StopServer()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (_wssv != null && _wssv.IsListening)
                        _wssv.Stop();
                }
                catch (Exception e)
                {
                    LogHelper.WriteLog(string.Format("Stop Server Error :{0}", e.Message));
                }
            });
        }

        /// <summary>
        /// 记录检查日志
        /// </summary>
        private void DataLog()
        {
            // Writes the end-of-inspection diagnostics on a task; exceptions are swallowed, and
            // the summary in finally is written regardless of the outcome.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // ConnectIpMac is enumerated as DictionaryEntry items with the IP as key and
                    // the MAC as value. When fewer results than connected clients exist, each
                    // connected MAC that has no result is logged.
                    if (MessageHandle.saveDBMacList.Count < MessageHandle.ConnectIpMac.Count)
                    {
                        foreach (DictionaryEntry s in MessageHandle.ConnectIpMac)
                        {
                            if (!MessageHandle.saveDBMacList.Contains<object>(s.Value ))
                                LogHelper.WriteLog(string.Format("遗漏的客户端消息: [IP: {0}, MAC: {1}]", s.Key, s.Value));
                        }
                    }
                    // Only after results outnumbered the roster does it log each result MAC that
                    // does not appear in the roster.
                    if (_moreThan100)
                    {
                        //名册中的计算机检测数
                        foreach (string mac in MessageHandle.saveDBMacList)
                        {
                            if (!_xlsMac.Contains(mac )) 
                                    LogHelper.WriteLog(string.Format("未在《计算机使用情况表》中的客户端MAC: {0}", mac));
                        }
                    }
                    _moreThan100 = false;
                }
                catch (Exception)
                {
                }
                finally
                {
                    LogHelper.WriteLog(string.Format("检查结果数: {0}, 接收消息数: {1}", MessageHandle.saveDBMacList.Count, MessageHandle.ConnectIpMac.Count));
                    LogHelper.WriteLog(string.Format("=========结束检查========="));
                }
            });
        }
        // 导出检查结果
        private void bn_export_Click(object sender, RoutedEventArgs e)
        {
            // Passes a five-second timeout to nf.WaitForQueueEmpty before the counts are read for
            // the workbook.
            TimeSpan TIMEOUT_MILLIS = TimeSpan.FromMilliseconds(5000);
            
            MessageHandle.nf.WaitForQueueEmpty(TIMEOUT_MILLIS);
            ExcelHelper.savedDBClientInfoCount = MessageHandle.saveDBMacList.Count ;
            // Converts the bar value back to a fraction: 90 gives 0.9.
            var inspectedClientPercent = pb_inspect.Value / 100.0;
            ExcelHelper.InspectedClientPercent = inspectedClientPercent;
            string companyName = CfgHelper.CompanyName();
            string outputFile = string.Format("{0}-{1}.xls", _outputName, companyName);

            {
                // SaveFile hands the callback the template path and the chosen destination; the
                // callback copies the template, overwriting any existing file, then fills the
                // sheets.
                ExcelHelper.SaveFile(_templateFile, outputFile
                , (srcPath, destPath) =>
                {
                    File.Copy(srcPath, destPath, true);


                    string path = CfgHelper.DbPath();

                    // 取名册
                    Dictionary<long, List<string>> dictPerson; Dictionary<long, List<SoftwareInfo>> dictSoftware;
                    using (var db = new DBHelper(path, true))
                    {
                        db.readCheckList(out dictPerson, out dictSoftware);
                        // Finds the first roster row whose name or department is non-blank.
                        // FirstOrDefault on a KeyValuePair returns the default pair, whose Value
                        // is null, so both an empty roster and an all-blank roster set _noPerson.
                        var testPeron = dictPerson.FirstOrDefault(o => !(string.IsNullOrWhiteSpace(o.Value[0]) &&
                         string.IsNullOrWhiteSpace(o.Value[1]))).Value;
                        _noPerson = (testPeron == null);
                    }

                    LogHelper.WriteLog(string.Format("导出表格：{0},数量：{1}", destPath, dictSoftware.Count));
                    // The check list and the install statistics use the unfiltered data; only the
                    // absent list below sees the filtered dictionaries.
                    ExportCheckList(destPath, dictPerson, dictSoftware);
                    ExportInstallList(destPath, dictSoftware);

                    // 若名册无数据，则一律算未安装
                    if (!_noPerson)
                    {
                        // IDs are collected first and removed afterwards, because a Dictionary
                        // cannot be modified while it is being enumerated; each removed person's
                        // software rows are dropped too.
                        List<long> pidRemoveList = new List<long>();
                        // 移除没有姓名和部门的人
                        foreach (KeyValuePair<long, List<string>> entry in dictPerson)
                        {
                            if (string.IsNullOrWhiteSpace(entry.Value[0]) && string.IsNullOrWhiteSpace(entry.Value[1]))
                            {
                                pidRemoveList.Add(entry.Key);
                            }
                        }

                        foreach (long pid in pidRemoveList)
                        {
                            dictPerson.Remove(pid);
                            if (dictSoftware.ContainsKey(pid))
                            {
                                dictSoftware.Remove(pid);
                            }
                        }
                    }
                    // 与客户端相比，人员有缺失
                    ExportAbsentList(destPath, dictPerson, dictSoftware);
                    // The file opens with the shell's default program only when the user answers
                    // Yes.
                    if (MessageBox.Show(string.Format("已保存文件至<{0}>，需要打开吗？", destPath), "系统提示", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        Process.Start(destPath);
                    }
                });
            }
        }

        /// <summary>
        /// Builds one row per person that has software, with name, department, one cell per
        /// software type and a remark. dictPerson[entry.Key] throws if a software owner has no
        /// roster row, and each person list needs at least five entries.
        /// </summary>
        private void ExportCheckList(string destPath,
            Dictionary<long, List<String>> dictPerson,
            Dictionary<long, List<SoftwareInfo>> dictSoftware)
        {
            List<List<string>> checkListInfo = new List<List<string>>();

            foreach (KeyValuePair<long, List<SoftwareInfo>> entry in dictSoftware)
            {
                List<string> person = dictPerson[entry.Key];
                string name = person[0];    // 姓名
                string department = person[1];  // 部门
                string department1 = person[2]; // 人员部门1
                string department2 = person[3]; // 人员部门2
                string department3 = person[4]; // 人员部门3

                // 未安装说明只需第一个有值即可
                string osString = "";
                string defosString = "";
                string officeString = "";
                string antivirusString = "";
                string cadString = "";
                string dbString = "";

                foreach (SoftwareInfo si in entry.Value)
                {
                    List<string> infoTempo = new List<string>();
                    infoTempo.Add(si.Name);
                    infoTempo.Add(si.Version);
                    infoTempo.Add(si.Id);
                    infoTempo.Add(si.Date);
                    infoTempo.Add(si.Type);


                    string localString = "";

                    // 前4个字段（最后一个为类型）中不为空的信息组合在一个单元格中
                    int i = 0;
                    // Joins the non-blank values among name, version, id and date, leaving out the
                    // type. For example, name "X", blank version and id "1" give "X，\n1", and the
                    // full stop is appended below.
                    while (i < (infoTempo.Count - 1))
                    {

                        if (String.IsNullOrWhiteSpace(infoTempo[i]))
                        {
                            ++i;
                            continue;
                        }
                        // The separator goes only after something already written, so a blank name
                        // and version "10" give "10。".
                        if (localString.Length > 0)
                        {
                            localString += "，\n";
                        }
                        localString += infoTempo[i];
                        ++i;
                    }

                    // 按句组合，最后加一个句号
                    if (!string.IsNullOrWhiteSpace(localString))
                    {
                        localString += "。";
                    }
                    
                    // The type decides the cell; a type outside the six cases is dropped from the
                    // check list.
                    switch (infoTempo[infoTempo.Count - 1])
                    {
                        case "os" :
                            // The separator goes only after existing text, so one os entry yields
                            // that entry alone and a second one is appended after a blank line.
                            if (!string.IsNullOrWhiteSpace(osString))
                            {
                                osString += _lineBreaker;
                            }
                            osString += localString;
                            break;
                        case "defos":
                            if (!string.IsNullOrWhiteSpace(defosString))
                            {
                                defosString += _lineBreaker;
                            }
                            defosString += localString;
                            break;
                        case "office" :
                            if (!string.IsNullOrWhiteSpace(officeString))
                            {
                                officeString += _lineBreaker;
                            }
                            officeString += localString;
                            break;
                        case "av" :
                            if (!string.IsNullOrWhiteSpace(antivirusString))
                            {
                                antivirusString += _lineBreaker;
                            }
                            antivirusString += localString;
                            break;
                        case "cad" :
                            if (!string.IsNullOrWhiteSpace(cadString))
                            {
                                cadString += _lineBreaker;
                            }
                            cadString += localString;
                            break;
                        case "db" :
                            if (!string.IsNullOrWhiteSpace(dbString))
                            {
                                dbString += _lineBreaker;
                            }
                            dbString += localString;
                            break;
                    }
                }

                List<string> checkInfoTempo = new List<string>();
                checkInfoTempo.Add(name);
                checkInfoTempo.Add(department);
                checkInfoTempo.Add(osString);
                checkInfoTempo.Add(defosString);
                checkInfoTempo.Add(officeString);
                checkInfoTempo.Add(antivirusString);
                checkInfoTempo.Add(cadString);
                checkInfoTempo.Add(dbString);
                string remarker = "";
                // The condition holds only when both name and department are blank. The remark is
                // then department2 and department3 on two lines; otherwise it is department2
                // alone.
                if (!(!string.IsNullOrWhiteSpace(person[0]) || !string.IsNullOrWhiteSpace(person[1])))
                {
                    remarker = string.Format("{0}\n{1}", department2, department3);
                }
                else
                {
                    remarker = department2;
                }
                checkInfoTempo.Add(remarker);
                checkListInfo.Add(checkInfoTempo);
            }
            ExcelHelper.WriteCheckList(destPath, checkListInfo);
        }

        /// <summary>
        /// 导出软件统计表
        /// </summary>
        /// <param name="destPath"></param>
        /// <param name="dictSoftware"></param>
        private void ExportInstallList(string destPath,
            Dictionary<long, List<SoftwareInfo>> dictSoftware)
        {
            // Flattens every person's software into one list and groups it by name, version and
            // type. Each group becomes a row with the type label, the total count, the count
            // installed within the last ten days and the count installed after the check date.
            List<SoftwareInfo> allSoftwares = new List<SoftwareInfo>();
            foreach (KeyValuePair<long, List<SoftwareInfo>> entry in dictSoftware)
            {
                allSoftwares.AddRange(entry.Value);
            }
            var map = allSoftwares.GroupBy(o => new
            {
                name = o.Name,
                ver = o.Version,
                type = o.Type
            });
            List<List<string>> installListInfo = new List<List<string>>();
            string sCheckDate = CfgHelper.CheckDate();
            DateTime dtCheckDate = DateTime.Today;
            // A blank or unparseable configured check date falls back to today.
            if (!string.IsNullOrWhiteSpace(sCheckDate))
            {
                try
                {
                    dtCheckDate = DateTime.Parse(sCheckDate);
                }
                catch(Exception ex)
                {
                    dtCheckDate = DateTime.Today;
                    LogHelper.WriteLog(string.Format("CheckDate解析失败: {0},错误原因: {1},容错采用时间:{2}", sCheckDate, ex.Message, dtCheckDate));
                }
            }
            
            // An install counts as recent when its date is strictly later than ten days ago; run
            // on the 20th, a date of the 11th counts and a date of the 10th does not.
            DateTime dtPrepareDate = DateTime.Today.AddDays(-10); // 准备安装日期

            // 统计
            foreach(var entry in map)
            {
                List<string> oneLine = new List<string>();
                oneLine.Add(entry.Key.name);
                oneLine.Add(entry.Key.ver);
                oneLine.Add(getSoftwareTypeString(entry.Key.type));
                oneLine.Add(entry.Count().ToString());
                uint dateInstall = 0, dateWrong = 0;
                foreach (var si in entry)
                {
                    // Rows with blank dates still count towards the group total but towards
                    // neither date count.
                    if (string.IsNullOrWhiteSpace(si.Date))
                    {
                        continue;
                    }
                    // 当前安装日期
                    DateTime dtInstall = DateTime.Today;
                    try
                    {
                         dtInstall = DateTime.Parse(si.Date);
                    }
                    catch (Exception ex)
                    {
                        // An unparseable install date is treated as yesterday: it counts as
                        // recent, and it counts after the check date only when the check date is
                        // earlier than yesterday.
                        dtInstall = DateTime.Today.AddDays(-1);
                        LogHelper.WriteLog(string.Format("dtInstall解析失败: {0},错误原因: {1},容错采用时间:{2}", si.Date, ex.Message, dtInstall));
                    }

                    if (dtInstall > dtPrepareDate)
                    {
                        // 准备安装
                        ++dateInstall;
                    }
                    if (dtInstall > dtCheckDate)
                    {
                        // 过期的
                        ++dateWrong;
                    }
                }
                oneLine.Add(dateInstall.ToString());
                oneLine.Add(dateWrong.ToString());
                installListInfo.Add(oneLine);
            }
            // Orders rows by the type label's position in getSoftwareTypeOrder, which puts unknown
            // types last. List.Sort is not stable, so rows of the same type may change their
            // relative order.
            installListInfo.Sort((List<string> x, List<string> y) =>
            {
                int tx = getSoftwareTypeOrder(x[2]);
                int ty = getSoftwareTypeOrder(y[2]);
                if (tx > ty)
                {
                    return 1;
                }
                else if (tx == ty)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            });
            ExcelHelper.WriteInstallList(destPath, installListInfo);
        }

        /// <summary>
        /// Lists every roster person without any software rows, writing each person list unchanged.
        /// No sheet is written when there is no such person.
        /// </summary>
        private void ExportAbsentList(string destPath, Dictionary<long, List<String>> dictPerson,
    Dictionary<long, List<SoftwareInfo>> dictSoftware)
        {
            List<long> truants = new List<long>();
            foreach (KeyValuePair<long, List<string>> entry in dictPerson)
            {
                if (!dictSoftware.ContainsKey(entry.Key))
                {
                    truants.Add(entry.Key);
                }
            }
            if (truants.Count > 0)
            {
                List<List<string>> absentListInfo = new List<List<string>>();
                foreach (var t in truants)
                {
                    absentListInfo.Add(dictPerson[t]);
                }
                ExcelHelper.WriteAbsentList(destPath, absentListInfo);
            }
        }

        /// <summary>
        /// Maps the six internal type codes to display labels; any other code, including null, gets
        /// the unknown label.
        /// </summary>
        private static string getSoftwareTypeString(string type)
        {
            string typeString = "未知";
            switch (type)
            {
                case "os":
                    typeString = "操作系统";
                    break;
                case "defos":
                    typeString = "预装操作系统";
                    break;
                case "office":
                    typeString = "办公软件";
                    break;
                case "av":
                    typeString = "杀毒软件";
                    break;
                case "cad":
                    typeString = "工业软件";
                    break;
                case "db":
                    typeString = "数据库";
                    break;
            }
            return typeString;
        }

        private static int getSoftwareTypeOrder(string st)
        {
            // The pre-installed OS type sorts beside the operating system.
            string[] orderList = new string[] { "操作系统", "预装操作系统", "办公软件", "杀毒软件", "工业软件", "数据库" };
            // 999 places any label outside the list, including the unknown label, after all known
            // types.
            int ret = 999;
            for (int i = 0; i < orderList.Length; ++i)
            {
                if (st == orderList[i])
                {
                    ret = i;
                    break;
                }
            }
            return ret;
        }

        #region //退出时停止服务器运行

        /// <summary>
        /// The inspection server is stopped synchronously here, while the monitor is stopped on a
        /// background task.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (_wssv != null && _wssv.IsListening)
                _wssv.Stop();
            StopMonitor();
            base.Close();
            LogHelper.WriteLog(string.Format("********************服务端退出********************\n"));
        }

        private void ProgressBarButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks do nothing unless an inspection is running.
            if (!IsInspecting)
            {
                return;
            }
            if (checkWindow != null)
            {
                if (checkWindow.IsVisible)
                {
                    checkWindow.Activate();
                }
                else
                {
                    // ShowDialog blocks this handler until the Check window closes.
                    checkWindow.ShowDialog();
                }
            }
        }

        private void progressBarButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // The cursor signals whether a click on the progress button will open the Check
            // window.
            if (IsInspecting)
            {
                progressBarButton.Cursor = Cursors.Hand;
            }
            else
            {
                progressBarButton.Cursor = Cursors.No;
            }
        }
        #endregion
    }
}
