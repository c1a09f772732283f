using System;

namespace LibCynotro
{
    /// <summary>
    /// Host-side events sit at 0x10000 and above so they never collide with the one-byte command
    /// codes sent to fan-port devices.
    /// </summary>
    public enum PortCmdType
    {
        None = 65536,          //0x10000
        DeviceIn = 65537,      //0x10001
        DeviceOut = 65538,      //0x10002
        DeviceBootIn = 65539,    //0x10003
        PortsChanged = 65540,    //0x10004
        UpgradeSuccess = 65541,   //0x10005

        Handshake = 0xCC,
        LightMode = 0xAE,
        FanConfig = 101,    //0x65
        FanLightMode = 71,   //0x47
        PortData = 129,    //0x81
        ProductInfo = 157,    //0x9D

        SnGet = 5,     //0x05
        SnSet = 65,     //0x41

        FanUpgradeStart = 11, //0x0B
        FanUpgrade = 12,      //0x0C
    }
    /// <summary>
    /// Codes for older fan-port firmware; most device commands differ from the current set, while
    /// the upgrade codes 11 and 12 are shared.
    /// </summary>
    public enum OldPortCmdType
    {
        /// <summary>
        /// Host events here start at 0, so they overlap small device codes such as 1 to 5.
        /// </summary>
        None = 0,
        DeviceIn = 1,
        DeviceOut = 2,
        DeviceBootIn = 3,
        PortsChanged = 4,
        UpgradeSuccess = 5,

        //down
        Handshake = 0xbc,
        LightMode = 190,
        FanConfig = 117,   //75h
        FanLightMode = 87,   //57h
        PortData = 128,    //80h
        ProductInfo = 173,    //ADh


        SnGet = 21,     //15h
        SnSet = 81,     //51h


        FanUpgradeStart = 11, //0Bh
        FanUpgrade = 12,      //0Ch
    }
    /// <summary>
    /// LED-panel host events start at 0x20000, keeping them apart from fan-port events at 0x10000.
    /// </summary>
    public enum LedCmdType
    {
        None = 131072,    //20000H
        DeviceIn = 131073,    //20001H
        DeviceOut = 131074,   //20002H
        DeviceBootIn = 131075,    //20003H
        UpgradeSuccess = 131076,  //20004H

        //down
        Handshake = 1,
        ProductInfo = 13,  //0Dh
        SnGet = 21,    //15H
        SnSet = 22,    //16H
        LedText = 2,   //02H
        LedInfo = 3,   //03H
        LedBrightness = 4, //04H

        LedUpgradeStart = 11,  //0BH
        LedUpgrade = 12       //0CH
    }


    /// <summary>
    /// 端口指令实体类
    /// </summary>
    public class PortMessage
    {
        public PortCmdType Type = PortCmdType.None;
        /// <summary>
        /// Stays 0 unless a caller sets it.
        /// </summary>
        public float Progress = 0.0f;

        public PortMessage()
        {
        }
        /// <summary>
        /// Progress keeps its default of 0 with this constructor.
        /// </summary>
        public PortMessage(PortCmdType type)
        {
            Type = type;
        }
    }
}
