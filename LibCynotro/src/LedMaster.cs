/*
 * Finds a USB HID LED controller through HidSharp's local device list, opens a stream to it and
 * starts an input receiver whose reports are dispatched by their command byte. Outgoing commands
 * are output reports with 0x01 in byte 0, a command code in byte 1, a page or index in bytes 3–4,
 * a payload length in byte 5 and the payload from byte 6. Device list changes re-run the search
 * while nothing is connected, and a stopped receiver raises DeviceOut and closes while still
 * watching the list. Firmware upgrade is a request/acknowledge chain: Upgrade sends a start
 * command, and each device reply triggers the next page of the BinFile. Status, firmware info and
 * upgrade progress reach the caller through the callback given to the constructor.
 */
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using DeviceEventArgs = HidSharp.DeviceListChangedEventArgs;
namespace LibCynotro
{
    public class LedMaster
    {
        //HidDevice设备ids
        private int[,] HidDeviceIds = new int[,]
        {
            { 0x2E3C, 0x6500, 0x2E3C, 0x2F30 },
        };

        /// <summary>
        /// Receives every status message this class raises, including DeviceIn, DeviceOut,
        /// ProductInfo, None, upgrade progress and UpgradeSuccess.
        /// </summary>
        private Action<LedMessage>? action;
        private HidDevice? hidDevice;
        public int BootVendorID {  get; private set; }
        public int BootProductID { get; private set; }
        /// <summary>
        /// Index of the firmware page being sent; Upgrade and the final page reset it to 0, and
        /// each write acknowledgement increments it.
        /// </summary>
        private int bootPage { get; set; }
        public string Path { get; private set; }
        /// <summary>
        /// Read from the device when it is found; every outgoing buffer is allocated at
        /// MaxOutputReportLength, so payloads must fit in that length minus the 6 header bytes.
        /// </summary>
        public int MaxInputReportLength { get; private set; }
        public int MaxOutputReportLength { get; private set; }
        /// <summary>
        /// Non-null only between a successful open and Close; Write does nothing while it is null.
        /// </summary>
        private HidStream stream;
        public bool IsConnected { get; private set; }

        public FirmwareInfo Info { get; private set; }
        public string SN { get; private set; }

        /// <summary>
        /// Last temperatures accepted by SetHandshakeData, kept within 0–100 and sent in every
        /// heartbeat.
        /// </summary>
        private int CpuTemp { get; set; }
        private int GpuTemp { get; set; }

        /// <summary>
        /// Twelve time bytes for the heartbeat, starting as 255 each until SetHandshakeData
        /// supplies an array of at least 12 elements.
        /// </summary>
        private int[] TimeZone = Enumerable.Repeat(255, 12).ToArray();

        /// <summary>
        /// Created by StartHeartbeat and disposed by Close, so after a reconnect the heartbeat must
        /// be started again.
        /// </summary>
        private System.Timers.Timer? timer;

        /// <summary>
        /// Firmware image being sent; set by Upgrade and cleared once the terminating page has been
        /// written.
        /// </summary>
        private BinFile? binFile;

        /// <summary>
        /// Supplies the two filler bytes appended to each firmware page.
        /// </summary>
        Random random = new Random();

        /// <summary>
        /// 控制器 构造方法
        /// </summary>
        /// <param name="action"></param>
        public LedMaster(Action<LedMessage> action)
        {
            IsConnected = false;

            // The callback has to be stored before InitDevice runs, because the first scan can
            // already invoke it.
            this.action = action;
            this.Info = new FirmwareInfo(0);
            this.bootPage = 0;

            CpuTemp = 0;
            GpuTemp = 0;

            // InitDevice runs a scan immediately, so a controller already plugged in is opened and
            // DeviceIn can fire before the constructor returns.
            InitDevice();
        }

        ~LedMaster()
        {
            // Uses the default reconnect value, so the finalizer also unsubscribes from device
            // list changes.
            Close();
        }

        /// <summary>
        /// 关闭控制器
        /// </summary>
        /// <param name="reconnect">Keep watching the device list, so that the controller is opened again when it comes back</param>
        public void Close(bool reconnect = false)
        {
            // Clearing IsConnected first lets the next Devices_Changed call scan again; with
            // reconnect true the handler stays subscribed so a returning device is reopened.
            IsConnected = false;
            if (!reconnect) DeviceList.Local.Changed -= Devices_Changed;

            //关闭定时器
            if (timer != null)
            {
                // Stopping and disposing the timer ends the heartbeat; StartHeartbeat creates a
                // new timer afterwards.
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            //关闭数据流
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }

            //断开连接
            this.hidDevice = null;
        }

        /// <summary>
        /// 初始化写入端口
        /// </summary>
        private void InitDevice()
        {
            DeviceList deviceList = DeviceList.Local;

            //添加插拔事件
            deviceList.Changed += Devices_Changed;
            // Calling the handler directly with empty event args performs the first scan without
            // waiting for a change; the sender must be a DeviceList because the handler casts it.
            Devices_Changed(deviceList, new DeviceEventArgs());
        }

        #region 插拔设备触发

        private void Devices_Changed(object sender, DeviceEventArgs e)
        {
            // Once connected, further list changes are ignored, so only one device is ever held.
            if (this.IsConnected)
                return;
            //未连接
            if(!this.IsConnected)
            {
                DeviceList deviceList = sender as DeviceList;
                this.hidDevice = null;

                Int32 sendVid = HidDeviceIds[0, 0];
                Int32 sendPid = HidDeviceIds[0, 1];
                Int32 bootVid = HidDeviceIds[0, 2];
                Int32 bootPid = HidDeviceIds[0, 3];

                // A normal-mode device is searched first and the first matching one is taken.
                var devices = deviceList.GetHidDevices(sendVid, sendPid);
                
                foreach (HidDevice dev in devices)
                {
                    if(dev.VendorID == sendVid && dev.ProductID == sendPid)
                    {
                        BootVendorID = bootVid;
                        BootProductID = bootPid;
                        this.hidDevice = dev;
                        break;
                    }
                }

                //是否升级模式
                bool isBoot = false;

                // The boot-mode IDs are searched only when no normal-mode device was found, and a
                // match there marks the session as boot mode.
                if (this.hidDevice == null)
                {
                    var devicesBoot = deviceList.GetHidDevices(bootVid, bootPid);

                    foreach (HidDevice dev in devicesBoot)
                    {
                        if (dev.VendorID == bootVid && dev.ProductID == bootPid)
                        {
                            this.hidDevice = dev;
                            isBoot = true;
                            break;
                        }
                    }
                }

                if (this.hidDevice != null)
                {
                    // Path and report lengths are recorded before opening, so they are set even
                    // when the open fails.
                    this.Path = this.hidDevice.DevicePath;
                    this.MaxInputReportLength = this.hidDevice.GetMaxInputReportLength();
                    this.MaxOutputReportLength = this.hidDevice.GetMaxOutputReportLength();
                    try
                    {
                        // If opening fails, stream stays null, no receiver is started and
                        // IsConnected stays false, so the next list change tries again.
                        this.hidDevice.TryOpen(out stream);
                        if (stream != null)
                        {
                            //启动监听事件
                            var receiver = this.hidDevice.GetReportDescriptor().CreateHidDeviceInputReceiver();
                            receiver.Received += Hid_Received;
                            receiver.Stopped += Hid_Stopped;

                            receiver.Start(stream);
                            // IsConnected becomes true only after the receiver has started.
                            this.IsConnected = true;

                            if(isBoot)
                            {
                                // A boot-mode device resumes sending page 0; deviceBootUpgrade
                                // sends nothing unless a BinFile is set, and no DeviceIn message
                                // is raised in this case.
                                deviceBootUpgrade(0);
                            }
                            else
                            {
                                action?.Invoke(new LedMessage(LedCmdType.DeviceIn));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        // A stream opened without a started receiver is closed, not left behind
                        if (!this.IsConnected) { stream?.Close(); stream = null; }
                    }
                }
            }
        }

        /// <summary>
        /// 设备停止事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hid_Stopped(object? sender, EventArgs e)
        {
            // DeviceOut is raised before Close, and reconnect keeps the list subscription so the
            // device can be picked up again.
            action?.Invoke(new LedMessage(LedCmdType.DeviceOut));
            Close(reconnect: true);
        }

        /// <summary>
        /// 设备监听回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hid_Received(object? sender, EventArgs e)
        {
            // Reads one report into a fresh buffer of MaxInputReportLength bytes and passes the
            // raw bytes on; a buffer left all zero is ignored by HidOnBufferRead because byte 0 is
            // not 0x01.
            var receiver = sender as HidDeviceInputReceiver;

            byte[] dataBytes = new byte[MaxInputReportLength];
            Report? report;

            receiver.TryRead(dataBytes, 0, out report);
            HidOnBufferRead(dataBytes);
        }

        #endregion

        #region 向设备写入数据
        /// <summary>
        /// 写入方法
        /// </summary>
        /// <param name="data"></param>
        private void Write(byte[] data)
        {
            // Exceptions from the stream are caught and discarded, so callers get no sign that a
            // write failed.
            if (stream != null)
            {
                try
                {
                    stream.Write(data);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 写入设备数据
        /// </summary>
        /// <param name="type"></param>
        /// <param name="dataLength"></param>
        /// <param name="data"></param>
        private void WriteDataBuffer(Int32 type, Int32 length, byte[] data)
        {
            // Bytes 2–4 stay zero and the length is cast to a byte; data is copied from offset 6,
            // so with a 64-byte report at most 58 payload bytes fit before CopyTo throws.
            byte[] dataBytes = new byte[MaxOutputReportLength];

            dataBytes[0] = 0x01;
            dataBytes[1] = (byte)type;
            dataBytes[2] = 0x00;
            dataBytes[3] = 0x00;
            dataBytes[4] = 0x00;
            dataBytes[5] = (byte)length;

            if (data.Length > 0)
            {
                data.CopyTo(dataBytes, 6);
            }

            Write(dataBytes);
        }

        /// <summary>
        /// 写入设备数据
        /// </summary>
        /// <param name="type"></param>
        /// <param name="dataLength"></param>
        /// <param name="data"></param>
        private void WriteDataBuffer(LedCmdType type, Int32 length, byte[] data, byte[] page)
        {
            // Same layout as the other overload, but page[0] goes to byte 3 and page[1] to byte 4,
            // so page needs at least two elements.
            byte[] dataBytes = new byte[MaxOutputReportLength];

            dataBytes[0] = 0x01;
            dataBytes[1] = (byte)type;
            dataBytes[2] = 0x00;
            dataBytes[3] = page[0];
            dataBytes[4] = page[1];
            dataBytes[5] = (byte)length;

            if (data.Length > 0)
            {
                data.CopyTo(dataBytes, 6);
            }

            Write(dataBytes);
        }
        #endregion

        private void HidOnBufferRead(byte[] buffer)
        {
            // Only reports starting with 0x01 are handled, and byte 1 selects the handler. A 0x15
            // reply is dropped without a callback, while any unlisted code raises a None message.
            if(buffer != null && buffer.Length > 0 && buffer[0] == 0x01)
            {
                switch(buffer[1])
                {
                    case 0x15:
                        break;
                    case (byte)LedCmdType.ProductInfo:
                        deviceInfo(buffer);
                        break;
                    case (byte)LedCmdType.LedUpgradeStart:
                        deviceBootOpenSuccess(buffer);
                        break;
                    case (byte)LedCmdType.LedUpgrade:
                        deviceBootWriteSuccess(buffer);
                        break;
                    default:
                        this.action?.Invoke(new LedMessage(LedCmdType.None));
                        break;
                }
            }
        }

        #region LED命令方法

        #region 心跳命令 0x15
        public void StartHeartbeat()
        {
            // The existing timer is reused, and removing the handler before adding it keeps a
            // single subscription when StartHeartbeat is called more than once.
            if (timer == null) timer = new System.Timers.Timer();
            // GetLedInfo then runs every 1000 ms on a timer thread until Close stops the timer.
            timer.Interval = 1000;
            timer.Elapsed -= Timer_Elapsed;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        private void Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            GetLedInfo();
        }

        /// <summary>
        /// 获取控制器信息
        /// </summary>
        public void GetLedInfo()
        {
            // The declared length of 15 covers bytes 6–20: CPU temperature, GPU temperature, one
            // zero byte and the 12 time bytes.
            byte[] dataBytes = new byte[MaxOutputReportLength];

            dataBytes[0] = 0x01;
            dataBytes[1] = (byte)LedCmdType.Handshake;
            dataBytes[2] = 0x00;
            dataBytes[3] = 0x00;
            dataBytes[4] = 0x00;
            dataBytes[5] = 15;
            dataBytes[6] = (byte)CpuTemp;
            dataBytes[7] = (byte)GpuTemp;
            dataBytes[8] = 0x00;
            dataBytes[9] = (byte)TimeZone[0];
            dataBytes[10] = (byte)TimeZone[1];
            dataBytes[11] = (byte)TimeZone[2];
            dataBytes[12] = (byte)TimeZone[3];
            dataBytes[13] = (byte)TimeZone[4];
            dataBytes[14] = (byte)TimeZone[5];
            dataBytes[15] = (byte)TimeZone[6];
            dataBytes[16] = (byte)TimeZone[7];
            dataBytes[17] = (byte)TimeZone[8];
            dataBytes[18] = (byte)TimeZone[9];
            dataBytes[19] = (byte)TimeZone[10];
            dataBytes[20] = (byte)TimeZone[11];

            Write(dataBytes);
        }
        #endregion

        #region 固件信息命令 0x0d
        /// <summary>
        /// 获取固件信息
        /// </summary>
        public void GetFirmwareInfo()
        {
            // Only bytes 0–1 are set, so the declared length is zero; the reply arrives later
            // through HidOnBufferRead and deviceInfo, possibly as two packets.
            byte[] dataBytes = new byte[MaxOutputReportLength];

            dataBytes[0] = 0x01;
            dataBytes[1] = (byte)LedCmdType.ProductInfo;

            Write(dataBytes);
        }

        private void deviceInfo(byte[] data)
        {
            if (data != null && data.Length > 0)
            {
                // The packet number is big-endian, with byte 3 high and byte 4 low; for example,
                // 0x00 and 0x01 give packet 1.
                int packet = ((data[4] & 0xFF) | ((data[3] & 0xFF) << 8));
                int length = data[5];

                if (length < 0) return;
                byte[] dataBytes = new byte[length];
                Array.Copy(data, 6, dataBytes, 0, length);

                // The payload is decoded with the default encoding, and NUL and U+F8F5 characters
                // are removed before the text is split at commas.
                var text = Encoding.Default.GetString(dataBytes).Replace("\0", "").Replace("\uf8f5", "");

                var infoArray = text.Split(',');

                if (packet == 0)
                {
                    // Packet 0 must carry at least six comma-separated fields in this order,
                    // otherwise Info is left unchanged.
                    if (infoArray.Length >= 6)
                    {
                        this.Info.ChipCode = infoArray[0];
                        this.Info.BootCode = infoArray[1];
                        this.Info.ChipType = infoArray[2];
                        this.Info.Company = infoArray[3];
                        this.Info.Product = infoArray[4];
                        this.Info.Version = infoArray[5];
                    }
                }
                else if (packet == 1)
                {
                    // Packet 1 carries a date and a time, and only the first 8 characters of the
                    // time field are used, so "12:34:56xx" becomes "12:34:56".
                    if (infoArray.Length >= 2 && infoArray[1].Length >= 8)
                    {
                        string time = infoArray[1].Substring(0, 8);
                        this.Info.Time = DateTime.Parse(infoArray[0] + " " + time);
                    }

                    // ProductInfo is raised only on packet 1, whether or not the date was present.
                    action?.Invoke(new LedMessage(LedCmdType.ProductInfo));
                }
            }
        }
        #endregion

        #endregion

        #region 组装LED命令方法

        #region 心跳命令包 0x15
        /// <summary>
        /// 设置心跳数据
        /// </summary>
        /// <param name="cpuTemp"></param>
        /// <param name="gpuTemp"></param>
        /// <param name="time"></param>
        public void SetHandshakeData(int cpuTemp, int gpuTemp, int[] time)
        {
            // Out-of-range temperatures are ignored and the previous value is kept.
            if (cpuTemp >= 0 && cpuTemp <= 100)
            {
                CpuTemp = cpuTemp;
            }

            if (gpuTemp >= 0 && gpuTemp <= 100)
            {
                GpuTemp = gpuTemp;
            }

            if (time.Length >= 12)
            {
                // The caller's array is stored as a reference, so later changes to it show in the
                // next heartbeat; only its first 12 elements are sent.
                TimeZone = time;
            }
        }
        #endregion

        #region LED亮度命令 0x04
        /// <summary>
        /// 设置LED屏幕亮度
        /// </summary>
        /// <param name="brightness"></param>
        public void SetLedBrightness(Int32 brightness)
        {
            // A brightness outside 0–100 is dropped without sending anything; the payload is one
            // byte.
            if(brightness >= 0 && brightness <= 100)
            {
                byte[] dataBytes = new byte[MaxOutputReportLength];

                dataBytes[0] = 0x01;
                dataBytes[1] = (byte)LedCmdType.LedBrightness;
                dataBytes[2] = 0x00;
                dataBytes[3] = 0x00;
                dataBytes[4] = 0x00;
                dataBytes[5] = 1;
                dataBytes[6] = Convert.ToByte(brightness);

                Write(dataBytes);
            }
        }
        #endregion

        #region 设置Led数据
        public void SetLedData(PhLed? led)
        {
            if (led == null) return;

            // Runs on a thread-pool task that is not awaited, so the call returns at once; all
            // text reports are sent before any area reports.
            _ = Task.Run(async () =>
            {
                await SetLedText(led);
                await SetLedInfo(led);
            });
        }
        #endregion

        #region 设置Led文本内容 0x02
        private async Task SetLedText(PhLed led)
        {
            if (led == null) return;

            foreach (var item in led.leds)
            {
                // Only text widgets (menu 4) send text. The 50-byte limit counts encoded bytes.
                if (item.widgetMenu == 4 && Encoding.Default.GetByteCount(item.text) <= 50)
                {
                    byte[] textBytes = Encoding.Default.GetBytes(item.text);

                    // The block is pre-filled with 0xFF, so "AB" gives 0x41 0x42 followed by 48
                    // bytes of 0xFF.
                    byte[] dataBytes = Enumerable.Repeat((byte)0xff, 50).ToArray();
                    textBytes.CopyTo(dataBytes, 0);

                    SetLedTextData(item.index, dataBytes, textBytes.Length);

                    // Each report is followed by a 100 ms pause before the next one is sent.
                    await Task.Delay(100);
                }
            }
        }

        private void SetLedTextData(int index, byte[] data, int length)
        {
            // Indexes outside 0–5 and blocks over 50 bytes are dropped silently; byte 6 holds the
            // index.
            if (index >= 0 && index < 6 && data != null && data.Length <= 50)
            {
                byte[] dataBytes = new byte[MaxOutputReportLength];

                dataBytes[0] = 0x01;
                dataBytes[1] = (byte)LedCmdType.LedText;
                dataBytes[2] = 0x00;
                dataBytes[3] = 0x00;
                dataBytes[4] = 0x00;
                // The declared length is the index byte plus the text's byte count. The whole
                // 50-byte padded block is still copied from byte 7.
                dataBytes[5] = (byte)(length + 1);
                dataBytes[6] = (byte)index;

                if(data.Length > 0)
                {
                    data.CopyTo(dataBytes, 7);
                }

                Write(dataBytes);
            }
        }
        #endregion

        #region 设置Led区域信息 0x03
        private async Task SetLedInfo(PhLed led)
        {
            if (led == null) return;

            Int32 layoutIndex = led.layoutIndex;

            // Nothing is sent unless layoutIndex is positive.
            if (layoutIndex > 0)
            {
                foreach (var item in led.leds)
                {

                    // Each widget gets a 19-byte payload; bytes a branch does not set stay zero,
                    // and an item with widgetMenu 0 still sends an all-zero block.
                    byte[] dataBytes = new byte[19];

                    if (item.widgetMenu != 0)
                    {
                        dataBytes[0] = (byte)layoutIndex;
                        dataBytes[1] = (byte)item.widgetMenu;

                        if (item.widgetMenu == 1) //时钟
                        {
                            byte hour = 0xff;
                            byte minute = 0xff;

                            // The alarm time is read from "H:M" text; without a colon both values
                            // stay 0xFF.
                            StringToTime(item.alarmValue, out hour, out minute);

                            dataBytes[2] = (byte)item.position;
                            // Byte 3 is 0x01 when isHour12 is false.
                            dataBytes[3] = item.isHour12 == false ? (byte)0x01 : (byte)0x00;
                            dataBytes[4] = item.color1.R;
                            dataBytes[5] = item.color1.G;
                            dataBytes[6] = item.color1.B;
                            dataBytes[7] = item.color2.R;
                            dataBytes[8] = item.color2.G;
                            dataBytes[9] = item.color2.B;
                            dataBytes[10] = hour;
                            dataBytes[11] = minute;
                            dataBytes[12] = item.color3.R;
                            dataBytes[13] = item.color3.G;
                            dataBytes[14] = item.color3.B;
                            dataBytes[15] = item.color4.R;
                            dataBytes[16] = item.color4.G;
                            dataBytes[17] = item.color4.B;
                            dataBytes[18] = item.isAlarm == true ? (byte)0x01 : (byte)0x00;
                        }
                        else if (item.widgetMenu == 2) //传感器
                        {
                            dataBytes[2] = (byte)item.mode;
                            dataBytes[3] = (byte)item.widgetMode;
                            dataBytes[4] = item.color1.R;
                            dataBytes[5] = item.color1.G;
                            dataBytes[6] = item.color1.B;
                            dataBytes[7] = item.color2.R;
                            dataBytes[8] = item.color2.G;
                            dataBytes[9] = item.color2.B;
                            // alarmValue must be numeric text from 0 to 255 for byte.Parse to
                            // accept it.
                            dataBytes[10] = byte.Parse(item.alarmValue);
                            dataBytes[11] = item.isAlarm == true ? (byte)0x01 : (byte)0x00;
                        }
                        else if (item.widgetMenu == 3)
                        {
                            // widgetMode 0 sends type 1 with mode, position and speed. Mode 0 adds
                            // a colour, mode 1 puts modeItem in byte 8, and other modes leave
                            // bytes 6–8 zero.
                            if (item.widgetMode == 0)
                            {
                                dataBytes[2] = 0x01;
                                dataBytes[3] = (byte)item.mode;
                                dataBytes[4] = (byte)item.position;
                                dataBytes[5] = (byte)item.speed;

                                if (item.mode == 0)
                                {
                                    dataBytes[6] = item.color1.R;
                                    dataBytes[7] = item.color1.G;
                                    dataBytes[8] = item.color1.B;
                                }
                                else if (item.mode == 1)
                                {
                                    dataBytes[6] = 0x00;
                                    dataBytes[7] = 0x00;
                                    dataBytes[8] = (byte)item.modeItem;
                                }
                            }
                            else
                            {
                                // Any other widgetMode sends type 2 with mode 0 and two colours.
                                dataBytes[2] = 0x02;
                                dataBytes[3] = 0x00;
                                dataBytes[4] = (byte)item.position;
                                dataBytes[5] = (byte)item.speed;

                                dataBytes[6] = item.color1.R;
                                dataBytes[7] = item.color1.G;
                                dataBytes[8] = item.color1.B;

                                dataBytes[9] = item.color2.R;
                                dataBytes[10] = item.color2.G;
                                dataBytes[11] = item.color2.B;
                            }
                        }
                        else if (item.widgetMenu == 4) //文本
                        {
                            // Only the scroll flag, position and two colours are sent here; the
                            // text itself was sent by SetLedText.
                            dataBytes[2] = (byte)((item.isScroll == true) ? 0x01 : 0x00);
                            dataBytes[3] = (byte)item.position;
                            dataBytes[4] = item.color1.R;
                            dataBytes[5] = item.color1.G;
                            dataBytes[6] = item.color1.B;
                            dataBytes[7] = item.color2.R;
                            dataBytes[8] = item.color2.G;
                            dataBytes[9] = item.color2.B;
                        }
                    }

                    // The total item count goes in byte 2 of every report, and items are sent in
                    // list order.
                    SetLedItemData(led.leds.Count, item.index, dataBytes);

                    await Task.Delay(100);
                }
            }
        }

        private void SetLedItemData(int package, int index, byte[] data)
        {
            if(package > 0 && index >= 0 && index < 6 && data != null && data.Length > 0)
            {
                byte[] dataBytes = new byte[MaxOutputReportLength];

                dataBytes[0] = 0x01;
                dataBytes[1] = (byte)LedCmdType.LedInfo;

                dataBytes[2] = (byte)package;
                // The index is big-endian, but because it is below 6, byte 3 is always zero.
                dataBytes[3] = (byte)((index >> 8) & 0xFF);
                dataBytes[4] = (byte)(index & 0xFF);
                dataBytes[5] = (byte)(data.Length);

                if (data.Length > 0)
                {
                    data.CopyTo(dataBytes, 6);
                }

                Write(dataBytes);
            }
        }

        private void StringToTime(string text, out byte hour, out byte minute)
        {
            hour = 0xff;
            minute = 0xff;

            // Empty or colonless text keeps 0xFF for both values; "7:30" gives 7 and 30, and
            // "7:30:15" also gives 7 and 30 because extra parts are ignored.
            if (!string.IsNullOrEmpty(text) && text.Contains(":"))
            {
                var parts = text.Split(':');

                if (parts.Length >= 2)
                {
                    hour = byte.Parse(parts[0]);
                    minute = byte.Parse(parts[1]);
                }
            }
        }
        #endregion

        #endregion

        #region 固件升级方法

        public void Upgrade(BinFile file)
        {
            this.binFile = file;
            // Pages are not sent here; page 0 goes out only after the device acknowledges the
            // start command with a nonzero byte 5.
            this.bootPage = 0;

            byte[] data = new byte[0];

            WriteDataBuffer((int)LedCmdType.LedUpgradeStart, 0x00, data);
        }

        private void deviceBootOpenSuccess(byte[] data)
        {
            if (data != null && data.Length > 0)
            {
                // A reply whose byte 5 is zero does not start the transfer.
                if(data[5] > 0)
                {
                    this.bootPage = 0;
                    deviceBootUpgrade(this.bootPage);
                }
            }
        }

        private void deviceBootWriteSuccess(byte[] data)
        {
            if (data != null && data.Length > 0)
            {
                // Any LedUpgrade reply counts as the acknowledgement of the current page, and the
                // next page is sent from within the receive handler.
                Console.WriteLine($"第{this.bootPage}包写入完成！");
                this.bootPage++;
                deviceBootUpgrade(this.bootPage);
            }
        }

        private void deviceBootUpgrade(Int32 page)
        {
            if(this.binFile != null)
            {
                LedMessage message = new LedMessage();
                
                if(page < this.binFile.BinArray.Count)
                {
                    byte[] data = this.binFile.BinArray[page];
                    int dataLength = data.Length;

                    int minValue = 1;
                    int maxValue = 255;

                    // Each page carries two extra bytes, each from 1 to 254 because Next excludes
                    // its upper bound; a 56-byte page is declared as length 58, and the page
                    // number goes big-endian into bytes 3–4.
                    byte[] bootdata = new byte[dataLength + 2];
                    data.CopyTo(bootdata, 0);
                    bootdata[dataLength] = (Byte)random.Next(minValue, maxValue);
                    bootdata[dataLength + 1] = (Byte)random.Next(minValue, maxValue);

                    byte[] pageBytes = new byte[2];
                    pageBytes[0] = (byte)((page >> 8) & 0xFF);
                    pageBytes[1] = (byte)(page & 0xFF);

                    WriteDataBuffer(LedCmdType.LedUpgrade, dataLength + 2, bootdata, pageBytes);
                }
                else if(page == this.binFile.BinArray.Count)
                {

                    byte[] data = new byte[0];

                    byte[] pageBytes = new byte[2];
                    pageBytes[0] = 0xFF;
                    pageBytes[1] = 0xFF;

                    WriteDataBuffer(LedCmdType.LedUpgrade, 0, data, pageBytes);
                    message.Type = LedCmdType.UpgradeSuccess;
                    action?.Invoke(message);

                    this.binFile = null;
                    this.bootPage = 0;
                    return;
                }

                // Progress is truncated toward zero, so page 3 of 8 gives 37; it is reported after
                // each page is sent, and the clamp keeps it within 0–100.
                Int32 progress = (int)((float)page / this.binFile.BinArray.Count * 100);

                if(progress < 0)
                {
                    progress = 0;
                }
                else if(progress > 100)
                {
                    progress = 100;
                }

                message.Type = LedCmdType.LedUpgrade;
                message.Progress = progress;
                action?.Invoke(message);
            }
        }
        #endregion
    }
}
