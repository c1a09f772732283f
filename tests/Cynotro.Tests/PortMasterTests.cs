/*
 * Drives a PortMaster against the FanHub of a freshly installed device list and checks both sides.
 * Each test issues commands, then reads the hub's recorded state or the PortMessages the master
 * reports through its callback. Most checks poll with Wait.Until for a message type or a master
 * property before asserting. xUnit builds a new instance per test, so each test gets its own hub,
 * queue and master, and Dispose closes the master when the test ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using HidDevices;
using LibCynotro;
using Xunit;

namespace Cynotro.Tests
{
    public class PortMasterTests : IDisposable
    {
        readonly FanHub hub = StandInDeviceList.Install().FanHub;
        /// <summary>
        /// A concurrent queue lets the test enumerate messages while the master keeps adding to it.
        /// </summary>
        readonly ConcurrentQueue<PortMessage> messages = new ConcurrentQueue<PortMessage>();
        readonly PortMaster master;

        public PortMasterTests()
        {
            // The master's callback is the queue's Enqueue, so reported messages collect here in
            // the order they arrive.
            this.master = new PortMaster(this.messages.Enqueue);
        }

        public void Dispose() => this.master.Close();

        bool Has(PortCmdType type) => this.messages.Any(m => m.Type == type);

        [Fact]
        public void HeartbeatFillsPortsFromHandshake()
        {
            // DeviceIn is present before any command is sent, so building the master is enough to
            // report the connected hub.
            Assert.True(this.Has(PortCmdType.DeviceIn));
            // Port 1's PWM and the temperatures are set before the heartbeat starts. The handshake
            // then fills Ports, port 1 comes back with PWM 40, the hub's speed 800 and PWMState
            // true, and 55 and 70 end up in hub.Cpu and hub.Gpu.
            this.master.SetPortPWM(new Port(1) { PWM = 40 });
            this.master.SetHandshakeData(55, 70);
            this.master.StartHeartbeat();

            Wait.Until(() => this.Has(PortCmdType.Handshake) && this.master.Ports.Count == 3);
            Assert.True(this.Has(PortCmdType.PortsChanged));
            Port port = this.master.Ports.Single(p => p.PortNumber == 1);
            Assert.Equal((40, 800, true), (port.PWM, port.Speed, port.PWMState));
            Assert.Equal((55, 70), (this.hub.Cpu, this.hub.Gpu));
        }

        [Fact]
        public void ReadsFirmwareInfoAndSN()
        {
            this.master.GetFirmwareInfo();
            this.master.GetMasterSN();
            // The wait checks the year as well as SnGet, so it ends only once both the firmware
            // info and the serial have arrived.
            Wait.Until(() => this.Has(PortCmdType.SnGet) && this.master.Info.Time.Year == 2026);
            Assert.Equal(("Cynotro", "FanHub", "1.0.0"), (this.master.Info.Company, this.master.Info.Product, this.master.Info.Version));
            Assert.Equal(new DateTime(2026, 3, 5, 13, 45, 10), this.master.Info.Time);
            Assert.Equal("FANHUB-STANDIN-0001", this.master.SN);

            // The serial is padded with NULs to 32 bytes and must appear on the hub as SN-NEW. The
            // five-byte serial sent next is not checked: the wait only needs the padded one to
            // reach the hub.
            this.master.SetMasterSN(Encoding.ASCII.GetBytes("SN-NEW".PadRight(32, '\0')));
            this.master.SetMasterSN(Encoding.ASCII.GetBytes("SHORT"));
            Wait.Until(() => this.hub.SN == "SN-NEW");
        }

        [Fact]
        public void SendsCurvePwmAndLightInTheirLayout()
        {
            var points = new List<PointF> { new PointF(0, 20), new PointF(50, 40), new PointF(70, 60), new PointF(80, 100), new PointF(100, 100) };
            this.master.SetPortData(2, 1, 2, points);
            this.master.SetPortPWM(new Port(0) { PWM = 30, IsMainboardPWM = true });
            var light = new Light { Mode = 4, Brightness = 80, Speed = 3, Symmetry = 1, Colors = new List<Color> { Color.FromArgb(10, 20, 30) } };
            this.master.SetLightInfo(1, light, true);

            // There is no wait here, because the curve, PWM and light writes are read from the hub
            // as soon as the calls return.
            Curve curve = this.hub.Curves[2];
            Assert.Equal((1, 2), (curve.Input, curve.Mode));
            Assert.Equal(points, curve.Points);
            Assert.Equal(30, this.hub.Pwm[0]);
            // The first ten light bytes begin with a command byte, then mode 4, brightness 80,
            // speed 3, a zero and symmetry 1, followed by the remaining bytes as listed.
            Assert.Equal(new byte[] { 0xE1, 4, 80, 3, 0, 1, 30, 10, 20, 0 }, this.hub.Lights[1].Take(10));
        }

        [Fact]
        public void UpgradeSendsEveryPage()
        {
            // The 1000 bytes are written to a temp file with a unique name, which BinFile then
            // reads.
            byte[] image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, image);

            this.master.Upgrade(new BinFile("port", path));

            Wait.Until(() => this.Has(PortCmdType.UpgradeSuccess));
            var progress = this.messages.Where(m => m.Type == PortCmdType.FanUpgrade).Select(m => m.Progress).ToList();
            // The 1000-byte image produces 21 FanUpgrade progress reports, none of them reaching
            // 100. The end of the upgrade is signalled by UpgradeSuccess instead.
            Assert.Equal(21, progress.Count);
            Assert.True(progress.Max() < 100);
            Assert.Equal(image, this.hub.Image);
            Assert.True(this.hub.ImageComplete);
        }

        [Fact]
        public void UnplugGivesDeviceOutAndPlugDeviceIn()
        {
            this.hub.Unplug();
            Wait.Until(() => this.Has(PortCmdType.DeviceOut) && !this.master.IsConnected);
            // Commands while no hub is held are dropped
            this.master.GetFirmwareInfo();
            this.master.SetPortData(0, 0, 0, null);
            this.master.SetLightInfo(0, new Light { Colors = new List<Color>() }, false);

            this.hub.Plug();
            Wait.Until(() => this.master.IsConnected);
            // One DeviceIn comes from building the master and one from the replug.
            Assert.Equal(2, this.messages.Count(m => m.Type == PortCmdType.DeviceIn));
        }

        [Fact]
        public void OutOfRangeTemperatureKeepsThePreviousOne()
        {
            this.master.SetHandshakeData(30, 40);
            // 150 is above the allowed range and -1 below it, so neither value replaces 30 and 40.
            this.master.SetHandshakeData(150, -1);
            this.master.GetPortsInfo(0);
            Assert.Equal((30, 40), (this.hub.Cpu, this.hub.Gpu));
        }

        [Fact]
        public void LightModeReplyReplacesTheEffects()
        {
            byte[] reply = { 3, 5, 0, 0, 2, 80 };
            // The reply holds effect codes 3 and 5, two zeros, speed 2 and brightness 80. It is
            // sent twice and LampEffects still holds only 3 and 5, so each reply replaces the list
            // and the zeros are not kept as effects.
            this.hub.Reply(0xBE, 0, reply);
            this.hub.Reply(0xBE, 0, reply);

            Wait.Until(() => this.messages.Count(m => m.Type == PortCmdType.LightMode) == 2);
            Assert.Equal(new[] { 3, 5 }, this.master.LampEffects);
            Assert.Equal((2, 80), (this.master.LampSpeed, this.master.LampBrightness));
        }

        [Fact]
        public void UnknownReplyIsReportedAsNone()
        {
            // A reply with a command byte the master does not handle is still reported, with type
            // None.
            this.hub.Reply(0x77, 0, new byte[0]);
            Wait.Until(() => this.Has(PortCmdType.None));
        }
    }
}
