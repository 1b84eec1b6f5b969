/*
 * Window for the personnel roster. It fills the caller's collection from the database when opened,
 * offers the Excel template for download, and imports an uploaded sheet into the person table
 * before reloading the list.
 */
using SoftwareInspect.Utils;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SoftwareInspect
{
    public partial class Upload : Window
    {
        private ObservableCollection<PersonalInfo> _data;
        /// <summary>
        /// Static, so other code can tell whether a sheet was imported since this window opened. It
        /// is reset on each construction and set after an import.
        /// </summary>
        public static bool newExcel;
        private const string _templateFile = @".\ExcelTemplate\checkTool.xls";
        private const string _outputName = "计算机使用情况表.xls";

        public Upload(ref ObservableCollection<PersonalInfo> data)
        {
            InitializeComponent();
            _data = data;
            newExcel = false;


            //从数据库读取人员数据
            using (DBHelper db = new DBHelper(CfgHelper.DbPath(), true))
            {
                db.readPersonData(ref _data);
            }
            this.lv_person.DataContext = _data;
        }

        /// <summary>
        /// 下载计算机使用情况表模板
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bn_download_Click(object sender, RoutedEventArgs e)
        {
            // SaveFile takes the template path, a default file name and a callback that performs
            // the copy, overwriting any existing file at the chosen path.
            ExcelHelper.SaveFile(_templateFile, _outputName, (srcPath, destPath) =>
            {
                File.Copy(srcPath, destPath, true);
            });
        }

        /// <summary>
        /// 上传计算机使用情况表
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bn_upload_Click(object sender, RoutedEventArgs e)
        {
            // Inside one DBHelper, the callback writes the rows to the person table, then reloads
            // _data. newExcel is set only if both calls return without throwing.
            ExcelHelper.OpenFile((xlsData) =>
            {
                using (DBHelper db = new DBHelper(CfgHelper.DbPath(), true))
                {
                    //导入计算机使用情况表，并写入对应的数据库中
                    db.write2PersonTable(xlsData);
                    db.readPersonData(ref _data);
                    newExcel = true;
                }
            });
        }
    }
}
