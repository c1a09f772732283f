// Replacement for LibreHardwareMonitorLib (the package is not served here): the members the
// program calls, under the library's own names, reading temperatures from Linux hwmon. Each
// folder under $HWMON_ROOT (default /sys/class/hwmon) is one hardware, typed by its "name" file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Only four kinds here, unlike LibreHardwareMonitor, whose HardwareType also lists
    /// motherboard, memory, storage, network and others.
    /// </summary>
    public enum HardwareType
    {
        Cpu,
        GpuNvidia,
        GpuAmd,
        GpuIntel
    }

    /// <summary>
    /// Only Temperature here. The library's SensorType also has load, clock, fan, voltage and more.
    /// </summary>
    public enum SensorType
    {
        Temperature
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IElement
    {
        void Accept(IVisitor visitor);
        void Traverse(IVisitor visitor);
    }

    public interface IComputer : IElement
    {
    }

    public interface IParameter : IElement
    {
    }

    /// <summary>
    /// The library's ISensor has many more members, such as Min, Max and Hardware. This stub keeps
    /// three.
    /// </summary>
    public interface ISensor : IElement
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware : IElement
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    public class Computer : IComputer
    {
        static readonly Dictionary<string, HardwareType> types = new Dictionary<string, HardwareType>
        {
            { "coretemp", HardwareType.Cpu }, { "k10temp", HardwareType.Cpu }, { "zenpower", HardwareType.Cpu },
            { "amdgpu", HardwareType.GpuAmd }, { "nouveau", HardwareType.GpuNvidia },
            { "i915", HardwareType.GpuIntel }, { "xe", HardwareType.GpuIntel }
        };

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        /// <summary>
        /// Finds the enabled hardware under the hwmon folder.
        /// </summary>
        public void Open()
        {
            // Hardware is found by scanning hwmon folders here, unlike the library, which reads
            // sensors through its own drivers. Without such folders the list stays empty.
            this.Hardware.Clear();
            string root = Environment.GetEnvironmentVariable("HWMON_ROOT") ?? "/sys/class/hwmon";
            if (!Directory.Exists(root)) return;
            foreach (string folder in Directory.GetDirectories(root).OrderBy(f => f, StringComparer.Ordinal))
            {
                string nameFile = Path.Combine(folder, "name");
                if (!File.Exists(nameFile) || !types.TryGetValue(File.ReadAllText(nameFile).Trim(), out HardwareType type)) continue;
                if (type == HardwareType.Cpu ? this.IsCpuEnabled : this.IsGpuEnabled)
                {
                    this.Hardware.Add(new HwmonHardware(folder, type));
                }
            }
        }

        public void Close()
        {
            this.Hardware.Clear();
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitComputer(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware hardware in this.Hardware)
            {
                hardware.Accept(visitor);
            }
        }
    }

    /// <summary>
    /// One hwmon folder; each temp*_input file is a temperature sensor.
    /// </summary>
    class HwmonHardware : IHardware
    {
        public string Name { get; }
        public HardwareType HardwareType { get; }
        public ISensor[] Sensors { get; }
        public IHardware[] SubHardware { get; } = new IHardware[0];

        public HwmonHardware(string folder, HardwareType type)
        {
            this.Name = File.ReadAllText(Path.Combine(folder, "name")).Trim() + " " + Path.GetFileName(folder);
            this.HardwareType = type;
            this.Sensors = Directory.GetFiles(folder, "temp*_input").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => (ISensor)new HwmonSensor(f)).ToArray();
        }

        public void Update()
        {
            foreach (HwmonSensor sensor in this.Sensors)
            {
                sensor.Update();
            }
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitHardware(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (ISensor sensor in this.Sensors)
            {
                sensor.Accept(visitor);
            }
        }
    }

    class HwmonSensor : ISensor
    {
        readonly string input;

        public string Name { get; }
        public SensorType SensorType => SensorType.Temperature;
        public float? Value { get; private set; }

        public HwmonSensor(string input)
        {
            this.input = input;
            string stem = Path.GetFileName(input).Replace("_input", "");
            string label = Path.Combine(Path.GetDirectoryName(input), stem + "_label");
            this.Name = File.Exists(label) ? File.ReadAllText(label).Trim() : stem;
        }

        /// <summary>
        /// Reads the millidegree value again; a read that fails leaves no value.
        /// </summary>
        public void Update()
        {
            try
            {
                this.Value = float.Parse(File.ReadAllText(this.input).Trim()) / 1000f;
            }
            catch (Exception)
            {
                this.Value = null;
            }
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitSensor(this);
        }

        /// <summary>
        /// Visits nothing here, unlike the library's sensors, which pass the visitor on to their
        /// parameters.
        /// </summary>
        public void Traverse(IVisitor visitor)
        {
        }
    }
}
