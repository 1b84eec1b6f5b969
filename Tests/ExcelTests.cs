/*
 * Drives ExcelHelper through Mono's Windows Forms dialogs and reads the resulting workbooks with
 * NPOI. One test builds a person list from the shipped template, imports it through the open-file
 * dialog and stores it with DBHelper. Another checks that a list with a bad MAC is refused. A
 * third fills the shipped result template and reads its three sheets back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using SoftwareInspect.Utils;
using Xunit;

public class ExcelTests : TempHome
{
    /// <summary>
    /// Runs the action while a timer answers Mono's modal dialogs: a file dialog gets the path
    /// typed into its file-name box, and every dialog is confirmed with its default button.
    /// Mono's file dialog opens on the desktop folder and refuses to confirm if it is missing, so
    /// the desktop is pointed at the temporary folder, which every machine has.
    /// </summary>
    private static void AnsweringDialogs(string path, Action action)
    {
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.GetTempPath());
        // A Windows Forms timer ticks on the UI thread, so it keeps firing while a modal dialog
        // runs its own message loop.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // A copy of the open forms is iterated, since confirming a dialog may close it while
            // the loop runs.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                // An editable combo box is taken to be the file-name box; drop-down-only boxes are
                // left alone.
                var name = form.Controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle != ComboBoxStyle.DropDownList);
                if (name != null)
                    name.Text = path;
                ((Button)form.AcceptButton).PerformClick();
            }
        };
        timer.Start();
        // The timer is disposed even if the action throws, so it cannot answer dialogs in later
        // tests.
        try { action(); }
        finally { timer.Dispose(); }
    }

    /// <summary>A copy of the shipped person-list template with the given rows from the third row on.</summary>
    private string PersonList(params string[][] rows)
    {
        var path = Path.Combine(Dir, "list.xls");
        IWorkbook wk;
        using (var fs = File.OpenRead(Path.Combine("ExcelTemplate", "checkTool.xls")))
            wk = new HSSFWorkbook(fs);
        var sheet = wk.GetSheetAt(0);
        for (int i = 0; i < rows.Length; i++)
        {
            // Row index 2 is the third row, after the template's title and header rows.
            var row = sheet.CreateRow(2 + i);
            for (int c = 0; c < rows[i].Length; c++)
                row.CreateCell(c).SetCellValue(rows[i][c]);
        }
        using (var fs = File.Create(path))
            wk.Write(fs);
        return path;
    }

    [Fact]
    public void UploadedPersonListReachesTheDatabase()
    {
        // The first MAC uses colons and lowercase letters, and the second is padded with spaces.
        var path = PersonList(new[] { "IT", "Zhang", "aa:bb:cc:dd:ee:01", "note" }, new[] { "HR", "Li", " AA-BB-CC-DD-EE-02 " });
        List<List<string>> rows = null;
        AnsweringDialogs(path, () => ExcelHelper.OpenFile(data => rows = data));

        // Index 2 is the first data row; the colons become dashes and the letters are upper-cased.
        Assert.Equal(new[] { "IT", "Zhang", "AA-BB-CC-DD-EE-01", "note" }, rows[2]);
        // The surrounding spaces are trimmed.
        Assert.Equal("AA-BB-CC-DD-EE-02", rows[3][2]);

        var persons = new ObservableCollection<PersonalInfo>();
        using (var db = new DBHelper(CfgHelper.DbPath(), true))
        {
            db.write2PersonTable(rows);
            db.readPersonData(ref persons);
        }
        Assert.Equal(new[] { "Zhang", "Li" }, persons.Select(p => p.Name));
    }

    [Fact]
    public void AnInvalidMacAbandonsTheImport()
    {
        var path = PersonList(new[] { "IT", "Zhang", "AA-BB-CC-DD-EE-01" }, new[] { "HR", "Li", "12-34" });
        var called = false;
        // The second row's MAC has only two groups, so the whole file is refused and the callback
        // never runs, not even for the valid first row.
        AnsweringDialogs(path, () => ExcelHelper.OpenFile(data => called = true));
        Assert.False(called);
    }

    [Fact]
    public void ExportFillsTheShippedTemplate()
    {
        CfgHelper.getConfig().CompanyName = "ACME";
        CfgHelper.getConfig().CheckDate = "2026-01-01";
        var path = Path.Combine(Dir, "result.xls");
        File.Copy(Path.Combine("ExcelTemplate", "ComputerChecks.xls"), path);
        // A longer file than the workbook that is written back: no byte of it may stay behind.
        using (var fs = File.OpenWrite(path))
            fs.SetLength(fs.Length + 65536);
        // The client count is read back at row 2, column 3 of the first sheet.
        ExcelHelper.savedDBClientInfoCount = 4;
        ExcelHelper.InspectedClientPercent = 0.8;

        // The input has no serial-number column: the sheet puts 1 in column 0, which moves the
        // name to column 2 and the note from index 8 to column 9.
        ExcelHelper.WriteCheckList(path, new List<List<string>> { new List<string> { "IT", "Zhang", "Windows 10。", "", "WPS。", "", "", "", "note" } });
        ExcelHelper.WriteInstallList(path, new List<List<string>>
        {
            new List<string> { "Windows 10 专业版", "10.0", "操作系统", "3", "1", "0" },
            new List<string> { "Windows 7 旗舰版", "6.1", "预装操作系统", "2", "0", "0" },
            new List<string> { "WPS Office 2019 专业版", "", "办公软件", "2", "2", "1" },
        });
        ExcelHelper.WriteAbsentList(path, new List<List<string>> { new List<string> { "HR", "Li", "AA-BB-CC-DD-EE-02", "", "AA-BB-CC-DD-EE-02" } });

        IWorkbook wk;
        using (var fs = File.OpenRead(path))
            wk = new HSSFWorkbook(fs);
        var check = wk.GetSheetAt(0);
        Assert.Equal("ACME", check.GetRow(1).GetCell(2).StringCellValue);
        Assert.Equal(4, check.GetRow(2).GetCell(3).NumericCellValue);
        Assert.Equal(1, check.GetRow(5).GetCell(0).NumericCellValue);
        Assert.Equal("Zhang", check.GetRow(5).GetCell(2).StringCellValue);
        Assert.Equal("note", check.GetRow(5).GetCell(9).StringCellValue);

        var install = wk.GetSheetAt(1);
        // The column 6 header carries the check date set above, in its display form.
        Assert.Equal("2026年1月1日后更新数量", install.GetRow(3).GetCell(6).StringCellValue);
        Assert.Equal(2, install.GetRow(2).GetCell(1).NumericCellValue);   // Windows 7
        Assert.Equal(3, install.GetRow(2).GetCell(5).NumericCellValue);   // Windows 10
        // The third product lands on row 6, with its edition split into column 2 and its last
        // input value, 1, in column 6.
        Assert.Equal("专业版", install.GetRow(6).GetCell(2).StringCellValue);
        Assert.Equal(1, install.GetRow(6).GetCell(6).NumericCellValue);

        // The absent list goes to the third sheet, with its first entry on row 3.
        Assert.Equal("Li", wk.GetSheetAt(2).GetRow(3).GetCell(1).StringCellValue);
        // Any byte of the padding left behind would keep the file at 65536 bytes or more.
        Assert.True(new FileInfo(path).Length < 65536);
    }
}
