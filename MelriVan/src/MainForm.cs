/*
 * Hosts the app's HTML page in a browser and acts as its back end: the page calls this form's
 * public methods through the object registered as "bridge", and the form answers by calling page
 * functions such as onProfiles, onDevice and onSensors with JSON arguments. Profiles are kept as a
 * list with a current index, and both are written to profiles.dat with BinaryFormatter after each
 * switch, rename or saved edit. The fan hub and LED controller are driven through PortMaster and
 * LedMaster, which are created once the window handle exists, and their messages are moved to the
 * UI thread before they are handled. A one-second timer reads CPU and GPU temperatures, passes
 * them to both devices, restores ended safety previews and reports the readings to the page.
 */
using CefSharp.WinForms;
using LibCynotro;
using LibreHardwareMonitor.Hardware;
using MelriVan.unit;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelriVan
{
    /// <summary>
    /// The main window: the page in the browser, the Save and Send buttons under it, the profiles,
    /// the fan hub and LED controller, and the sensors.
    /// </summary>
    public class MainForm : Form
    {
        #region Property

        private ChromiumWebBrowser browser;
        private Button saveButton;
        private Button sendButton;

        private List<Profile> profiles;
        /// <summary>
        /// Index into profiles of the profile in use; it is saved and loaded together with the
        /// list, and CurrentProfile indexes the list with it directly.
        /// </summary>
        private int currentIndex;

        /// <summary>
        /// Both masters stay null until OnHandleCreated, which is why code outside their own
        /// message handlers guards them with null checks or ?. .
        /// </summary>
        private PortMaster portMaster;
        private LedMaster ledMaster;
        /// <summary>
        /// Each flag is set by the first ProductInfo after a connection so that the firmware
        /// question comes once per connection, and the matching DeviceOut clears it.
        /// </summary>
        private bool portFirmwareChecked;
        private bool ledFirmwareChecked;

        private Computer computer;
        private Timer sensorTimer;
        /// <summary>
        /// GPU name chosen on the page; SensorTimer_Tick prefers the GPU of that name and otherwise
        /// takes the first GPU it finds.
        /// </summary>
        private string currentGpu;

        // Ports sent as a safety preview; each is restored when its timer ends
        private List<PhPort> previewPorts = new List<PhPort>();

        /// <summary>
        /// Last software info from the server; DownloadUpgradeFile acts only when its State is
        /// "info".
        /// </summary>
        private FtpInfo softwareInfo;

        private Profile CurrentProfile => this.profiles[this.currentIndex];

        // The page sends whole lists, so they replace the ones the constructors fill
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        /// <summary>
        /// Both LoadProfiles and SaveProfiles use this one file under DirectoryManager.ProjectPath.
        /// </summary>
        private static string ProfilePath => Path.Combine(DirectoryManager.ProjectPath, "profiles.dat");

        #endregion

        public MainForm()
        {
            this.Text = "Cynotro NexLinq";
            this.Size = new Size(1280, 800);
            this.StartPosition = FormStartPosition.CenterScreen;

            // The page is fetched through whatever handler is registered for the localhtml scheme.
            this.browser = new ChromiumWebBrowser("localhtml://app/index.html") { Dock = DockStyle.Fill };
            // The page reaches this form's public methods through the object bound as "bridge";
            // the true argument registers it as an asynchronous binding.
            this.browser.JavascriptObjectRepository.Register("bridge", new BridgeObject(this), true, null);
            // Every frame load sends the profiles, the device state and the time zones again, so a
            // reloaded page gets the full state.
            this.browser.FrameLoadEnd += this.Browser_FrameLoadEnd;

            this.saveButton = new Button { Text = "Save", AutoSize = true };
            // The native buttons do no work of their own: they run the page's save() and send(),
            // so the page decides what is saved or sent.
            this.saveButton.Click += (s, e) => this.browser.ExecuteScriptAsync("save()");
            this.sendButton = new Button { Text = "Send", AutoSize = true };
            this.sendButton.Click += (s, e) => this.browser.ExecuteScriptAsync("send()");
            // With RightToLeft flow, Send, which is added first, sits at the right edge and Save
            // sits to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(this.sendButton);
            buttons.Controls.Add(this.saveButton);

            // The panel is added after the browser, so it docks first and the Fill browser takes
            // only the space above it.
            this.Controls.Add(this.browser);
            this.Controls.Add(buttons);

            // Profiles are loaded before the handle and the devices exist, so CurrentProfile is
            // valid for the first device message and the first page load.
            this.LoadProfiles();

            // Only CPU and GPU hardware is enabled, so these are the only temperature sensors the
            // timer sees.
            this.computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true };
            this.computer.Open();
            // The timer is created here but started in OnHandleCreated, once the masters exist.
            this.sensorTimer = new Timer { Interval = 1000 };
            this.sensorTimer.Tick += this.SensorTimer_Tick;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Device messages come off the UI thread, the first during the constructor
            this.portMaster = new PortMaster(msg => this.OnUiThread(() => this.OnPortMessage(msg)));
            this.ledMaster = new LedMaster(msg => this.OnUiThread(() => this.OnLedMessage(msg)));
            this.sensorTimer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer stops first, so no tick can reach the masters or the computer after they
            // close.
            this.sensorTimer.Stop();
            this.portMaster?.Close();
            this.ledMaster?.Close();
            this.computer.Close();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Queues the action with BeginInvoke, so device callbacks return without waiting for the
        /// UI. Once the form is disposed, nothing is queued.
        /// </summary>
        private void OnUiThread(Action action)
        {
            try
            {
                if (!this.IsDisposed) this.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // The window closed meanwhile
            }
        }

        /// <summary>
        /// Calls one of the page's functions with JSON arguments.
        /// </summary>
        private void Script(string function, params object[] args)
        {
            // Script("onProfiles", names, 0) runs onProfiles(["Profile 1","Profile 2","Profile
            // 3"], 0): each argument becomes its JSON text, so strings arrive quoted and escaped.
            this.browser.ExecuteScriptAsync($"{function}({string.Join(", ", args.Select(a => JsonConvert.SerializeObject(a)))})");
        }

        private void Browser_FrameLoadEnd(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
            this.SendProfiles();
            this.SendDevice();
            // Only the zone ids are sent, in GetSystemTimeZones order, which is the same order
            // ClockTimes indexes by each clock's timeZone value.
            this.Script("onTimeZones", TimeZoneInfo.GetSystemTimeZones().Select(z => z.Id));
        }

        #region Profiles

        private void LoadProfiles()
        {
            if (File.Exists(ProfilePath))
            {
                try
                {
                    // The file holds the list and then the index, the order SaveProfiles writes
                    // them, and they must be read back in that order.
                    using (FileStream stream = File.OpenRead(ProfilePath))
                    {
                        var formatter = new BinaryFormatter();
                        this.profiles = (List<Profile>)formatter.Deserialize(stream);
                        this.currentIndex = (int)formatter.Deserialize(stream);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure to read falls through to the defaults below, and the next save
                    // overwrites the file.
                    Debug.WriteLine(ex.Message);
                }
            }

            this.profiles = new List<Profile>();
            // The defaults are three profiles named "Profile 1" to "Profile 3", each holding ports
            // 0, 1 and 2.
            for (int i = 0; i < 3; i++)
            {
                var profile = new Profile { Index = i, Name = $"Profile {i + 1}" };
                profile.Ports.AddRange(new[] { new PhPort(0), new PhPort(1), new PhPort(2) });
                this.profiles.Add(profile);
            }
            this.currentIndex = 0;
        }

        private void SaveProfiles()
        {
            // File.Create replaces the whole file, which is then written as the list followed by
            // currentIndex.
            using (FileStream stream = File.Create(ProfilePath))
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, this.profiles);
                formatter.Serialize(stream, this.currentIndex);
            }
        }

        private void SendProfiles()
        {
            // The page first gets all the names with the current index, then the whole current
            // profile.
            this.Script("onProfiles", this.profiles.Select(p => p.Name), this.currentIndex);
            this.Script("onProfile", this.CurrentProfile);
        }

        public void SetProfile(int index)
        {
            // The index is not range-checked here. Switching also pushes the new profile's ports
            // and LED data to whichever devices are connected, before the page is updated.
            this.currentIndex = index;
            this.SaveProfiles();
            this.SendPorts(this.CurrentProfile.Ports);
            this.SendLed(this.CurrentProfile.Led);
            this.SendProfiles();
        }

        public void SetProfileName(int index, string name)
        {
            // Only the names list goes back to the page, so the profile shown there is not
            // reloaded.
            this.profiles[index].Name = name;
            this.SaveProfiles();
            this.Script("onProfiles", this.profiles.Select(p => p.Name), this.currentIndex);
        }

        public void SavePortData(int proIndex, bool isSafety, string data)
        {
            Profile profile = this.profiles[proIndex];
            // The page's list replaces the stored ports outright, and IsChanged, which
            // PortConfigChanged sets during edits, is cleared. Nothing is sent to the hub here.
            profile.Ports = JsonConvert.DeserializeObject<List<PhPort>>(data, jsonSettings);
            profile.IsSafety = isSafety;
            profile.IsChanged = false;
            this.SaveProfiles();
        }

        public void SaveLedData(int proIndex, string data)
        {
            // Unlike SavePortData, this leaves IsChanged as it is.
            this.profiles[proIndex].Led = JsonConvert.DeserializeObject<PhLed>(data, jsonSettings);
            this.SaveProfiles();
        }

        #endregion

        #region Page

        public void SetButtonState(string saveState, string sendState)
        {
            // The page sets both captions directly.
            this.saveButton.Text = saveState;
            this.sendButton.Text = sendState;
        }

        public void ShowMessage(string msg)
        {
            MessageBox.Show(this, msg, this.Text);
        }

        #endregion

        #region Devices

        public void SendPortData(string data)
        {
            // Sends the page's ports to the hub without storing them in any profile.
            this.SendPorts(JsonConvert.DeserializeObject<List<PhPort>>(data, jsonSettings));
        }

        public void SendLedData(string data)
        {
            this.SendLed(JsonConvert.DeserializeObject<PhLed>(data, jsonSettings));
        }

        public void PortConfigChanged(bool isSafety, string data)
        {
            // A live edit: the ports go to the hub at once and the profile is marked changed but
            // not saved. With isSafety, the sent ports become the preview list and each starts its
            // timer, and RestorePreviewPorts later sends back the saved port for each one that
            // ends. Any call replaces the list, so previews from an earlier call are no longer
            // restored.
            this.CurrentProfile.IsChanged = true;
            List<PhPort> ports = JsonConvert.DeserializeObject<List<PhPort>>(data, jsonSettings);
            this.SendPorts(ports);
            this.previewPorts = isSafety ? ports : new List<PhPort>();
            foreach (PhPort port in this.previewPorts)
            {
                port.StartTimer();
            }
        }

        public void LedConfigChanged(string data)
        {
            // Marks the profile changed and sends the LED data with no saving and no preview
            // timer.
            this.CurrentProfile.IsChanged = true;
            this.SendLedData(data);
        }

        public void SetCurrentGpu(string name)
        {
            this.currentGpu = name;
        }

        private void SendPorts(List<PhPort> ports)
        {
            // Does nothing while the hub is absent; otherwise each port gets its curve and then
            // its light.
            if (this.portMaster == null || !this.portMaster.IsConnected) return;

            foreach (PhPort port in ports)
            {
                // Mode 1 sends the SilentPoints curve, mode 2 sends PerformancePoints, and any
                // other mode sends the custom Points.
                List<PointF> points = port.Mode == 1 ? port.SilentPoints : port.Mode == 2 ? port.PerformancePoints : port.Points;
                this.portMaster.SetPortData(port.Index, port.Input, port.Mode, points);

                PhLight phLight = port.phLight;
                // The page's light fields map onto the hub's Light: Value is the brightness and
                // Value2 is the speed.
                var light = new Light
                {
                    Mode = phLight.Mode,
                    Brightness = phLight.Value,
                    Speed = phLight.Value2,
                    Symmetry = phLight.Symmetry,
                    Colors = phLight.FixedColor
                };
                this.portMaster.SetLightInfo(port.Index, light, phLight.Input != 0);
            }
        }

        private void SendLed(PhLed led)
        {
            if (this.ledMaster == null || !this.ledMaster.IsConnected) return;

            this.ledMaster.SetLedData(led);
            // The brightness goes out in a separate call after the LED data.
            this.ledMaster.SetLedBrightness(led.brightness);
        }

        /// <summary>
        /// Tells the page which devices are connected. DeviceOut comes before its master closes, while
        /// IsConnected may still be true, so its handler names the device that went.
        /// </summary>
        private void SendDevice(bool fanOut = false, bool ledOut = false)
        {
            // After a hub DeviceOut, for example, fan is false even if portMaster.IsConnected
            // still reads true; the info and serial fields are read from the masters as they
            // stand.
            this.Script("onDevice", new
            {
                fan = !fanOut && (this.portMaster?.IsConnected ?? false),
                led = !ledOut && (this.ledMaster?.IsConnected ?? false),
                fanInfo = this.portMaster?.Info,
                ledInfo = this.ledMaster?.Info,
                sn = this.portMaster?.SN
            });
        }

        private void OnPortMessage(PortMessage msg)
        {
            switch (msg.Type)
            {
                // On connection, the heartbeat, firmware-info and serial requests go out, then the
                // current profile's ports are sent and the page learns that the hub is present.
                case PortCmdType.DeviceIn:
                    this.portMaster.StartHeartbeat();
                    this.portMaster.GetFirmwareInfo();
                    this.portMaster.GetMasterSN();
                    this.SendPorts(this.CurrentProfile.Ports);
                    this.SendDevice();
                    break;
                case PortCmdType.DeviceOut:
                    // Clearing the flag means the next connection checks the firmware again.
                    this.portFirmwareChecked = false;
                    this.SendDevice(fanOut: true);
                    break;
                // Handshake replies and port changes both pass the hub's Ports list to the page.
                case PortCmdType.Handshake:
                case PortCmdType.PortsChanged:
                    this.Script("onPorts", this.portMaster.Ports);
                    break;
                case PortCmdType.ProductInfo:
                case PortCmdType.SnGet:
                    this.SendDevice();
                    // Both replies refresh the page, but only the first ProductInfo after a
                    // connection starts the firmware check.
                    if (msg.Type == PortCmdType.ProductInfo && !this.portFirmwareChecked)
                    {
                        this.portFirmwareChecked = true;
                        this.CheckFirmware("port", this.portMaster.Info, file => this.portMaster.Upgrade(file));
                    }
                    break;
                case PortCmdType.FanUpgrade:
                case PortCmdType.UpgradeSuccess:
                    // Upgrade progress goes to the page; success is reported as progress 100 with
                    // done set, whatever msg.Progress holds.
                    this.Script("onUpgrade", new { device = "fan", progress = msg.Type == PortCmdType.UpgradeSuccess ? 100 : msg.Progress, done = msg.Type == PortCmdType.UpgradeSuccess });
                    break;
            }
        }

        private void OnLedMessage(LedMessage msg)
        {
            switch (msg.Type)
            {
                // Unlike the hub, the LED controller is not asked for a serial number, and the
                // page gets no port list from it.
                case LedCmdType.DeviceIn:
                    this.ledMaster.StartHeartbeat();
                    this.ledMaster.GetFirmwareInfo();
                    this.SendLed(this.CurrentProfile.Led);
                    this.SendDevice();
                    break;
                case LedCmdType.DeviceOut:
                    this.ledFirmwareChecked = false;
                    this.SendDevice(ledOut: true);
                    break;
                case LedCmdType.ProductInfo:
                    this.SendDevice();
                    if (!this.ledFirmwareChecked)
                    {
                        this.ledFirmwareChecked = true;
                        this.CheckFirmware("led", this.ledMaster.Info, file => this.ledMaster.Upgrade(file));
                    }
                    break;
                case LedCmdType.LedUpgrade:
                case LedCmdType.UpgradeSuccess:
                    // Reported to the page in the same form as the hub's upgrade, under device
                    // "led".
                    this.Script("onUpgrade", new { device = "led", progress = msg.Type == LedCmdType.UpgradeSuccess ? 100 : msg.Progress, done = msg.Type == LedCmdType.UpgradeSuccess });
                    break;
            }
        }

        #endregion

        #region Sensors

        private void SensorTimer_Tick(object sender, EventArgs e)
        {
            this.computer.Accept(new UpdateVisitor());

            int cpu = 0;
            var gpus = new List<PhGpu>();
            foreach (IHardware hardware in this.computer.Hardware)
            {
                // Temperatures are rounded to whole degrees, sensors without a value are left out,
                // and hardware with no readings is skipped.
                int[] temperatures = hardware.Sensors.Where(s => s.SensorType == SensorType.Temperature && s.Value.HasValue)
                    .Select(s => (int)Math.Round(s.Value.Value)).ToArray();
                if (temperatures.Length == 0) continue;

                if (hardware.HardwareType == HardwareType.Cpu)
                {
                    // The CPU value is the hottest sensor across all CPUs; readings of 45, 61 and
                    // 58 give 61, and with no CPU readings it stays 0.
                    cpu = Math.Max(cpu, temperatures.Max());
                }
                else
                {
                    // Any other hardware with readings counts as a GPU: its first sensor becomes
                    // Temperature and its hottest becomes HotTemperature.
                    gpus.Add(new PhGpu { Name = hardware.Name, Temperature = temperatures[0], HotTemperature = temperatures.Max() });
                }
            }

            // The page's chosen GPU is preferred; without a match the first GPU is used, and with
            // no GPU the temperature sent is 0.
            PhGpu gpu = gpus.FirstOrDefault(g => g.Name == this.currentGpu) ?? gpus.FirstOrDefault();
            int gpuTemperature = gpu?.Temperature ?? 0;
            this.portMaster?.SetHandshakeData(cpu, gpuTemperature);
            // The LED controller also gets the time values for its clock widgets.
            this.ledMaster?.SetHandshakeData(cpu, gpuTemperature, this.ClockTimes());

            // Checked on each tick, so a previewed port is restored at the first tick after its
            // timer ends.
            this.RestorePreviewPorts();

            this.Script("onSensors", new { cpu, gpus, gpu = gpu?.Name });
        }

        /// <summary>
        /// The LED heartbeat's 12 time values: hour and minute for each clock widget, else 255.
        /// </summary>
        private int[] ClockTimes()
        {
            // Slots 2n and 2n+1 hold the hour and minute for widget n (0 to 5), and unused slots
            // stay 255.
            int[] times = Enumerable.Repeat(255, 12).ToArray();
            var zones = TimeZoneInfo.GetSystemTimeZones();
            // Only items with widgetMenu 1 and an index from 0 to 5 are used, which keeps the
            // writes below inside the 12 slots.
            foreach (PhLedItem item in this.CurrentProfile.Led.leds.Where(i => i.widgetMenu == 1 && i.index >= 0 && i.index < 6))
            {
                var utcTime = new PhUtcTime { UtcIndex = item.timeZone, LedIndex = item.index, IsHour12 = item.isHour12 };
                // timeZone indexes the system zone list in the order sent to the page as
                // onTimeZones, and an index outside that list falls back to local time.
                DateTime now = utcTime.UtcIndex >= 0 && utcTime.UtcIndex < zones.Count
                    ? TimeZoneInfo.ConvertTime(DateTime.Now, zones[utcTime.UtcIndex])
                    : DateTime.Now;
                // The 12-hour form maps hour 0 to 12 and 13 to 1: (0+11)%12+1 = 12, (13+11)%12+1 =
                // 1 and (12+11)%12+1 = 12.
                utcTime.Hour = utcTime.IsHour12 ? (now.Hour + 11) % 12 + 1 : now.Hour;
                utcTime.Minute = now.Minute;

                // Widget 2 at 14:05 in 24-hour form sets times[4] = 14 and times[5] = 5; a later
                // item with the same index overwrites an earlier one.
                times[utcTime.LedIndex * 2] = utcTime.Hour;
                times[utcTime.LedIndex * 2 + 1] = utcTime.Minute;
            }
            return times;
        }

        /// <summary>
        /// Sends the saved port again for each previewed port whose safety timer ended.
        /// </summary>
        private void RestorePreviewPorts()
        {
            List<PhPort> ended = this.previewPorts.Where(p => p.IsTimeEnd).ToList();
            if (ended.Count == 0) return;

            // Ended ports leave the list before anything is sent, so each is restored only once.
            this.previewPorts = this.previewPorts.Except(ended).ToList();
            // The saved ports go out, not the previewed ones, matched by Index: if only port 1 has
            // ended, only the saved port 1 is sent to the hub.
            this.SendPorts(this.CurrentProfile.Ports.Where(saved => ended.Any(p => p.Index == saved.Index)).ToList());
        }

        #endregion

        #region Updates

        public void CheckSoftwareUpdate()
        {
            // The page receives the server info together with this build's ProductVersion.
            FtpManager.ReadSoftwareVersion(Application.ProductName, info =>
            {
                this.softwareInfo = info;
                this.Script("onSoftware", info, Application.ProductVersion);
            });
        }

        public void DownloadUpgradeFile()
        {
            // Does nothing until a check has returned info whose State is "info".
            if (this.softwareInfo?.State != "info") return;

            // The download task is discarded, so progress reaches the page only through
            // onDownload.
            _ = FtpManager.DownloadSoftware(this.softwareInfo.FileName, dl => this.Script("onDownload", dl));
        }

        /// <summary>
        /// Asks to upgrade a device whose firmware differs from the server's; Yes downloads the
        /// image and flashes it once the download is whole.
        /// </summary>
        private void CheckFirmware(string type, FirmwareInfo info, Action<BinFile> upgrade)
        {
            // The server lookup starts on a pool thread, and its callback is moved to the UI
            // thread before any dialog is shown.
            Task.Run(() => FtpManager.ReadFirmwareVersion(info.Product, ftp => this.OnUiThread(() =>
            {
                // A failed lookup or an equal version string ends the check; any other difference,
                // older or newer, leads to the question.
                if (ftp.State != "info" || ftp.Version == info.Version) return;

                string question = $"{info.Product} firmware {ftp.Version} is available (the device has {info.Version}). Upgrade now?";
                if (MessageBox.Show(this, question, this.Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;

                DlInfo last = null;
                // Each progress report is passed to the page and kept in last, so the continuation
                // can judge the final one.
                FtpManager.DownloadFirmware(ftp.FileName, dl => this.Script("onDownload", last = dl)).ContinueWith(download =>
                {
                    // The file is closed once the download task has completed
                    if (last?.State == "progress" && last.Progress >= 100)
                    {
                        // Flashing starts only when the last report was progress at 100 or more,
                        // and it runs on the UI thread with a BinFile tagged "port" or "led"; on
                        // any other ending nothing happens.
                        this.OnUiThread(() => upgrade(new BinFile(type, last.Path)));
                    }
                });
            })));
        }

        #endregion
    }
}
