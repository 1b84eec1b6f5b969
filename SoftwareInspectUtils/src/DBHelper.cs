/*
 * Stores people, matched by MAC address, and the software each machine reports, in a SQLite file
 * with two tables: person and software. Each instance opens one connection and one transaction in
 * its constructor and holds a static lock until Dispose. While one instance is live, other threads
 * that construct one wait, so instances belong in a using block. Dispose commits in write mode and
 * rolls back in read mode. A client report goes through writeSoftwareOneInfo, which calls
 * GetRealMac, then getPersonId and existedData, before inserting rows. The read methods return
 * whole tables as lists or dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

namespace SoftwareInspect.Utils
{
    public class DBHelper : IDisposable
    {
        /// <summary>
        /// Shared by every instance; it is entered in the constructor and exited in Dispose, so
        /// Dispose must run on the thread that constructed the instance.
        /// </summary>
        private static object dbLock = new object();
        #region 成员变量
        private string _dbPath = null;
        private SQLiteConnection _dbConnection = null;
        /// <summary>
        /// Null until the constructor begins the transaction; every command built by this class is
        /// attached to it.
        /// </summary>
        private SQLiteTransaction _tran = null;
        /// <summary>
        /// Decides whether Dispose commits or rolls back, so writes made through a read-mode helper
        /// are discarded.
        /// </summary>
        private bool _forWrite = true;
        #endregion

        #region 公共方法
        /// <summary>
        /// 构造
        /// 1. 如果文件不存在且为写操作，创建库和必需的表
        /// 2. 开启显式事务
        /// </summary>
        /// <param name="dbPath">DB路径</param>
        /// <param name="bForWrite">是否用于写操作</param>
        public DBHelper(string dbPath, bool bForWrite)
        {
            _dbPath = dbPath;
            _forWrite = bForWrite;
            // Only write mode creates a missing database; in read mode the path is opened as it
            // is.
            if (_forWrite && !File.Exists(_dbPath))
            {
                // 文件不存在则创建库和表
                string dir = Path.GetDirectoryName(Path.GetFullPath(_dbPath));
                if(!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                SQLiteConnection.CreateFile(_dbPath);
                _dbConnection = new SQLiteConnection(buildConnectionString(_dbPath));
                _dbConnection.Open();

                // 建数据库
                // 人员数据库
                string sqlExecForPerson = formatCreateTableIfNotExists("person", "personid INTEGER",
                    "department NCHAR(64) NULL DEFAULT NULL",
                    "name NCHAR(64) NULL DEFAULT NULL",
                    "mac VARCHAR(64) NOT NULL",
                    "realmac VARCHAR(512) NOT NULL",
                    "comment NCHAR(512) NULL DEFAULT NULL");
                // No transaction exists yet at this point, so _tran is null and the CREATE TABLE
                // statements take effect on their own.
                ExecuteNonQuery(sqlExecForPerson);
                // 软件数据库
                string sqlExecForSoftware = formatCreateTableIfNotExists("software", "personid INTEGER",
                    "software NCHAR(64) NOT NULL",
                    "version NCHAR(32) NOT NULL",
                    "id CHAR(64) NOT NULL",
                    "date NCHAR(32) NOT NULL",
                    "type CHAR(8) NOT NULL");
                ExecuteNonQuery(sqlExecForSoftware);

                // The connection is closed so that both branches reach the shared open-and-begin
                // step below in the same state.
                _dbConnection.Close();
            }
            else
            {
                _dbConnection = new SQLiteConnection(buildConnectionString(_dbPath), true);
            }


            // Taken before opening so that opening and the transaction are serialized too; if Open
            // or BeginTransaction throws, the lock is released before the error is passed on.
            System.Threading.Monitor.Enter(dbLock); //过程处理期间将其他的线程排斥在外 
            try
            {
                _dbConnection.Open();
                _tran = _dbConnection.BeginTransaction();
            }
            catch
            {
                _dbConnection.Close();
                System.Threading.Monitor.Exit(dbLock);
                throw;
            }
        }
        /// <summary>
        /// 如果为写操作，提交事务
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_forWrite)
                {
                    // Commit makes every insert, update and delete done through this instance
                    // permanent in one step.
                    _tran.Commit();
                }
                else
                {
                    _tran.Rollback();
                }
            }
            finally
            {
                // This runs in finally so the lock is released even if Commit or Rollback throws;
                // otherwise every later DBHelper would block.
                _dbConnection.Close();
                System.Threading.Monitor.Exit(dbLock);
            }
        }

        /// <summary>
        /// The command is bound to this helper's transaction. The caller gets an open reader and
        /// has to finish with it before Dispose.
        /// </summary>
        public SQLiteDataReader ExecuteReader(string sql)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, _dbConnection, _tran);
            return cmd.ExecuteReader();
        }

        public SQLiteDataReader ExecuteReader(SQLiteCommand cmd)
        {
            // The command's own transaction is replaced, so it has to use this helper's
            // connection.
            cmd.Transaction = _tran;
            return cmd.ExecuteReader();
        }

        public void ExecuteNonQuery(string sql)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, _dbConnection, _tran);
            // The affected-row count is read but not returned.
            int iRows = cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Replaces the person table with spreadsheet rows inside the transaction. The first two
        /// rows are skipped; data rows are columns 0 to 3 as department, name, MAC and an optional
        /// comment. Ids run from 1 over inserted rows only, so blank rows use no id. For example,
        /// rows 2 (blank) and 3 (filled) give row 3 id 1.
        /// </summary>
        public void write2PersonTable(List<List<string>> xlsData)
        {
            SQLiteCommand cmd = null;

            // 清空人员信息数据表
            cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            cmd.CommandText = "DELETE FROM person;";
            cmd.ExecuteNonQuery();

            //写入人员信息数据表
            long id = 1;
            for (int i = 2; i < xlsData.Count; ++i)
            {
                List<string> data = xlsData[i];

                // A data row with fewer than three cells ends the import; rows already inserted
                // remain in the transaction, along with the delete.
                if (data.Count < 3)
                {
                    // 数据不正确
                    return;
                }

                // A row whose cells are all empty strings is skipped without using an id.
                if (data.Sum(o => o.Count()) == 0)
                {
                    continue;
                }

                cmd = new SQLiteCommand(_dbConnection);
                cmd.Transaction = _tran;
                cmd.CommandText = "INSERT INTO person VALUES(@personid, @department, @name, @mac, @realmac, @comment);";
                cmd.Parameters.AddRange(new SQLiteParameter[]
			    {
			        new SQLiteParameter("@personid", id++),
			        new SQLiteParameter("@department", data[0]),
			        new SQLiteParameter("@name", data[1]),
			        new SQLiteParameter("@mac", data[2].ToUpper()),
			        new SQLiteParameter("@realmac", data[2].ToUpper()),
			        new SQLiteParameter("@comment", data.Count > 3 ? data[3] : "")
			    });
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes every software row, after which existedData is false for all ids, so each
        /// machine can report again.
        /// </summary>
        public void clearSoftwareInfo()
        {
            SQLiteCommand cmd = new SQLiteCommand(_dbConnection);

            // 清空软件信息数据表
            cmd = new SQLiteCommand(_dbConnection);
            cmd.Transaction = _tran;
            cmd.CommandText = "DELETE FROM software;";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns how many clients had their software newly stored; clients skipped by
        /// writeSoftwareOneInfo add 0.
        /// </summary>
        public int writeSoftwareInfo(List<ClientInfo> lstClientInfo)
        {
            int iAddNew = 0;
         
            foreach(ClientInfo ci in lstClientInfo)
            {
			    iAddNew += writeSoftwareOneInfo(ci);
		    }

            return iAddNew;
        }
        /// <summary>
        /// Stores one client report and returns 1, or returns 0 when that person already has
        /// software rows. ci.Mac is uppercased in place. An unknown machine gets a person row with
        /// empty department and name, under the id chosen by getPersonId.
        /// </summary>
        public int writeSoftwareOneInfo(ClientInfo ci)
        {
            long id = 0;

            ci.Mac = ci.Mac.ToUpper();
            // realMac is the first entry in the list that is not a listed virtual address, or the
            // whole list if every entry is one.
            string realMac = GetRealMac(ci.Mac);

            // 如果该mac样品已存在, id为user id, 否则为新分配的id
            if (!getPersonId(realMac, out id))
            {
				// 存入人员表
                SQLiteCommand cmd = new SQLiteCommand(_dbConnection);
                cmd.Transaction = _tran;
                cmd.CommandText = "INSERT INTO person VALUES(@personid, @department, @name, @mac, @realmac, @comment);";
                cmd.Parameters.AddRange(new SQLiteParameter[]
			    {
			        new SQLiteParameter("@personid", id),
			        new SQLiteParameter("@department", ""),
			        new SQLiteParameter("@name", ""),
			        new SQLiteParameter("@mac", realMac),
			        new SQLiteParameter("@realmac", ci.Mac),
			        new SQLiteParameter("@comment", "")
			    });
                cmd.ExecuteNonQuery();
            }

            // 如果数据已存在则返回失败
            if (existedData(id))
            {
                return 0;
            }

            // 存入软件表
            foreach (SoftwareInfo softwareInfo in ci.Softwares)
            {
                SQLiteCommand softCmd = new SQLiteCommand(_dbConnection);
                softCmd.Transaction = _tran;
                softCmd.CommandText = "INSERT INTO software VALUES(@personid, @software, @version, @id, @date, @type)";

                string strVer = softwareInfo.Version ?? "";
                // The check is on Id containing "OEM" in any case and Type being exactly "os". For
                // example, Id "X-oem-1", Type "os" and Version "10.0" store the version "OEM
                // 10.0".
                if ((softwareInfo.Id ?? "").ToUpper().IndexOf("OEM") != -1 && (softwareInfo.Type ?? "") == "os")
                {
                    strVer = "OEM " + softwareInfo.Version;
                }

                softCmd.Parameters.AddRange(new SQLiteParameter[] 
			    {
			        new SQLiteParameter("@personid", id),
			        new SQLiteParameter("@software", softwareInfo.Name ?? ""),
			        new SQLiteParameter("@version", strVer),
			        new SQLiteParameter("@id", (softwareInfo.Id == null?"":softwareInfo.Id)),
			        new SQLiteParameter("@date", (softwareInfo.Date == null?"":softwareInfo.Date)),
			        new SQLiteParameter("@type", (softwareInfo.Type == null?"":softwareInfo.Type)),
			    });
                softCmd.ExecuteNonQuery();
            }

            return 1;
        }

        /// <summary>
        /// 从macStr中获取真实的mac，虚拟机的mac都是00-05-69开头的。
        /// </summary>
        /// <param name="InputMac">输入参数，可能是本地连接列表</param>
        /// <returns></returns>
        public static string GetRealMac(string InputMac)
        {
            string[] arrMac = InputMac.Split(";".ToCharArray());
            foreach (string strMac in arrMac)
            {
                if (IsRealMac(strMac)) return strMac;
            }
            return InputMac;// 如果没有找到真实的mac返回传入的mac
        }

        /// <summary>
        /// Prefixes and full addresses of virtual or special adapters; matching is StartsWith on
        /// uppercase hyphenated text, so the entries are written that way too.
        /// </summary>
        static List<string> virtualMacList = new List<string>(){
"00-05-69",    //vmware1
"00-0C-29",    //vmware2
"00-50-56",    //vmware3
"00-1C-14",    //vmware4
"00-1C-42",    //parallels1
"00-03-FF",    //microsoft virtual pc
"00-0F-4B",    //virtual iron 4
"00-16-3E",    //red hat xen ,oracle vm,xensource,novell xen
"08-00-27",    //Sun virtual Box
"00-FF",
"00-A0-D5",
"00-09-0F",    //FORTINET
"00-1E-10-1F-00-01",	//“嗅探”它的网络上的WiFi，PC和IOS终端的唯一UUID.
"00-00-00-00-00-30",   //QEMU hypervisor

// IP欺骗机
"00-0F-B0-3A-B4-80",
"00-10-74-A1-DA-1B",
"00-21-9B-2A-0A-9C",
"00-00-00-00-00-30",
"00-26-37-BD-39-42",

		// RedHat's KVM
"00-11-22-33-44-55",

// Hyper-V 
 "65-90-07-42-F1",

		// Virtual Iron 4
"00-A0-C6-00-00-00",

// Parallels Virtual Platform 
 "20-41-53-59-4E-FF",

// VirtualBox 
"00-22-2C-FF-FF-FF",

// MemuOS
 "54-55-43-44-52-09",

// Genymotion
 "54-EF-14-71-E4-0E",

// Nox
 "54-BA-C6-FF-74-10",

		// MSFT
"44-45-53-54-42-00",

		// QEMU virtual NIC
"00-30-70-00-00-01",

		// User Mode Linux
"00-02-03-04-05-06",

// Hirefire
 "44-45-53-54-4F-53",

		// Cisco 
"00-15-86-3D-0A-57",
"00-1F-81-00-08-30",
"00-1B-10-00-2A-EC",
"00-15-83-15-A3-10",
"00-15-83-07-C6-5A",
"00-15-83-0B-13-C0",
"00-1F-81-00-02-00",
"00-1F-81-00-02-DD",

		// Linksys
"00-53-45-00-00-00",

		// Fabric Embed
"80-00-60-0F-E8-00",

		//Dass HELBIG EV100/A
"58-2C-80-13-92-63",

		// Apple
"00-05-9A-3C-7A-00",
"00-05-9A-3C-78-00",
"00-A0-C6-00-00-00",

// Intel & Microsoft
 "00-04-0E-FF-FF-FF",

		// SIPP (IP v6)
"00-00-00-00-00-01",

		// SIPP (IP v6)
"00-11-F5-0D-8A-E8",

		// Mitsumi
"00-20-07-01-16-06",

		// windows misc
"0D-0B-00-00-E0-00",

		// 三星
"90-4C-E5-0B-C8-8E",

		// 西数
"00-1C-23-38-49-A4",

		// 海康威视
"00-12-3F-82-7C-32",

		// 华为
"00-11-11-32-C3-77",

		// 中兴
"00-24-D6-AE-3E-39" };


        /// <summary>
        /// 检查输入的MAC是否一个真实的MAC
        /// 参考 http://gearspace.com/board/electronic-music-instruments-and-electronic-music-production/685456-how-check-vm-my-sampler-support-team-will-kill-me-bet-if-im-wrong.html
        /// </summary>
        /// <param name="mac">输入的MAC地址</param>
        /// <returns>bool型，是VM则返回false</returns>
        public static bool IsRealMac(string mac)
        {
            // The address is checked against every entry with StartsWith, and the first match
            // makes it virtual. Callers must uppercase the address first to match the list; an
            // empty string matches nothing and counts as real.
            foreach (string strVirtualMac in virtualMacList)
            {
                if (mac.StartsWith(strVirtualMac)) return false;
            }
            return true;
        }


        /// <summary>
        /// strMac is used as given; unlike writeSoftwareOneInfo it is not uppercased before
        /// matching. A match may also update the person's realmac column through getPersonId.
        /// </summary>
        public bool hasExistDB(string strMac)
        {
            long id;
            string realMac = GetRealMac(strMac);

            // 如果mac已存在
            if (getPersonId(realMac, out id) && existedData(id))
                return true;

            return false;
        }

        /// <summary>
        /// Refills the caller's collection in place. Rows with no personid or id 0 are left out,
        /// and so are rows whose department and name are both blank, which includes the person rows
        /// created automatically by writeSoftwareOneInfo.
        /// </summary>
        public void readPersonData(ref System.Collections.ObjectModel.ObservableCollection<PersonalInfo> data)
        {
            if (data == null) return;
            data.Clear();

            //  获取所有人员信息
            string strExec = @"SELECT * FROM person;";
            SQLiteDataReader reader = ExecuteReader(strExec);
            while (reader.Read())
            {
                long id = 0;
                if (!string.IsNullOrWhiteSpace(reader["personid"].ToString()))
                {
                    id = (long)reader["personid"];
                }
                if (id == 0)
                {
                    continue;
                }
                string department = (string)reader["department"];
                string name = (string)reader["name"];
                if (string.IsNullOrWhiteSpace(department) && string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                data.Add(new PersonalInfo()
                {
                    Id = id,
                    Department = department,
                    Name = name,
                    Mac = (string)reader["mac"],
                    Comment = (string)reader["comment"],
                });
            }
        }
        /// <summary>
        /// dictPerson maps personid to [department, name, mac, comment, realmac], an order that
        /// differs from the table's columns; Dictionary.Add throws on a repeated id. dictSoftware
        /// groups software rows by personid in read order, with id 0 for an empty personid.
        /// </summary>
        public void readCheckList(out Dictionary<long, List<string>> dictPerson, out Dictionary<long, List<SoftwareInfo>> dictSoftware)
        {
            dictPerson = new Dictionary<long, List<string>>();
            dictSoftware = new Dictionary<long, List<SoftwareInfo>>();

            //  获取所有人员信息
            string strExec = @"SELECT * FROM person;";
            SQLiteDataReader reader = ExecuteReader(strExec);
            while (reader.Read())
            {
                long id = 0;
                if (!string.IsNullOrWhiteSpace(reader["personid"].ToString()))
                {
                    id = (long)reader["personid"];
                }
                List<string> lstPerson = new List<string>();
                lstPerson.Add((string)reader["department"]);
                lstPerson.Add((string)reader["name"]);
                lstPerson.Add((string)reader["mac"]);
                lstPerson.Add((string)reader["comment"]);
                lstPerson.Add((string)reader["realmac"]);
                dictPerson.Add(id, lstPerson);
            }

            //  获取所有软件信息
            strExec = @"SELECT * FROM software;";
            reader = ExecuteReader(strExec);
            while (reader.Read())
            {
                long id = 0;
                if (!string.IsNullOrWhiteSpace(reader["personid"].ToString()))
                {
                    id = (long)reader["personid"];
                }
                if (!dictSoftware.ContainsKey(id))
                {
                    dictSoftware.Add(id, new List<SoftwareInfo>());
                }
                SoftwareInfo si = new SoftwareInfo();
                si.Name = (string)reader["software"];
                si.Version = (string)reader["version"];
                si.Id = (string)reader["id"];
                si.Date = (string)reader["date"];
                si.Type = (string)reader["type"];
                dictSoftware[id].Add(si);
            }
        }
        /// <summary>
        /// Returns both tables as flat lists; each SoftwareInfo carries its PersonId so that
        /// callers can join it to a person.
        /// </summary>
        public void readPersonsAndSoftwares(out List<PersonalInfo> dictPerson, out List<SoftwareInfo> dictSoftware)
        {
            dictPerson = new List<PersonalInfo>();
            dictSoftware = new List<SoftwareInfo>();

            //  获取所有人员信息
            string strExec = @"SELECT * FROM person;";
            SQLiteDataReader reader = ExecuteReader(strExec);
            while (reader.Read())
            {
                long id = 0;
                if (!string.IsNullOrWhiteSpace(reader["personid"].ToString()))
                {
                    id = (long)reader["personid"];
                }
                PersonalInfo pi = new PersonalInfo();
                pi.Id = (long)reader["personid"];
                pi.Department = (string)reader["department"];
                pi.Name = (string)reader["name"];
                pi.Mac = (string)reader["mac"];
                pi.Comment = (string)reader["comment"];
                pi.RealMac = (string)reader["realmac"];
                dictPerson.Add(pi);
            }

            //  获取所有软件信息
            strExec = @"SELECT * FROM software;";
            reader = ExecuteReader(strExec);
            while (reader.Read())
            {
                long id = 0;
                if (!string.IsNullOrWhiteSpace(reader["personid"].ToString()))
                {
                    id = (long)reader["personid"];
                }
                SoftwareInfo si = new SoftwareInfo();
                si.PersonId = id;
                si.Name = (string)reader["software"];
                si.Version = (string)reader["version"];
                si.Id = (string)reader["id"];
                si.Date = (string)reader["date"];
                si.Type = (string)reader["type"];
                dictSoftware.Add(si);
            }
        }



        /// <summary>
        /// Groups software by personid like readCheckList. On any error it logs the message and
        /// returns false, and dictSoftware then holds only the rows read before the failure.
        /// </summary>
        public bool readSoftwares(out Dictionary<long, List<SoftwareInfo>> dictSoftware)
        {
            string strExec = @"SELECT * FROM software;";
            dictSoftware = new Dictionary<long, List<SoftwareInfo>>();
            try
            {

            //  获取所有软件信息
                SQLiteDataReader reader = ExecuteReader(strExec);
                while (reader.Read())
                {
                    long id = 0;
                    if (!string.IsNullOrWhiteSpace(reader["personid"].ToString()))
                    {
                        id = (long)reader["personid"];
                    }
                    if (!dictSoftware.ContainsKey(id))
                    {
                        dictSoftware.Add(id, new List<SoftwareInfo>());
                    }
                    SoftwareInfo si = new SoftwareInfo();
                    si.Name = (string)reader["software"];
                    si.Version = (string)reader["version"];
                    si.Id = (string)reader["id"];
                    si.Date = (string)reader["date"];
                    si.Type = (string)reader["type"];
                    dictSoftware[id].Add(si);
                }
                return true;
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(string.Format("readSoftwares报错: {0}", e.Message));
                return false;
            }
        }

        /// <summary>
        /// Returns the realmac column of the matching person, or "" when no person has that id.
        /// </summary>
        public string getMacByPersonId(long personId)
        {
            string strMac = "";
            string sql = string.Format("SELECT * FROM person WHERE personid='{0}'", personId);
            SQLiteDataReader reader = ExecuteReader(sql);
            if (reader.Read())
            {
                strMac = reader["realmac"].ToString();
            }
            return strMac;
        }
        #endregion
        #region 内部私有方法
        /// <summary>
        /// 从DB中读取macStr对应的personID
        /// </summary>
        /// <param name="macStr"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private bool getPersonId(string macStr, out long id)
        {
            // 循环查找对应的plus mac，插入或者读取
            string[] arrMac = macStr.Split(";".ToCharArray());

            id = 0;
            foreach (string strMac in arrMac)
            {
                SQLiteCommand selCmd = new SQLiteCommand("SELECT * FROM person WHERE mac=@mac", _dbConnection);
                selCmd.Parameters.AddWithValue("@mac", strMac);
                // selCmd has no transaction of its own; ExecuteReader attaches this helper's
                // transaction.
                SQLiteDataReader reader = ExecuteReader(selCmd);

                if (reader.Read())
                {
                    id = (long)reader["personid"];
                    // 更新realmac
                    string strRealMac = (string)reader["realmac"];
                    // The stored realmac is overwritten with macStr whenever the two differ, so it
                    // reflects the latest report.
                    if (strRealMac != macStr)
                    {
                        SQLiteCommand updCmd = new SQLiteCommand("UPDATE person SET realmac=@realmac WHERE mac=@mac;", _dbConnection, _tran);
                        updCmd.Parameters.AddWithValue("@realmac", macStr);
                        updCmd.Parameters.AddWithValue("@mac", strMac);
                        updCmd.ExecuteNonQuery();
                    }

                    break;
                }
            }
            // Only an id above 0 counts as found, so a person stored with id 0 is treated as
            // missing.
            if (id > 0)
            {
                return true;
            }

            // 避免mac重复
            SQLiteDataReader rd = ExecuteReader("SELECT COUNT(*) AS cnt FROM person ");
            if (rd.Read())
            {
                // The candidate id is the person count plus one. For example, with 5 persons and
                // software rows still under id 6, the loop below moves to id 7.
                id = (long)rd["cnt"] + 1;
            }
            // Software rows outlive a re-imported person list, so an id that still owns some is
            // passed over.
            while (existedData(id))
            {
                id++;
            }

            return false;

        }
        /// <summary>
        /// True when at least one software row has this personid; the reader is disposed before
        /// returning.
        /// </summary>
        private bool existedData(long id)
        {
            // 避免重复输入
            string sql = string.Format("SELECT * FROM software WHERE personid='{0}'", id);
            using (SQLiteDataReader reader = ExecuteReader(sql))
            {
                if (reader.Read())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every connection, in both write and read mode, uses these settings: ISO8601 dates,
        /// ReadCommitted isolation, foreign keys on, DELETE journal mode, full sync and pooling.
        /// </summary>
        private string buildConnectionString(string fileName)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.DataSource = fileName;
            builder.DateTimeFormat = SQLiteDateFormats.ISO8601;
            builder.DefaultIsolationLevel = System.Data.IsolationLevel.ReadCommitted;
            builder.ForeignKeys = true;
            builder.JournalMode = SQLiteJournalModeEnum.Delete;
            builder.SyncMode = SynchronizationModes.Full;
            builder.Pooling = true;

            return builder.ToString();
        }
        /// <summary>
        /// Joins the column definitions with ", ". For example, ("t", "a INTEGER", "b TEXT") gives
        /// "CREATE TABLE IF NOT EXISTS t (a INTEGER, b TEXT);", and an empty list gives empty
        /// parentheses.
        /// </summary>
        private string formatCreateTableIfNotExists(string tblname, params string[] coldefs)
        {
            StringBuilder strCol = new StringBuilder();
            foreach (string coldef in coldefs)
            {
                if (strCol.Length > 0)
                {
                    strCol.AppendFormat(", {0}", coldef);
                }
                else
                {
                    strCol.Append(coldef);
                }
            }
            return string.Format("CREATE TABLE IF NOT EXISTS {0} ({1});", tblname, strCol.ToString());
        }

        #endregion
    }
}
