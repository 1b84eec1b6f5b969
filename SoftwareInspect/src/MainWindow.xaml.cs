  /*
   * Runs the inspection console: it loads the person and device list from the local database,
   * starts WebSocket listeners that receive client inventories, shows progress against the
   * uploaded list, and exports the results to an Excel workbook. Starting and stopping come either
   * from the inspect button or from the static startInspect and stopInspect, which queue the same
   * work onto the UI thread through the static sMainWindow reference. The IPv4 and IPv6 inspection
   * listeners share one port. They are started and stopped on background tasks that take
   * _inspectServerLock, and _inspectServerOperationId lets only the latest request act. Most
   * gating steps first wait for MessageHandle.nf to go idle, so result writes finish before data
   * is cleared, counted or exported.
   */
  using SoftwareInspect.Utils;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Documents;
  using System.Windows.Input;
  using System.Windows.Media.Imaging;
  using WebSocketSharp.Server;

  namespace SoftwareInspect
  {
      /// <summary>
      /// MainWindow.xaml 的交互逻辑
      /// </summary>
      public partial class MainWindow : Window, INotifyPropertyChanged
      {
          /// <summary>
          /// Relative path, so it resolves against the process working directory; the export copies
          /// this template and then writes its sheets into the copy.
          /// </summary>
          private const string _templateFile = ".\\ExcelTemplate\\ComputerChecks.xls";
          private const string _outputName = "计算机软件安装情况检查表";
          /// <summary>
          /// Separator placed between two entries of the same software type inside one check-list
          /// cell.
          /// </summary>
          private const string _lineBreaker = "\n\n";
          /// <summary>
          /// Assigned in the constructor. The static entry points and UpdateCount reach the UI
          /// through it, so they need the window to exist first.
          /// </summary>
          private static MainWindow sMainWindow = null;
          public static MainWindow getMainWindow() { return sMainWindow; }

          /// <summary>
          /// Filled by the upload dialog and re-read from the database at each start. Its Count is
          /// the denominator of the progress percentage.
          /// </summary>
          public static ObservableCollection<PersonalInfo> _xlsData = new ObservableCollection<PersonalInfo>(); //left: macs from excel file
          /// <summary>
          /// Rebuilt by CheckPersonMac at each start. Holds every MAC from the sheet once and is
          /// used afterwards to spot reporting MACs that are not in the sheet.
          /// </summary>
          public static HashSet<string> _xlsMac = new HashSet<string>();
          /// <summary>
          /// Maps a MAC to its sheet row; when two rows share a MAC, the later row overwrites the
          /// earlier one.
          /// </summary>
          public static Dictionary<string, PersonalInfo> _macPerson = new Dictionary<string, PersonalInfo>();
          public static WebSocketServer _wssv = null;
          public static WebSocketServer _wssvIpv6 = null;
          /// <summary>
          /// Serializes the background start and stop tasks, and the close handler, so the listener
          /// fields are never rebuilt by two threads at once.
          /// </summary>
          private static readonly object _inspectServerLock = new object();
          /// <summary>
          /// Each start, stop or close increments this value; a queued task compares the value it
          /// captured with the current one and does nothing when a newer request has arrived.
          /// </summary>
          private static int _inspectServerOperationId = 0;

          /// <summary>
          /// Can be called from any thread. BeginInvoke only queues the start on the UI thread, so
          /// this returns before the inspection has actually begun.
          /// </summary>
          public static void startInspect()
          {
              LogHelper.WriteLog("服务端开始执行云端检测");

              var thisWnd = MainWindow.sMainWindow;

              thisWnd.Dispatcher.BeginInvoke(new ThreadStart(() =>
              {
                  thisWnd.start_inspect_click();
              }));
          }

          /// <summary>
          /// Same pattern as startInspect: it logs at once and runs the stop later on the UI
          /// thread.
          /// </summary>
          public static void stopInspect()
          {
              var thisWnd = MainWindow.sMainWindow;

              LogHelper.WriteLog("服务端停止执行云端检测");
              thisWnd.Dispatcher.BeginInvoke(new ThreadStart(() =>
              {
                  thisWnd.stop_inspect_click();
              }));
          }

          public event PropertyChangedEventHandler PropertyChanged;
          public static WebSocketServer _websv = null;
          public static TaskIdManager TaskIdManager;
          /// <summary>
          /// Set during export; true when no database record carries a name or department, so every
          /// record is a bare device.
          /// </summary>
          private bool _noPerson = false;
          private bool _mocking = false;
          public bool _startCheck = false;
          /// <summary>
          /// Latch for the over-100% warning. Once set, UpdateCount stops re-testing, so the
          /// message box appears at most once until start or DataLog clears the flag.
          /// </summary>
          public bool _moreThan100 = false;
          private bool _isInspecting;
          /// <summary>
          /// Starts at construction time and is refreshed only by a stop, so a click within one
          /// second of opening the window, or of a stop, is ignored.
          /// </summary>
          private DateTime clickTime = DateTime.Now;

          public bool IsInspecting
          {
              get => _isInspecting;
              set
              {
                  _isInspecting = value;
              }
          }


          public MainWindow()
          {
              InitializeComponent();
              LogHelper.WriteLog(string.Format("********************服务端启动********************\n"));

              // Mock mode is kept only on one specific host name; on any other machine it is
              // switched off before anything reads it.
              if (_mocking && System.Net.Dns.GetHostName() != "dev-pc.example")
              {
                  _mocking = false;
              }

              if (_mocking)
              {
                  LogHelper.WriteLog("----------------------警告: 正处于数据模拟模式，所有数据皆为测试数据（任何情况下不应触发此信息）----------------------");
                  Title += " - Mock";
              }

              // Empties the saved-MAC list so the counter starts from zero before any client can
              // connect.
              MessageHandle.ClearSavedDBMacList();
              DataContext = CfgHelper.getConfig();

              // Set before StartMonitor, so a monitor message handled right after startup can
              // already reach this window.
              sMainWindow = this;
              TaskIdManager = new TaskIdManager();
              IsInspecting = false;

              StartMonitor();
          }

          private void bn_upload_Click(object sender, RoutedEventArgs e)
          {
              // The dialog receives _xlsData by ref and may refill it; Upload.newExcel tells
              // afterwards whether a new sheet was accepted.
              Upload d = new Upload(ref _xlsData);
              d.Owner = this;
              d.ShowDialog();
              if (Upload.newExcel)
              {
                  // Pending result writes must finish before the tables are wiped; if the 5-second
                  // wait fails, the method returns and the old progress display stays.
                  if (!WaitForResultWriteIdle("上传"))
                      return;

                  // A new sheet invalidates earlier results, so stored software rows and the
                  // in-memory MAC, connection and write-tracking state are cleared together.
                  using (DBHelper dbh = new DBHelper(CfgHelper.DbPath(), true))
                  {
                      dbh.clearSoftwareInfo();
                      MessageHandle.ClearSavedDBMacList();
                      MessageHandle.ConnectIpMac.Clear();
                      MessageHandle.nf.Clear();
                  }

                  LogHelper.WriteLog(string.Format("Mac数量:{0},Mac列表: {1}", _xlsData.Count, Newtonsoft.Json.JsonConvert.SerializeObject(_xlsData)));
              }

              // Reset progress bars to original values
              pb_inspect.Visibility = Visibility.Visible;
              pb_inspect.Value = 0.00;
              sp_result.Visibility = Visibility.Hidden;
              bn_export.Visibility = Visibility.Hidden;
          }

          private void bn_download_Click(object sender, RoutedEventArgs e)
          {
              Download d = new Download();
              d.Owner = this;
              d.DataContext = CfgHelper.getConfig();
              d.ShowDialog();
          }

          private void bn_setting_Click(object sender, RoutedEventArgs e)
          {
              Setting d = new Setting();
              d.Owner = this;
              d.DataContext = CfgHelper.getConfig();
              d.ShowDialog();
          }


          Check checkWindow;
          /// <summary>
          /// Reloads the person list, seeds the saved-MAC list from what the database still holds,
          /// rebuilds the MAC lookups, starts the listeners and switches the UI into inspecting
          /// mode. The steps run in this order so that the lookups are ready before clients can
          /// report and the first UpdateCount sees the seeded count.
          /// </summary>
          private void start_inspect_click()
          {
              string dbPath = CfgHelper.DbPath();
              if (!WaitForResultWriteIdle("开始检查"))
                  return;

              LogHelper.TryClearLog();
              LogHelper.WriteLog(string.Format("=========开始检查========="));
              // Setting _startCheck makes UpdateCount act and makes the next button click run a
              // stop instead of a start.
              _moreThan100 = false;
              _startCheck = true;
              IsInspecting = true;

              Dictionary<long, List<SoftwareInfo>> softwares = null;

              using (DBHelper dbh = new DBHelper(dbPath, true))
              {
                  dbh.readPersonData(ref _xlsData);

                  dbh.clearSoftwareInfo();
                  lock (MessageHandle.recvMacList)
                      MessageHandle.recvMacList.Clear();

                  // With no uploaded rows there is nothing to measure progress against, so the
                  // method leaves the inspecting state and returns before any listener starts or
                  // the UI changes.
                  if (_xlsData.Count == 0)
                  {
                      MessageHandle.ClearSavedDBMacList();
                      LogHelper.WriteLog("未上传Mac列表，清空上次检查结果!");
                      _startCheck = false;
                      IsInspecting = false;
                      MessageBox.Show("该软件还未上传《计算机使用情况表》，请尽快上传!");
                      return;
                  }

                  MessageHandle.ClearSavedDBMacList();
                  MessageHandle.nf.Clear();

                  // Each person id that readSoftwares still returns adds its MAC to the saved
                  // list, so reports kept in the database count toward progress from the start.
                  dbh.readSoftwares(out softwares);
                  foreach (var kv in softwares)
                  {
                      string mac = dbh.getMacByPersonId(kv.Key);
                      MessageHandle.AddSavedDBMac(mac);
                  }

                  if (MessageHandle.SavedDBMacCount > 0)
                      LogHelper.WriteLog(string.Format("本次检查前从本地数据库获取的数量: {0},具体信息:{1}", MessageHandle.SavedDBMacCount, Newtonsoft.Json.JsonConvert.SerializeObject(MessageHandle.GetSavedDBMacListSnapshot())));
              }

              _xlsMac.Clear();
              _macPerson.Clear();

              // Fills _xlsMac and _macPerson and hands the MAC map to Check before StartServer, so
              // incoming reports can already be matched to people.
              CheckPersonMac();
              StartServer();
              // Shows the seeded progress right away instead of waiting for the first client
              // message.
              UpdateCount();

              // Update UI
              bn_inspect.ToolTip = "停止检查";
              img_status.Source = new BitmapImage(new Uri("Images\\stop.png", UriKind.Relative));
              tb_total.Text = _xlsData.Count.ToString();
              sp_result.Visibility = Visibility.Visible;
              bn_export.Visibility = Visibility.Hidden;
              // Upload, download and settings stay disabled while inspecting, so the person list
              // and configuration cannot change mid-run.
              sp_functions.IsEnabled = false;

              // Mocking
              if (_mocking)
              {
                  LogHelper.MockLog();
              }

              // Create check window
              if (checkWindow == null)
              {
                  checkWindow = new Check();
                  checkWindow.Owner = this;
              }
          }

          /// <summary>
          /// Stops the listeners, restores the idle UI, waits up to five seconds for pending
          /// writes, then logs a summary and clears the check window's results.
          /// </summary>
          private void stop_inspect_click()
          {
              // Refreshing the time here gives the debounce in bn_inspect_Click its one-second
              // window after a stop.
              clickTime = DateTime.Now;
              // Points the static reference back at this window before any static helper used
              // later reads it.
              if (sMainWindow != this)
                  sMainWindow = this;

              // Only queues the shutdown on a background task; the UI below is reset without
              // waiting for the listeners to close.
              StopServer();

              // Update UI
              bn_export.Visibility = Visibility.Visible;
              sp_functions.IsEnabled = true;
              _startCheck = false;
              IsInspecting = false;
              bn_inspect.ToolTip = "开始检查";
              img_status.Source = new BitmapImage(new Uri("Images\\inspect.png", UriKind.Relative));

              // Blocks the UI thread for up to 5000 ms. A timeout is only logged and the stop
              // continues, so DataLog may count results that are still being written.
              if (!MessageHandle.nf.WaitForIdle(TimeSpan.FromMilliseconds(5000)))
              {
                  LogHelper.WriteLog("停止检查等待检查结果写入超时");
              }

              DataLog();
              Check.ClearCheckResult();
          }

          private void bn_inspect_Click(object sender, RoutedEventArgs e)
          {
              // Example: after a stop at 12.2 s, a click at 12.9 s is dropped because 12.2 + 1 is
              // still later than 12.9.
              if (clickTime.AddSeconds(1) > DateTime.Now)//防止连续点击
              {
                  LogHelper.WriteLog("连续点击检查按钮");
                  return;
              }
              
              if (!_startCheck)
              {
                  start_inspect_click();
              }
              else
              {
                  stop_inspect_click();
              }

              // Mocking
              if (_mocking)
              {
              }
          }

          /// <summary>
          /// Progress is saved MACs divided by sheet rows. For example, 45 of 50 gives 0.9, shown
          /// as 90; 55 of 50 gives 1.1, which sets the latch and raises the mismatch warning. The
          /// bar's Maximum of 100 caps what is displayed.
          /// </summary>
          public static void UpdateCount()
          {
              var thisWnd = MainWindow.sMainWindow;
              if (thisWnd != null && thisWnd._startCheck)
              {
                  var percent = (MessageHandle.SavedDBMacCount + 0.0) / _xlsData.Count;
                  if (!thisWnd._moreThan100)
                  {
                      thisWnd._moreThan100 = percent > 1;
                      // The message box is queued on the UI thread because this method is also
                      // called from the client-message threads.
                      thisWnd.Dispatcher.BeginInvoke(new ThreadStart(() =>
                      {
                          if (percent > 1)
                          {
                              MessageBox.Show(thisWnd, "上传的《计算机使用情况表》中的人员数量与实际检测到的数量不一致，\n请导出检查结果核对，并重新上传《计算机使用情况表》检查！");
                          }
                      }));
                  }

                  // The lambda captures percent, while the count text reads SavedDBMacCount again
                  // when it runs, so it can be newer than the bar value.
                  thisWnd.Dispatcher.BeginInvoke(new ThreadStart(() =>
                  {
                      thisWnd.pb_inspect.Value = Math.Round(percent * 100, 2);
                      thisWnd.tb_count.Text = MessageHandle.SavedDBMacCount.ToString();
                  }));
              }
          }

          /// <summary>
          /// The loop runs on a task, but t.Wait() makes the method synchronous, so the caller only
          /// continues once both lookups are complete.
          /// </summary>
          public void CheckPersonMac()
          {
              LogHelper.WriteLog("*****检查虚拟MAC地址*****");
              Task t = Task.Factory.StartNew(() =>
              {
                  foreach (PersonalInfo pi in _xlsData)
                  {
                      // A MAC that IsRealMac rejects is only logged; it is still added to both
                      // lookups and counts like any other row.
                      if (!DBHelper.IsRealMac(pi.Mac))
                      {
                          LogHelper.WriteLog(string.Format("包含虚拟MAC地址  部门：{0}，姓名：{1}，Mac：{2}", pi.Department, pi.Name, pi.Mac));
                      }

                      _xlsMac.Add(pi.Mac);
                      _macPerson[pi.Mac] = pi;
                  }
              });

              t.Wait();

              // Check receives the full MAC-to-person map, presumably as its starting list of
              // devices not yet seen.
              Check.InitUnDetectedDeviceInfo(_macPerson);
          }

          /// <summary>
          /// Creates the monitor server on port 8008 once per process, since _websv is static, and
          /// starts it on a background task so the constructor is not held up. A failure, such as
          /// the port being in use, is logged.
          /// </summary>
          private void StartMonitor()
          {
              Task.Factory.StartNew(() =>
              {
                  try
                  {
                      if (_websv == null)
                      {
                          _websv = new WebSocketServer(System.Net.IPAddress.Any, 8008);
                          _websv.WaitTime = TimeSpan.FromSeconds(10);
                          // Monitor clients connect under the /web path, separate from the
                          // inspection service at the root path.
                          _websv.AddWebSocketService<MonitorHandle>("/web");
                          _websv.Log.Level = WebSocketSharp.LogLevel.Warn;
                          _websv.Log.File = LogHelper.GetNetLogFile();
                          _websv.KeepClean = true;
                      };
                      _websv.Start();
                  }
                  catch (Exception e)
                  {

                      LogHelper.WriteLog(string.Format("Start Monitor Error :{0}", e.Message));
                  }

              });
          }

          /// <summary>
          /// Runs on a background task, so the close handler does not wait for the monitor to shut
          /// down.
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
          /// Captures a new operation id before queuing. Example: a start takes id 5 and a quick
          /// stop takes id 6; when the start task gets the lock it sees 6, not 5, and returns
          /// without opening anything.
          /// </summary>
          private void StartServer()
          {
              int operationId = Interlocked.Increment(ref _inspectServerOperationId);
              Task.Factory.StartNew(() =>
              {
                  lock (_inspectServerLock)
                  {
                      if (operationId != _inspectServerOperationId)
                          return;

                      try
                      {
                          int port = GetInspectPort();

                          // A listener bound to an older port is stopped and discarded, so a port
                          // changed in settings takes effect at the next start.
                          if (_wssv != null && _wssv.Port != port)
                          {
                              if (_wssv.IsListening)
                                  _wssv.Stop();
                              _wssv = null;
                          }

                          if (_wssv == null)
                          {
                              _wssv = CreateInspectServer(System.Net.IPAddress.Any, port);
                          }

                          if (!_wssv.IsListening)
                              _wssv.Start();

                          // Checked again because a newer stop or close may have bumped the id
                          // while the IPv4 listener was starting; the IPv6 listener is then
                          // skipped.
                          if (operationId == _inspectServerOperationId)
                              StartIpv6InspectServer(port);
                      }
                      catch (Exception e)
                      {
                          LogHelper.WriteLog(string.Format("Start Server Error :{0}", e.Message));
                      }
                  }
              });
          }

          /// <summary>
          /// Uses the configured Port value when it parses as a port; otherwise it falls back to
          /// CfgHelper.InspectPort and logs a warning only when that fallback is 8007.
          /// </summary>
          private static int GetInspectPort()
          {
              int port;
              if (CfgHelper.TryParsePort(CfgHelper.Port(), out port))
                  return port;

              port = CfgHelper.InspectPort();
              if (port == 8007)
              {
                  LogHelper.WriteLog(string.Format("服务端端口配置无效: {0}, 使用默认端口8007", CfgHelper.Port()));
              }
              return port;
          }

          /// <summary>
          /// Both inspection listeners are built here with the same settings, so IPv4 and IPv6
          /// clients reach the same MessageHandle service at the root path and log to the same
          /// file.
          /// </summary>
          private static WebSocketServer CreateInspectServer(System.Net.IPAddress address, int port)
          {
              WebSocketServer server = new WebSocketServer(address, port);
              server.WaitTime = TimeSpan.FromSeconds(10);
              server.AddWebSocketService<MessageHandle>("/");
              server.Log.Level = WebSocketSharp.LogLevel.Warn;
              server.Log.File = LogHelper.GetNetLogFile();
              server.KeepClean = true;
              return server;
          }

          /// <summary>
          /// Runs inside StartServer's lock on a background thread, so the warnings go through
          /// Application.Current.Dispatcher. A missing or failed IPv6 listener only warns; the IPv4
          /// listener keeps running.
          /// </summary>
          private static void StartIpv6InspectServer(int port)
          {
              if (!System.Net.Sockets.Socket.OSSupportsIPv6)
              {
                  LogHelper.WriteLog("Start IPv6 Server Error : 当前系统不支持IPv6");
                  Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
                  {
                      MessageBox.Show("当前系统不支持IPv6，IPv6客户端将无法连接。", "系统提示",
                          MessageBoxButton.OK, MessageBoxImage.Warning);
                  }));
                  return;
              }

              try
              {
                  if (_wssvIpv6 != null && _wssvIpv6.Port != port)
                  {
                      if (_wssvIpv6.IsListening)
                          _wssvIpv6.Stop();
                      _wssvIpv6 = null;
                  }

                  if (_wssvIpv6 == null)
                  {
                      _wssvIpv6 = CreateInspectServer(System.Net.IPAddress.IPv6Any, port);
                  }

                  if (!_wssvIpv6.IsListening)
                      _wssvIpv6.Start();
              }
              catch (Exception e)
              {
                  LogHelper.WriteLog(string.Format("Start IPv6 Server Error :{0}", e.Message));
                  Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
                  {
                      MessageBox.Show("IPv6监听启动失败，IPv6客户端将无法连接。请检查服务端端口是否被占用或系统IPv6配置。", "系统提示",
                          MessageBoxButton.OK, MessageBoxImage.Warning);
                  }));
              }
          }

          /// <summary>
          /// Uses the same operation-id check as StartServer. Both fields are set to null
          /// afterwards, so the next start builds fresh listeners with the current port.
          /// </summary>
          private void StopServer()
          {
              int operationId = Interlocked.Increment(ref _inspectServerOperationId);
              Task.Factory.StartNew(() =>
              {
                  lock (_inspectServerLock)
                  {
                      if (operationId != _inspectServerOperationId)
                          return;

                      try
                      {
                          if (_wssv != null && _wssv.IsListening)
                              _wssv.Stop();

                          if (_wssvIpv6 != null && _wssvIpv6.IsListening)
                              _wssvIpv6.Stop();

                          _wssv = null;
                          _wssvIpv6 = null;

                      }
                      catch (Exception e)
                      {
                          LogHelper.WriteLog(string.Format("Stop Server Error :{0}", e.Message));
                      }
                  }
              });
          }

          /// <summary>
          /// Logs on a background task. It lists client connections whose MAC never reached the
          /// saved list and, after an over-100% run, saved MACs missing from the sheet, then clears
          /// the latch. Errors are swallowed, but the finally block always writes the totals and
          /// the end marker.
          /// </summary>
          private void DataLog()
          {
              Task.Factory.StartNew(() =>
              {
                  try
                  {
                      if (MessageHandle.SavedDBMacCount < MessageHandle.ConnectIpMac.Count)
                      {
                          foreach (DictionaryEntry kv in MessageHandle.ConnectIpMac)
                          {
                              if (!MessageHandle.SavedDBMacContains(kv.Value as string))
                                  LogHelper.WriteLog(string.Format("遗漏的客户端消息: [IP: {0}, MAC: {1}]", kv.Key, kv.Value));
                          }
                      }

                      if (_moreThan100)
                      {
                          foreach (var macSnapshot in MessageHandle.GetSavedDBMacListSnapshot())
                          {
                              if (!_xlsMac.Contains(macSnapshot))
                                  LogHelper.WriteLog(string.Format("未在《计算机使用情况表》中的客户端MAC: {0}", macSnapshot));
                          }
                      }

                      _moreThan100 = false;
                  }
                  catch (Exception) //到此是最小的任务出错，不影响其它逻辑
                  {
                  }
                  finally
                  {
                      LogHelper.WriteLog(string.Format("检查结果数: {0}, 接收消息数: {1}", MessageHandle.SavedDBMacCount, MessageHandle.ConnectIpMac.Count));
                      LogHelper.WriteLog(string.Format("=========结束检查========="));
                  }

              });
          }

          /// <summary>
          /// Waits for pending writes, takes a case-insensitive snapshot of the received MACs and
          /// builds the file name from the company name. The callback copies the template and then
          /// writes the check, install and absent sheets in that order.
          /// </summary>
          private void bn_export_Click(object sender, RoutedEventArgs e)
          {
              if (!WaitForResultWriteIdle("导出"))
                  return;
              var receivedMacs = MessageHandle.GetSavedDBMacSnapshot(StringComparer.OrdinalIgnoreCase);
              ExcelHelper.savedDBClientInfoCount = receivedMacs.Count;
              // The ratio comes from the displayed bar value, so a run above 100% is reported as
              // at most 1.
              ExcelHelper.InspectedClientPercent = pb_inspect.Value / 100;

              string companyName = CfgHelper.CompanyName();
              string destFile = string.Format("{0}-{1}.xls", _outputName, companyName);

              ExcelHelper.SaveFile(_templateFile, destFile, (srcPath, destPath) =>
              {
                  File.Copy(srcPath, destPath, true);

                  string dbPath = CfgHelper.DbPath();
                  Dictionary<long, List<string>> dictPerson;
                  Dictionary<long, List<SoftwareInfo>> dictSoftware;
                  using (DBHelper dbh = new DBHelper(dbPath, true))
                  {
                      dbh.readCheckList(out dictPerson, out dictSoftware);

                      // Looks for any record with a name or a department; when none exists, the
                      // default KeyValuePair has a null Value and _noPerson becomes true.
                      var defaultRecord = dictPerson.FirstOrDefault(o => !string.IsNullOrWhiteSpace(o.Value[0]) || !string.IsNullOrWhiteSpace(o.Value[1]));
                      _noPerson = defaultRecord.Value == null;
                  }

                  LogHelper.WriteLog(String.Format("导出表格：{0},软件记录数量：{1},已接收数量：{2}", destPath, dictSoftware.Count, receivedMacs.Count));

                  ExportCheckList(destPath, dictPerson, dictSoftware, receivedMacs);
                  ExportInstallList(destPath, dictSoftware);


                  // The check and install sheets are already written, so device-only records
                  // appear there. When real people exist, records with a blank name and department
                  // are then removed from both maps so the absent sheet lists only people.
                  if (!_noPerson)
                  {
                      var deviceList = new List<long>();
                      foreach (var person in dictPerson)
                      {
                          if (string.IsNullOrWhiteSpace(person.Value[0]) && string.IsNullOrWhiteSpace(person.Value[1]))
                          {
                              deviceList.Add(person.Key);
                          }
                      }
                      foreach (var id in deviceList)
                      {
                          dictPerson.Remove(id);
                          if (dictSoftware.ContainsKey(id))
                          {
                              dictSoftware.Remove(id);
                          }
                      }
                  }

                  
                  ExportAbsentList(destPath, dictPerson, dictSoftware, receivedMacs);

                  var r = MessageBox.Show(string.Format("已保存文件至<{0}>，需要打开吗？", destPath), "系统提示", MessageBoxButton.YesNo);
                  if (r == MessageBoxResult.Yes)
                  {
                      Process.Start(destPath);
                  }

              });
          }

          /// <summary>
          /// Waits up to five seconds for MessageHandle.nf to go idle. On timeout it logs, warns
          /// with the action name and returns false so the caller can abort.
          /// </summary>
          private bool WaitForResultWriteIdle(string actionName)
          {
              TimeSpan timeout = TimeSpan.FromMilliseconds(5000);
              if (MessageHandle.nf.WaitForIdle(timeout))
                  return true;

              LogHelper.WriteLog(string.Format("{0}等待检查结果写入超时", actionName));
              MessageBox.Show(string.Format("检查结果仍在写入，请稍后再{0}。", actionName), "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning);
              return false;
          }

          /// <summary>
          /// Writes one row per person with software, then adds empty rows for people who have no
          /// software records but whose MAC was received, skipping records with neither name nor
          /// department. dictPerson must hold every key in dictSoftware, or the indexer throws.
          /// </summary>
          private void ExportCheckList(string destPath, Dictionary<long, List<string>> dictPerson, Dictionary<long, List<SoftwareInfo>> dictSoftware, HashSet<string> receivedMacs)
          {
              List<List<string>> checklist = new List<List<string>>();
              var exportedPersonIds = new HashSet<long>();

              foreach (var kv in dictSoftware)
              {
                  var person = dictPerson[kv.Key];
                  checklist.Add(BuildCheckRecord(person, kv.Value));
                  exportedPersonIds.Add(kv.Key);
              }

              foreach (var person in dictPerson)
              {
                  if (!exportedPersonIds.Contains(person.Key) &&
                      !IsGhostPerson(person.Value) &&
                      IsReceivedPerson(person.Value, receivedMacs))
                  {
                      checklist.Add(BuildCheckRecord(person.Value, Enumerable.Empty<SoftwareInfo>()));
                  }
              }

              ExcelHelper.WriteCheckList(destPath, checklist);
          }

          /// <summary>
          /// Reads the name from field 0, the department from 1, the MAC list from 3 and the IP
          /// list from 4. Each software becomes one text block routed to a column by its type;
          /// types not in the switch are dropped.
          /// </summary>
          private List<string> BuildCheckRecord(List<string> person, IEnumerable<SoftwareInfo> softwares)
          {
              string name = person[0];
              string dept = person[1];
              string macList = person[3];
              string ipList = person[4];

              string os_list = "", os_defos_list = "", os_office_list = "", os_av_list = "", os_cad_list = "", os_db_list = "";
              foreach (var soft in softwares)
              {
                  List<string> fields = new List<string>();

                  fields.Add(soft.Name);
                  fields.Add(soft.Version);
                  fields.Add(soft.Id);
                  fields.Add(soft.Date);
                  fields.Add(soft.Type);

                  string text = "";
                  // Joins name, version, id and date, skipping blank ones; the fifth item, Type,
                  // is excluded here and only picks the column. Example: name N, blank version, id
                  // I, date D gives "N，\nI，\nD。", and a blank name gives no leading separator.
                  for (int i = 0; i < fields.Count - 1; ++i)
                  {
                      if (string.IsNullOrWhiteSpace(fields[i])) continue;
                      if (text.Length > 0) text += "，\n";
                      text += fields[i];
                  }
                  if (!string.IsNullOrWhiteSpace(text))
                  {
                      text += "。";
                  }

                  switch (fields[fields.Count - 1])
                  {
                      case "os":
                          if (!string.IsNullOrWhiteSpace(os_list)) os_list += _lineBreaker;
                          os_list += text;
                          break;
                      case "defos":
                          if (!string.IsNullOrWhiteSpace(os_defos_list)) os_defos_list += _lineBreaker;
                          os_defos_list += text;
                          break;
                      case "office":
                          if (!string.IsNullOrWhiteSpace(os_office_list)) os_office_list += _lineBreaker;
                          os_office_list += text;
                          break;
                      case "av":
                          if (!string.IsNullOrWhiteSpace(os_av_list)) os_av_list += _lineBreaker;
                          os_av_list += text;
                          break;
                      case "cad":
                          if (!string.IsNullOrWhiteSpace(os_cad_list)) os_cad_list += _lineBreaker;
                          os_cad_list += text;
                          break;
                      case "db":
                          if (!string.IsNullOrWhiteSpace(os_db_list)) os_db_list += _lineBreaker;
                          os_db_list += text;
                          break;
                  }
              }

              var record = new List<string>();
              record.Add(name);
              record.Add(dept);
              record.Add(os_list);
              record.Add(os_defos_list);
              record.Add(os_office_list);
              record.Add(os_av_list);
              record.Add(os_cad_list);
              record.Add(os_db_list);
              // A device-only record has no name or department to identify it, so its IP list is
              // added below the MAC list.
              record.Add(string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(dept) ? macList + "\n" + ipList : macList);

              return record;
          }

          /// <summary>
          /// Groups all installs by name, version and type. It counts installs dated after ten days
          /// ago and installs dated after the configured check date, which defaults to today when
          /// unset or unparsable. Example: with no check date, an install dated today parses to
          /// midnight, so it counts in the ten-day column but not in the check-date column, because
          /// the test is a strict greater-than.
          /// </summary>
          private void ExportInstallList(string destPath, Dictionary<long, List<SoftwareInfo>> dictSoftware)
          {
              List<SoftwareInfo> installList = new List<SoftwareInfo>();
              foreach (var kv in dictSoftware)
              {
                  installList.AddRange(kv.Value);
              }

              var groupList = installList.GroupBy(o => new { name = o.Name, ver = o.Version, type = o.Type });
              List<List<string>> resList = new List<List<string>>();

              string str = CfgHelper.CheckDate();
              DateTime checkDate = DateTime.Today;
              if (!string.IsNullOrWhiteSpace(str))
              {
                  try
                  {
                      checkDate = DateTime.Parse(str);
                  }
                  catch (Exception e)
                  {
                      checkDate = DateTime.Today;
                      LogHelper.WriteLog(string.Format("CheckDate解析失败: {0},错误原因: {1},容错采用时间:{2}", str, e.Message, checkDate));
                  }
              }

              DateTime tenDaysAgo = DateTime.Today.AddDays(-10);

              foreach (var soft in groupList)
              {
                  List<string> row = new List<string>();
                  row.Add(soft.Key.name);
                  row.Add(soft.Key.ver);
                  row.Add(getSoftwareTypeString(soft.Key.type));
                  row.Add(soft.Count().ToString());

                  uint installedInTenDays = 0;
                  uint installedSinceCheckDate = 0;

                  foreach (var info in soft)
                  {
                      // Undated installs still add to the total count but never to either date
                      // column.
                      if (string.IsNullOrWhiteSpace(info.Date)) continue;

                      DateTime dt = DateTime.Today;
                      try
                      {
                          dt = DateTime.Parse(info.Date);
                      }
                      catch (Exception e)
                      {
                          // An unparsable install date is treated as yesterday, so it counts in
                          // the ten-day column and not in a default check-date column.
                          dt = DateTime.Today.AddDays(-1);
                          LogHelper.WriteLog(string.Format("dtInstall解析失败: {0},错误原因: {1},容错采用时间:{2}", info.Date, e.Message, dt));
                      }

                      if (dt > tenDaysAgo) ++installedInTenDays;
                      if (dt > checkDate) ++installedSinceCheckDate;
                  }

                  row.Add(installedInTenDays.ToString());
                  row.Add(installedSinceCheckDate.ToString());

                  resList.Add(row);
              }

              // Orders rows by the position of the type name in getSoftwareTypeOrder; List.Sort is
              // not stable, so rows of the same type can appear in any order.
              resList.Sort((List<string> x, List<string> y) =>
              {
                  var index_x = getSoftwareTypeOrder(x[2]);
                  var index_y = getSoftwareTypeOrder(y[2]);

                  if (index_x > index_y)
                      return 1;
                  else if (index_x == index_y)
                      return 0;
                  return -1;
              });

              ExcelHelper.WriteInstallList(destPath, resList);
          }

          /// <summary>
          /// A person is absent when they have no software records and no overlap with the received
          /// MACs. The sheet is written only when at least one such person exists.
          /// </summary>
          private void ExportAbsentList(string destPath, Dictionary<long, List<string>> dictPerson, Dictionary<long, List<SoftwareInfo>> dictSoftware, HashSet<string> receivedMacs)
          {
              var lackList = new List<long>();

              foreach (var kv in dictPerson)
              {
                  if (!dictSoftware.ContainsKey(kv.Key) && !IsReceivedPerson(kv.Value, receivedMacs))
                  {
                      lackList.Add(kv.Key);
                  }
              }

              if (lackList.Count > 0)
              {
                  List<List<string>> resList = new List<List<string>>();
                  foreach (var pkey in lackList)
                  {
                      resList.Add(dictPerson[pkey]);
                  }

                  ExcelHelper.WriteAbsentList(destPath, resList);
              }
          }

          /// <summary>
          /// Compares field 2 and field 4 of the record with the received set, each through
          /// HasAnyMacOverlap. A null record, a null set or an empty set gives false.
          /// </summary>
          private static bool IsReceivedPerson(List<string> person, HashSet<string> receivedMacs)
          {
              if (person == null || receivedMacs == null || receivedMacs.Count == 0)
                  return false;

              return HasAnyMacOverlap(person.Count > 2 ? person[2] : "", receivedMacs) ||
                     HasAnyMacOverlap(person.Count > 4 ? person[4] : "", receivedMacs);
          }

          /// <summary>
          /// A record counts as empty of identity when it is null, has fewer than two fields, or
          /// has a blank name and department.
          /// </summary>
          private static bool IsGhostPerson(List<string> person)
          {
              return person == null ||
                     person.Count < 2 ||
                     (string.IsNullOrWhiteSpace(person[0]) && string.IsNullOrWhiteSpace(person[1]));
          }

          /// <summary>
          /// Both sides may hold semicolon-separated lists. Example: an expected "AA; BB" and a
          /// received "bb" match because the items are trimmed and compared ignoring case.
          /// </summary>
          private static bool HasAnyMacOverlap(string macs, HashSet<string> receivedMacs)
          {
              if (string.IsNullOrWhiteSpace(macs))
                  return false;

              var expectedItems = macs
                  .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                  .Select(o => o.Trim())
                  .Where(o => !string.IsNullOrWhiteSpace(o))
                  .ToList();

              if (expectedItems.Count == 0)
                  return false;

              foreach (var receivedMac in receivedMacs)
              {
                  if (string.IsNullOrWhiteSpace(receivedMac))
                      continue;

                  // An exact whole-string match, ignoring case, returns at once without splitting
                  // the received value.
                  if (string.Equals(macs, receivedMac, StringComparison.OrdinalIgnoreCase))
                      return true;

                  var receivedItems = receivedMac
                      .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(o => o.Trim())
                      .Where(o => !string.IsNullOrWhiteSpace(o));

                  if (expectedItems.Any(mac => receivedItems.Any(received =>
                      string.Equals(mac, received, StringComparison.OrdinalIgnoreCase))))
                  {
                      return true;
                  }
              }

              return false;
          }

          /// <summary>
          /// Maps the stored type codes to the display names used in the install sheet; any other
          /// code becomes the "unknown" label.
          /// </summary>
          private static string getSoftwareTypeString(string type)
          {
              string r = "未知";
              switch (type)
              {
                  case "os": r = "操作系统"; break;
                  case "defos": r = "预装操作系统"; break;
                  case "office": r = "办公软件"; break;
                  case "av": r = "杀毒软件"; break;
                  case "cad": r = "工业软件"; break;
                  case "db": r = "数据库"; break;
              }
              return r;
          }

          /// <summary>
          /// Gives a sort index by position in the list, with the preinstalled-OS label beside the
          /// operating system; names not in it get 999 and sort last.
          /// </summary>
          private static int getSoftwareTypeOrder(string st)
          {
              string[] stList = new string[6] { "操作系统", "预装操作系统", "办公软件", "杀毒软件", "工业软件", "数据库" };
              int res = 999;
              for (int i = 0; i < stList.Length; ++i)
              {
                  if (st == stList[i])
                  {
                      res = i;
                      break;
                  }
              }
              return res;
          }

          /// <summary>
          /// Increments the operation id so start or stop tasks still queued give up. It then stops
          /// both listeners under the lock, synchronously, and queues the monitor shutdown before
          /// writing the exit log line.
          /// </summary>
          private void Window_Closed(object sender, EventArgs e)
          {
              Interlocked.Increment(ref _inspectServerOperationId);
              lock (_inspectServerLock)
              {
                  if (_wssv != null && _wssv.IsListening)
                      _wssv.Stop();

                  if (_wssvIpv6 != null && _wssvIpv6.IsListening)
                      _wssvIpv6.Stop();

                  _wssv = null;
                  _wssvIpv6 = null;
              }
              StopMonitor();
              Close();
              LogHelper.WriteLog(string.Format("********************服务端退出********************\n"));
          }

          /// <summary>
          /// Only while inspecting, it brings the check window forward, or shows it modally if it
          /// is hidden; when idle the click does nothing.
          /// </summary>
          private void ProgressBarButton_Click(object sender, RoutedEventArgs e)
          {
              if (!IsInspecting)
              {
              }
              else if (checkWindow != null)
              {
                  if(checkWindow.IsVisible)
                  {
                      checkWindow.Activate();
                  }
                  else
                  {
                      checkWindow.ShowDialog();
                  }
              }
          }

          /// <summary>
          /// The cursor signals whether the click above will open the check window.
          /// </summary>
          private void progressBarButton_MouseEnter(object sender, MouseEventArgs e)
          {
              if (IsInspecting)
              {
                  progressBarButton.Cursor = Cursors.Hand;
              }
              else
              {
                  progressBarButton.Cursor = Cursors.No;
              }
          }
      }
  }
