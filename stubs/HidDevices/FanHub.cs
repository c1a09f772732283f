// Stand-in for the three-port fan hub (see StandInDevices.cs).
using System;
using System.Drawing;
using System.Linq;
using System.Text;

namespace HidDevices
{
    /// <summary>
    /// A curve as the hub keeps it: the temperature input (0 CPU, 1 GPU), the mode and the points.
    /// </summary>
    public class Curve
    {
        public int Input;
        public int Mode;
        public PointF[] Points;

        /// <summary>
        /// The curve's Y at a temperature, linear between points and flat beyond them.
        /// </summary>
        public int ValueAt(int temperature)
        {
            var points = this.Points.Where(p => p.X > 0 || p.Y > 0).ToArray();
            if (points.Length == 0) return 0;
            if (temperature <= points[0].X) return (int)points[0].Y;
            for (int i = 1; i < points.Length; i++)
            {
                PointF a = points[i - 1], b = points[i];
                if (temperature <= b.X)
                {
                    return (int)(a.Y + (b.Y - a.Y) * (temperature - a.X) / (b.X - a.X));
                }
            }
            return (int)points[points.Length - 1].Y;
        }
    }

    public class FanHub : StandInDevice
    {
        public FanHub() : base(1046, 29560, @"\\?\hid#vid_0416&pid_7378&mi_02&col01#stand-in", "CH32F103,B1.0,F103,Cynotro,FanHub,1.0.0")
        {
        }

        protected override string Name => "fan hub";

        public int Cpu { get; private set; }
        public int Gpu { get; private set; }
        /// <summary>
        /// PWM set for each port by 0x81 with two bytes.
        /// </summary>
        public int[] Pwm { get; } = new int[3];
        /// <summary>
        /// Curve set for each port by 0x81 with twelve bytes; it wins over a PWM set before it.
        /// </summary>
        public Curve[] Curves { get; } = new Curve[3];
        /// <summary>
        /// The 38-byte light payload sent for each port by 0x65.
        /// </summary>
        public byte[][] Lights { get; } = new byte[3][];
        public string SN { get; set; } = "FANHUB-STANDIN-0001";

        public int PwmOf(int port)
        {
            Curve curve = this.Curves[port];
            return curve == null ? this.Pwm[port] : curve.ValueAt(curve.Input == 0 ? this.Cpu : this.Gpu);
        }

        protected override void Answer(byte[] report, int command, int page, int length)
        {
            byte[] payload = report.Skip(6).Take(length).ToArray();
            switch (command)
            {
                case 0xCC:
                    this.Cpu = report[6];
                    this.Gpu = report[7];
                    byte[] records = new byte[12];
                    for (int port = 0; port < 3; port++)
                    {
                        int pwm = this.PwmOf(port);
                        records[port * 4] = (byte)(0x40 | port);
                        records[port * 4 + 1] = (byte)((pwm * 20) >> 8);
                        records[port * 4 + 2] = (byte)(pwm * 20);
                        records[port * 4 + 3] = (byte)pwm;
                    }
                    this.Print($"heartbeat cpu {this.Cpu} gpu {this.Gpu}, pwm {this.PwmOf(0)} {this.PwmOf(1)} {this.PwmOf(2)}");
                    this.Reply(0xCC, 0, records);
                    break;
                case 0x9D:
                    this.Print("firmware info");
                    this.ReplyText(0x9D, 0, this.Info);
                    this.ReplyText(0x9D, 1, this.BuildTime);
                    break;
                case 0x05:
                    this.Print("get SN");
                    this.Reply(0x05, 0, Encoding.ASCII.GetBytes(this.SN.PadRight(32, '\0')));
                    break;
                case 0x41:
                    this.SN = Encoding.ASCII.GetString(payload).TrimEnd('\0');
                    this.Print($"set SN {this.SN}");
                    break;
                case 0x81 when length == 2:
                    int target = payload[0] & 0x0F;
                    this.Pwm[target] = payload[1];
                    this.Curves[target] = null;
                    this.Print($"pwm port {target} {((payload[0] & 0x80) != 0 ? "mainboard " : "")}value {payload[1]}");
                    break;
                case 0x81 when length == 12:
                    var curve = new Curve
                    {
                        Input = payload[0] >> 6,
                        Mode = payload[1],
                        Points = Enumerable.Range(0, 5).Select(i => new PointF(payload[2 + i * 2], payload[3 + i * 2])).ToArray()
                    };
                    int curvePort = (payload[0] & 0x3F) - 20;
                    this.Curves[curvePort] = curve;
                    this.Print($"curve port {curvePort} input {curve.Input} mode {curve.Mode} points {string.Join(" ", curve.Points.Select(p => p.X + "," + p.Y))}");
                    break;
                case 0x65:
                    int lightPort = payload[0] & 0x1F;
                    this.Lights[lightPort] = payload;
                    string colours = string.Join(" ", Enumerable.Range(0, payload[5]).Select(i => Colour(payload[7 + i * 4], payload[8 + i * 4], payload[6 + i * 4])));
                    this.Print($"light port {lightPort} power {payload[0] >> 7} same-as-port-0 {(payload[0] >> 6) & 1} symmetry {(payload[0] >> 5) & 1} mode {payload[1]} brightness {payload[2]} speed {payload[3]} direction {payload[4]} colours {colours}");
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
