/*
 * Runs as a Windows service that takes a hardware and software snapshot of the machine and inserts
 * it as one row into dbo.Device, using the connection string named EVLANEX. OnStart records a
 * snapshot at once and then arms a repeating timer, and OnStop records one more. WriteToData
 * gathers each value through WMI, the registry, drive and network APIs, then checks the server.
 * When the server is reachable, it replays any rows queued in Disconnect.txt and then inserts the
 * fresh row. When it is not, it appends the row to that file as one tilde-separated line in the
 * same fifteen-field order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Timers;

namespace WindowsService1
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Wired up and enabled only in OnStart, after the first snapshot has been taken.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer();
        public Service1()
        {
            InitializeComponent();
        }
        List<Computer> tamComputer = new List<Computer>();
        /// <summary>
        /// Holds one snapshot's fields; the constructor copies each argument into the property of
        /// matching name.
        /// </summary>
        public class Computer
        { 
            public DateTime Time { get; set; }
            public string Name { get; set; }
            public string UserName { get; set; }
            public string IsAdmin { get; set; }
            public string Model { get; set; }
            public string CPU { get; set; }
            public string GPU { get; set; }
            public string Board { get; set; }
            public int RAM { get; set; }
            public string SeriRAM { get; set; }
            public string DiskComputer { get; set; }
            public string MAC { get; set; }
            public string AppList { get; set; }
            public string DiskInfor { get; set; }
            public Computer( DateTime time, string name, string username, string isadmin, string model, string cpu, string gpu, string board, int ram, string seriram, string diskcomputer, string mac, string app, string diskinfor)
            {
                Time = time;
                Name = name;
                UserName = username;
                IsAdmin = isadmin;
                Model = model;
                CPU = cpu;
                GPU = gpu;
                Board = board;
                RAM = ram;
                SeriRAM = seriram;
                DiskComputer = diskcomputer;
                MAC = mac;
                AppList = app;
                DiskInfor = diskinfor;
            }
        }
     
        /// <summary>
        /// The first snapshot runs synchronously during start-up, before the timer exists to
        /// trigger one.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            WriteToData();
            
            timer.Elapsed += new ElapsedEventHandler(OnElapsedTime);
            // Milliseconds: 288000 ms is 288 seconds, so a snapshot repeats every 4.8 minutes
            // while the service runs.
            timer.Interval = 288000;
            timer.Enabled = true;
           
        }

        protected override void OnStop()
        {
            WriteToData();
        }

        /// <summary>
        /// Tests reachability by opening and closing a throwaway connection; only SqlException maps
        /// to false, and other exceptions go to the caller.
        /// </summary>
        public static bool IsServerConnected()
        {
            SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["EVLANEX"].ConnectionString);
            try
            {
                cn.Open();
                cn.Close();
                return true;
            }
            catch(SqlException)
            {
                return false;
            }
        }
        public void WriteToData()
        {
            SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["EVLANEX"].ConnectionString); 
            // Every value is gathered before the server check, so the same snapshot feeds either
            // the insert or the offline line.
            string CPUClock = GetComponent("Win32_Processor", "Name");
            string GPU = GetComponent("Win32_VideoController", "Name");
            string MainboardSeri = GetComponent("Win32_BaseBoard", "SerialNumber");
            string BIOSSeri = GetComponent("Win32_BIOS", "SerialNumber");
            string ComputerName = GetComponent("Win32_ComputerSystem", "Name");
            string Model = GetComponent("Win32_ComputerSystem", "Model");
            string UserName = GetComponent("Win32_ComputerSystem", "UserName");
            // TotalVisibleMemorySize is in kilobytes, and integer division by 1000000 truncates,
            // so 16,700,000 gives 16.
            int TotalMemory = Convert.ToInt32(GetComponent("Win32_OperatingSystem", "TotalVisibleMemorySize"))/1000000;
            string IsAdmin = IsAdministrator();
            string applist = AppList();
            string diskinfor = DiskInfor();
            string diskcomputer = TotalDisk();
            string mac = GetMACAddress();

            try
            {
                if(IsServerConnected() == true)
                {
                    // The backlog's rows and how many of them are in, so that a row that fails
                    // leaves only itself and the rows after it for the next replay.
                    string[] data = null;
                    int sent = 0;
                    string day = "Disconnect"+DateTime.Now.Day.ToString()+"-"+DateTime.Now.Month.ToString()+"-"+DateTime.Now.Year.ToString()+".txt";
                    try
                    {
                        // FileInfo.Length throws FileNotFoundException when Disconnect.txt is
                        // absent. The catch below then runs with sent at 0 and data null, and
                        // control continues to the fresh insert.
                        if (new FileInfo("Disconnect.txt").Length != 0)
                        {
                            data = System.IO.File.ReadAllLines("Disconnect.txt");
                            foreach (var row in data)
                            {
                                // The previous row left the connection open, and Open on an open
                                // SqlConnection throws, so it is closed first; on the first row
                                // this Close does nothing.
                                cn.Close();
                                // Splitting on '~' yields the fields written by the offline
                                // branch, and indexes 0 to 14 follow the column list in order.
                                var tokenData = row.Split('~');
                                string query = "INSERT INTO dbo.Device (Time, Name, UserName, IsAdmin, ComputerName, Model, CPU, GPU, Board, RAM, SeriRAM, DiskComputer, MAC, AppList, DiskInfor) values(@Time, @Name, @UserName, @IsAdmin, @ComputerName, @Model, @CPU, @GPU, @Board, @RAM, @SeriRAM, @DiskComputer, @MAC, @AppList, @DiskInfor)";
                                SqlCommand cmd = new SqlCommand(query, cn);
                                cmd.Parameters.Add("@Time", (tokenData[0]));
                                cmd.Parameters.Add("@Name", (tokenData[1]));
                                cmd.Parameters.Add("@UserName", (tokenData[2]));
                                cmd.Parameters.Add("@IsAdmin", (tokenData[3]));
                                cmd.Parameters.Add("@ComputerName", (tokenData[4]));
                                cmd.Parameters.Add("@Model", (tokenData[5]));
                                cmd.Parameters.Add("@CPU", (tokenData[6]));
                                cmd.Parameters.Add("@GPU", (tokenData[7]));
                                cmd.Parameters.Add("@Board", (tokenData[8]));
                                cmd.Parameters.Add("@RAM", tokenData[9]);
                                cmd.Parameters.Add("@SeriRAM", (tokenData[10]));
                                cmd.Parameters.Add("@DiskComputer", (tokenData[11]));
                                cmd.Parameters.Add("@MAC", (tokenData[12]));
                                cmd.Parameters.Add("@AppList", (tokenData[13]));
                                cmd.Parameters.Add("@DiskInfor", (tokenData[14]));
                                cn.Open();
                                cmd.ExecuteNonQuery();
                                // Incremented only after ExecuteNonQuery returns, so sent counts
                                // rows actually stored.
                                sent++;
                            }
                            // After replay the backlog is added to the day's file, named with
                            // day-month-year, and deleted. The next outage then starts a fresh
                            // Disconnect.txt, and rows are not sent twice.
                            File.AppendAllLines(day, data);
                            File.Delete("Disconnect.txt");
                        }
                    }
                    catch (Exception)
                    {
                        // Example: with 5 rows, if the third fails then sent is 2, rows 1-2 go to
                        // the day file and rows 3-5 become the new Disconnect.txt. With sent at 0
                        // the file is left whole, and the short-circuit skips data.Length while
                        // data is still null.
                        if (sent > 0 && sent < data.Length)
                        {
                            File.AppendAllLines(day, data.Take(sent));
                            File.WriteAllLines("Disconnect.txt", data.Skip(sent));
                        }
                        Console.Write("OK");
                    }
                    // The replay loop can leave the connection open, and closing it lets the Open
                    // below succeed.
                    cn.Close();
                    string query2 = "INSERT INTO dbo.Device (Time, Name, UserName, IsAdmin, ComputerName, Model, CPU, GPU, Board, RAM, SeriRAM, DiskComputer, MAC, AppList, DiskInfor) values(@Time, @Name, @UserName, @IsAdmin,@ComputerName, @Model, @CPU, @GPU, @Board, @RAM, @SeriRAM, @DiskComputer, @MAC, @AppList, @DiskInfor)";
                    SqlCommand cmd2 = new SqlCommand(query2, cn);
                    // The live row passes a DateTime for Time, while replayed rows pass the text
                    // that DateTime.Now.ToString() wrote.
                    cmd2.Parameters.Add("@Time", DateTime.Now);
                    cmd2.Parameters.Add("@Name", (ComputerName));
                    cmd2.Parameters.Add("@UserName", (UserName));
                    cmd2.Parameters.Add("@IsAdmin", (IsAdmin));
                    // @ComputerName gets the service process's Windows identity name and @Name the
                    // WMI machine name, the same as positions 1 and 4 of the offline line.
                    cmd2.Parameters.Add("@ComputerName", WindowsIdentity.GetCurrent().Name);
                    cmd2.Parameters.Add("@Model", (Model));
                    cmd2.Parameters.Add("@CPU", (CPUClock));
                    cmd2.Parameters.Add("@GPU", (GPU));
                    cmd2.Parameters.Add("@Board", (MainboardSeri));
                    cmd2.Parameters.Add("@RAM", TotalMemory.ToString());
                    cmd2.Parameters.Add("@SeriRAM", (BIOSSeri));
                    cmd2.Parameters.Add("@DiskComputer", (diskcomputer));
                    cmd2.Parameters.Add("@MAC", (mac));
                    cmd2.Parameters.Add("@AppList", (applist));
                    cmd2.Parameters.Add("@DiskInfor", (diskinfor));
                    cn.Open();
                    cmd2.ExecuteNonQuery();
                }
                else
                {
                    // The newline makes each snapshot one line for ReadAllLines on replay, and the
                    // time text follows the current culture's format.
                    string data = DateTime.Now.ToString() + "~" + ComputerName + "~" + UserName + "~" + IsAdmin + "~" + WindowsIdentity.GetCurrent().Name + "~" + Model + "~" + CPUClock + "~" + GPU + "~" + MainboardSeri + "~" + TotalMemory + "~" + BIOSSeri + "~" + diskcomputer + "~" + mac + "~" + applist + "~" + diskinfor +"\n";
                    File.AppendAllText("Disconnect.txt", data);
                }
                   

             }
               
            catch
            {
                // Failures in the server check, either insert or the offline append end here.
                Console.Write("Not OK");
            }
            // The connection goes back to the pool whether the insert worked or not.
            cn.Close();
        }

        /// <summary>
        /// Each timer tick takes a full snapshot through the same online or offline path.
        /// </summary>
        private void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            WriteToData();
        }
        /// <summary>
        /// Checks the service process's own token and returns "True" or "False" from bool.ToString.
        /// </summary>
        public static string IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                bool admin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                return admin.ToString();
            }

        }

        public string AppList()
        {
            // Reads the machine-wide uninstall entries, and subkeys without a DisplayName are
            // skipped.
            string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(uninstallKey))
            {
             
                string programs = string.Empty;
                foreach (string skName in rk.GetSubKeyNames())
                {
                    using (Microsoft.Win32.RegistryKey sk = rk.OpenSubKey(skName))
                    {
                        if (sk.GetValue("DisplayName") != null)
                        {
                            // Each name is followed by '$', so the result ends with a separator,
                            // and with no named entries it stays empty.
                            programs += sk.GetValue("DisplayName") + "$";
                            
                        }
                    }
                }
                
                return programs;                
            }

        }
        public string DiskInfor()
        {
            // Yields one entry per physical disk, and the entries are appended with no separator
            // between them.
            ManagementObjectSearcher mos =  new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            string diskinfor = "";
            foreach (ManagementObject mo in mos.Get())
            {
                diskinfor = diskinfor + "Name: " + Convert.ToString(mo["Model"]) + ". Serial: " + Convert.ToString(mo["SerialNumber"]) + ". Size: " + Convert.ToString(mo["Size"]);
            }
            return diskinfor;
        }
        public string TotalDisk()
        {
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            string drivecomputer = "";
            foreach (DriveInfo d in allDrives)
            {
                // A drive that is not ready is skipped, since reading TotalSize on it would throw.
                if (d.IsReady)
                {
                    // Dividing by 1024 three times gives whole GiB, so a 255,998,046,208-byte C:
                    // drive appends "C:\238", and entries run together without a separator.
                    drivecomputer = drivecomputer + d.Name + (d.TotalSize / 1024 / 1024 / 1024);
                }

            }
            return drivecomputer;
        }
        public string GetMACAddress()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            String sMacAddress = string.Empty;
            foreach (NetworkInterface adapter in nics)
            {
                // An adapter whose address text is empty is passed over, so the result is the
                // first non-empty one in enumeration order, written as hex without separators.
                if (sMacAddress == String.Empty)// only return MAC Address from first card  
                {
                    sMacAddress = adapter.GetPhysicalAddress().ToString();
                }

            }
            return sMacAddress;
        }
        public string GetComponent(string hwclass, string property)
        {
            // Queries every instance of the given class in root\CIMV2, with the class name
            // concatenated into the WQL text.
            ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM " + hwclass);
            string component = "";
            foreach (ManagementObject mo in mos.Get())
            {
                // Overwritten on each instance, so with two video controllers the later one
                // enumerated wins; Convert.ToString turns a null property into an empty string.
                component = Convert.ToString(mo[property]);
            }
            return component;
        }
        /// <summary>
        /// Writes one line per message to a per-day log in a Logs folder under the base directory,
        /// creating the folder and file when absent.
        /// </summary>
        public void WriteToFile(string Message)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\" + "Logs";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // Slashes in the short date become underscores, since '/' cannot appear in a file
            // name.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
            if (!File.Exists(filepath))
            {
                // Create a file to write to.   
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
        }
    }
}
