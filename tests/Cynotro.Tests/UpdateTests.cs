/*
 * Tests FtpManager's version lookup and two update paths: firmware flashed while the window
 * starts, and a software download started through the bridge. All of them run against a local
 * FtpServer that is given entry lists and a release folder to serve from.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MelriVan.unit;
using Xunit;

namespace Cynotro.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Builds one listing entry. As these tests use it, FtpServer's first argument takes
        /// software entries and its second takes firmware entries.
        /// </summary>
        static object Entry(string name, string fileName, string version, int size) => new { name, fileName, version, size };

        static FtpInfo Read(string name)
        {
            FtpInfo found = null;
            // Read returns found immediately, so these tests rely on the callback having run
            // before ReadSoftwareVersion returns.
            FtpManager.ReadSoftwareVersion(name, info => found = info);
            return found;
        }

        [Fact]
        public void ReadSoftwareVersionFindsListedNamesOnly()
        {
            // A fresh project path with no server running gives the error state.
            Window.NewProjectPath();
            Assert.Equal("error", Read("MelriVan").State);

            using (new FtpServer(new[] { Entry("Other", "other.exe", "9.0", 1), Entry("MelriVan", "MelriVan-2.0.exe", "2.0.0", 1234) }, new object[0]))
            {
                FtpInfo info = Read("MelriVan");
                Assert.Equal(("info", "MelriVan-2.0.exe", "2.0.0", 1234), (info.State, info.FileName, info.Version, info.Size));
                // A name missing from the list gives noDevice rather than error.
                Assert.Equal("noDevice", Read("Unlisted").State);
            }
        }

        [Fact]
        public void NewerFirmwareIsFlashedWholeOnceTheUserSaysYes()
        {
            using (var server = new FtpServer(new object[0], new[] { Entry("FanHub", "fanhub.bin", "1.0.1", 0) }))
            using (var yes = new Timer { Interval = 100, Enabled = true })
            {
                // The image header carries version 1.0.1, matching the listed firmware entry.
                string image = BinFileTests.WriteImage("port", 0xFE60, "CH32F103,B1.0,F103,Cynotro,FanHub,1.0.1,");
                File.Copy(image, Path.Combine(server.Release, "firmware", "fanhub.bin"));
                // Every 100 ms the timer clicks any open Yes button, which answers the update
                // prompt that appears as the window starts.
                yes.Tick += (s, e) => Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Button>())
                    .FirstOrDefault(b => b.Text == "Yes")?.PerformClick();

                using (var window = new Window())
                {
                    // Flashing starts with the window, so the test waits up to 20 seconds for the
                    // complete image.
                    Wait.Until(() => window.Devices.FanHub.ImageComplete, 20000);
                    Assert.Equal(File.ReadAllBytes(image), window.Devices.FanHub.Image);
                }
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
                // The check passes the listed version to the page through onSoftware.
                Assert.Contains("\"Version\":\"3.1.0\"", window.LastScript("onSoftware"));

                window.Bridge.DownloadUpgradeFile();
                Wait.Until(() => window.Output.Contains("\"Progress\":100.0"));
                // The file is whole once the server ends the transfer, a moment after the last byte
                Wait.Until(() => new FileInfo(Path.Combine(DirectoryManager.SoftwarePath, "setup.exe")).Length == 5000);
            }
        }
    }
}
