/*
 * Exercises DBHelper on a SQLite file under the per-test home. The tests cover creating both
 * tables, replacing the person list from sheet rows, and matching client reports to listed persons
 * by MAC, with anonymous persons added for unknown devices. They then read the data back through
 * each reader and check that a failed open or commit leaves the database openable. Helpers that
 * write are opened with true and, in these tests, helpers that only read are opened with false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SoftwareInspect.Utils;
using Xunit;

public class DatabaseTests : TempHome
{
    private string DbPath => Path.Combine(Dir, "Data", "SoftwareInspect.db");

    /// <summary>Rows as ExcelHelper.OpenFile reads checkTool.xls: a title row and a header row first.</summary>
    private static List<List<string>> PersonSheet(params string[][] rows)
    {
        // Index 0 is the title and index 1 the header, so data rows start at index 2.
        var sheet = new List<List<string>> { new List<string> { "计算机使用情况表" }, new List<string> { "部门", "姓名", "MAC地址", "备注" } };
        sheet.AddRange(rows.Select(r => r.ToList()));
        return sheet;
    }

    private static ClientInfo Report(string mac, string type = "office")
    {
        // Each report carries one software entry, and the type argument lets a later report for
        // the same MAC differ from an earlier one.
        return new ClientInfo { Mac = mac, Softwares = new[] { new SoftwareInfo { Name = "App", Version = "1.0", Id = "ID-1", Date = "2026-01-01", Type = type } } };
    }

    private List<PersonalInfo> ReadPersons()
    {
        var data = new ObservableCollection<PersonalInfo>();
        using (var db = new DBHelper(DbPath, false))
            db.readPersonData(ref data);
        return data.ToList();
    }

    [Fact]
    public void CreatesTheFileAndBothTables()
    {
        var tables = new List<string>();
        using (var db = new DBHelper(DbPath, true))
        {
            var dr = db.ExecuteReader("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;");
            while (dr.Read())
                tables.Add((string)dr["name"]);
        }

        Assert.True(File.Exists(DbPath));
        // The names are ordered by the query, so the comparison does not depend on creation order.
        Assert.Equal(new[] { "person", "software" }, tables);
    }

    [Fact]
    public void PersonListReplacesTheTableAndReadsBack()
    {
        // This first import's row must vanish once the second list replaces the table.
        using (var db = new DBHelper(DbPath, true))
            db.write2PersonTable(PersonSheet(new[] { "Old", "Gone", "AA-AA-AA-AA-AA-AA", "" }));

        // The blank row is skipped, but the two-cell row ends the import, so the row after it is
        // never stored.
        using (var db = new DBHelper(DbPath, true))
            db.write2PersonTable(PersonSheet(
                new[] { "IT", "Zhang", "aa-bb-cc-dd-ee-01", "note" },
                new[] { "", "", "", "" },
                new[] { "HR", "Li", "AA-BB-CC-DD-EE-02" },
                new[] { "short", "row" },
                new[] { "After", "Stop", "AA-BB-CC-DD-EE-03" }));

        var persons = ReadPersons();
        // Ids restart at 1, which shows the table was replaced rather than appended to.
        Assert.Equal(new long[] { 1, 2 }, persons.Select(p => p.Id));
        Assert.Equal(new[] { "Zhang", "Li" }, persons.Select(p => p.Name));
        // The lowercase MAC from the sheet is stored in upper case.
        Assert.Equal("AA-BB-CC-DD-EE-01", persons[0].Mac);
        Assert.Equal("note", persons[0].Comment);
        // A row with only three cells gets an empty comment.
        Assert.Equal("", persons[1].Comment);
    }

    [Fact]
    public void ReportsAreWrittenOncePerPersonAndReadBack()
    {
        using (var db = new DBHelper(DbPath, true))
        {
            db.write2PersonTable(PersonSheet(new[] { "IT", "Zhang", "AA-BB-CC-DD-EE-01", "" }));
            // An os entry whose id contains oem is read back with OEM before its version.
            var os = new ClientInfo { Mac = "aa-bb-cc-dd-ee-01", Softwares = new[] { new SoftwareInfo { Name = "Windows 10", Version = "10.0", Id = "X-oem-1", Date = "2026-01-01", Type = "os" } } };
            // Both reports are written: the lowercase MAC matches person 1, and the unknown MAC
            // becomes anonymous person 2.
            Assert.Equal(2, db.writeSoftwareInfo(new List<ClientInfo> { os, Report("11-22-33-44-55-66") }));
            // Person 1 has already reported, so this second report writes nothing and returns 0.
            Assert.Equal(0, db.writeSoftwareOneInfo(Report("AA-BB-CC-DD-EE-01")));
        }

        using (var db = new DBHelper(DbPath, false))
        {
            Dictionary<long, List<string>> persons;
            Dictionary<long, List<SoftwareInfo>> softwares;
            db.readCheckList(out persons, out softwares);
            // The anonymous entry has empty department, name and comment, and its MAC appears at
            // index 2 and again at index 4.
            Assert.Equal(new[] { "", "", "11-22-33-44-55-66", "", "11-22-33-44-55-66" }, persons[2]);
            Assert.Equal("OEM 10.0", softwares[1].Single().Version);
            Assert.Equal("office", softwares[2].Single().Type);

            Dictionary<long, List<SoftwareInfo>> grouped;
            Assert.True(db.readSoftwares(out grouped));
            Assert.Equal(new long[] { 1, 2 }, grouped.Keys.OrderBy(k => k));

            List<PersonalInfo> list;
            List<SoftwareInfo> flat;
            db.readPersonsAndSoftwares(out list, out flat);
            Assert.Equal(new long[] { 1, 2 }, flat.Select(s => s.PersonId).OrderBy(k => k));

            Assert.Equal("AA-BB-CC-DD-EE-01", db.getMacByPersonId(1));
            Assert.True(db.hasExistDB("AA-BB-CC-DD-EE-01"));
            Assert.False(db.hasExistDB("AA-BB-CC-DD-EE-77"));
        }

        // The anonymous device is not a listed person.
        Assert.Single(ReadPersons());
    }

    [Fact]
    public void RealMacSkipsVirtualAdaptersButKeepsVmwareReportsWhole()
    {
        // A 08-00-27 address next to another is passed over for the other one, is kept when it
        // stands alone, and a report holding a 00-0c-29 address comes back unchanged.
        Assert.Equal("AA-BB-CC-DD-EE-05", DBHelper.GetRealMac("08-00-27-11-11-11;AA-BB-CC-DD-EE-05"));
        Assert.Equal("08-00-27-11-11-11", DBHelper.GetRealMac("08-00-27-11-11-11"));
        Assert.Equal("00-0c-29-aa-aa-aa;AA-BB-CC-DD-EE-01", DBHelper.GetRealMac("00-0c-29-aa-aa-aa;AA-BB-CC-DD-EE-01"));
    }

    [Fact]
    public void VmwareReportMatchesListedPersonsButNotOtherAnonymousDevices()
    {
        Dictionary<long, List<string>> persons;
        Dictionary<long, List<SoftwareInfo>> softwares;
        using (var db = new DBHelper(DbPath, true))
        {
            db.write2PersonTable(PersonSheet(new[] { "IT", "Zhang", "AA-BB-CC-DD-EE-01", "" }));
            db.writeSoftwareOneInfo(Report("AA-BB-CC-DD-EE-09"));                       // anonymous person 2
            db.writeSoftwareOneInfo(Report("00-0C-29-AA-AA-AA;AA-BB-CC-DD-EE-01"));     // Zhang, person 1
            db.writeSoftwareOneInfo(Report("00-0C-29-BB-BB-BB;AA-BB-CC-DD-EE-09"));     // not merged into 2: person 3
            db.writeSoftwareOneInfo(Report("08-00-27-11-11-11;AA-BB-CC-DD-EE-09"));     // no VMware address: person 2 again
            db.readCheckList(out persons, out softwares);
        }

        // Three persons result: the 00-0C-29 report joins person 1 through its listed MAC but
        // never joins an anonymous device, so it creates person 3.
        Assert.Equal(new long[] { 1, 2, 3 }, persons.Keys.OrderBy(k => k));
        Assert.Equal(new long[] { 1, 2, 3 }, softwares.Keys.OrderBy(k => k));
        // Index 4 holds the whole reported string, not just the matched address.
        Assert.Equal("00-0C-29-AA-AA-AA;AA-BB-CC-DD-EE-01", persons[1][4]);
        Assert.Equal("00-0C-29-BB-BB-BB;AA-BB-CC-DD-EE-09", persons[3][2]);
    }

    [Fact]
    public void AReimportedPersonListDoesNotHandOldSoftwareToAnotherDevice()
    {
        using (var db = new DBHelper(DbPath, true))
        {
            db.write2PersonTable(PersonSheet(new[] { "IT", "Zhang", "AA-BB-CC-DD-EE-01", "" }));
            db.writeSoftwareOneInfo(Report("AA-BB-CC-DD-EE-09"));     // anonymous person 2
            db.writeSoftwareOneInfo(Report("AA-BB-CC-DD-EE-0A"));     // anonymous person 3
        }

        using (var db = new DBHelper(DbPath, true))
        {
            // Reimporting replaces the person table, so anonymous persons 2 and 3 are gone.
            db.write2PersonTable(PersonSheet(new[] { "IT", "Zhang", "AA-BB-CC-DD-EE-01", "" }));
            // The device must count as one new report rather than being matched to rows left over
            // from before the reimport.
            Assert.Equal(1, db.writeSoftwareOneInfo(Report("AA-BB-CC-DD-EE-0A", "av")));
        }
    }

    /// <summary>Opens a helper on another thread, as the result writer does, and tells whether it got the lock in time.</summary>
    private bool OtherThreadCanOpen()
    {
        // Returns false if the open is still blocked after 10 seconds, which would mean a lock was
        // left held.
        return Task.Run(() => { using (new DBHelper(DbPath, true)) { } }).Wait(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void AFailedOpenOrCommitLeavesTheDatabaseUsable()
    {
        var broken = Path.Combine(Dir, "broken.db");
        // 4096 bytes of text are not a SQLite database, so the constructor throws.
        File.WriteAllText(broken, new string('x', 4096));
        Assert.ThrowsAny<Exception>(() => new DBHelper(broken, true));
        // The failed constructor must not leave its lock behind.
        Assert.True(OtherThreadCanOpen());

        // Another program keeps reading, so the commit finds the file busy.
        var db = new DBHelper(DbPath, true);
        db.write2PersonTable(PersonSheet(new[] { "IT", "Zhang", "AA-BB-CC-DD-EE-01", "" }));
        using (var reader = new SQLiteConnection("Data Source=" + DbPath))
        {
            reader.Open();
            // BEGIN followed by an open reader holds a read transaction until the reader is
            // closed.
            var select = new SQLiteCommand("BEGIN; SELECT * FROM software;", reader).ExecuteReader();
            // Dispose commits the pending import and fails while the read is open; db is kept out
            // of a using block because this throw is expected.
            Assert.ThrowsAny<Exception>(() => db.Dispose());
            select.Close();
        }
        // After the failed commit, another thread must still be able to open the database.
        Assert.True(OtherThreadCanOpen());
    }
}
