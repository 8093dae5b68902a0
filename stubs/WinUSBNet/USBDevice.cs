// Stand-in for the MadWizard.WinUSBNet library (WinUSB access to USB devices): the devices are
// the "ads" devices of the devices file (stubs/devices.conf); the pipes of the vendor-specific
// interface are the device's cable, a TCP stream to 127.0.0.1:port served by stubs/devices.py.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using StandIns;

namespace MadWizard.WinUSBNet
{
    /// <summary>
    /// Each USBDevice has one vendor-specific interface, whose pipes share the device's one
    /// loopback socket; Write opens the socket and Read polls it.
    /// </summary>
    public enum USBBaseClass
    {
        /// <summary>
        /// VendorSpecific is the only member defined in this stub, while the library's enum also
        /// names the other USB base classes.
        /// </summary>
        VendorSpecific = 0xFF
    }

    public class USBException : Exception
    {
        public USBException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class USBDeviceInfo
    {
        internal USBDeviceInfo(string description, string serial, int port)
        {
            DeviceDescription = description;
            Serial = serial;
            Port = port;
        }

        public string DeviceDescription { get; }
        internal string Serial { get; }
        internal int Port { get; }
    }

    public class USBDeviceDescriptor
    {
        internal USBDeviceDescriptor(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public string SerialNumber { get; }
    }

    public class USBDevice : IDisposable
    {
        private const int ReadWaitMicroseconds = 300 * 1000;
        private readonly USBDeviceInfo _info;
        private Socket _cable;

        public USBDevice(USBDeviceInfo info)
        {
            _info = info;
            Descriptor = new USBDeviceDescriptor(info.Serial);
            Interfaces = new USBInterfaceCollection(new USBInterface(this));
        }

        public USBDeviceDescriptor Descriptor { get; }
        public USBInterfaceCollection Interfaces { get; }

        /// <summary>The ads devices of the devices file (the interface guid is not looked at).</summary>
        public static USBDeviceInfo[] GetDevices(Guid guid)
        {
            return DevicesFile.Load().OfKind("ads")
                .Select(d => new USBDeviceInfo(DevicesFile.Value(d, "desc"), DevicesFile.Value(d, "serial"),
                    int.Parse(DevicesFile.Value(d, "port"))))
                .ToArray();
        }

        public void Dispose()
        {
            Close();
        }

        internal void Write(byte[] buffer)
        {
            try
            {
                // Connects on first use and again after the device dropped the connection.
                if (_cable == null || (_cable.Poll(0, SelectMode.SelectRead) && _cable.Available == 0))
                {
                    Close();
                    _cable = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    _cable.Connect(IPAddress.Loopback, _info.Port);
                }
                _cable.Send(buffer);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                Close();
                throw new USBException("Failed to write to pipe.", ex);
            }
        }

        internal int Read(byte[] buffer)
        {
            try
            {
                if (_cable == null || !_cable.Poll(ReadWaitMicroseconds, SelectMode.SelectRead))
                {
                    return 0;
                }
                var read = _cable.Receive(buffer);
                if (read == 0)
                {
                    Close();
                }
                return read;
            }
            catch (SocketException)
            {
                Close();
                return 0;
            }
        }

        private void Close()
        {
            _cable?.Close();
            _cable = null;
        }
    }

    public class USBInterfaceCollection
    {
        private readonly USBInterface _vendorSpecific;

        internal USBInterfaceCollection(USBInterface vendorSpecific)
        {
            _vendorSpecific = vendorSpecific;
        }

        public USBInterface Find(USBBaseClass interfaceClass)
        {
            return interfaceClass == USBBaseClass.VendorSpecific ? _vendorSpecific : null;
        }
    }

    public class USBInterface
    {
        internal USBInterface(USBDevice device)
        {
            Device = device;
            InPipe = new USBPipe(device);
            // InPipe and OutPipe are the same object in this stub, whereas the library gives an
            // interface separate pipe objects for its IN and OUT endpoints.
            OutPipe = InPipe;
        }

        public USBDevice Device { get; }
        public USBPipe InPipe { get; }
        public USBPipe OutPipe { get; }
    }

    public class USBPipe
    {
        private readonly USBDevice _device;

        internal USBPipe(USBDevice device)
        {
            _device = device;
        }

        /// <summary>The bytes that came within about 300 ms; 0 when none or not connected.</summary>
        public int Read(byte[] buffer)
        {
            return _device.Read(buffer);
        }

        /// <summary>Sends the bytes over the cable; throws USBException when that fails.</summary>
        public void Write(byte[] buffer)
        {
            _device.Write(buffer);
        }
    }
}
