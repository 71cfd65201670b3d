// Stand-in for the Plugin.DeviceInfo package (not served): this machine's name, model and id.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }

    public class DeviceInfoImplementation
    {
        public string DeviceName => Environment.MachineName;

        public string Model => RuntimeInformation.OSDescription;

        public string Id
        {
            get
            {
                const string machineId = "/etc/machine-id";
                return File.Exists(machineId) ? File.ReadAllText(machineId).Trim() : Environment.MachineName;
            }
        }
    }
}
