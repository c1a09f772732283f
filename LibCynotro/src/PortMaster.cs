/*
 * Connects to a USB HID fan and lighting hub, exchanges fixed-layout command packets with it, and
 * keeps the parsed device state in public properties. The device list's Changed event drives
 * Devices_Changed, which opens the application device, or the boot device if no application device
 * is present, and starts a report receiver. Each input report goes through Hid_Received to
 * HidOnBufferRead, which dispatches on byte 1, updates ports, lamp data, firmware info or SN, and
 * notifies the caller through the constructor's callback. Outgoing commands share one layout:
 * 0x01, a command code, two page bytes, a length byte, then payload from offset 6. A firmware
 * upgrade is a request/acknowledge loop: each boot reply triggers the next page.
 */
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace LibCynotro
{
    /// <summary>
    /// Only one device is held at a time; every public command writes to that device's stream and
    /// is silently dropped while none is open.
    /// </summary>
    public class PortMaster
    {
        /// <summary>
        /// Receives every notification: connect, disconnect, parsed replies and upgrade progress.
        /// It may be called from the constructor, HID receiver threads or the heartbeat task.
        /// </summary>
        Action<PortMessage> action;

        /// <summary>
        /// 设备VID
        /// </summary>
        public int BootVendorID { get; private set; }
        /// <summary>
        /// 设备PID
        /// </summary>
        public int BootProductID { get; private set; }

        /// <summary>
        /// Set by Devices_Changed and cleared by Close; its ProductID selects between
        /// OldPortCmdType and PortCmdType codes in every write method.
        /// </summary>
        HidDevice hidDevice;

        /// <summary>
        /// Stays null when no device is open, which makes Write a no-op.
        /// </summary>
        HidStream stream;

        System.Timers.Timer timer;

        /// <summary>
        /// Each row pairs an application VID/PID with the VID/PID that the same hardware shows in
        /// boot mode; Devices_Changed scans column pairs 0–1 first and 2–3 only if nothing matched.
        /// </summary>
        int[,] HidDeviceIds = new int[,] { /*{ VID, PID,VIDBOOT,PIDBOOT}*/ { 1046, 29559 , 1046, 16140 }, { 1046, 29560, 1046, 16144 } };


        //USB发送包大小
        int bootPage { get; set; }

        /// <summary>
        /// Set only after the stream opened and the receiver started; they keep the last device's
        /// values after Close.
        /// </summary>
        public int VendorID { get; private set; }
        public int ProductID { get; private set; }
        public string Path { get; private set; }
        /// <summary>
        /// 接收缓存区长度
        /// </summary>
        public int MaxInputReportLength { get; private set; }
        /// <summary>
        /// 发送缓存区长度
        /// </summary>
        public int MaxOutputReportLength { get; private set; }
        /// <summary>
        /// Set true only after the receiver is running; Devices_Changed returns at once while it is
        /// true, so a second device cannot replace the open one.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Filled in place by deviceInfo; until a ProductInfo reply arrives it holds whatever
        /// FirmwareInfo(0) sets.
        /// </summary>
        public FirmwareInfo Info { get; private set; }

        /// <summary>
        /// Grows as heartbeat replies name new port numbers; entries are updated in place and never
        /// removed.
        /// </summary>
        public List<Port> Ports { get; private set; }

        /// <summary>
        /// Replaced as a whole by each LightMode reply.
        /// </summary>
        public List<int> LampEffects { get; private set; }

        public int LampBrightness { get; private set; }

        public int LampSpeed { get; private set; }

        /// <summary>
        /// Null until the first SnGet reply is parsed.
        /// </summary>
        public string SN { get; private set; }

        /// <summary>
        /// Supplies the two filler bytes appended to each firmware page in deviceBootUpgrade.
        /// </summary>
        Random random = new Random();

        /// <summary>
        /// CPU温度
        /// </summary>
        private int CpuTemp { get; set; }
        /// <summary>
        /// GPU温度
        /// </summary>
        private int GpuTemp { get; set; }

        //构造函数

        /// <summary>
        /// 构造函数，初始化HID设备监听列表
        /// </summary>
        /// <param name="action"></param>
        public PortMaster(Action<PortMessage> action)
        {
            // Lists and Info are created before InitDevice, because InitDevice can open a device
            // and invoke the callback synchronously, before the constructor returns.
            this.IsConnected = false;
            this.action = action;

            this.Ports = new List<Port>();
            this.LampEffects = new List<int>();

            Info = new FirmwareInfo(0);
            bootPage = 0;
            CpuTemp = 0;
            GpuTemp = 0;

            // A device that is already plugged in is opened here, so the caller may get DeviceIn
            // before construction finishes.
            InitDevice();
        }

        ~PortMaster()
        {
            // Runs Close with reconnect false, removing the handler from the shared
            // DeviceList.Local so the finalized object is no longer called on device changes.
            Close();
        }

        /// <param name="reconnect">Keep watching the device list, so that the hub is opened again when it comes back</param>
        public void Close(bool reconnect = false)
        {
            // Clearing the flag first lets the next Changed event, when reconnect is true, pass
            // the early return in Devices_Changed and reopen the hub.
            IsConnected = false;
            if (!reconnect) DeviceList.Local.Changed -= Devices_Changed;

            // Stopping the timer ends the heartbeat; StartHeartbeat must be called again after a
            // reconnect because a new timer is created then.
            if (this.timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }


            if (stream != null)
            {
                stream.Close();
                stream = null;
            }

            hidDevice = null;

        }

        /// <summary>
        /// 初始化设备
        /// </summary>
        void InitDevice()
        {
            /*
             * 创建设备枚举对象
             * 增加变更事件
             * 手动触发一次变更事件
             */
            DeviceList cur = DeviceList.Local;
            cur.Changed += Devices_Changed;
            // The change event fires only on later plug or unplug events, so a direct call is
            // needed to pick up a device present at start.
            Devices_Changed(cur, new DeviceListChangedEventArgs());
        }

        /// <summary>
        /// 变更事件回调方法
        /// </summary>
        /// <param name="sender">设备枚举对象</param>
        /// <param name="e">变更事件</param>
        void Devices_Changed(object sender, DeviceListChangedEventArgs e)
        {
            // Makes every change event while connected a no-op; the device is only opened again
            // after Close clears IsConnected.
            if (this.IsConnected) return;

            /*
             * 如果未连接，则查询是否存在
             * 如果存在，保存设备，创建IO对象，监听数据回调
             */
            if (!this.IsConnected)
            {
                DeviceList local = sender as DeviceList;
                // Cleared so the null check after both searches tells whether any candidate was
                // found in this pass.
                this.hidDevice = null;

                //先查找正常应用程序
                for (int i = 0; i < HidDeviceIds.GetLength(0); i++)
                {
                    int vid = HidDeviceIds[i, 0];
                    int pid = HidDeviceIds[i, 1];
                    int vidboot = HidDeviceIds[i, 2];
                    int pidboot = HidDeviceIds[i, 3];

                    // The break only leaves this inner loop, so the outer loop still checks later
                    // rows and a match there replaces an earlier one.
                    foreach (HidDevice dev in local.GetHidDevices(vid, pid))
                    {
                        // An application device exposes several HID paths; only the one whose path
                        // contains both mi_02 and col01, compared in lower case, is used for
                        // commands.
                        if (dev.VendorID == vid && dev.ProductID == pid && dev.DevicePath.ToLower().Contains("mi_02") && dev.DevicePath.ToLower().Contains("col01"))
                        {
                            //找到应用程序，记录对应的Boot ID
                            this.BootVendorID = vidboot;
                            // The boot IDs are stored only here, from the matched row, so they
                            // describe the application device's boot counterpart; they are left
                            // unchanged when a boot device is found directly.
                            this.BootProductID = pidboot;
                            hidDevice = dev;
                            break;
                        }
                    }
                }

                // True when only a boot-mode device is present, meaning the hardware is waiting
                // for firmware pages instead of normal commands.
                bool isUpgrade = false;//是否正在升级

                //没有找到应用程序，去找Boot设备
                if (this.hidDevice == null)
                {
                    for (int i = 0; i < HidDeviceIds.GetLength(0); i++)
                    {
                        int vid = HidDeviceIds[i, 2];
                        int pid = HidDeviceIds[i, 3];


                        // Boot devices are taken without a path filter; the first match in each
                        // row sets hidDevice, and a later row's match replaces it.
                        foreach (HidDevice dev in local.GetHidDevices(vid, pid))
                        {
                            if (dev.VendorID == vid && dev.ProductID == pid)
                            {
                                this.hidDevice = dev;
                                isUpgrade = true;
                                break;
                            }
                        }
                    }
                }


                if (hidDevice != null)
                {
                    /*
                     *初始化设备 
                     * 
                     */

                    this.Path = hidDevice.DevicePath;
                    // Report lengths are read before opening; every outgoing buffer has
                    // MaxOutputReportLength bytes, and commands that check it need at least 64.
                    this.MaxInputReportLength = hidDevice.GetMaxInputReportLength();
                    this.MaxOutputReportLength = hidDevice.GetMaxOutputReportLength();

                    try
                    {
                        // If TryOpen fails, nothing is marked connected and the next change event
                        // tries again.
                        if (hidDevice.TryOpen(out stream))
                        {
                            if(stream != null)
                            {
                                //获取报表描述
                                ReportDescriptor descriptor = hidDevice.GetReportDescriptor();
                                //创建接收器
                                var receiver = descriptor.CreateHidDeviceInputReceiver();
                                // Received is bound before Start so no report arriving right after
                                // start is missed; Stopped is how a disconnect is detected.
                                receiver.Received += Hid_Received;
                                receiver.Stopped += Hid_Stopped;
                                //启动接收器，绑定流
                                receiver.Start(stream);

                                this.VendorID = hidDevice.VendorID;
                                this.ProductID = hidDevice.ProductID;
                                this.IsConnected = true;

                                // In boot mode, page 0 is sent straight away; deviceBootUpgrade
                                // returns immediately when no BinFile is loaded, so a boot device
                                // with no pending upgrade only stays open.
                                if (isUpgrade)
                                {
                                    //正在升级
                                    deviceBootUpgrade(0);
                                }
                                else
                                {
                                    // DeviceIn is raised only for application devices; a boot
                                    // device reports through upgrade progress messages instead.
                                    action?.Invoke(new PortMessage(PortCmdType.DeviceIn));
                                }
                            }
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception while opening or starting the receiver is printed to the
                        // console and not rethrown, so the constructor and the event handler do
                        // not fail because of it.
                        Console.WriteLine(ex.ToString());
                        // A stream opened without a started receiver is closed, not left behind
                        if (!this.IsConnected) { stream?.Close(); stream = null; }
                    }

                }

            }



        }

        /// <summary>
        /// 停止读取数据回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hid_Stopped(object sender, EventArgs e)
        {
            // DeviceOut is raised before Close, so the handler still sees IsConnected true and the
            // old device properties.
            action?.Invoke(new PortMessage(PortCmdType.DeviceOut));
            // Keeping the Changed subscription lets Devices_Changed open the hub again when it is
            // plugged back in.
            Close(reconnect: true);
        }

        /// <summary>
        /// 读取数据回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hid_Received(object sender, EventArgs e)
        {
            HidDeviceInputReceiver receiver = sender as HidDeviceInputReceiver;
            // Sized to the longest input report; the return value of TryRead is not checked, so
            // the buffer is passed on whatever it holds.
            byte[] data = new byte[MaxInputReportLength];
            //尝试从设备获取输入数据
            Report report;
            receiver.TryRead(data, 0, out report);

            HidOnBufferRead(data);
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="data"></param>
        void Write(byte[] data)
        {
            // Exceptions from the write are swallowed, so a caller gets no sign that a command did
            // not reach the device.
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
        /// Builds a packet with zero page bytes: [0]=0x01, [1]=command, [2..4]=0, [5]=length,
        /// payload from [6]. Example: SetPortPWM with two data bytes gives 01 cmd 00 00 00 02 d0 d1
        /// followed by zeros up to MaxOutputReportLength. The length byte is the caller's value,
        /// not data.Length.
        /// </summary>
        void WriteDataBuffer(int type, int length, byte[] data)
        {
            byte[] buffer = new byte[MaxOutputReportLength];
            buffer[0] = 0x01;
            buffer[1] = (byte)type;
            buffer[2] = 0x00;
            buffer[3] = 0x00;
            buffer[4] = 0x00;
            buffer[5] = (byte)length;
            if (data.Length > 0)
            {
                Array.Copy(data, 0, buffer, 6, data.Length);
            }

            Write(buffer);
        }

        /// <summary>
        /// Same layout as the int overload, but bytes 3 and 4 carry the big-endian page number from
        /// page[0] and page[1]; it is used only for firmware pages and the end marker.
        /// </summary>
        void WriteDataBuffer(PortCmdType type, int length, byte[] data, byte[] page)
        {
            byte[] buffer = new byte[MaxOutputReportLength];
            buffer[0] = 0x01;
            buffer[1] = (byte)type;
            buffer[2] = 0x00;
            buffer[3] = page[0];
            buffer[4] = page[1];
            buffer[5] = (byte)length;
            if (data.Length > 0)
            {
                Array.Copy(data, 0, buffer, 6, data.Length);
            }

            Write(buffer);
        }

        #region
        /// <summary>
        /// Hid消息处理
        /// </summary>
        /// <param name="buffer"></param>
        void HidOnBufferRead(byte[] buffer)
        {
            // Only reports that start with 0x01 are handled; all others are dropped without
            // notifying the caller.
            if (buffer != null && buffer.Length > 0)
            {
                if (buffer[0] == 0x01)
                {
                    switch (buffer[1])
                    {
                        // Old and new command codes map to the same parser, and the callback
                        // always gets the new PortCmdType value, so callers need not know which
                        // protocol the device uses.
                        case (byte)OldPortCmdType.Handshake:
                        case (byte)PortCmdType.Handshake:
                            //心跳
                            initData(buffer);
                            action?.Invoke(new PortMessage(PortCmdType.Handshake));
                            break;

                        case (byte)PortCmdType.LightMode:
                        case (byte)OldPortCmdType.LightMode:
                            //设备灯效模式
                            lightMode(buffer);
                            action?.Invoke(new PortMessage(PortCmdType.LightMode));
                            break;

                        case (byte)PortCmdType.ProductInfo:
                        case (byte)OldPortCmdType.ProductInfo:
                            //设备信息
                            deviceInfo(buffer);
                            action?.Invoke(new PortMessage(PortCmdType.ProductInfo));
                            break;

                        case (byte)PortCmdType.SnGet:
                        case (byte)OldPortCmdType.SnGet:
                            //获取设备SN
                            deviceSN(buffer);
                            action?.Invoke(new PortMessage(PortCmdType.SnGet));
                            break;

                        // Upgrade acknowledgements are matched only on the new codes and raise no
                        // message here; deviceBootUpgrade sends its own progress and success
                        // messages.
                        case (byte)PortCmdType.FanUpgradeStart:
                            //Boot返回 开启写入成功
                            deviceBootOpenSuccess(buffer);
                            break;

                        case (byte)PortCmdType.FanUpgrade:
                            //Boot返回 写入成功
                            deviceBootWriteSuccess(buffer);
                            break;

                        // Any other command code raises None so the caller still learns that a
                        // report arrived.
                        default:
                            action?.Invoke(new PortMessage(PortCmdType.None));
                            break;
                    }
                }
            }
        }
        #endregion

        #region
        /// <summary>
        /// 开启心跳定时器
        /// </summary>
        public void StartHeartbeat()
        {
            // The timer is reused if it exists; Close disposes it and sets it to null, so a later
            // call creates a new one.
            if (timer == null)
            {
                timer = new System.Timers.Timer();
            }
            // The timer keeps one Elapsed handler however often this is called.
            timer.Interval = 1000;//1千毫秒=1秒
            // Removing before adding keeps at most one Elapsed handler, so repeated calls do not
            // send several heartbeats per tick.
            timer.Elapsed -= Timer_Elapsed;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Each tick sends the heartbeat on a thread-pool task, so a slow write does not hold
            // the timer thread.
            System.Threading.Tasks.Task.Run(() =>
            {
                GetPortsInfo(0);
            });
        }
        #endregion

        #region
        /// <summary>
        /// 获取端口状态
        /// </summary>
        /// <param name="state">1：开始 0：停止</param>
        public void GetPortsInfo(int state)
        {
            // MaxOutputReportLength is 0 until a device has been found, so nothing is sent before
            // that; the packet uses bytes up to index 7.
            if (MaxOutputReportLength >= 64)
            {
                byte[] buffer = new byte[MaxOutputReportLength];
                buffer[0] = 0x01;


                // 0x7377 is 29559, the application PID of the first HidDeviceIds row; that product
                // uses OldPortCmdType codes, all others PortCmdType.
                if (hidDevice?.ProductID == 0x7377)
                {
                    buffer[1] = (byte)OldPortCmdType.Handshake;
                }
                else
                {
                    buffer[1] = (byte)PortCmdType.Handshake;
                }

                buffer[2] = (byte)state;
                buffer[3] = 0x00;
                buffer[4] = 0x00;
                // The length byte of 2 covers the two temperature bytes that follow, from
                // SetHandshakeData or 0 if never set.
                buffer[5] = 0x02;
                buffer[6] = (byte)this.CpuTemp;
                buffer[7] = (byte)this.GpuTemp;
                Write(buffer);
            }
        }
        #endregion
        #region
        /// <summary>
        /// A value outside 0–100 is ignored and the previous one kept; for example
        /// SetHandshakeData(45, 120) changes only the CPU value. The values are sent with the next
        /// heartbeat.
        /// </summary>
        public void SetHandshakeData(int cpuTemp, int gpuTemp)
        {
            if (cpuTemp >= 0 && cpuTemp <= 100)
            {
                CpuTemp = cpuTemp;
            }

            if (gpuTemp >= 0 && gpuTemp <= 100)
            {
                GpuTemp = gpuTemp;
            }
        }
        #endregion
        /// <summary>
        /// Parses three port records of four bytes each starting at offset 6: a flags byte (bit 6
        /// PWM state, low four bits port number), a big-endian speed in two bytes, then the PWM
        /// value. Example for a=1: bytes 10–13 are 0x43, 0x04, 0xB0, 0x32, giving port 3, PWM state
        /// on, speed 0x04B0 = 1200, PWM 50.
        /// </summary>
        void initData(byte[] data)
        {
            if (data.Length > 0)
            {
                for (int a = 0; a < 3; a++)
                {
                    byte byte6 = data[a * 4 + 6];
                    int pwmState = (byte6 & 0x40) >> 6; //PWM状态
                    int portNumber = byte6 & 0x0F;  //端口号
                    int speed = data[a * 4 + 7] << 8 | data[a * 4 + 8];   //转速
                    int pwm = data[a * 4 + 9]; //PWM值

                    // Every reported port is counted as having a fan; there is no bit in the
                    // record for this.
                    bool hasFan = true;//有风扇

                    Port port;
                    // Known ports are updated in place and raise PortsChanged only when HasFan
                    // differs; a port number not seen before is added and always raises
                    // PortsChanged.
                    if (findPort(portNumber, out port))
                    {
                        if (port.HasFan != hasFan)
                        {
                            port.HasFan = hasFan;
                            action?.Invoke(new PortMessage(PortCmdType.PortsChanged));
                        }

                        port.Speed = speed;
                        port.PWMState = pwmState == 1;
                        port.PWM = pwm;

                    }
                    else
                    {
                        port = new Port(portNumber);
                        port.HasFan = hasFan;
                        port.Speed = speed;
                        port.PWMState = pwmState == 1;
                        port.PWM = pwm;
                        this.Ports.Add(port);

                        

                        action?.Invoke(new PortMessage(PortCmdType.PortsChanged));
                    }
                }

            }

        }

        /// <summary>
        /// Linear search on PortNumber; the first match is returned and port is null when the
        /// result is false.
        /// </summary>
        private bool findPort(int portNum, out Port port)
        {
            port = null;
            for (int i = 0; i < this.Ports.Count; i++)
            {
                Port p = this.Ports[i];
                if (p.PortNumber == portNum)
                {
                    port = p;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Byte 5 gives the payload length n; the last payload byte, data[5+n], is brightness and
        /// the one before it is speed. Effects are the n-4 bytes from offset 6. Example n=10:
        /// brightness data[15], speed data[14], effects data[6..11], and data[12], data[13] are not
        /// read.
        /// </summary>
        void lightMode(byte[] data)
        {
            if (data.Length > 0)
            {
                int totalLength = data[5];

                this.LampBrightness = data[5 + totalLength];
                this.LampSpeed = data[5 + totalLength - 1];

                // Each reply replaces the effect list.
                this.LampEffects.Clear();
                for (int i = 0; i < totalLength - 4; i++)
                {
                    this.LampEffects.Add(data[i + 6]);
                }
            }
        }


        #region  WRITE FUNCTION

        /// <summary>
        /// 获取设备固件信息
        /// </summary>
        public void GetFirmwareInfo()
        {
            // Sends only the command byte with an empty payload; the reply is parsed by deviceInfo
            // and announced as ProductInfo.
            if (MaxOutputReportLength >= 64)
            {
                byte[] buffer = new byte[MaxOutputReportLength];
                buffer[0] = 0x01;

                if (hidDevice?.ProductID == 0x7377)
                {
                    buffer[1] = (byte)OldPortCmdType.ProductInfo;//特殊包

                }
                else
                {
                    buffer[1] = (byte)PortCmdType.ProductInfo;//特殊包
                }

                Write(buffer);
            }
        }

        /// <summary>
        /// 获取主板SN号
        /// </summary>
        public void GetMasterSN()
        {
            // The reply is parsed by deviceSN, which sets SN, and is announced as SnGet.
            if (MaxOutputReportLength >= 64)
            {
                byte[] buffer = new byte[MaxOutputReportLength];
                buffer[0] = 0x01;

                if (hidDevice?.ProductID == 0x7377)
                {
                    buffer[1] = (byte)OldPortCmdType.SnGet;//特殊包

                }
                else
                {
                    buffer[1] = (byte)PortCmdType.SnGet;//特殊包
                }


                Write(buffer);
            }
        }

        /// <summary>
        /// 重写主板SN号
        /// </summary>
        /// <param name="data"></param>
        public void SetMasterSN(byte[] data)
        {
            // The payload must be exactly 32 bytes; any other length sends nothing and gives no
            // error.
            int count = 32;//SN长度
            if (data.Length == count)
            {
                if (hidDevice?.ProductID == 0x7377)
                {
                    WriteDataBuffer((int)OldPortCmdType.SnSet, count, data);
                }
                else
                {
                    WriteDataBuffer((int)PortCmdType.SnSet, count, data);
                }
            }

        }

        /// <summary>
        /// The reply type comes from bytes 3 and 4 as a big-endian number; type 0 holds six
        /// comma-separated identity fields, type 1 a date and a time. The text is decoded with
        /// Encoding.Default and has NUL and U+F8F5 characters removed before splitting.
        /// </summary>
        void deviceInfo(byte[] data)
        {
            if (data.Length > 0)
            {
                
                //包名
                int type = ((data[3] << 8) & 0xFF00) | data[4];
                //数据大小
                int length = data[5];
                if (length < 0)
                {
                    return;
                }

                //数据内容
                byte[] content = new byte[length];
                Array.Copy(data, 6, content, 0, length);
                string str_value = Encoding.Default.GetString(content).Replace("\0", "").Replace("\uF8F5", "");
                string[] infoArray = str_value.Split(',');

                // Fewer than six fields leave Info unchanged.
                if (type == 0)
                {
                    if (infoArray.Length >= 6)
                    {
                        Info.ChipCode = infoArray[0];
                        Info.BootCode = infoArray[1];
                        Info.ChipType = infoArray[2];
                        Info.Company = infoArray[3];
                        Info.Product = infoArray[4];
                        Info.Version = infoArray[5];
                    }
                }
                else if (type == 1)
                {
                    // Only the first eight characters of the second field are kept, for example
                    // "12:34:56" from a longer string; DateTime.Parse then reads the date and time
                    // with the current culture and throws if the text is not a valid date.
                    if ((infoArray.Length >= 2) && (infoArray[1].Length >= 8))
                    {
                        string tm = infoArray[1].Substring(0, 8);
                        Info.Time = DateTime.Parse(infoArray[0] + " " + tm);
                    }
                }
            }
        }

        /// <summary>
        /// Byte 5 gives how many bytes from offset 6 form the SN; padding NULs are removed after
        /// decoding with Encoding.Default.
        /// </summary>
        void deviceSN(byte[] data)
        {
            if (data.Length > 0)
            {
                int length = data[5];
                byte[] content = new byte[length];
                Array.Copy(data, 6, content, 0, length);
                this.SN = Encoding.Default.GetString(content);
                this.SN = this.SN.Replace("\0", "");

                Console.WriteLine("SN号：" + this.SN);
            }
        }


        /// <summary>
        /// 设置端口类型和PWM值
        /// </summary>
        /// <param name="port">端口</param>
        public void SetPortPWM(Port port)
        {
            // The type byte holds the mainboard-PWM flag in bit 7 and the port number in the low
            // bits; example: port 3 with IsMainboardPWM true gives 0x80 + 3 = 0x83.
            int type = (port.IsMainboardPWM ? 1 : 0) << 7;
            type = type + port.PortNumber;

            int length = 2;
            byte[] data = new byte[length];
            data[0] = (byte)type;
            data[1] = (byte)port.PWM;

            if (hidDevice?.ProductID == 0x7377)
            {
                WriteDataBuffer((int)OldPortCmdType.PortData, length, data);
            }
                else
            {
                WriteDataBuffer((int)PortCmdType.PortData, length, data);
            }
            

        }

        /// <summary>
        /// Type byte is input shifted left by 6 plus 20 plus portIndex; example input 1, portIndex
        /// 2 gives 64 + 20 + 2 = 86. The 12-byte payload is type, mode and ten bytes of curve
        /// points.
        /// </summary>
        public void SetPortData(int portIndex, int input, int mode, List<PointF> points)
        {
            int type = input << 6;
            type = type + 20;//作为特定

            type = type + portIndex;

            //point转换字节数组
            byte[] pdata = pointsToByteArray(points);
            byte[] data = new byte[12];
            data[0] = (byte)type;
            data[1] = (byte)mode;
            pdata.CopyTo(data, 2);

            if (hidDevice?.ProductID == 0x7377)
            {
                WriteDataBuffer((int)OldPortCmdType.PortData, 12, data);
            }
            else
            {
                WriteDataBuffer((int)PortCmdType.PortData, 12, data);
            }

        }

        /// <summary>
        /// Packs at most five points as X,Y byte pairs; points after the fifth are ignored, and
        /// missing points or a null list leave zero bytes. Each coordinate is cast to byte, which
        /// drops the fractional part.
        /// </summary>
        private byte[] pointsToByteArray(List<PointF> points)
        {
            byte[] bytes = new byte[10];
            if (points != null)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    if (i < 5)
                    {
                        PointF p = points[i];
                        bytes[i * 2] = (byte)p.X;
                        bytes[i * 2 + 1] = (byte)p.Y;
                    }

                }
            }
            return bytes;
        }

        /// <summary>
        /// 设置灯效数据
        /// </summary>
        /// <param name="portNumber">端口号</param>
        /// <param name="light">灯效</param>
        /// <param name="sameAsPort0">与端口0相同</param>
        public void SetLightInfo(int portNumber, Light light, bool sameAsPort0)
        {
            // Flag layout: bit 7 Power, bit 6 sameAsPort0, bit 5 Symmetry, low bits port number.
            // Example: Power 1, sameAsPort0 true, Symmetry 0, port 2 gives 128 + 64 + 2 = 194.
            int type = light.Power << 7;
            type += (sameAsPort0 ? 1 : 0) << 6;
            type += light.Symmetry << 5;
            type += portNumber;

            // Six header bytes plus four bytes per color leave room for eight colors in the
            // 38-byte payload.
            int length = 38;
            byte[] data = new byte[length];
            data[0] = (byte)type;
            data[1] = (byte)light.Mode;
            data[2] = (byte)light.Brightness;
            data[3] = (byte)light.Speed;
            data[4] = (byte)light.Direction;
            data[5] = (byte)light.Colors.Count;
            for (int i = 0; i < light.Colors.Count; i++)
            {
                // Each color is sent in B, R, G order with a zero fourth byte; alpha is not sent.
                data[6 + i * 4] = light.Colors[i].B;
                data[7 + i * 4] = light.Colors[i].R;
                data[8 + i * 4] = light.Colors[i].G;
                data[9 + i * 4] = 0;
            }

            if (hidDevice?.ProductID == 0x7377)
            {
                WriteDataBuffer((int)OldPortCmdType.FanConfig, length, data);
            }
            else
            {
                WriteDataBuffer((int)PortCmdType.FanConfig, length, data);
            }
        }

        #endregion

        #region Upgrade

        /// <summary>
        /// Holds the pages of the upgrade in progress; null means no upgrade, and deviceBootUpgrade
        /// does nothing while it is null.
        /// </summary>
        BinFile binFile;

        /// <summary>
        /// Only starts the exchange: the device must answer FanUpgradeStart with a nonzero byte 5
        /// before deviceBootOpenSuccess sends page 0. bootPage is reset so a new upgrade starts
        /// from the first page.
        /// </summary>
        public void Upgrade(BinFile file)
        {
            binFile = file;

            bootPage = 0;

            byte[] data = new byte[0];
            if (hidDevice?.ProductID == 0x7377)
            {
                //开启Boot写入 0x0B
                WriteDataBuffer((int)OldPortCmdType.FanUpgradeStart, 0, data);
            }
            else
            {
                //开启Boot写入 0x0B
                WriteDataBuffer((int)PortCmdType.FanUpgradeStart, 0, data);
            }
        }

        void deviceBootOpenSuccess(byte[] data)
        {
            if (data.Length > 0)
            {
                // A zero in byte 5 means the device did not accept the start, so no page is sent
                // and the upgrade waits.
                int page = data[5];
                if (page > 0)
                {
                    bootPage = 0;
                    //发送第一包
                    deviceBootUpgrade(bootPage);
                }
            }
        }

        void deviceBootWriteSuccess(byte[] data)
        {
            if (data.Length > 0)
            {
                // Each FanUpgrade reply counts as the acknowledgement of the page in bootPage; its
                // content is not checked, so any FanUpgrade reply advances to the next page.
                Console.WriteLine(String.Format("第{0}包写入完成！", bootPage));


                bootPage++;
                //发送下一包

                deviceBootUpgrade(bootPage);
            }
        }

        /// <summary>
        /// Sends one page per acknowledgement. A page index below BinArray.Count sends that page;
        /// an index equal to the count sends the end marker and reports success; a larger index
        /// sends nothing but still reports clamped progress.
        /// </summary>
        void deviceBootUpgrade(int page)
        {
            if (binFile == null) return;

            PortMessage msg = new PortMessage();

            if (page < binFile.BinArray.Count)
            {
                byte[] data = binFile.BinArray[page];

                int length = data.Length;

                int min = 1;
                int max = 0xff;

                byte[] newBuffer = new byte[length + 2];
                data.CopyTo(newBuffer, 0);
                // Two filler bytes from Random.Next(1, 255) follow the page data, so each is in
                // 1–254, and the length byte counts them.
                newBuffer[length] = (byte)random.Next(min, max);
                newBuffer[length + 1] = (byte)random.Next(min, max);

                byte[] page_bytes = new byte[2];
                // The page number goes into packet bytes 3 and 4 in big-endian order; example page
                // 300 gives 0x01, 0x2C.
                page_bytes[0] = (byte)(((page >> 0x08) & 0xff));
                page_bytes[1] = (byte)(page & 0xff);

                WriteDataBuffer(PortCmdType.FanUpgrade, length + 2, newBuffer, page_bytes);
            }
            else if (page == binFile.BinArray.Count)
            {
                //最后一包
                byte[] data = new byte[0];
                byte[] page_bytes = new byte[2];
                // Page number 0xFFFF with no payload marks the end of the firmware.
                page_bytes[0] = 0xFF;
                page_bytes[1] = 0xFF;

                WriteDataBuffer(PortCmdType.FanUpgrade, 0, data, page_bytes);

                msg.Type = PortCmdType.UpgradeSuccess;

                action?.Invoke(msg);

                // Clearing binFile ends the upgrade, so any further FanUpgrade reply or boot
                // connection sends nothing.
                binFile = null;
                bootPage = 0;
                return;
            }


            // Progress is the share of pages sent before this one; example page 5 of 20 gives 5 /
            // 20 × 100 = 25, so page 0 reports 0 and the last page reports just under 100.
            int progress = (int)((float)page / binFile.BinArray.Count * 100f);
            if (progress < 0)
            {
                progress = 0;
            }
            else if (progress > 100)
            {
                progress = 100;
            }
            msg.Type = PortCmdType.FanUpgrade;
            msg.Progress = progress;

            action?.Invoke(msg);
        }

        #endregion

    }



}
