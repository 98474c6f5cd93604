using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace km_updatecom.Tests
{
    /// <summary>
    /// The stand-in update service of stubs/ over a folder of zips, and the built program beside it.
    /// </summary>
    public class Stand : IDisposable
    {
        public readonly string Work = Path.Combine(Path.GetTempPath(), "km_updatecom_tests_" + Guid.NewGuid().ToString("N"));
        public readonly string BuildDir;
        public readonly int Port;
        private readonly Process server;
        private readonly List<Process> started = new List<Process>();

        public Stand()
        {
            string testDir = AppDomain.CurrentDomain.BaseDirectory;
            string root = Path.GetFullPath(Path.Combine(testDir, "..", "..", "..", ".."));
            BuildDir = Path.Combine(root, "bin", new DirectoryInfo(testDir).Parent.Name, "net48");
            string zips = Path.Combine(Work, "zips");
            Directory.CreateDirectory(zips);
            using (ZipArchive zip = ZipFile.Open(Path.Combine(zips, "demo.zip"), ZipArchiveMode.Create))
            {
                foreach (string name in new[] { "a.txt", "b.txt" })
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write("new " + name);
            }
            ProcessStartInfo info = new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "update_server.py") + "\" 0 \"" + zips + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true; // its request log
            server = Process.Start(info);
            server.BeginErrorReadLine();
            Port = int.Parse(server.StandardOutput.ReadLine());
        }

        public string Url(string zip) { return "http://127.0.0.1:" + Port + "/" + zip; }

        // Copies the built program into dir and starts it there, as the ERP program would.
        public Process Run(string dir, string args)
        {
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(BuildDir))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "km_updatecom.exe") + "\" " + args);
            info.UseShellExecute = false;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Port;
            started.Add(Process.Start(info));
            return started[started.Count - 1];
        }

        public static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 600 && !done(); i++) { Application.DoEvents(); Thread.Sleep(100); } // the form's Invoke runs here
            Assert.True(done(), "timed out");
        }

        public static string Read(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }

        public void Dispose()
        {
            foreach (Process p in started)
                if (!p.HasExited) p.Kill();
            server.Kill();
            Directory.Delete(Work, true);
        }
    }

    public class RunTests : IClassFixture<Stand>
    {
        private readonly Stand stand;

        public RunTests(Stand stand) { this.stand = stand; }

        [Fact]
        public void ToolDownload_AsksForOperType_InstallsToolName_AndLogsTheRun()
        {
            string app = Path.Combine(stand.Work, "tool");
            string log = Path.Combine(app, "km_updatecom.log");
            // the run ends in a modal success box: the process is stopped with the stand
            stand.Run(app, "demo demotool");
            Stand.WaitFor(() => Stand.Read(log).Contains("demotool下载成功"));
            Assert.Equal("new a.txt", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("new b.txt", File.ReadAllText(Path.Combine(app, "b.txt")));
            Assert.False(File.Exists(Path.Combine(app, "comdown", "demotool.zip"))); // else the next run would resume onto it
            Assert.True(File.Exists(Path.Combine(app, "comdown", "demotool", "a.txt")));
            Assert.Contains("1.开始下载......", Stand.Read(log));
        }

        [Fact]
        public void ToolDownload_ShowsTheServiceError_AndDownloadButtonRunsAgain()
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + stand.Port);
            Km_DownParm.OperType = Km_DownParm.ToolName = "nosuch";
            using (Km_ComDownForm form = new Km_ComDownForm())
            {
                Control text = form.Controls.Find("textBox1", true)[0];
                Stand.WaitFor(() => text.Text.Contains("获取nosuch:没有nosuch的更新包"));
                Thread.Sleep(500); // the run's thread ends just after its last line
                form.Show();
                ((Button)form.Controls.Find("button6", true)[0]).PerformClick();
                Stand.WaitFor(() => text.Text.Split(new[] { "没有nosuch的更新包" }, StringSplitOptions.None).Length == 3);
            }
        }

        [Fact]
        public void ComponentUpdate_ReplacesErpFiles_KeepsBackups_AndWritesIni()
        {
            string erp = Path.Combine(stand.Work, "erp");
            string ini = Path.Combine(erp, "kmjxc.ini");
            Directory.CreateDirectory(erp);
            File.WriteAllText(Path.Combine(erp, "a.txt"), "old a.txt");
            File.WriteAllText(ini, "[SYSTEM]\nname=erp\n[UNIONPAY]\nunion_downurl=" + stand.Url("demo.zip") + "\nunion_ctrlerrnum=2\n"
                + "union_erpdownurl=" + stand.Url("demo.zip") + "\nunion_erpvision=10.2\n");
            Assert.True(stand.Run(Path.Combine(erp, "upd"), "unionUpdate").WaitForExit(60000));
            Assert.Equal("new a.txt", File.ReadAllText(Path.Combine(erp, "a.txt")));
            Assert.Equal("old a.txt", File.ReadAllText(Path.Combine(erp, "upd", "unionUpdatebak", "a.txt")));
            Assert.Contains("union_ctrlerrnum=0\n", File.ReadAllText(ini).Replace("\r", ""));
            Assert.Contains("union_downurl=\n", File.ReadAllText(ini).Replace("\r", ""));

            Assert.True(stand.Run(Path.Combine(erp, "upd"), "adv10Update").WaitForExit(60000));
            Assert.Equal("new a.txt", File.ReadAllText(Path.Combine(erp, "upd", "adv10Updatebak", "a.txt")));
            Assert.Contains("union_erpvisiondown=10.2\n", File.ReadAllText(ini).Replace("\r", ""));
            Assert.Contains("union_erpdownurl=\n", File.ReadAllText(ini).Replace("\r", ""));
            Assert.Contains("name=erp\n", File.ReadAllText(ini).Replace("\r", ""));
        }

        [Fact]
        public void ComponentUpdate_FailedDownload_IsLogged_AndSetsErrNumUnderUnionCtrl()
        {
            string erp = Path.Combine(stand.Work, "erp_fail");
            string ini = Path.Combine(erp, "kmjxc.ini");
            Directory.CreateDirectory(erp);
            File.WriteAllText(ini, "[UNIONPAY]\nunion_ctrl=true\nunion_downurl=" + stand.Url("missing.zip") + "\nunion_ctrlerrnum=0\n");
            Assert.True(stand.Run(Path.Combine(erp, "upd"), "unionUpdate").WaitForExit(60000));
            Assert.Contains("union_ctrlerrnum=1", File.ReadAllText(ini));
            Assert.Contains("unionUpdate下载失败!", Stand.Read(Path.Combine(erp, "upd", "km_updatecom.log")));
        }
    }
}
