using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using HidDevices;
using LibCynotro;
using Xunit;

namespace Cynotro.Tests
{
    public class LedMasterTests : IDisposable
    {
        readonly LedController led = StandInDeviceList.Install().LedController;
        readonly ConcurrentQueue<LedMessage> messages = new ConcurrentQueue<LedMessage>();
        readonly LedMaster master;

        public LedMasterTests()
        {
            this.master = new LedMaster(this.messages.Enqueue);
        }

        public void Dispose() => this.master.Close();

        bool Has(LedCmdType type) => this.messages.Any(m => m.Type == type);

        [Fact]
        public void HeartbeatCarriesTemperaturesAndTimes()
        {
            // Asserted with no wait, so the controller must already be reported once the
            // constructor has returned.
            Assert.True(this.Has(LedCmdType.DeviceIn));
            int[] times = Enumerable.Range(1, 12).ToArray();
            this.master.SetHandshakeData(40, 65, times);
            this.master.StartHeartbeat();

            Wait.Until(() => this.led.Cpu == 40);
            Assert.Equal(65, this.led.Gpu);
            Assert.Equal(times, this.led.Times);
        }

        [Fact]
        public void ReadsFirmwareInfo()
        {
            this.master.GetFirmwareInfo();
            Wait.Until(() => this.Has(LedCmdType.ProductInfo));
            // Product and version are the fifth and sixth comma fields of the controller's Info
            // string, and the time comes from its BuildTime.
            Assert.Equal(("LedPanel", "1.0.0"), (this.master.Info.Product, this.master.Info.Version));
            Assert.Equal(new DateTime(2026, 3, 5, 13, 45, 10), this.master.Info.Time);
        }

        [Fact]
        public void BrightnessOutsideZeroToHundredIsIgnored()
        {
            this.master.SetLedBrightness(30);
            this.master.SetLedBrightness(101);
            this.master.SetLedBrightness(-1);
            // 101 and -1 fall outside 0 to 100 and are dropped, so the last value kept is 30.
            Assert.Equal(30, this.led.Brightness);
        }

        [Fact]
        public void LedDataSendsTextsAndWidgetBlocks()
        {
            var data = new PhLed { layoutIndex = 2 };
            data.leds.Add(new PhLedItem(1) { index = 0, isHour12 = true, alarmValue = "7:30" });
            data.leds.Add(new PhLedItem(4) { index = 3, text = "Hello", isScroll = true });
            this.master.SetLedData(data);

            Wait.Until(() => this.led.Widgets[3] != null);
            Assert.Equal("Hello", this.led.Texts[3]);
            // Two items, so the count the controller takes from report byte 2 is 2.
            Assert.Equal(2, this.led.WidgetCount);
            // Block byte 0 is the layout index and byte 1 the item type. The alarm "7:30" is
            // expected as 7 and 30 at bytes 10 and 11.
            Assert.Equal(new byte[] { 2, 1, 2, 0 }, this.led.Widgets[0].Take(4));
            Assert.Equal(new byte[] { 7, 30 }, this.led.Widgets[0].Skip(10).Take(2));
            Assert.Equal(new byte[] { 2, 4, 1, 2, 255, 255, 255 }, this.led.Widgets[3].Take(7));
        }

        [Fact]
        public void TextLimitAndLengthCountEncodedBytes()
        {
            var data = new PhLed { layoutIndex = 1 };
            // Two characters that each take more than one byte once encoded. The controller
            // decodes length - 1 bytes from byte 7, so a length counted in characters would cut
            // the text.
            data.leds.Add(new PhLedItem(4) { index = 1, text = "温度" });
            // Thirty such characters exceed the text limit, so no text reaches index 2, while its
            // widget block still does.
            data.leds.Add(new PhLedItem(4) { index = 2, text = new string('温', 30) });
            this.master.SetLedData(data);

            Wait.Until(() => this.led.Widgets[2] != null);
            Assert.Equal("温度", this.led.Texts[1]);
            Assert.Null(this.led.Texts[2]);
        }

        [Fact]
        public void ClosedMasterLeavesThePluggedControllerAlone()
        {
            this.master.Close();
            Wait.Until(() => this.Has(LedCmdType.DeviceOut));

            // Plug raises the list's Changed event, and the closed master must not connect again.
            this.led.Plug();
            Assert.False(this.master.IsConnected);
        }

        [Fact]
        public void UpgradeSendsEveryPage()
        {
            // 500 bytes make ten 48-byte pages and a 20-byte last page. i * 3 wraps past 255, so
            // the pages differ.
            byte[] image = Enumerable.Range(0, 500).Select(i => (byte)(i * 3)).ToArray();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, image);

            this.master.Upgrade(new BinFile("led", path));

            Wait.Until(() => this.Has(LedCmdType.UpgradeSuccess));
            // Progress messages stay under 100, and completion is reported only as UpgradeSuccess.
            Assert.True(this.messages.Where(m => m.Type == LedCmdType.LedUpgrade).All(m => m.Progress < 100));
            Assert.Equal(image, this.led.Image);
        }

        [Fact]
        public void UnknownReplyIsReportedAsNone()
        {
            // The device sends command 0x77 unprompted, and the master has no meaning for it.
            this.led.Reply(0x77, 0, new byte[0]);
            Wait.Until(() => this.Has(LedCmdType.None));
        }
    }
}
