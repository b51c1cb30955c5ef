// Stand-in for FTDI's FTD2XX_NET wrapper, the D2XX driver and the instruments on the bus, for
// machines with neither the driver nor a USB device. It holds only the members JI4516 calls.
// The bus is read from the environment variable FTD2XX_DEVICES ("description,serial" entries
// separated by ';'), and each device is a loopback that answers a "$text\r" line with "text!"
// and an empty line with "?", one character arriving per GetRxBytesAvailable call.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public string SerialNumber;
            public IntPtr ftHandle;
        }

        /// <summary>
        /// One instrument's state, kept per serial number for the whole process.
        /// </summary>
        class Device
        {
            public bool IsOpen;
            public string Line = "";
            public string Reply = "";
            public int Arrived;
        }

        static readonly Dictionary<string, Device> Devices = new Dictionary<string, Device>();

        Device openDevice;

        static string[][] ListBus()
        {
            string bus = Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? "";
            return Array.ConvertAll(bus.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), entry => entry.Split(','));
        }

        static Device DeviceOf(string serialNumber)
        {
            if (!Devices.TryGetValue(serialNumber, out Device device))
            {
                device = new Device();
                Devices[serialNumber] = device;
            }
            return device;
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)ListBus().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            string[][] bus = ListBus();
            for (int i = 0; i < devicelist.Length && i < bus.Length; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE
                {
                    Description = bus[i][0],
                    SerialNumber = bus[i][1],
                    ftHandle = DeviceOf(bus[i][1]).IsOpen ? new IntPtr(1) : IntPtr.Zero
                };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (!Array.Exists(ListBus(), entry => entry[1] == serialnumber))
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            if (DeviceOf(serialnumber).IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            // Opening starts the device afresh, with nothing waiting to be read.
            openDevice = new Device { IsOpen = true };
            Devices[serialnumber] = openDevice;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (openDevice == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            openDevice.IsOpen = false;
            openDevice = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            if (openDevice == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            // The reply crosses the line one character per call, like a slow serial link.
            if (openDevice.Arrived < openDevice.Reply.Length)
                openDevice.Arrived++;
            RxQueue = (uint)openDevice.Arrived;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            dataBuffer = "";
            if (openDevice == null)
                return FT_STATUS.FT_INVALID_HANDLE;

            int count = (int)Math.Min(numBytesToRead, (uint)openDevice.Arrived);
            dataBuffer = openDevice.Reply.Substring(0, count);
            openDevice.Reply = openDevice.Reply.Substring(count);
            openDevice.Arrived -= count;
            numBytesRead = (uint)count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (openDevice == null)
                return FT_STATUS.FT_INVALID_HANDLE;

            foreach (char c in dataBuffer.Substring(0, numBytesToWrite))
            {
                if (c != '\r')
                {
                    openDevice.Line += c;
                    continue;
                }
                string text = openDevice.Line.StartsWith("$") ? openDevice.Line.Substring(1) : openDevice.Line;
                openDevice.Reply += text.Length == 0 ? "?" : text + "!";
                openDevice.Line = "";
            }
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }
    }
}
