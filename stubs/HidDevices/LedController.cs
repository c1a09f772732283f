// Stand-in for the LED display controller (see StandInDevices.cs).
using System.Linq;
using System.Text;

namespace HidDevices
{
    public class LedController : StandInDevice
    {
        public LedController() : base(0x2E3C, 0x6500, @"\\?\hid#vid_2e3c&pid_6500#stand-in", "GD32F303,B1.0,F303,Cynotro,LedPanel,1.0.0")
        {
        }

        protected override string Name => "led controller";

        public int Cpu { get; private set; }
        public int Gpu { get; private set; }
        /// <summary>
        /// The 12 time bytes of the last heartbeat.
        /// </summary>
        public int[] Times { get; private set; } = new int[12];
        public int Brightness { get; private set; } = -1;
        /// <summary>
        /// Text of each widget index (0x02).
        /// </summary>
        public string[] Texts { get; } = new string[6];
        /// <summary>
        /// 19-byte block of each widget index (0x03), and the widget count the last one gave.
        /// </summary>
        public byte[][] Widgets { get; } = new byte[6][];
        public int WidgetCount { get; private set; }

        protected override void Answer(byte[] report, int command, int page, int length)
        {
            switch (command)
            {
                case 0x01:
                    this.Cpu = report[6];
                    this.Gpu = report[7];
                    this.Times = report.Skip(9).Take(12).Select(b => (int)b).ToArray();
                    this.Print($"heartbeat cpu {this.Cpu} gpu {this.Gpu} times {string.Join(" ", this.Times)}");
                    this.Reply(0x15, 0, new byte[0]);
                    break;
                case 0x0d:
                    this.Print("firmware info");
                    this.ReplyText(0x0d, 0, this.Info);
                    this.ReplyText(0x0d, 1, this.BuildTime);
                    break;
                case 0x04:
                    this.Brightness = report[6];
                    this.Print($"brightness {this.Brightness}");
                    break;
                case 0x02:
                    int index = report[6];
                    this.Texts[index] = Encoding.Default.GetString(report, 7, length - 1);
                    this.Print($"text widget {index} \"{this.Texts[index]}\"");
                    break;
                case 0x03:
                    byte[] block = report.Skip(6).Take(length).ToArray();
                    this.WidgetCount = report[2];
                    this.Widgets[page] = block;
                    this.Print($"widget {page} of {this.WidgetCount}: layout {block[0]} menu {block[1]} bytes {string.Join(" ", block.Skip(2).Select(b => b.ToString("X2")))}");
                    break;
                default:
                    if (!this.AnswerUpgrade(report, command, page, length))
                    {
                        this.Print($"unknown command 0x{command:X2}");
                    }
                    break;
            }
        }
    }
}
