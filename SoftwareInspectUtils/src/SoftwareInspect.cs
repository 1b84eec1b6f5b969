/*
 * Keeps a person-and-device list and each machine's software records in an SQLite file, and drives
 * InstallUtil and cmd.exe to register and start a Windows service. DBHelper takes a static lock
 * and opens one transaction in its constructor. Every read and write made through that instance
 * shares the transaction until Dispose either commits it (write mode) or rolls it back (read
 * mode). A client report (ClientInfo) has its semicolon-joined MAC string reduced by GetRealMac
 * and matched to a person row by getPersonId. When nothing matches, it gets a new anonymous person
 * row, and its software rows are inserted only if that person has none yet. The JSON-annotated
 * classes carry the same person and software fields to and from callers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace SoftwareInspect.Utils
{
    /// <summary>
    /// Software record for one machine; the fields map to the software table's columns, with Name
    /// stored as "software", and PersonId is filled only when rows are read back by
    /// readPersonsAndSoftwares.
    /// </summary>
    public class SoftwareInfo
    {
        [JsonProperty("person_id")]
        public long PersonId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// One client's report: Mac may hold several addresses joined by ';', and writeSoftwareOneInfo
    /// upper-cases it in place on this object before matching.
    /// </summary>
    public class ClientInfo
    {
        public string Mac { get; set; }
        public SoftwareInfo[] Softwares { get; set; }
    }

    public class PersonalInfo
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("department")]
        public string Department { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Matching key: getMatchedPersonId looks up rows whose mac equals either a single reported
        /// address or the whole reported string.
        /// </summary>
        [JsonProperty("mac")]
        public string Mac { get; set; }

        //匹配的时候拿到的实际mac字样
        [JsonProperty("realmac")]
        public string RealMac { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }
    }

    /// <summary>
    /// Person record plus an IP address; both copying constructors copy each of the six
    /// PersonalInfo properties, and only the two-argument one sets IP.
    /// </summary>
    public class DeviceInfo : PersonalInfo
    {
        [JsonProperty("ip")]
        public string IP { get; set; }

        public DeviceInfo()
        {

        }

        public DeviceInfo(PersonalInfo person)
        {
            Id = person.Id;
            Department = person.Department;
            Name = person.Name;
            Mac = person.Mac;
            RealMac = person.RealMac;
            Comment = person.Comment;
        }

        public DeviceInfo(PersonalInfo person, string ip)
        {
            Id = person.Id;
            Department = person.Department;
            Name = person.Name;
            Mac = person.Mac;
            RealMac = person.RealMac;
            Comment = person.Comment;
            IP = ip;
        }
    }



    public class Computer
    {
        [JsonProperty("personal_info")]
        public PersonalInfo PersonalInfo { get; set; }

        [JsonProperty("softwareinfo_list")]
        public List<SoftwareInfo> SoftwareInfoList { get; set; }
    }

    /// <summary>
    /// Bundles a code and task id with flat person and software lists of the shape
    /// readPersonsAndSoftwares produces.
    /// </summary>
    public class InspectResult
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("taskId")]
        public String TaskId {  get; set; }

        [JsonProperty("persons")]  
        public List<PersonalInfo> persons { get; set; }

        [JsonProperty("softwares")]
        public List<SoftwareInfo> SoftwareInfoList { get; set; }

        public InspectResult()
        {
            
        }
    }

    public class Install
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }
        [JsonProperty("install_before_10days")]
        public uint InstallBefore10Days { get; set; }
        [JsonProperty("install_since_last_check")]
        public uint InstallSinceLastCheck { get; set; }
    }

    public class CmdHelper
    {
        /// <summary>
        /// Built from the first three characters of the system directory, e.g. "C:\" from
        /// "C:\Windows\system32", so InstallUtil is looked for on that drive under a fixed
        /// framework folder.
        /// </summary>
        private static string _dotNetPath = System.Environment.SystemDirectory.Substring(0, 3) + "WINDOWS\\Microsoft.NET\\Framework\\v4.0.30319\\InstallUtil.exe";
        /// <summary>
        /// Removes any earlier registration first, then runs InstallUtil through Cmd, then waits
        /// and starts the service named after the file name without extension, e.g.
        /// "D:\svc\Agent.exe" gives service "Agent". An error of the install step is ignored, but
        /// one of the start step, such as an unknown service or missing rights, is thrown to the
        /// caller.
        /// </summary>
        public static void InstallService(string servicePath)
        {
            string installContent = string.Format("{0}  \"{1}\"", _dotNetPath, servicePath);
            UninstallService(servicePath);

            try
            {
                // When InstallUtil is not at that path, nothing is run, but the start attempt
                // below still happens.
                if(File.Exists(_dotNetPath))
                {
                    string[] cmd = { installContent };
                    CmdHelper.Cmd(cmd);
                }

            }
            catch
            {
            }


            // A one-second pause separates installation from the start attempt; if no service
            // with that name exists, reading Status throws to the caller.
            Thread.Sleep(1000);
            using (ServiceController service = new ServiceController(Path.GetFileNameWithoutExtension(servicePath)))
            {
                // Starts only from Stopped or StopPending; a service that is Running or
                // StartPending is left as it is.
                if (service != null && (service.Status.Equals(ServiceControllerStatus.Stopped) ||
                              service.Status.Equals(ServiceControllerStatus.StopPending)))
                {
                    service.Start();
                }
                service.Refresh();
            }

        }

        /// <summary>
        /// Runs InstallUtil with -U on the same path, then always sleeps half a second, including
        /// when InstallUtil is missing or the command throws.
        /// </summary>
        public static void UninstallService(string servicePath)
        {
             string uninstallContent = string.Format("{0} -U \"{1}\"", _dotNetPath, servicePath);

            try
            {
                if(File.Exists(_dotNetPath))
                {
                    string[] cmd = { uninstallContent };
                    CmdHelper.Cmd(cmd);
                }
            }
            catch
            {
            }
            Thread.Sleep(500);
        }


        /// <summary>
        /// Writes each string as one line to a hidden cmd.exe, then "exit", and returns everything
        /// the shell wrote to standard output by the time it ended.
        /// </summary>
        public static string Cmd(string[] cmd)
        {
            Process myprocess = new Process();
            myprocess.StartInfo.FileName = @"cmd.exe";
            myprocess.StartInfo.UseShellExecute = false;
            myprocess.StartInfo.RedirectStandardInput = true;
            myprocess.StartInfo.RedirectStandardOutput = true;
            myprocess.StartInfo.RedirectStandardError = true;//错误信息重定向
            myprocess.StartInfo.CreateNoWindow = true;
            myprocess.Start();
            // Standard error is drained in the background, so a shell writing much to it does not
            // block.
            myprocess.BeginErrorReadLine();

            myprocess.StandardInput.AutoFlush = true;
            for (int i = 0; i < cmd.Length; i++)
            {
                myprocess.StandardInput.WriteLine(cmd[i]);
            }
            // Without the trailing exit the shell keeps waiting on its input, and ReadToEnd below
            // would not return.
            myprocess.StandardInput.WriteLine("exit");
            // Output is read to the end before WaitForExit, so the stdout pipe is drained while
            // the child is still running.
            string str = myprocess.StandardOutput.ReadToEnd();
            myprocess.WaitForExit();
            myprocess.Close();

            return str;
        }

        /// <summary>
        /// Returns true when at least one process with that name was found, not whether it ended.
        /// Each process gets a close-window request first and is killed only when that request
        /// could not be sent, as CloseMainWindow returns false for a process without a main window.
        /// </summary>
        public static bool CloseProcess(string ProcName)
        {
            bool ret = false;
            Process[] processes = System.Diagnostics.Process.GetProcessesByName(ProcName);

            if (processes != null && processes.Length != 0)
            {
                ret = true;
                foreach (Process process in processes)
                {
                    if (!process.CloseMainWindow())
                        process.Kill();
                }
            }

            return ret;
        }

        public static void StartProcess(string ProcPath)
        {
            System.Diagnostics.Process.Start(ProcPath);
           
        }
    }

    /// <summary>
    /// Meant to be used as one scoped unit, e.g. in a using block: the constructor takes dbLock and
    /// opens a transaction, and only Dispose releases both. Instances on different threads
    /// therefore run one at a time, while a second instance on the same thread re-enters the lock.
    /// </summary>
    public class DBHelper : IDisposable
    {
        private string _dbPath = null;
        private SQLiteConnection _dbConnection = null;
        private SQLiteTransaction _tran = null;
        /// <summary>
        /// Decides both whether a missing file is created with its tables and whether Dispose
        /// commits or rolls back.
        /// </summary>
        private bool _forWrite = true;
        /// <summary>
        /// Static, so it is shared by every DBHelper in the process whatever database path each one
        /// uses.
        /// </summary>
        private static object dbLock = new object();

        /// <summary>
        /// Entries tested by IsRealMac with a case-sensitive prefix match; a short entry rejects
        /// every address that begins with it.
        /// </summary>
        private static List<string> virtualMacList = new List<string>()
        {
            "00-05-69","00-0C-29","00-50-56","00-1C-14","00-1C-42","00-03-FF","00-0F-4B","00-16-3E","08-00-27",
            "00-FF","00-A0-D5","00-09-0F","00-1E-10-1F-00-01","00-00-00-00-00-30","00-0F-B0-3A-B4-80","00-10-74-A1-DA-1B",
            "00-21-9B-2A-0A-9C","00-00-00-00-00-30","00-26-37-BD-39-42","00-11-22-33-44-55","65-90-07-42-F1",
            "00-A0-C6-00-00-00","20-41-53-59-4E-FF","00-22-2C-FF-FF-FF","54-55-43-44-52-09","54-EF-14-71-E4-0E",
            "54-BA-C6-FF-74-10","44-45-53-54-42-00","00-30-70-00-00-01","00-02-03-04-05-06","44-45-53-54-4F-53",

            "00-15-86-3D-0A-57","00-1F-81-00-08-30",	"00-1B-10-00-2A-EC","00-15-83-15-A3-10","00-15-83-07-C6-5A",
            "00-15-83-0B-13-C0","00-1F-81-00-02-00","00-1F-81-00-02-DD","00-53-45-00-00-00","80-00-60-0F-E8-00",
            "58-2C-80-13-92-63","00-05-9A-3C-7A-00","00-05-9A-3C-78-00","00-A0-C6-00-00-00","00-04-0E-FF-FF-FF",
            "00-00-00-00-00-01","00-11-F5-0D-8A-E8","00-20-07-01-16-06","0D-0B-00-00-E0-00",
           "90-4C-E5-0B-C8-8E","00-1C-23-38-49-A4","00-12-3F-82-7C-32","00-11-11-32-C3-77","00-24-D6-AE-3E-39",
        };

        //VMware虚拟机MAC前缀(大小写不敏感)
        private static readonly string[] vmwareMacPrefixes = new[] { "00-05-69", "00-0C-29", "00-50-56", "00-1C-14" };

        /// <summary>
        /// In write mode a missing file is created, along with its directory and both tables, on a
        /// connection that is closed again before the common open below. Otherwise the file is
        /// opened as it is, so in read mode a missing file is not prepared here.
        /// </summary>
        public DBHelper(string dbPath, bool bForWrite)
        {
            _dbPath = dbPath;
            _forWrite = bForWrite;

            if (_forWrite && !File.Exists(_dbPath))
            {
                string path = Path.GetDirectoryName(Path.GetFullPath(_dbPath));
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                SQLiteConnection.CreateFile(_dbPath);
                _dbConnection = new SQLiteConnection(buildConnectionString(_dbPath));
                _dbConnection.Open();

                // personid has no key or uniqueness constraint; its values come from
                // write2PersonTable's counter and from getPersonId's row-count rule.
                string sqlCreate = formatCreateTableIfNotExists("person",
                    "personid INTEGER",
                    "department NCHAR(64) NULL DEFAULT NULL",
                    "name NCHAR(64) NULL DEFAULT NULL",
                    "mac VARCHAR(64) NOT NULL",
                    "realmac VARCHAR(512) NOT NULL",
                    "comment NCHAR(512) NULL DEFAULT NULL");
                ExecuteNonQuery(sqlCreate);

                sqlCreate = formatCreateTableIfNotExists("software",
                    "personid INTEGER",
                    "software NCHAR(64) NOT NULL",
                    "version NCHAR(32) NOT NULL",
                    "id CHAR(64) NOT NULL",
                    "date NCHAR(32) NOT NULL",
                    "type CHAR(8) NOT NULL");
                ExecuteNonQuery(sqlCreate);
                // Closed so that the shared path below reopens the same connection object and
                // begins the instance's transaction on it.
                _dbConnection.Close();
            }
            else
            {
                _dbConnection = new SQLiteConnection(buildConnectionString(_dbPath), true);
            }

            // The lock is taken before the open, so the connection and its transaction are used
            // only while this instance holds dbLock. If opening fails, no instance exists to be
            // disposed, so the lock is released here.
            Monitor.Enter(dbLock);
            try
            {
                _dbConnection.Open();
                _tran = _dbConnection.BeginTransaction();
            }
            catch
            {
                _dbConnection.Close();
                Monitor.Exit(dbLock);
                throw;
            }
        }

        /// <summary>
        /// Write-mode helpers commit everything done since construction; read-mode helpers roll
        /// back, so writes made through a read-mode helper, including realmac updates from
        /// matching, are discarded.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_forWrite)
                {
                    _tran.Commit();
                }
                else
                {
                    _tran.Rollback();
                }
            }
            finally
            {
                // Also when the commit or rollback throws, so later helpers do not wait forever.
                _dbConnection.Close();
                Monitor.Exit(dbLock);
            }
        }


        /// <summary>
        /// Runs the SQL text inside this helper's transaction on its single connection.
        /// </summary>
        public SQLiteDataReader ExecuteReader(string sql)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, _dbConnection, _tran);
            SQLiteDataReader reader = cmd.ExecuteReader();
            return reader;
        }

        /// <summary>
        /// Attaches this helper's transaction to a command the caller built, as getMatchedPersonId
        /// does for its parameterised query.
        /// </summary>
        public SQLiteDataReader ExecuteReader(SQLiteCommand cmd)
        {
            cmd.Transaction = _tran;
            SQLiteDataReader reader = cmd.ExecuteReader();
            return reader;
        }

        public void ExecuteNonQuery(string sql)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, _dbConnection, _tran);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Replaces the whole person table with spreadsheet rows. Kept rows get ids counting up
        /// from 1 in order, department, name and MAC from cells 0 to 2, and an optional comment
        /// from cell 3. Both mac and realmac receive the upper-cased MAC.
        /// </summary>
        public void write2PersonTable(List<List<string>> xlsData)
        {
            //先删除表里面的数据
            SQLiteCommand cmd = null;

            // The delete runs in the helper's transaction, so it only lasts if the helper was
            // opened for write and Dispose commits.
            cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            cmd.CommandText = "DELETE FROM person;";
            cmd.ExecuteNonQuery();

            //第一行是标题,第二行忽略
            Int64 lastID = 1;
            for (int i = 2; i < xlsData.Count; i++)
            {
                List<string> list = xlsData[i];
                // A row with fewer than three cells ends the import at that point and keeps the
                // rows inserted so far. A row whose cells are all empty strings is skipped without
                // using an id, so rows 2, 3 (blank) and 4 become ids 1 and 2.
                if (list.Count < 3)
                    return;

                //空行跳过
                if (list.Sum(o => o.Count()) == 0)
                    continue;

                cmd = new SQLiteCommand(_dbConnection);
                cmd.Transaction = _tran;
                cmd.CommandText = "INSERT INTO person VALUES(@personid, @department, @name, @mac, @realmac, @comment);";
                cmd.Parameters.AddRange(new SQLiteParameter[]
                {
                    new SQLiteParameter("@personid", lastID++),
                    new SQLiteParameter("@department", list[0]),
                    new SQLiteParameter("@name", list[1]),
                    new SQLiteParameter("@mac", list[2].ToUpper()),
                    new SQLiteParameter("@realmac", list[2].ToUpper()),
                    new SQLiteParameter("@comment", list.Count > 3 ? list[3] : "") 
                });
                cmd.ExecuteNonQuery();
            }
        }

        //清空软件信息表
        public void clearSoftwareInfo()
        {
            SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            // Like the person delete, this only lasts when Dispose commits.
            cmd.CommandText = "DELETE FROM software;";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns how many clients had software written; a client whose person already has
        /// software rows adds 0. For example, three reports, one of them a known machine with
        /// stored software, return 2.
        /// </summary>
        public int writeSoftwareInfo(List<ClientInfo> lstClientInfo)
        {
            int count = 0;
            foreach (ClientInfo ci in lstClientInfo)
            {
                count += writeSoftwareOneInfo(ci);
            }
            return count;
        }

        /// <summary>
        /// Resolves the report to a person id and creates an anonymous person row, with empty
        /// department, name and comment, when none matches. It then inserts the software list only
        /// if that person has no software rows yet, returning 1 when it wrote and 0 when it
        /// skipped.
        /// </summary>
        public int writeSoftwareOneInfo(ClientInfo ci)
        {
            Int64 id = 0;

            //处理一下大小写问题
             ci.Mac = ci.Mac.ToUpper();

            // macStr becomes the mac key of a new row, while the full upper-cased report string
            // goes to realmac.
            string macStr = GetRealMac(ci.Mac);
            // On a miss, id comes back as the person row count plus one; with 40 rows the new
            // anonymous person gets id 41.
            if(!getPersonId(macStr, out id))
            {
                SQLiteCommand _cmd = new SQLiteCommand(_dbConnection);
                _cmd.Transaction = _tran;
                _cmd.CommandText = "INSERT INTO person VALUES(@personid, @department, @name, @mac, @realmac, @comment);";
                _cmd.Parameters.AddRange(new SQLiteParameter[]
                {
                    new SQLiteParameter("@personid", id),
                    new SQLiteParameter("@department", ""),
                    new SQLiteParameter("@name", ""),
                    new SQLiteParameter("@mac", macStr),
                    new SQLiteParameter("@realmac", ci.Mac),
                    new SQLiteParameter("@comment","") 
                });
                _cmd.ExecuteNonQuery();
            }

            // Checked after the insert, so a newly created person, having no software rows, always
            // gets its list written.
            if (existedData(id))
                return 0;

            foreach (SoftwareInfo info in ci.Softwares)
            {
                SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
                cmd.Transaction = _tran;
                cmd.CommandText = "INSERT INTO software VALUES(@personid, @software, @version, @id, @date, @type)";
                string version = info.Version == null ? "" : info.Version;
                // For entries of type "os" whose Id contains OEM in any case, the version is
                // prefixed with "OEM ". For example, Id "ABC-oem-1" with version "10.0" stores
                // "OEM 10.0".
                if ((info.Id ?? "").ToUpper().IndexOf("OEM") != -1 &&
                    info.Type == "os")
                    version = "OEM " + info.Version;

                cmd.Parameters.AddRange(new SQLiteParameter[]
                {
                    new SQLiteParameter("@personid", id),
                    new SQLiteParameter("@software",  info.Name==null ? "":info.Name),
                    new SQLiteParameter("@version", version),                
                    new SQLiteParameter("@id", info.Id == null ? "" : info.Id),
                    new SQLiteParameter("@date", info.Date == null ? "" : info.Date),
                    new SQLiteParameter("@type", info.Type == null ? "" : info.Type)
                });
                cmd.ExecuteNonQuery();
            }

            return 1;
        }

        /// <summary>
        /// Picks the matching key from a ';'-joined list. With several addresses of which any
        /// starts with a vmwareMacPrefixes entry, the whole string is returned. Otherwise it
        /// returns the first address IsRealMac accepts, or the input unchanged if none is accepted.
        /// For example, "A;B" with A rejected and B accepted gives "B".
        /// </summary>
        public static string GetRealMac(string InputMac)
        {
            var macArray = InputMac.Split(";".ToCharArray());
            if (macArray.Length > 1 && ContainsVmwareMac(macArray))
            {
                LogHelper.WriteLog($"VMware多MAC客户端保留完整MAC串: {InputMac}");
                return InputMac;
            }

            foreach (var mac in macArray)
            {
                if (IsRealMac(mac))
                    return mac;
            }
            return InputMac;
        }

        private static bool ContainsVmwareMac(IEnumerable<string> macArray)
        {
            foreach (var mac in macArray)
            {
                if (IsVmwareMac(mac))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Ordinal, case-insensitive prefix test, unlike the comparison IsRealMac uses.
        /// </summary>
        private static bool IsVmwareMac(string mac)
        {
            foreach (var prefix in vmwareMacPrefixes)
            {
                if (mac.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false as soon as the address starts with any virtualMacList entry. The default
        /// StartsWith used here is case-sensitive, so an upper-case entry does not match a
        /// lower-case address.
        /// </summary>
        public static bool IsRealMac(string mac)
        {
            foreach (var item in virtualMacList)
            {
                if (mac.StartsWith(item))
                    return false;
            }
            return true;
        }

        //根据mac地址判断该设备是否已经存在于信息数据库中
        public bool hasExistDB(string strMac)
        {
            // True only when the address resolves to a person who already has software rows. The
            // string is not upper-cased here as writeSoftwareOneInfo does, so the mac lookup uses
            // it as passed, and a match may still rewrite realmac inside this transaction.
            Int64 id = 0;
            string macStr = GetRealMac(strMac);
            if (getPersonId(macStr, out id) &&
                existedData(id))
                return true;
            return false;
        }

        public void readPersonData(ref ObservableCollection<PersonalInfo> data)
        {
            // A null collection is left untouched; otherwise it is cleared and refilled, with
            // RealMac left unset on each entry.
            if (data == null)
                return;

            data.Clear();

            string sql = "SELECT * FROM person;";

            SQLiteDataReader dr = ExecuteReader(sql);
            while (dr.Read())
            {
                Int64 id = 0;
                if (!string.IsNullOrWhiteSpace(dr["personid"].ToString()))
                {
                    id = (Int64)(dr["personid"]);
                }
                // Rows with a blank or zero personid are left out, as are rows with both
                // department and name blank, which excludes the anonymous rows
                // writeSoftwareOneInfo creates.
                if (id == 0)
                    continue;

                string department = (string)dr["department"];
                string name = (string)dr["name"];

                if (string.IsNullOrWhiteSpace(department) && string.IsNullOrWhiteSpace(name))
                    continue;

                data.Add(new PersonalInfo()
                {
                    Id = id,
                    Department = department,
                    Name = name,
                    Mac = (string)dr["mac"],
                    Comment = (string)dr["comment"]
                });
            }
        }

        //读取整个待匹配数据
        public void readCheckList(out Dictionary<Int64, List<string>> dictPerson,
            out Dictionary<Int64, List<SoftwareInfo>> dictSoftware)
        {
            // Builds id-keyed lookups: each person id maps to [department, name, mac, comment,
            // realmac] in that order, and each id maps to all of its software rows. Rows with a
            // blank personid are keyed under 0.
            dictPerson = new Dictionary<Int64, List<string>>();
            dictSoftware = new Dictionary<long, List<SoftwareInfo>>();

            string sql = "SELECT * FROM person;";
            SQLiteDataReader dr = ExecuteReader(sql);
            while (dr.Read())
            {
                Int64 id = 0;
                if (!string.IsNullOrWhiteSpace(dr["personid"].ToString()))
                {
                    id = (Int64)(dr["personid"]);
                }
                List<string> lstPerson = new List<string>();
                lstPerson.Add((string)dr["department"]);
                lstPerson.Add((string)dr["name"]);
                lstPerson.Add((string)dr["mac"]);
                lstPerson.Add((string)dr["comment"]);
                lstPerson.Add((string)dr["realmac"]);
                // Dictionary.Add throws ArgumentException on a personid seen earlier in this read,
                // since the table does not enforce unique ids.
                dictPerson.Add(id, lstPerson);
            }

            sql = "SELECT * FROM software;";
            dr = ExecuteReader(sql);
            while (dr.Read())
            {
                Int64 id = 0;
                if (!string.IsNullOrWhiteSpace(dr["personid"].ToString()))
                {
                    id = (Int64)(dr["personid"]);
                }

                if (!dictSoftware.ContainsKey(id))
                {
                    dictSoftware.Add(id, new List<SoftwareInfo>());
                }

                SoftwareInfo info = new SoftwareInfo();
                info.Name = (string)dr["software"];
                info.Version = (string)dr["version"];
                info.Id = (string)dr["id"];
                info.Date = (string)dr["date"];
                info.Type = (string)dr["type"];
                dictSoftware[id].Add(info);
            }
        }

        public void readPersonsAndSoftwares(out List<PersonalInfo> dictPerson,
          out List<SoftwareInfo> dictSoftware)
        {
            // Fills flat lists rather than dictionaries; each software entry carries its PersonId,
            // with blank ids read as 0, so callers can join software to persons.
            dictPerson = new List<PersonalInfo>();
            dictSoftware = new List<SoftwareInfo>();

            string sql = "SELECT * FROM person;";
            SQLiteDataReader dr = ExecuteReader(sql);
            while (dr.Read())
            {
                Int64 id = 0;
                if (!string.IsNullOrWhiteSpace(dr["personid"].ToString()))
                {
                    id = (Int64)(dr["personid"]);
                }
                PersonalInfo p = new PersonalInfo();
                p.Id = (Int64)(dr["personid"]);
                p.Department = (string)dr["department"];
                p.Name = (string)dr["name"];
                p.Mac = (string)dr["mac"];
                p.Comment = (string)dr["comment"];
                p.RealMac = (string)dr["realmac"];
                dictPerson.Add(p);
            }

            sql = "SELECT * FROM software;";
            dr = ExecuteReader(sql);
            while (dr.Read())
            {
                Int64 id = 0;
                if (!string.IsNullOrWhiteSpace(dr["personid"].ToString()))
                {
                    id = (Int64)(dr["personid"]);
                }

                SoftwareInfo info = new SoftwareInfo();
                info.PersonId = id;
                info.Name = (string)dr["software"];
                info.Version = (string)dr["version"];
                info.Id = (string)dr["id"];
                info.Date = (string)dr["date"];
                info.Type = (string)dr["type"];
                dictSoftware.Add(info);
            }
        }

        //读取软件表
        public bool readSoftwares(out Dictionary<Int64, List<SoftwareInfo>> dictSoftware)
        {
            // Groups software rows exactly like the second half of readCheckList. Any exception is
            // logged and reported as false, and dictSoftware then holds whatever rows were read
            // before the failure.
            string sql = "SELECT * FROM software;";
            dictSoftware = new Dictionary<long, List<SoftwareInfo>>();
            try
            {

                SQLiteDataReader dr = ExecuteReader(sql);
                while (dr.Read())
                {
                    Int64 id = 0;
                    if (!string.IsNullOrWhiteSpace(dr["personid"].ToString()))
                    {
                        id = (Int64)(dr["personid"]);
                    }

                    if (!dictSoftware.ContainsKey(id))
                    {
                        dictSoftware.Add(id, new List<SoftwareInfo>());
                    }

                    SoftwareInfo info = new SoftwareInfo();
                    info.Name = (string)dr["software"];
                    info.Version = (string)dr["version"];
                    info.Id = (string)dr["id"];
                    info.Date = (string)dr["date"];
                    info.Type = (string)dr["type"];
                    dictSoftware[id].Add(info);
                }
                return true;
            }
            catch (Exception e)
            {
                LogHelper.WriteLog($"readSoftwares报错: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Returns realmac of the first person row with that id, or an empty string when there is
        /// none.
        /// </summary>
        public string getMacByPersonId(Int64 personId)
        {
            string str = "";
            string sql = string.Format("SELECT * FROM person WHERE personid='{0}'", personId);
            SQLiteDataReader dr = ExecuteReader(sql);
            if (dr.Read())
            {
                str = dr["realmac"].ToString();
            }
            return str;
        }

        //通过真实mac查id
        //若数据库中查不到匹配MAC，查找真实MAC查id，若有 则持久化mac  若数据库中有该mac列表中，则查找这些mac列表的id， 但不增加mac
        //若查不到id，则代表该客户端没有出现在信息录入表中，将id +1 返回给客户端
        private bool getPersonId(string macStr, out Int64 id)
        {
            // Matching runs in stages: first the whole string as a mac key, then each single
            // address in order, skipping one equal to the whole string. With no match, id is set
            // to the person row count plus one and false is returned. For example, "A;B" with no
            // row keyed "A;B" but one keyed "B" returns that row's id and stores "A;B" as its
            // realmac.
            var macArray = macStr.Split(";".ToCharArray());
            id = 0;

            //普通匹配
            if (getMatchedPersonId(macStr, macStr, false, out id))
                return true;

            // Only for a multi-address report containing a vmwareMacPrefixes address,
            // single-address lookups skip anonymous rows last seen with a different full string.
            // Two such clients sharing one address therefore do not merge into one anonymous
            // person.
            bool containsVmwareMac = macArray.Length > 1 && ContainsVmwareMac(macArray);
            foreach (var mac in macArray)
            {
                if (string.Equals(mac, macStr, StringComparison.OrdinalIgnoreCase))
                    continue;

                // id is reset to 0 by each failed lookup, so the loop ends on the first address
                // that yields a positive id.
                if (getMatchedPersonId(mac, macStr, containsVmwareMac, out id))
                    break;
            }

            if (id > 0)
                return true;

            //查询new id
            SQLiteDataReader dr = ExecuteReader("SELECT COUNT(*) AS cnt FROM person ");
            try
            {
                if (dr.Read())
                {
                    // COUNT(*) always yields one row, so id is set whenever this read succeeds.
                    id = (Int64)dr["cnt"] + 1;
                }
            }
            finally
            {
                dr.Close();
            }
            // Software rows outlive a re-imported person list, so an id that still owns some is
            // passed over instead of being handed to this client.
            while (existedData(id))
                id++;
            return false;
        }

        /// <summary>
        /// Takes the first row keyed by mac that is not filtered out. When its realmac differs from
        /// the full reported string, realmac is rewritten on every row with that mac key, so it
        /// tracks the latest full string seen for that key.
        /// </summary>
        private bool getMatchedPersonId(string mac, string macStr, bool skipVmwareGhostPerson, out Int64 id)
        {
            id = 0;
            string sql = "SELECT * FROM person WHERE mac=@mac";
            SQLiteCommand selectCmd = new SQLiteCommand(sql, _dbConnection);
            selectCmd.Parameters.AddWithValue("@mac", mac);
            SQLiteDataReader dr = ExecuteReader(selectCmd);

            string matchedMacStr = "";
            try
            {
                while (dr.Read())
                {
                    if (skipVmwareGhostPerson && isDifferentVmwareGhostPerson(macStr, dr))
                        continue;

                    id = (Int64)dr["personid"];
                    matchedMacStr = dr["realmac"].ToString();
                    break;
                }
            }
            finally
            {
                dr.Close();
            }

            // A personid of 0 or below counts as no match, and nothing is updated.
            if (!(id > 0))
                return false;

            // This comparison is case-sensitive, unlike the one in isDifferentVmwareGhostPerson.
            if (matchedMacStr != macStr)
            {
                sql = "UPDATE person SET realmac=@realmac WHERE mac=@mac;";
                SQLiteCommand updateCmd = new SQLiteCommand(sql, _dbConnection, _tran);
                updateCmd.Parameters.AddWithValue("@realmac", macStr);
                updateCmd.Parameters.AddWithValue("@mac", mac);
                updateCmd.ExecuteNonQuery();
            }
            return true;
        }

        /// <summary>
        /// Skips a row only when its realmac differs from the reported string, ignoring case, and
        /// its department, name and comment are all blank. Rows with any person details are never
        /// skipped.
        /// </summary>
        private static bool isDifferentVmwareGhostPerson(string macStr, SQLiteDataReader reader)
        {
            string realMac = reader["realmac"].ToString();
            if (string.Equals(realMac, macStr, StringComparison.OrdinalIgnoreCase))
                return false;

            return string.IsNullOrWhiteSpace(reader["department"].ToString()) &&
                   string.IsNullOrWhiteSpace(reader["name"].ToString()) &&
                   string.IsNullOrWhiteSpace(reader["comment"].ToString());
        }

        /// <summary>
        /// True when at least one software row carries this personid; only the first row is read.
        /// </summary>
        private bool existedData(Int64 id)
        {
            string sql = string.Format("SELECT * FROM software WHERE personid='{0}'", id);
            using (SQLiteDataReader dr = ExecuteReader(sql))
            {
                if (dr.Read())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pooling is on, so the Close in Dispose returns the underlying connection to the pool.
        /// Full sync with a delete-mode journal writes each commit fully to disk before returning.
        /// </summary>
        private string buildConnectionString(string fileName)
        {
            var builder = new SQLiteConnectionStringBuilder()
            {
                DataSource = fileName,
                DateTimeFormat = SQLiteDateFormats.ISO8601,
                DefaultIsolationLevel = System.Data.IsolationLevel.ReadCommitted,
                ForeignKeys = true,
                JournalMode = SQLiteJournalModeEnum.Delete,
                SyncMode = SynchronizationModes.Full,
                Pooling = true
            };

            return builder.ToString();
        }

        /// <summary>
        /// Joins the column definitions with ", " inside a CREATE TABLE IF NOT EXISTS statement.
        /// For example, ("t", "a INTEGER", "b TEXT") gives "CREATE TABLE IF NOT EXISTS t (a
        /// INTEGER, b TEXT);".
        /// </summary>
        private string formatCreateTableIfNotExists(string tblname, params string[] coldefs)
        {
            StringBuilder builder = new StringBuilder();
            foreach (string col in coldefs)
            {
                if (builder.Length > 0)
                {
                    builder.AppendFormat(", {0}", col);
                }
                else
                {
                    builder.Append(col);
                }
            }

            return string.Format("CREATE TABLE IF NOT EXISTS {0} ({1});", tblname, builder.ToString());
        }
    }
}
