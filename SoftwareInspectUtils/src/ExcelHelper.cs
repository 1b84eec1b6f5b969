/*
 * Moves table data between the user and Excel files through NPOI. OpenFile reads the first sheet
 * of one or more chosen .xls files into rows of strings. The Write methods fill fixed sheets of an
 * existing template through OpenWorkbookForWrite, which loads the workbook, lets the method edit
 * one sheet, and saves it back over the same path. SaveFile picks a destination and hands the
 * template and target paths to a caller-supplied routine. WriteCheckResult instead builds a new
 * three-sheet workbook from device lists. Errors are shown in message boxes rather than thrown,
 * except in WriteCheckResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System.Text.RegularExpressions;
using BorderStyle = NPOI.SS.UserModel.BorderStyle;

namespace SoftwareInspect.Utils
{
    public class ExcelHelper
    {
        /// <summary>
        /// Static values that WriteCheckList copies into its header cells; nothing in this class
        /// assigns them, so callers must set them before writing.
        /// </summary>
        public static int savedDBClientInfoCount;
        public static double InspectedClientPercent;

        public delegate void SaveFileCallBack(string srcPath, string destPath);

        /// <summary>
        /// Checks that the template at srcPath exists, asks the user where to save with destPath as
        /// the suggested name, then passes the template path and the chosen path to callback.
        /// Cancelling the dialog does nothing; an exception from callback is logged and shown, not
        /// rethrown.
        /// </summary>
        public static void SaveFile(string srcPath, string destPath, SaveFileCallBack callback)
        {
            if (!File.Exists(srcPath))
            {
                MessageBox.Show(string.Format("无法找到模板文件{0}，操作失败", Path.GetFileName(srcPath)));
                return;
            }

            var dlg = new SaveFileDialog();
            dlg.RestoreDirectory = true;
            dlg.OverwritePrompt = true;
            dlg.ValidateNames = true;
            dlg.Title = "请选择保存的位置";
            dlg.Filter = "电子表格(*.xls)|*.xls";
            dlg.FileName = destPath;
            
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    callback(srcPath, dlg.FileName);
                }
                catch (Exception e)
                {
                    LogHelper.WriteLog(String.Format("无法把文件保存到指定的目录: {0}", e.Message));
                    MessageBox.Show(String.Format("无法把文件保存到指定的目录: {0}", e.Message));
                }
            }
        }

        public delegate void OpenFileCallBack(List<List<string>> xlsData);
        /// <summary>
        /// Lets the user pick one or more .xls files and appends every non-null row of each file's
        /// first sheet to one shared list, so each file's header rows repeat in the result; missing
        /// cells become empty strings. The callback receives the list once, after all files. A file
        /// that throws is logged and shown, rows already read from it stay in the list, and the
        /// loop moves on to the next file.
        /// </summary>
        public static void OpenFile(OpenFileCallBack callback)
        {
            var dlg = new OpenFileDialog();
            dlg.RestoreDirectory = true;
            dlg.CheckFileExists = true;
            dlg.Multiselect = true;
            dlg.Title = "请选择要导入的电子表格(可多选)";
            dlg.Filter = "电子表格(*.xls)|*.xls";

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                var files = dlg.FileNames;
                var datas = new List<List<string>>();

                foreach (var file in files)
                {
                    IWorkbook wk = null;

                    try
                    {
                        using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                        {
                            // .xlsx is tested first because ".xls" also occurs inside ".xlsx"; in
                            // the other order, xlsx files would be opened with the .xls reader.
                            if (file.IndexOf(".xlsx") > 0)
                            {
                                wk = new XSSFWorkbook(fs);
                            }
                            else if (file.IndexOf(".xls") > 0)
                            {
                                wk = new HSSFWorkbook(fs);
                            }


                            ISheet sheet = wk.GetSheetAt(0);
                            IRow row = null;

                            // Row numbers are absolute sheet indexes, so the MAC rule below (i >
                            // 1) skips the first two sheet rows whatever FirstRowNum is.
                            for (int i = sheet.FirstRowNum; i <= sheet.LastRowNum; ++i)
                            {
                                row = sheet.GetRow(i);

                                if (row != null)
                                {
                                    var data = new List<string>();
                                    // LastCellNum is one past the last cell index, so c covers
                                    // every column up to the last used one in this row; rows can
                                    // differ in length.
                                    for (int c = 0; c < row.LastCellNum; ++c)
                                    {
                                        var val = "";
                                        var cell = row.GetCell(c);

                                        if (cell != null) 
                                            val = cell.ToString();

                                        // 格式化 MAC
                                        if (i > 1 && c == 2 && val.Count() > 0)
                                        {
                                            // Every character other than hex digits, colon and
                                            // hyphen is dropped, then colons become hyphens and
                                            // letters upper case; e.g. ' aa:bb:cc:dd:ee:ff '
                                            // becomes 'AA-BB-CC-DD-EE-FF', which IsMac accepts.
                                            var reg = new Regex("[^0-9a-fA-F:\\-]");
                                            var macFmt = reg.Replace(val, "");

                                            if (!IsMac(macFmt.Replace(':', '-').ToUpper()))
                                            {
                                                // Positions in the message are 1-based, hence i + 1
                                                // and c + 1.
                                                var where = string.Format("第{0}行，第{1}列", i + 1, c + 1);
                                                MessageBox.Show(string.Format("{0} MAC地址非法。原始值: '{1}'，尝试解析为: '{2}'\n请检查并修改《计算机使用情况表》后重新上传！", where, val, macFmt), "提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                // An invalid MAC ends the whole import: the
                                                // remaining files are not read and callback is never
                                                // called.
                                                return;
                                            }

                                            val = macFmt.Replace(':', '-').ToUpper();
                                        }

                                        data.Add(val);
                                    }
                                    datas.Add(data);
                                }
                            }

                            wk.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        LogHelper.WriteLog(String.Format("{0}保存失败：{1}", file, e.Message));
                        MessageBox.Show(String.Format("{0}保存失败：{1}", file, e.Message));
                    }
                }
                
                callback(datas);
            }
        }

        /// <summary>
        /// Accepts only six pairs of upper-case hex digits joined by hyphens, e.g.
        /// '0A-1B-2C-3D-4E-5F'; lower case, colons or any extra character fail, so callers
        /// normalize first, as OpenFile does.
        /// </summary>
        public static bool IsMac(string input)
        {
            if (input.Length == 0)
                return false;
            
            const string pattern = @"^([0-9A-F][0-9A-F]-[0-9A-F][0-9A-F]-[0-9A-F][0-9A-F]-[0-9A-F][0-9A-F]-[0-9A-F][0-9A-F]-[0-9A-F][0-9A-F])$";
            var objReg = new Regex(pattern);
            return objReg.IsMatch(input);
        }

        /// <summary>
        /// Receives the sheet that OpenWorkbookForWrite loaded; any edit it makes is saved once it
        /// returns.
        /// </summary>
        public delegate void WriteWorkbookCallBack(ISheet sheet);
        
        /// <summary>
        /// Fills sheet 0 of the template: company name, today's date and the two static counters go
        /// into fixed header cells, then one bordered row per data item from sheet row 5 on. Column
        /// 0 holds the 1-based serial number and columns 1 to 9 take data[j][0] to data[j][8], so
        /// each item needs at least nine strings.
        /// </summary>
        public static void WriteCheckList(string fileName, List<List<string>> data)
        {
            OpenWorkbookForWrite(fileName, 0, (sheet) => {
                var companyName = CfgHelper.CompanyName();
                sheet.GetRow(1).GetCell(2).SetCellValue(companyName);
                sheet.GetRow(1).GetCell(8).SetCellValue(SoftwareInspectConfig.Today());
                sheet.GetRow(2).GetCell(3).SetCellValue(savedDBClientInfoCount);
                sheet.GetRow(2).GetCell(5).SetCellValue(InspectedClientPercent);

                var columnCount = 10;
                var style = sheet.Workbook.CreateCellStyle();
                // i is the sheet row and j the data index; i starts at 5, below the template's
                // header rows.
                for (int i = 5, j = 0; j < data.Count; ++j, ++i)
                {
                    var row = sheet.CreateRow(i);
                    // Starts from the row's current height, so short text never shrinks it; each
                    // cell can only raise it.
                    var lineHeight = row.HeightInPoints;
                    for (int k = 0; k < columnCount; ++k)
                    {
                        var cell = row.CreateCell(k);
                        
                        // The data cells share one new style, so the border change leaves the
                        // workbook's default style and the cells that use it alone.
                        cell.CellStyle = style;
                        cell.CellStyle.BorderBottom = BorderStyle.Thin;
                        cell.CellStyle.BorderLeft = BorderStyle.Thin;
                        cell.CellStyle.BorderRight = BorderStyle.Thin;
                        cell.CellStyle.BorderTop = BorderStyle.Thin;

                        var lineCount = 1;
                        if (k == 0)
                        {
                            cell.SetCellValue(j + 1);
                        }
                        else 
                        {
                            cell.SetCellValue(data[j][k - 1]);
                            lineCount = LineCount(data[j][k - 1]);
                        }

                        // Allows 14 points per wrapped line; e.g. a 40-character ASCII value gives
                        // LineCount 3 and so 42 points, which replaces any smaller height.
                        var textHeight = 14 * lineCount;
                        if (textHeight > lineHeight)
                        {
                            lineHeight = textHeight;
                        }
                        
                    }
                    row.HeightInPoints = lineHeight;
                }
            });
        }

        /// <summary>
        /// Fills sheet 1 of the template from row 4 on: a serial number, three text columns from
        /// data[i][0..2], and three integer columns parsed from data[i][3..5]. For system rows,
        /// data[i][3] is added to a per-Windows-version total, and the four totals go into row 2
        /// after all rows are written. A non-numeric count makes int.Parse throw;
        /// OpenWorkbookForWrite catches this before saving, so the file is left unchanged.
        /// </summary>
        public static void WriteInstallList(string fileName, List<List<string>> data)
        {
            OpenWorkbookForWrite(fileName, 1, (sheet) => {
                var companyName = CfgHelper.CompanyName();
                var checkDate = CfgHelper.CheckDate();
                sheet.GetRow(1).GetCell(1).SetCellValue(companyName);
                sheet.GetRow(1).GetCell(7).SetCellValue(SoftwareInspectConfig.Today());
                // The header of column 6 includes the configured check date.
                sheet.GetRow(3).GetCell(6).SetCellValue(string.Format("{0}后更新数量", checkDate));


                var rowIndex = 4;
                var columnCount = 7;
                int w7Num=0;
                int w8Num=0;
                int w10Num=0;
                int w11Num=0;
                var style = sheet.Workbook.CreateCellStyle();
                for (int i = 0; i < data.Count; ++i, ++rowIndex)
                {
                    bool wpsFetched = false;
                    var row = sheet.CreateRow(rowIndex);
                    for (int j = 0; j < columnCount; ++j)
                    {
                        var cell = row.CreateCell(j);
                        cell.CellStyle = style;
                        cell.CellStyle.BorderBottom = BorderStyle.Thin;
                        cell.CellStyle.BorderLeft = BorderStyle.Thin;
                        cell.CellStyle.BorderRight = BorderStyle.Thin;
                        cell.CellStyle.BorderTop = BorderStyle.Thin;

                        //Patch version from name for WPS
                        if (!wpsFetched)
                        {
                            // Runs once per row, at column 0, so a version filled in here is
                            // already in data[i][1] when column 2 is written; it writes into the
                            // caller's list.
                            var category = data[i][2];
                            if (category.Equals("办公软件"))
                                data[i][1] = GetVersionFromSoftwareName(data[i][0],data[i][1],"WPS ");
                            wpsFetched = true;
                        }
                        
                        if (j == 0) {
                            cell.SetCellValue(i + 1);
                        } else if (j < 4) {
                            cell.SetCellValue(data[i][j - 1]);
                        } else {
                            cell.SetCellValue(int.Parse(data[i][j - 1]));
                        }
                    }
                    var type = data[i][2];
                    // Only rows in one of the two system categories are counted. Names are tested
                    // for 'Windows 8', '10', '11' and '7' in that order, and the first match gets
                    // the row's count from data[i][3]; a name matching none is not counted.
                    if (type.Equals("操作系统")||type.Equals("预装操作系统"))
                    {
                        if (data[i][0].IndexOf("Windows 8")>=0)
                            w8Num+= int.Parse(data[i][3]);
                        else if (data[i][0].IndexOf("Windows 10")>=0)
                            w10Num += int.Parse(data[i][3]);
                        else if (data[i][0].IndexOf("Windows 11") >= 0)
                            w11Num += int.Parse(data[i][3]);
                        else if (data[i][0].IndexOf("Windows 7") >= 0)
                            w7Num+= int.Parse(data[i][3]);
                    }
                }
                // Totals sit in alternating columns of row 2: 1, 3, 5 and 7.
                sheet.GetRow(2).GetCell(1).SetCellValue(w7Num);
                sheet.GetRow(2).GetCell(3).SetCellValue(w8Num);
                sheet.GetRow(2).GetCell(5).SetCellValue(w10Num);
                sheet.GetRow(2).GetCell(7).SetCellValue(w11Num);
            });
        }

        /// <summary>
        /// Keeps oldVersion when it has any non-blank text; otherwise returns the first
        /// space-separated word of software that contains '版', or an empty string. E.g. 'WPS Office
        /// 专业版' with an empty version yields '专业版'.
        /// </summary>
        public static string GetVersionFromSoftwareName(string software, string oldVersion="", string SoftwareKey="WPS ")
        {
            var result = "";
            if (!String.IsNullOrWhiteSpace(oldVersion))
                return oldVersion;

            var words = software.Split(' ');
            foreach (var word in words)
            {
                if (word.IndexOf("版") >= 0)
                {
                    result = word;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Fills sheet 2 from row 3 on with four bordered cells per item, copied straight from
        /// data[j][0..3]; there is no serial column, so each item needs four strings.
        /// </summary>
        public static void WriteAbsentList(string fileName, List<List<string>> data)
        {
            OpenWorkbookForWrite(fileName, 2, (sheet) => {
                var style = sheet.Workbook.CreateCellStyle();
                for (int i = 3, j = 0; j < data.Count; ++j, ++i)
                {
                    var row = sheet.CreateRow(i);
                    for (int k = 0; k < 4; ++k)
                    {
                        var cell = row.CreateCell(k);
                        cell.CellStyle = style;
                        cell.CellStyle.BorderBottom = BorderStyle.Thin;
                        cell.CellStyle.BorderLeft = BorderStyle.Thin;
                        cell.CellStyle.BorderRight = BorderStyle.Thin;
                        cell.CellStyle.BorderTop = BorderStyle.Thin;

                        cell.SetCellValue(data[j][k]);
                    }
                }
            });
        }

        /// <summary>
        /// Reads the whole workbook from fileName, lets callback edit sheet sheetIdx in memory,
        /// then writes the workbook back over the same file. The read stream is closed before the
        /// file is reopened for writing. Any exception, including one from callback, is shown in a
        /// message box and ends the method; if it happens before the write step, the file keeps its
        /// old content.
        /// </summary>
        private static void OpenWorkbookForWrite(string fileName, int sheetIdx, WriteWorkbookCallBack callback)
        {
            IWorkbook wk = null;

            try
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite))
                {
                    if (fileName.IndexOf(".xlsx") > 0)
                    {
                        wk = new XSSFWorkbook(fs);
                    }
                    else if (fileName.IndexOf(".xls") > 0)
                    {
                        wk = new HSSFWorkbook(fs);
                    }

                    var sheet = wk.GetSheetAt(sheetIdx);
                    callback(sheet);
                }

                // FileMode.Create empties the file first, so no bytes of a longer old file remain.
                using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    wk.Write(fs);
                }
                wk.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format("导出表格到{0}时遇到错误: {1}", fileName, e.Message));
            }
        }

        /// <summary>
        /// Estimates how many 16-unit-wide lines a cell's text needs. CJK characters in U+4E00 to
        /// U+9FA5 count 2 units and all others 1, each line split on CR LF or LF is rounded up, and
        /// an empty line counts as one. E.g. '一二三四五六七八九' is 18 units, so (18 + 15) / 16 = 2 lines.
        /// Null or empty input gives 1.
        /// </summary>
        private static int LineCount(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return 1;
            } else {
                int lineCount = 0;
                string[] lines = str.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                foreach (string line in lines)
                {
                    int len = 0;

                    foreach (char c in line) {
                        if (c >= 0x4E00 && c <= 0x9FA5) {
                            len += 2;
                        } else {
                            len += 1;
                        }
                    }
                    
                    if (line.Length == 0)
                    {
                        lineCount += 1;
                    } else {
                        // (len + 15) / 16 is integer ceiling division: 16 units gives 1 line, 17
                        // gives 2.
                        lineCount += (len + 15) / 16;
                    }                    
                }

                return Math.Max(1, lineCount);
            }
        }

        /// <summary>
        /// Creates or overwrites fileName with a new .xls workbook, whatever its extension, holding
        /// three sheets for detected, undetected and unexpected devices. Each sheet gets a header
        /// row, one row per item from row 1 on in collection order, and auto-sized columns for
        /// exactly its header columns. Exceptions are not caught here and reach the caller.
        /// </summary>
        public static void WriteCheckResult(string fileName, System.Collections.Generic.ICollection<DeviceInfo> detectedData, System.Collections.Generic.ICollection<DeviceInfo> undetectedData, System.Collections.Generic.ICollection<DeviceInfo> unexpectedData)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                IWorkbook wk = new HSSFWorkbook();

                var sheet1 = wk.CreateSheet("已检测终端");
                
                var row1 = sheet1.CreateRow(0);
                row1.CreateCell(0).SetCellValue("序号");
                row1.CreateCell(1).SetCellValue("部门");
                row1.CreateCell(2).SetCellValue("姓名");
                row1.CreateCell(3).SetCellValue("计算机Mac地址");
                row1.CreateCell(4).SetCellValue("连接地址");

                var rowIdx = 1;
                foreach (var info in detectedData)
                {
                    var row = sheet1.CreateRow(rowIdx++);
                    row.CreateCell(0).SetCellValue(info.Id);
                    row.CreateCell(1).SetCellValue(info.Department);
                    row.CreateCell(2).SetCellValue(info.Name);
                    row.CreateCell(3).SetCellValue(info.Mac);
                    row.CreateCell(4).SetCellValue(info.IP);
                }
                // 4 + 1 is this sheet's five header columns; the later loops use 3 + 1 and 2 + 1
                // the same way.
                for (int i = 0; i < 4 + 1; ++i)
                    sheet1.AutoSizeColumn(i);

                var sheet2 = wk.CreateSheet("未检测终端");
                var row2 = sheet2.CreateRow(0);
                row2.CreateCell(0).SetCellValue("序号");
                row2.CreateCell(1).SetCellValue("部门");
                row2.CreateCell(2).SetCellValue("姓名");
                row2.CreateCell(3).SetCellValue("计算机Mac地址");

                rowIdx = 1;
                foreach (var info in undetectedData)
                {
                    var row = sheet2.CreateRow(rowIdx++);
                    row.CreateCell(0).SetCellValue(info.Id);
                    row.CreateCell(1).SetCellValue(info.Department);
                    row.CreateCell(2).SetCellValue(info.Name);
                    row.CreateCell(3).SetCellValue(info.Mac);
                }
                for (int i = 0; i < 3 + 1; ++i)
                    sheet2.AutoSizeColumn(i);

                var sheet3 = wk.CreateSheet("清单外终端");
                var row3 = sheet3.CreateRow(0);
                row3.CreateCell(0).SetCellValue("序号");
                row3.CreateCell(1).SetCellValue("计算机Mac地址");
                row3.CreateCell(2).SetCellValue("连接地址");

                rowIdx = 1;
                foreach (var info in unexpectedData)
                {
                    var row = sheet3.CreateRow(rowIdx++);
                    row.CreateCell(0).SetCellValue(info.Id);
                    row.CreateCell(1).SetCellValue(info.Mac);
                    row.CreateCell(2).SetCellValue(info.IP);
                }
                for (int i = 0; i < 2 + 1; ++i)
                    sheet3.AutoSizeColumn(i);

                wk.Write(fs);
            }
        }
    }
}
