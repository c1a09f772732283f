using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using HidDevices;
using LibCynotro;
using MelriVan.unit;
using Newtonsoft.Json;
using Xunit;

namespace Cynotro.Tests
{
    public class DeviceTests : IDisposable
    {
        readonly Window window;

        public DeviceTests()
        {
            // A CPU and two GPUs under a hwmon folder of the test's own
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            void hwmon(string folder, string name, params int[] temperatures)
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
                File.WriteAllText(Path.Combine(root, folder, "name"), name + "\n");
                for (int i = 0; i < temperatures.Length; i++)
                {
                    // Values are written in millidegrees: 45 becomes "45000", which the stub
                    // divides back to 45.
                    File.WriteAllText(Path.Combine(root, folder, $"temp{i + 1}_input"), temperatures[i] * 1000 + "\n");
                }
            }
            hwmon("hwmon0", "k10temp", 45, 52);
            hwmon("hwmon1", "amdgpu", 60, 75);
            hwmon("hwmon2", "nouveau", 48);
            // acpitz is not in the stub's name table, so Open skips this folder.
            hwmon("hwmon3", "acpitz", 90);
            // Set before the window is built, since the stub reads it in Open.
            Environment.SetEnvironmentVariable("HWMON_ROOT", root);
            this.window = new Window();
        }

        public void Dispose() => this.window.Dispose();

        static string Json(object value) => JsonConvert.SerializeObject(value);

        [Fact]
        public void SendPortDataReachesTheFanHub()
        {
            // Mode i gives the three ports modes 0, 1 and 2. The asserts below expect mode 0 to
            // send Points, mode 1 SilentPoints and mode 2 PerformancePoints.
            var ports = Enumerable.Range(0, 3).Select(i => new PhPort(i) { Mode = i }).ToList();
            ports[1].phLight.FixedColor = new List<Color> { Color.FromArgb(1, 2, 3) };
            ports[1].phLight.Value = 70;

            this.window.Bridge.SendPortData(false, Json(ports));

            var hub = this.window.Devices.FanHub;
            Assert.Equal(ports[0].Points, hub.Curves[0].Points);
            Assert.Equal(ports[1].SilentPoints, hub.Curves[1].Points);
            Assert.Equal(ports[2].PerformancePoints, hub.Curves[2].Points);
            // Bytes 2 to 8 of port 1's light block: the value 70, two zeros, a 1, then the colour
            // with red 1, green 2 and blue 3, expected in the order 3, 1, 2.
            Assert.Equal(new byte[] { 70, 0, 0, 1, 3, 1, 2 }, hub.Lights[1].Skip(2).Take(7));
        }

        [Fact]
        public void SendLedDataReachesTheLedController()
        {
            var led = new PhLed { brightness = 55, layoutIndex = 3 };
            led.leds.Add(new PhLedItem(4) { index = 1, text = "CPU" });

            this.window.Bridge.SendLedData(Json(led));

            var controller = this.window.Devices.LedController;
            // Polled, since the widget block may land after SendLedData returns. Byte 0 of the
            // block is expected to be the layout index 3 and byte 1 the item type 4.
            Wait.Until(() => controller.Widgets[1] != null);
            Assert.Equal(("CPU", 55, 3, 4), (controller.Texts[1], controller.Brightness, (int)controller.Widgets[1][0], (int)controller.Widgets[1][1]));
        }

        [Fact]
        public void SafetyPreviewIsFollowedBySavedPortOnlyWhenAsked()
        {
            var hub = this.window.Devices.FanHub;
            string preview = Json(Enumerable.Range(0, 3).Select(i => new PhPort(i) { Mode = 2 }).ToList());

            this.window.Bridge.PortConfigChanged(false, preview);
            // A condition that never holds makes this a 4.5 s pause that tolerates the timeout.
            // The preview sent with false must still be in force after it.
            Wait.Until(() => false, 4500, allowTimeout: true);
            Assert.All(hub.Curves, c => Assert.Equal(2, c.Mode));

            this.window.Bridge.PortConfigChanged(true, preview);
            Assert.All(hub.Curves, c => Assert.Equal(2, c.Mode));
            // With true, the preview takes effect at once and is then replaced, within 6 s, by
            // mode 0 on every port.
            Wait.Until(() => hub.Curves.All(c => c.Mode == 0), 6000);
        }

        [Fact]
        public void UnplugIsShownAtOnceAndPlugSendsTheSavedPortsAgain()
        {
            var hub = this.window.Devices.FanHub;
            this.window.Bridge.PortConfigChanged(false, Json(Enumerable.Range(0, 3).Select(i => new PhPort(i) { Mode = 2 }).ToList()));

            void replug(StandInDevice device, string name)
            {
                // Unplugged off the UI thread while the window pumps without pause, as under Application.Run
                new Thread(device.Unplug).Start();
                // DoEvents keeps handling window messages for 500 ms, so the unplug from the other
                // thread must reach the onDevice script within that time without the UI thread
                // being blocked.
                for (var end = DateTime.Now.AddMilliseconds(500); DateTime.Now < end;) Application.DoEvents();
                Assert.Contains($"\"{name}\":false", this.window.LastScript("onDevice"));
                device.Plug();
                Wait.Until(() => this.window.LastScript("onDevice").Contains($"\"{name}\":true"));
            }
            replug(hub, "fan");
            // After the replug the curves are expected back at mode 0 rather than the mode 2 of
            // the earlier preview, so the ports are sent again on plugging in.
            Wait.Until(() => hub.Curves.All(c => c.Mode == 0));
            replug(this.window.Devices.LedController, "led");
        }

        [Fact]
        public void HeartbeatCarriesCpuAndChosenGpuTemperatures()
        {
            var hub = this.window.Devices.FanHub;
            var controller = this.window.Devices.LedController;
            // 52 is the higher k10temp reading and 60 the first amdgpu reading. Both devices must
            // carry the same pair.
            Wait.Until(() => (hub.Cpu, hub.Gpu, controller.Cpu, controller.Gpu) == (52, 60, 52, 60));
            // Each GPU is named by its hwmon name plus its folder, and that is the key
            // SetCurrentGpu takes below.
            Assert.Contains("\"gpus\":[{\"Name\":\"amdgpu hwmon1\",\"Temperature\":60,\"HotTemperature\":75},{\"Name\":\"nouveau hwmon2\"", this.window.Output);

            this.window.Bridge.SetCurrentGpu("nouveau hwmon2");
            // nouveau has a single reading, 48.
            Wait.Until(() => (hub.Gpu, controller.Gpu) == (48, 48));
        }

        [Fact]
        public void ClockWidgetsGiveHourAndMinuteToTheLedHeartbeat()
        {
            var zones = TimeZoneInfo.GetSystemTimeZones().ToList();
            // Gives the first zone with zero offset and no daylight saving, so its clock equals
            // UTC all year. The list index is passed as timeZone.
            int utc = zones.FindIndex(z => z.BaseUtcOffset == TimeSpan.Zero && !z.SupportsDaylightSavingTime);
            var led = new PhLed();
            led.leds.Add(new PhLedItem(1) { index = 0, isHour12 = true, timeZone = utc });
            led.leds.Add(new PhLedItem(1) { index = 2 });
            this.window.Bridge.SaveLedData(0, Json(led));

            var controller = this.window.Devices.LedController;
            Wait.Until(() =>
            {
                DateTime now = DateTime.Now, utcNow = DateTime.UtcNow;
                // Widget index n fills time bytes 2n and 2n+1, and unused pairs stay 255. The
                // 12-hour form maps hour 0 to 12 and hour 13 to (13 + 11) % 12 + 1 = 1. The values
                // are recomputed on each poll, so a minute turning over does not fail the test.
                int[] expected = { (utcNow.Hour + 11) % 12 + 1, utcNow.Minute, 255, 255, now.Hour, now.Minute, 255, 255, 255, 255, 255, 255 };
                return controller.Times.SequenceEqual(expected);
            });
        }
    }
}
