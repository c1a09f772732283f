// Starts MelriVan with the stand-in devices (see StandInDevices.cs) in place of USB devices.
using System;

namespace HidDevices
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            StandInDeviceList.Install();
            typeof(MelriVan.BridgeObject).Assembly.EntryPoint.Invoke(null, null);
        }
    }
}
