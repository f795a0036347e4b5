using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Xunit;

namespace WindowsService1.Tests
{
    // The tests share the process's working folder and environment, so they stay in one class,
    // which xunit runs one test at a time.
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// One root per test run, made unique by a Guid, holds the registry and every test's
        /// working folder.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "WindowsService1.Tests." + Guid.NewGuid());
        /// <summary>
        /// Day, month and year are not zero-padded, so 5 March 2026 gives "Disconnect5-3-2026.txt".
        /// </summary>
        static readonly string Today = "Disconnect" + DateTime.Now.Day + "-" + DateTime.Now.Month + "-" + DateTime.Now.Year + ".txt";
        TcpListener server;

        static ServiceTests()
        {
            // Mono keeps its registry in this folder; the programs AppList reads, and one key without a DisplayName.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            // The static constructor runs before any test, so these keys exist before the service
            // first reads the registry.
            using (RegistryKey uninstall = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                uninstall.CreateSubKey("first").SetValue("DisplayName", "First Program");
                uninstall.CreateSubKey("second").SetValue("DisplayName", "Second Program");
                uninstall.CreateSubKey("update").SetValue("Publisher", "Nobody");
            }
        }

        public ServiceTests()
        {
            // xunit makes a new instance for each test, so each test starts in an empty folder
            // without EVLANEX.db or Disconnect.txt.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString())).FullName;
        }

        public void Dispose()
        {
            // Null when the test never started a server.
            server?.Stop();
            // Keeps pooled connections to the stopped listener from being handed to the next test.
            SqlConnection.ClearAllPools();
        }

        void StartServer()
        {
            server = SqlServer.Program.Start(1433, "EVLANEX.db");
        }

        static List<string[]> Rows()
        {
            using (var db = new SqliteConnection("Data Source=EVLANEX.db;Pooling=False"))
            using (SqliteCommand select = db.CreateCommand())
            {
                db.Open();
                select.CommandText = "SELECT * FROM Device";
                var rows = new List<string[]>();
                using (SqliteDataReader reader = select.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(reader.GetString).ToArray());
                }
                return rows;
            }
        }

        static void Call(Service1 service, string method, params object[] args)
        {
            // OnStart and OnStop are non-public; an exception thrown inside them arrives wrapped
            // in TargetInvocationException.
            typeof(Service1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        [Fact]
        public void StartTakesASnapshotAtOnceAndStopAnother()
        {
            StartServer();
            var service = new Service1();

            // The cast makes the empty array one argument; without it params would take the array
            // as the whole argument list.
            Call(service, "OnStart", (object)new string[0]);

            string[] row = Rows().Single();
            var timer = (System.Timers.Timer)typeof(Service1).GetField("timer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
            Assert.True(timer.Enabled);
            // 288000 ms is 4.8 minutes between snapshots.
            Assert.Equal(288000, timer.Interval);
            Assert.Equal(Environment.MachineName, row[1]);
            // Splitting on '$' gives three pieces, one of them empty; sorting makes the check
            // independent of the order in which keys are read.
            Assert.Equal(new[] { "", "First Program", "Second Program" }, row[13].Split('$').OrderBy(name => name));
            long memTotal = long.Parse(File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            // MemTotal is in kB and divided with integer division, so 16303412 kB gives "16".
            Assert.Equal((memTotal / 1000000).ToString(), row[9]);
            Assert.StartsWith("Name: ", row[14]);
            // Stops the timer so no further snapshot adds a row before the count below.
            timer.Enabled = false;

            Call(service, "OnStop");

            Assert.Equal(2, Rows().Count);
            // Every connection went back to the pool: once it is cleared, /proc/net/tcp lists none
            // established (01) to port 1433 (0599).
            SqlConnection.ClearAllPools();
            Assert.DoesNotContain(File.ReadLines("/proc/net/tcp"), line => line.Contains(":0599 01 "));
        }

        [Fact]
        public void SnapshotWithTheServerOutOfReachGoesToDisconnectTxt()
        {
            // No server is started here, so the connection fails and the snapshot is written to
            // the file instead.
            new Service1().WriteToData();

            string[] fields = File.ReadAllLines("Disconnect.txt").Single().Split('~');
            Assert.Equal(15, fields.Length);
            Assert.Equal(Environment.MachineName, fields[1]);
            Assert.Equal(WindowsIdentity.GetCurrent().Name, fields[4]);
            Assert.EndsWith("$", fields[13]);
            Assert.StartsWith("Name: ", fields[14]);
        }

        [Fact]
        public void ReplayInsertsTheBacklogOnceAndKeepsItInTheDaysFile()
        {
            string[] backlog = { "1/2/2026 10:00:00~a" + new string('~', 13), "1/2/2026 10:05:00~b" + new string('~', 13) };
            File.WriteAllLines("Disconnect.txt", backlog);
            StartServer();
            var service = new Service1();

            service.WriteToData();

            List<string[]> rows = Rows();
            // Replayed rows keep their recorded time in column 0 and come before the new snapshot.
            Assert.Equal(new[] { "1/2/2026 10:00:00", "1/2/2026 10:05:00" }, rows.Take(2).Select(row => row[0]));
            Assert.Equal(new[] { "a", "b", Environment.MachineName }, rows.Select(row => row[1]));
            Assert.False(File.Exists("Disconnect.txt"));
            Assert.Equal(backlog, File.ReadAllLines(Today));

            // A second outage on the same day: its backlog is sent once and joins the day's file.
            File.WriteAllLines("Disconnect.txt", backlog.Reverse());
            service.WriteToData();
            service.WriteToData();

            // Skip(3) passes over the first round's rows; two calls send the backlog once, then
            // one snapshot each.
            Assert.Equal(new[] { "b", "a", Environment.MachineName, Environment.MachineName }, Rows().Skip(3).Select(row => row[1]));
            Assert.Equal(backlog.Concat(backlog.Reverse()), File.ReadAllLines(Today));

            // A line cut short fails mid-replay: the row before it is sent once, and the line stays.
            File.WriteAllLines("Disconnect.txt", new[] { backlog[0], "cut short" });
            service.WriteToData();
            service.WriteToData();

            // One "a" from each of the first two rounds, plus one from this round despite two
            // calls.
            Assert.Equal(3, Rows().Count(row => row[1] == "a"));
            Assert.Equal(new[] { "cut short" }, File.ReadAllLines("Disconnect.txt"));
        }

        [Fact]
        public void InstallerRegistersTheServiceAsLocalSystem()
        {
            var installer = new ProjectInstaller();

            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            Assert.Equal(new Service1().ServiceName, installer.Installers.OfType<ServiceInstaller>().Single().ServiceName);
        }

        [Fact]
        public void WriteToFileAppendsToTheDaysLog()
        {
            // The log sits under the base directory, not the test folder, so it is deleted first
            // to leave only this test's lines.
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt");
            if (File.Exists(log)) File.Delete(log);
            var service = new Service1();

            service.WriteToFile("first");
            service.WriteToFile("second");

            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(log));
        }
    }
}
