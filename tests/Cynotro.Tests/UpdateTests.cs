using System.IO;
using System.Linq;
using HidDevices;
using LibCynotro;
using MelriVan.unit;
using Xunit;

namespace Cynotro.Tests
{
    public class UpdateTests
    {
        static object Entry(string name, string fileName, string version, int size) => new { name, fileName, version, size };

        static FtpInfo Read(string name)
        {
            FtpInfo found = null;
            FtpManager.ReadSoftwareVersion(name, info => found = info);
            return found;
        }

        [Fact]
        public void ReadSoftwareVersionFindsListedNamesOnly()
        {
            Window.NewProjectPath();
            Assert.Equal("error", Read("MelriVan").State);

            using (new FtpServer(new[] { Entry("Other", "other.exe", "9.0", 1), Entry("MelriVan", "MelriVan-2.0.exe", "2.0.0", 1234) }, new object[0]))
            {
                FtpInfo info = Read("MelriVan");
                Assert.Equal(("info", "MelriVan-2.0.exe", "2.0.0", 1234), (info.State, info.FileName, info.Version, info.Size));
                Assert.Equal("noDevice", Read("Unlisted").State);
            }
        }

        [Fact]
        public void FirmwareFromTheServerIsFlashedWhole()
        {
            using (var window = new Window())
            using (var server = new FtpServer(new object[0], new[] { Entry("FanHub", "fanhub.bin", "1.0.0", 0) }))
            {
                string image = BinFileTests.WriteImage("port", 0xFE60, "CH32F103,B1.0,F103,Cynotro,FanHub,1.0.1,");
                File.Copy(image, Path.Combine(server.Release, "firmware", "fanhub.bin"));
                DlInfo done = null;
                _ = FtpManager.DownloadFirmware("fanhub.bin", dl => done = dl.Progress >= 100 ? dl : null);
                Wait.Until(() => done != null);

                var master = new PortMaster(msg => { });
                master.Upgrade(new BinFile("port", done.Path));
                Wait.Until(() => window.Devices.FanHub.ImageComplete, 20000);
                master.Close();
                Assert.Equal(File.ReadAllBytes(image), window.Devices.FanHub.Image);
            }
        }

        [Fact]
        public void CheckAndDownloadThroughTheBridgeTellThePage()
        {
            using (var window = new Window())
            using (var server = new FtpServer(new[] { Entry("MelriVan", "setup.exe", "3.1.0", 5000) }, new object[0]))
            {
                File.WriteAllBytes(Path.Combine(server.Release, "software", "setup.exe"), Enumerable.Repeat((byte)7, 5000).ToArray());

                window.Bridge.CheckSoftwareUpdate();
                Assert.Contains("\"Version\":\"3.1.0\"", window.LastScript("onSoftware"));

                window.Bridge.DownloadUpgradeFile();
                Wait.Until(() => window.Output.Contains("\"Progress\":100.0"));
                Assert.Equal(5000, new FileInfo(Path.Combine(DirectoryManager.SoftwarePath, "setup.exe")).Length);
            }
        }
    }
}
