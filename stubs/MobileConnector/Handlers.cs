// Stand-ins for the maker's MobileConnector device and AFC handler types and the connection enum,
// which cannot be had here. A device is a folder under IDEVICE_STUB_DIR (see the top of AppleHelper.cs).
using System;
using System.Collections.Generic;

namespace MobileConnector.Apple.Enums
{
    public enum ConnectionMedium { Usb, Network }
}

namespace MobileConnector.Apple.USBMUXD
{
    using MobileConnector.Apple.Enums;

    public class USBMUXDDeviceHandler
    {
        /// <summary>The device's UDID.</summary>
        public string SerialNumber { get; set; }
        public ConnectionMedium ConnectionType { get; set; }
        public string DeviceClass { get; set; }
        public string DeviceName { get; set; }
        public string DieID { get; set; }
        public string ProductName { get; set; }
        public string ProductType { get; set; }
        public string HumanReadableProductVersionString { get; set; }
    }
}

namespace MobileConnector.Apple.AFC
{
    public class AFCFileInfoHandler
    {
        /// <summary>Relative to the AFC root, '/' separated, no leading '/'.</summary>
        public string Path { get; set; }
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public DateTime CreationTimestamp { get; set; }
        public DateTime ModifiedTimestamp { get; set; }
        public List<AFCFileInfoHandler> Children { get; set; } = new List<AFCFileInfoHandler>();
    }
}
