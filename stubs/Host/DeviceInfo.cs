// Stand-in for Plugin.DeviceInfo (not served here): CrossDeviceInfo.Current.Id, this machine's id
// (/etc/machine-id, else the machine name) where the phone would give its Android id.
using System;
using System.IO;
using Plugin.DeviceInfo.Abstractions;

namespace Plugin.DeviceInfo.Abstractions
{
    public interface IDeviceInfo
    {
        string Id { get; }
    }
}

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static IDeviceInfo Current { get; } = new MachineDeviceInfo();
    }

    sealed class MachineDeviceInfo : IDeviceInfo
    {
        public string Id
        {
            get
            {
                const string machineId = "/etc/machine-id";
                string id = File.Exists(machineId) ? File.ReadAllText(machineId).Trim() : "";
                return id.Length > 0 ? id : Environment.MachineName;
            }
        }
    }
}
