using System;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using Xunit;

namespace km_updatecom.Tests
{
    public class RuleTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "km_updatecom_rules_" + Guid.NewGuid().ToString("N"));

        public RuleTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        [Fact]
        public void RunExeByProcess_StartsTheProgramWithItsArguments()
        {
            string trace = Path.Combine(dir, "trace.txt");
            Assert.Equal(1, Km_ComDownForm.RunExeByProcess("/bin/sh", "-c \"echo started > '" + trace + "'\"", "min"));
            Stand.WaitFor(() => Stand.Read(trace) == "started\n");
        }

        [Fact]
        public void IniFile_ReadsDefaultsForMissingKeys_AndWritesOneKeyKeepingTheOthers()
        {
            string path = Path.Combine(dir, "kmjxc.ini");
            File.WriteAllText(path, "; erp settings\n[SYSTEM]\nunion_ctrl=false\n\n[UNIONPAY]\nunion_ctrl = true\nunion_downurl=http://a/b.zip\n\n[OTHER]\nx=1\n");
            Km_IniFile ini = new Km_IniFile(path);
            Assert.Equal("true", ini.ReadString("UNIONPAY", "union_ctrl", "false"));
            Assert.Equal("none", ini.ReadString("UNIONPAY", "x", "none"));
            Assert.Equal("none", ini.ReadString("MISSING", "union_ctrl", "none"));

            ini.IniWriteValue("UNIONPAY", "union_downurl", "");
            ini.IniWriteValue("UNIONPAY", "union_ctrlerrnum", "1");
            ini.IniWriteValue("NEW", "k", "v");
            Assert.Equal("; erp settings\n[SYSTEM]\nunion_ctrl=false\n\n[UNIONPAY]\nunion_ctrl = true\nunion_downurl=\nunion_ctrlerrnum=1\n\n[OTHER]\nx=1\n[NEW]\nk=v\n",
                File.ReadAllText(path).Replace("\r", ""));
        }

        [Fact]
        public void UpFileApi_OverwritesUnzippedAndTargetFiles_AndFailsOnABadZip()
        {
            string zip = Path.Combine(dir, "tool.zip"), unzip = Path.Combine(dir, "tool"), target = Path.Combine(dir, "app");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (StreamWriter w = new StreamWriter(archive.CreateEntry("sub/a.txt").Open())) w.Write("new");
            Directory.CreateDirectory(Path.Combine(unzip, "sub"));
            Directory.CreateDirectory(Path.Combine(target, "sub"));
            File.WriteAllText(Path.Combine(unzip, "sub", "a.txt"), "old unzipped");
            File.WriteAllText(Path.Combine(target, "sub", "a.txt"), "old");

            Assert.True(ZipHelper.UpFileApi(zip, unzip, target));
            Assert.Equal("new", File.ReadAllText(Path.Combine(unzip, "sub", "a.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "sub", "a.txt")));

            File.WriteAllText(zip, "not a zip");
            Assert.False(ZipHelper.UpFileApi(zip, unzip, target));
        }

        [Fact]
        public void SendRequest_ReturnsEmptyAndTheError_WhenTheServiceIsUnreachable()
        {
            string err = "";
            Assert.Equal("", Km_HttpHelper.SendRequest("http://127.0.0.1:1/OSSService.asmx", ref err));
            Assert.NotEqual("", err);
        }

        [Fact]
        public void CheckValidationResult_AcceptsOnlyACertificateWithoutErrors()
        {
            Assert.True(Km_ComDownForm.CheckValidationResult(null, null, null, SslPolicyErrors.None));
            Assert.False(Km_ComDownForm.CheckValidationResult(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }
    }
}
