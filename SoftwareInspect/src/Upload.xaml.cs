/*
 * Shows the person list and lets the user download the spreadsheet template or upload a filled-in
 * one. The constructor loads person rows from the database into the caller's collection and binds
 * it to the list view. An upload writes the spreadsheet rows to the person table, reloads the
 * collection and sets the static newExcel flag; opening the window again resets that flag.
 */
using SoftwareInspect.Utils;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Collections.ObjectModel;

namespace SoftwareInspect
{
    public partial class Upload : Window
    {
        /// <summary>
        /// Resolved against the current directory when a download is copied.
        /// </summary>
        const string _templateFile = ".\\ExcelTemplate\\checkTool.xls";
        const string _outputName   = "计算机使用情况表.xls";

        /// <summary>
        /// Static, so code outside this window can tell whether a spreadsheet was uploaded since it
        /// was last opened.
        /// </summary>
        public static bool                      newExcel = false;
        private ObservableCollection<PersonalInfo>  _data;
        
        public Upload(ref ObservableCollection<PersonalInfo> data)
        {
            InitializeComponent();
            _data       = data;
            newExcel    = false;

            string dbPath = CfgHelper.DbPath();
            
            using (DBHelper dbHelper = new DBHelper(dbPath, true))
            {
                // Because the field is passed by ref, any new collection readPersonData assigns
                // replaces _data, not the caller's variable.
                dbHelper.readPersonData(ref _data);
            }

            lv_person.DataContext = _data;

        }
        private void bn_download_Click(object sender, RoutedEventArgs e)
        {
            ExcelHelper.SaveFile(_templateFile, _outputName, 
                                (srcPath, destPath) =>
                                {
                                    // Overwrites any existing file at the chosen destination.
                                    File.Copy(srcPath, destPath, true);
                                });
        }

        private void bn_upload_Click(object sender, RoutedEventArgs e)
        {
            ExcelHelper.OpenFile(onXlsDataLoaded);
        }

        /// <summary>
        /// Called by ExcelHelper with the loaded rows; the person table is written before being
        /// read back, so the list shows the uploaded data.
        /// </summary>
        private void onXlsDataLoaded(List<List<string>> xlsData)
        {
            string dbPath = CfgHelper.DbPath();
            
            using (DBHelper dbHelper = new DBHelper(dbPath, true))
            {
                dbHelper.write2PersonTable(xlsData);
                dbHelper.readPersonData(ref _data);
                newExcel = true;
            }
        }
    }
}
