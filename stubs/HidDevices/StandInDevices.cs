// Stand-in for the USB devices: a HidSharp DeviceList holding a stand-in fan hub and a stand-in
// LED controller, for machines where neither device can be attached. Each device answers the
// protocol that PortMaster and LedMaster speak, keeps what it was sent and prints one line for
// each command it receives.
using HidSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace HidDevices
{
    /// <summary>
    /// The device list that replaces DeviceList.Local.
    /// </summary>
    public class StandInDeviceList : DeviceList
    {
        public FanHub FanHub { get; } = new FanHub();
        public LedController LedController { get; } = new LedController();

        public override bool AreDriversBeingInstalled => false;

        public override IEnumerable<Device> GetAllDevices()
        {
            return new StandInDevice[] { this.FanHub, this.LedController }.Where(d => d.IsPlugged).ToArray();
        }

        /// <summary>
        /// Puts a new list of both devices into DeviceList.Local and returns it.
        /// </summary>
        public static StandInDeviceList Install()
        {
            var list = new StandInDeviceList();
            typeof(DeviceList).GetProperty("Local", BindingFlags.Public | BindingFlags.Static)
                .GetSetMethod(true).Invoke(null, new object[] { list });
            list.FanHub.List = list;
            list.LedController.List = list;
            return list;
        }
    }

    /// <summary>
    /// One stand-in device: 65-byte reports under report ID 1 in both directions.
    /// </summary>
    public abstract class StandInDevice : HidDevice
    {
        public const int ReportLength = 65;

        // Vendor page 0xFF00, usage 1; report ID 1 with 64 bytes of input and 64 bytes of output.
        static readonly byte[] descriptor =
        {
            0x06, 0x00, 0xFF, 0x09, 0x01, 0xA1, 0x01, 0x85, 0x01, 0x15, 0x00, 0x26, 0xFF, 0x00,
            0x75, 0x08, 0x95, 0x40, 0x09, 0x01, 0x81, 0x02, 0x09, 0x01, 0x91, 0x02, 0xC0
        };

        readonly int vendorID;
        readonly int productID;
        readonly string path;
        protected readonly object sync = new object();
        StandInStream stream;

        internal DeviceList List;

        public bool IsPlugged { get; private set; } = true;

        /// <summary>
        /// Comma-separated firmware info fields: chip, boot, type, company, product, version.
        /// </summary>
        public string Info { get; set; }
        public string BuildTime { get; set; } = "2026-03-05,13:45:10";

        /// <summary>
        /// The firmware image received through 0x0C pages (random tail bytes removed).
        /// </summary>
        public List<byte> Image { get; } = new List<byte>();
        public bool ImageComplete { get; private set; }

        protected StandInDevice(int vendorID, int productID, string path, string info)
        {
            this.vendorID = vendorID;
            this.productID = productID;
            this.path = path;
            this.Info = info;
        }

        public override int VendorID => this.vendorID;
        public override int ProductID => this.productID;
        public override int ReleaseNumberBcd => 0x0100;
        public override string DevicePath => this.path;
        public override string GetFileSystemName() => this.path;
        public override int GetMaxInputReportLength() => ReportLength;
        public override int GetMaxOutputReportLength() => ReportLength;
        public override int GetMaxFeatureReportLength() => 0;
        public override byte[] GetRawReportDescriptor() => (byte[])descriptor.Clone();

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            if (!this.IsPlugged) throw new IOException("device unplugged");
            this.stream = new StandInStream(this);
            return this.stream;
        }

        /// <summary>
        /// Ends the open stream and removes the device from the list.
        /// </summary>
        public void Unplug()
        {
            this.IsPlugged = false;
            this.stream?.Close();
            this.List?.RaiseChanged();
        }

        public void Plug()
        {
            this.IsPlugged = true;
            this.List?.RaiseChanged();
        }

        protected abstract string Name { get; }

        protected void Print(string text)
        {
            Console.WriteLine($"[{this.Name}] {text}");
        }

        /// <summary>
        /// Sends a report to the host: command, page and payload in PortMaster's layout.
        /// </summary>
        public void Reply(int command, int page, byte[] payload)
        {
            byte[] report = new byte[ReportLength];
            report[0] = 0x01;
            report[1] = (byte)command;
            report[3] = (byte)(page >> 8);
            report[4] = (byte)page;
            report[5] = (byte)payload.Length;
            payload.CopyTo(report, 6);
            this.stream?.Enqueue(report);
        }

        protected void ReplyText(int command, int page, string text)
        {
            this.Reply(command, page, Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// Handles one report written by the host.
        /// </summary>
        internal void Receive(byte[] report)
        {
            lock (this.sync)
            {
                this.Answer(report, report[1], (report[3] << 8) | report[4], report[5]);
            }
        }

        protected abstract void Answer(byte[] report, int command, int page, int length);

        /// <summary>
        /// 0x0B opens boot writing; 0x0C pages are kept until page 0xFFFF ends the image.
        /// </summary>
        protected bool AnswerUpgrade(byte[] report, int command, int page, int length)
        {
            if (command == 0x0B)
            {
                this.Print("upgrade start");
                this.Image.Clear();
                this.ImageComplete = false;
                this.Reply(0x0B, 0, new byte[] { 1 });
                return true;
            }
            if (command != 0x0C) return false;
            if (page == 0xFFFF)
            {
                this.ImageComplete = true;
                this.Print($"upgrade end, image of {this.Image.Count} bytes");
                return true;
            }
            this.Print($"upgrade page {page} of {length - 2} bytes");
            this.Image.AddRange(report.Skip(6).Take(length - 2));
            this.Reply(0x0C, page, new byte[0]);
            return true;
        }

        protected static string Colour(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// The host side of a stand-in device: writes reach the device, its replies are read back.
    /// </summary>
    class StandInStream : HidStream
    {
        readonly StandInDevice device;
        readonly BlockingCollection<byte[]> replies = new BlockingCollection<byte[]>();

        public StandInStream(StandInDevice device) : base(device)
        {
            this.device = device;
        }

        internal void Enqueue(byte[] report)
        {
            if (!this.replies.IsAddingCompleted) this.replies.Add(report);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Blocks until the device replies; returns 0 once the stream is closed.
            if (!this.replies.TryTake(out byte[] report, -1)) return 0;
            int length = Math.Min(count, report.Length);
            Array.Copy(report, 0, buffer, offset, length);
            return length;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (this.replies.IsAddingCompleted) throw new IOException("device unplugged");
            byte[] report = new byte[StandInDevice.ReportLength];
            Array.Copy(buffer, offset, report, 0, Math.Min(count, report.Length));
            this.device.Receive(report);
        }

        protected override void Dispose(bool disposing)
        {
            this.replies.CompleteAdding();
            base.Dispose(disposing);
        }

        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Flush() { }
        public override int ReadTimeout { get; set; } = -1;
        public override int WriteTimeout { get; set; } = -1;
    }
}
