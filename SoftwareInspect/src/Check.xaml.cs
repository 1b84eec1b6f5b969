/*
 * Tracks which expected terminals have been seen during a check and shows them in three lists:
 * detected, not yet detected, and unexpected. A static roster keyed by MAC is loaded from a person
 * dictionary, and every roster device starts in the undetected list. Each reported MAC/IP pair
 * then either moves its roster device to the detected list or adds one deduplicated entry to the
 * unexpected list. All state is static, so every Check instance shares it. `_lock` serializes the
 * static methods, and collection changes run through the application dispatcher. The window shows
 * a count for the active tab, hides instead of closing, copies unexpected MACs and exports all
 * three lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using SoftwareInspect.Utils;

namespace SoftwareInspect
{
    /// <summary>
    /// Check.xaml 的交互逻辑
    /// </summary>
    public partial class Check : Window
    {
        /// <summary>
        /// These collections are static and serve as the ListView data contexts, so they persist
        /// across window instances and every instance displays the same data.
        /// </summary>
        private static readonly ObservableCollection<DeviceInfo> detectedDeviceInfo = new ObservableCollection<DeviceInfo>();
        private static readonly ObservableCollection<DeviceInfo> undetectedDeviceInfo = new ObservableCollection<DeviceInfo>();
        private static readonly ObservableCollection<DeviceInfo> unexpectedDeviceInfo = new ObservableCollection<DeviceInfo>();
        
        /// <summary>
        /// The roster devices stored here are the same objects placed in the undetected and
        /// detected lists, which is why `AddCheckDeviceInfo` can move one by reference. Keys use
        /// the default ordinal, case-sensitive string comparison.
        /// </summary>
        private static readonly Dictionary<string, DeviceInfo> macDevice = new Dictionary<string, DeviceInfo>();
        /// <summary>
        /// Holds the canonical MAC-set ids that are already in the unexpected list, so repeat
        /// reports of the same terminal add nothing.
        /// </summary>
        private static HashSet<string> processedUnexpectedDeviceIds = new HashSet<string>();

        /// <summary>
        /// The lock is held while the dispatcher runs the UI updates synchronously through
        /// `Invoke`, so a lookup and the matching list change happen as one step for other callers
        /// of these static methods.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// 构造函数：在这里把三个 ObservableCollection 绑定到三个 ListView
        /// </summary>
        public Check()
        {
            // UI 绑定
            InitializeComponent();
            DetectedDevicesListView.DataContext = detectedDeviceInfo;
            UndetectedDevicesListView.DataContext = undetectedDeviceInfo;
            UnexpectedDevicesListView.DataContext = unexpectedDeviceInfo;

            // 监听数据源变化
            // 当数据源的集合内容发生变化时（添加、删除、清空），自动更新计数
            detectedDeviceInfo.CollectionChanged += UpdateDataCount;
            // The collections are static, so each constructed Check adds its own handler to them,
            // and this code never removes those handlers.
            undetectedDeviceInfo.CollectionChanged += UpdateDataCount;
            unexpectedDeviceInfo.CollectionChanged += UpdateDataCount;
            
            // 窗口启动时，用初始值（0）更新一次UI
            UpdateDataCount(null, null);
            // The window starts hidden and is only made visible by code elsewhere.
            Hide();
        }
        /// <summary>
        /// Empties the lists, the roster and the dedupe set. Until `InitUnDetectedDeviceInfo` loads
        /// a roster again, every report is classed as unexpected.
        /// </summary>
        public static void ClearCheckResult()
        {
            lock(_lock)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    detectedDeviceInfo.Clear();
                    undetectedDeviceInfo.Clear();
                    unexpectedDeviceInfo.Clear();
                    macDevice.Clear();
                    processedUnexpectedDeviceIds.Clear();
                });

            }
        }
        /// <summary>
        /// Rebuilds the roster and the undetected list from `macPerson`. The detected list, the
        /// unexpected list and the processed ids are left untouched, so callers that need a fresh
        /// check call `ClearCheckResult` as well.
        /// </summary>
        public static void InitUnDetectedDeviceInfo(Dictionary<string, PersonalInfo> macPerson)
        {
            lock (_lock)
            {
                macDevice.Clear(); // 确保每次都从干净的状态开始

                foreach (var kvp in macPerson)
                {
                    if (!macDevice.ContainsKey(kvp.Key))
                    {
                        // DeviceInfo 是 PersonalInfo 的子类，直接使用 new DeviceInfo(...)
                        macDevice.Add(kvp.Key, new DeviceInfo(kvp.Value));
                    }
                }

                Application.Current.Dispatcher.Invoke(() => {
                    undetectedDeviceInfo.Clear();
                    foreach (var device in macDevice.Values)
                    {
                        undetectedDeviceInfo.Add(device);
                    }
                });
            }
        }
        /// <summary>
        /// `mac` may carry several addresses for one terminal, separated by ';'. Roster matching is
        /// exact and case-sensitive, so "aa-bb" does not match a roster key "AA-BB".
        /// </summary>
        public static void AddCheckDeviceInfo(string mac, string ip)
        {
            lock (_lock)
            {
                // '终端Mac范围'在下碱次上一层已经进行了处理，mac格式是：MAC;MAC‘
                var macList = mac.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Because empty entries are removed, inputs such as "" or ";;" produce an empty
                // list and are ignored.
                if (!macList.Any())
                {
                    return; // MAC为空，不处理
                }

                // 检查是否为清单内的 MAC 地址
                string matchedMac = macList.FirstOrDefault(singleMac => macDevice.ContainsKey(singleMac));

                // The first listed MAC found in the roster wins. For example, "X;B" with only B in
                // the roster matches B.
                if (matchedMac != null)
                {
                    // 是清单内的终端
                    // 检查这个终端是否已经被处理过，防止重复
                    if (!detectedDeviceInfo.Any(d => d.Mac == matchedMac))
                    {
                        // The roster object is updated in place with the latest IP, removed from
                        // the undetected list and appended to the detected list, so both views
                        // reflect the change.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var device = macDevice[matchedMac];
                            device.IP = ip;
                            undetectedDeviceInfo.Remove(device);
                            detectedDeviceInfo.Add(device);
                        });
                    }
                }
                else
                {
                    // 不是清单内的终端，判断为清单外终端
                    // 生成一个规范化的唯一ID
                    macList.Sort(StringComparer.OrdinalIgnoreCase);
                    // The MACs are sorted case-insensitively before joining, so "BB;aa" and
                    // "aa;BB" both become "aa;BB". The dedupe set compares case-sensitively, so
                    // "AA;bb" and "aa;BB" still count as different terminals.
                    string canonicalId = string.Join(";", macList);

                    // 检查这个规范化ID是否已经被处理过
                    if (!processedUnexpectedDeviceIds.Contains(canonicalId))
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // 添加一个副本，规范化顺序，防止 UI 显示的顺序不一致
                            var device = new DeviceInfo
                            {
                                Mac = canonicalId, // 使用规范化后的ID
                                IP = ip,
                                Id = unexpectedDeviceInfo.Count + 1 
                            };
                            // `Id` is a 1-based running number taken from the current count, so it
                            // starts again at 1 after a clear. The canonical id is recorded only
                            // after `Invoke` returns, and this still happens inside the lock.
                            unexpectedDeviceInfo.Add(device);
                        });
                        // 标记该规范化ID已被处理
                        processedUnexpectedDeviceIds.Add(canonicalId);
                    }
                }
            }
        }
        /// <summary>
        /// Cancelling the close and hiding keeps this instance, its bindings and its handlers alive
        /// so the window can be shown again.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 手动触发一次计数更新
            UpdateDataCount(null, null);
        }
        /// <summary>
        /// `CollectionChanged` fires on whichever thread changed the collection, so the handler
        /// re-enters itself on the UI thread first. The count follows the selected tab's header
        /// text; a header matching none of the three leaves the text unchanged.
        /// </summary>
        private void UpdateDataCount(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // 检查是否需要在UI线程上执行
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => UpdateDataCount(sender, e));
                return;
            }

            if (MainTabControl.SelectedItem is TabItem selectedTab)
            {
                string tabHeader = selectedTab.Header.ToString();

                // 根据活动的标签页更新计数
                if (tabHeader == "已检测终端")
                {
                    DataCountTextBlock.Text = $"共 {detectedDeviceInfo.Count} 条数据";
                }
                else if (tabHeader == "未检测终端")
                {
                    DataCountTextBlock.Text = $"共 {undetectedDeviceInfo.Count} 条数据";
                }
                else if (tabHeader == "清单外终端")
                {
                    DataCountTextBlock.Text = $"共 {unexpectedDeviceInfo.Count} 条数据";
                }
            }
        }

        /// <summary>
        /// 复制选中行的 Mac 字段到剪贴板（使用系统换行分隔）
        /// </summary>
        private void CopyMacAddresses_Click(object sender, RoutedEventArgs e)
        {
            // 使用 Cast<T>() 安全地获取选中项
            var selectedItems = UnexpectedDevicesListView.SelectedItems.Cast<DeviceInfo>();

            // Only the unexpected list offers copying. The MACs are copied in `SelectedItems`
            // order, one per line, and each multi-MAC entry keeps its canonical "a;b" form.
            if (selectedItems.Any())
            {
                // 拼接 MAC 地址，以系统默认的换行符分隔
                string macAddressesToCopy = string.Join(
                    Environment.NewLine,
                    selectedItems.Select(item => item.Mac)
                );

                // `Clipboard.SetText` can throw, for example when another process holds the
                // clipboard, so the failure is reported in a dialog.
                try
                {
                    // 将拼接好的字符串设置到剪贴板
                    Clipboard.SetText(macAddressesToCopy);
                    MessageBox.Show("Mac 地址已成功复制到剪贴板。", "操作成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"复制失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("请至少选择一项以复制 Mac 地址。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // The suggested file name carries a timestamp down to the second, so repeated exports
            // don't collide by default.
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Excel 97-2003 工作簿 (*.xls)|*.xls",
                Title = "请选择保存位置",
                FileName = $"终端实时检测情况表_{DateTime.Now:yyyyMMddHHmmss}.xls"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // All three lists are exported, whichever tab is showing.
                    ExcelHelper.WriteCheckResult(saveFileDialog.FileName, detectedDeviceInfo, undetectedDeviceInfo, unexpectedDeviceInfo);
                    MessageBox.Show("文件已成功导出！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
