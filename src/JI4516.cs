/*
 * Finds, opens and talks to FTDI D2XX adapters whose listed description contains "JI-4516",
 * through one shared driver object. The enumeration methods query the driver's device list again
 * on every call and report through int codes, where 0 means success and negative values mean
 * failure. The command methods frame text as "$" + command + "\r", write it, then poll the receive
 * queue up to 100 times with a 1 ms sleep before each poll. Write and Read treat '!' in the reply
 * as acceptance and '?' as rejection. Open or OpenBySerialNumber must succeed before any command
 * method is used, and Close releases the handle they all share.
 */
using System;
using FTD2XX_NET;
using System.Threading;
using System.Linq;

namespace JI4516A_NET
{
    public class JI4516
    {
        /// <summary>
        /// Every open, write, read and Close call goes through this one driver object.
        /// </summary>
        FTD2XX_NET.FTDI FTDIDevice = new FTD2XX_NET.FTDI();
        /// <summary>
        /// Overwritten by each GetNumberOfDevices call and then used to size that call's
        /// device-info array.
        /// </summary>
        uint FTDIDeviceCount = 0;
        /// <summary>
        /// Holds the status of the most recent driver call and keeps it after the method returns.
        /// </summary>
        FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;

        /// <summary>
        /// Returns -1 if a driver call fails, and -2 if there are no devices or no matching entry
        /// with a zero handle.
        /// </summary>
        public int Open()
        {
            ftStatus = FTDIDevice.GetNumberOfDevices(ref FTDIDeviceCount);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return -1;
            if (FTDIDeviceCount == 0)
                return -2;

            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] FTDIDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[FTDIDeviceCount];
            ftStatus = FTDIDevice.GetDeviceList(FTDIDeviceList);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return -1;


            for (uint i = 0; i < FTDIDeviceCount; i++)
            {
                string description = FTDIDeviceList[i].Description;
                // A case-sensitive substring match, so any description that contains the text
                // counts.
                if (description.Contains("JI-4516"))
                {
                    // Entries whose listed handle is nonzero are skipped, and the search moves on
                    // to the next match.
                    if (FTDIDeviceList[i].ftHandle == IntPtr.Zero)
                    {
                        // Opens by serial number rather than by list index, so the device is
                        // chosen by identity.
                        ftStatus = FTDIDevice.OpenBySerialNumber(FTDIDeviceList[i].SerialNumber);
                        if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            return -1;

                        return 0;
                    }
                }
            }
            return -2;
        }

        /// <summary>
        /// The description is not checked here, so any FTDI serial number can be opened. Zero
        /// attached devices gives -1, where Open gives -2.
        /// </summary>
        public int OpenBySerialNumber(string serialNumber)
        {
            ftStatus = FTDIDevice.GetNumberOfDevices(ref FTDIDeviceCount);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return -1;
            if (FTDIDeviceCount == 0)
                return -1;

            ftStatus = FTDIDevice.OpenBySerialNumber(serialNumber);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return -1;

            return 0;
        }

        /// <summary>
        /// Counts matching entries. Having no devices at all is success, with deviceCount left at
        /// 0.
        /// </summary>
        public int GetJI4516DeviceCNT(out int deviceCount)
        {
            deviceCount = 0;
            ftStatus = FTDIDevice.GetNumberOfDevices(ref FTDIDeviceCount);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return -1;
            if (FTDIDeviceCount == 0)
                return 0;

            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] FTDIDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[FTDIDeviceCount];
            ftStatus = FTDIDevice.GetDeviceList(FTDIDeviceList);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return -1;

            int cnt = 0;
            for (uint i = 0; i < FTDIDeviceCount; i++)
            {
                string description = FTDIDeviceList[i].Description;
                if (description.Contains("JI-4516"))
                {
                    cnt = cnt + 1;
                }
            }

            deviceCount = cnt;
            return 0;
        }

        /// <summary>
        /// Builds a bitmask where bit n is set when list entry n is a JI-4516. For example, with
        /// matches at indexes 1 and 3, posBit becomes 0b1010, which is 10.
        /// </summary>
        public int GetJI4516Location(out int USBLocation)
        {
            USBLocation = 0;
            ftStatus = FTDIDevice.GetNumberOfDevices(ref FTDIDeviceCount);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return -1;
            if (FTDIDeviceCount == 0)
                return 0;

            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] FTDIDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[FTDIDeviceCount];
            ftStatus = FTDIDevice.GetDeviceList(FTDIDeviceList);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return -1;

            int posBit = 0;
            int indexBit = 1;
            for (int i = 0; i < FTDIDeviceCount; i++)
            {
                string description = FTDIDeviceList[i].Description;
                if (description.Contains("JI-4516"))
                {
                    posBit = posBit | indexBit;
                }
                // After 31 shifts indexBit is the sign bit, and the next shift makes it 0, so
                // entries from index 32 onward set no bit.
                indexBit = indexBit << 1;
            }

            USBLocation = posBit;
            return 0;
        }

        /// <summary>
        /// deviceNumber indexes the full FTDI list, the same positions as the bits from
        /// GetJI4516Location, not a count of JI-4516 devices only. Returns -1 if the index is out
        /// of range, the entry is not a JI-4516, or its listed handle is nonzero.
        /// </summary>
        public int GetJI4516DeviceSerialNumber(int deviceNumber, out String serialNumber)
        {
            serialNumber = "";
            ftStatus = FTDIDevice.GetNumberOfDevices(ref FTDIDeviceCount);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return -1;
            if (FTDIDeviceCount == 0 || deviceNumber < 0 || deviceNumber >= FTDIDeviceCount)
                return -1;

            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] FTDIDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[FTDIDeviceCount];
            ftStatus = FTDIDevice.GetDeviceList(FTDIDeviceList);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return -1;

            string description = FTDIDeviceList[deviceNumber].Description;
            if (!description.Contains("JI-4516"))
            {
                return -1;
            }
            if (FTDIDeviceList[deviceNumber].ftHandle == IntPtr.Zero)
            {
                serialNumber = FTDIDeviceList[deviceNumber].SerialNumber;
                return 0;
            }
            return -1;
        }

        public int Close()
        {
            ftStatus = FTDIDevice.Close();
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return -1;
            return 0;
        }

        /// <summary>
        /// Reads only what is already queued and does not wait. When nothing is queued it returns
        /// true with an empty string.
        /// </summary>
        private bool readUSBRx(out String recDataStr)
        {
            uint byteRead = 0;
            uint RxByte = 0;
            String strRead = "";
            recDataStr = "";

            FTDIDevice.GetRxBytesAvailable(ref RxByte);
            if (RxByte > 0)
            {
                ftStatus = FTDIDevice.Read(out strRead, RxByte, ref byteRead);
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }
            }
            recDataStr = strRead;
            return true;
        }

        /// <summary>
        /// Sends a command with the same framing as Write but does not read any reply.
        /// </summary>
        private bool writeUSBtest(string str1)
        {
            // For example, "X1" becomes "$X1\r", and its length of 4 is passed as the byte count.
            string strCMD = "$" + str1 + "\r";
            UInt32 numberOfByte = 0;

            ftStatus = FTDIDevice.Write(strCMD, strCMD.Length, ref numberOfByte);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            return true;
        }



        /// <summary>
        /// Returns 0 only if a received chunk contains '!', and returns -1 on a write or read
        /// failure, on '?', or on timeout.
        /// </summary>
        public int Write(string str1)
        {
            string strCMD = "$" + str1 + "\r";
            UInt32 numberOfByte = 0;

            ftStatus = FTDIDevice.Write(strCMD, strCMD.Length, ref numberOfByte);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return -1;    
            }

            uint byteRead = 0;
            uint RxByte = 0;
            string strRead = "";
            // Each chunk is tested on its own rather than added to earlier ones, and '!' is
            // checked before '?' within the same chunk.
            for (int i = 0; i < 100; i++)     //check and clear ! or ?
            {
                Thread.Sleep(1);
                FTDIDevice.GetRxBytesAvailable(ref RxByte);
                if (RxByte > 0)
                {
                    ftStatus = FTDIDevice.Read(out strRead, RxByte, ref byteRead);
                    if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        return -1;
                    if (strRead.Contains('!'))
                    {
                        return 0;
                    }
                    if (strRead.Contains('?'))
                    {
                        return -1;
                    }
                }
            }    
            // Reached after 100 polls of at least 1 ms each with no '!' or '?' seen.
            return -1;
        }

        /// <summary>
        /// Any reply the device sends stays in the receive queue until a later read or ClrUARTRx
        /// takes it.
        /// </summary>
        public int WriteWO(string str1)
        {       //writeOnly
            string strCMD = "$" + str1 + "\r";
            UInt32 numberOfByte = 0;

            ftStatus = FTDIDevice.Write(strCMD, strCMD.Length, ref numberOfByte);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return -1;    
            }
            return 0;
        }

        /// <summary>
        /// Return codes: -1 if the write fails, -2 if a read fails, -3 if '?' is received, and -4
        /// on timeout.
        /// </summary>
        public int Read(string CMDstr1, out string recDataStr)
        {
            recDataStr = "";
            string strCMD = "$" + CMDstr1 + "\r";
            UInt32 numberOfByte = 0;

            ftStatus = FTDIDevice.Write(strCMD, strCMD.Length, ref numberOfByte);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            uint byteRead = 0;
            uint RxByte = 0;
            string strRead = "";
            for (int i = 0; i < 100; i++)
            {
                Thread.Sleep(1);
                FTDIDevice.GetRxBytesAvailable(ref RxByte);
                if (RxByte > 0)
                {
                    ftStatus = FTDIDevice.Read(out strRead, RxByte, ref byteRead);
                    if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        return -2;

                    // Chunks are joined so that a reply split across polls is still tested as a
                    // whole.
                    recDataStr = recDataStr + strRead;

                    if (recDataStr.Contains('!'))
                    {
                        // Only trailing '!' characters are removed, so "12.5!" becomes "12.5", but
                        // text after a '!' is kept.
                        recDataStr = recDataStr.TrimEnd('!');
                        return 0;
                    }
                    if (recDataStr.Contains('?'))
                    {
                        return -3;
                    }
                }
            }
            return -4;
        }

        /// <summary>
        /// Works like Read but keeps the '!' and does not stop on '?', so a rejected command runs
        /// on to -4 unless a '!' also arrives.
        /// </summary>
        public int ReadTest(string CMDstr1, out string recDataStr)
        {
            recDataStr = "";
            string strCMD = "$" + CMDstr1 + "\r";
            UInt32 numberOfByte = 0;

            ftStatus = FTDIDevice.Write(strCMD, strCMD.Length, ref numberOfByte);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            uint byteRead = 0;
            uint RxByte = 0;
            string strRead = "";
            for (int i = 0; i < 100; i++)
            {
                System.Threading.Thread.Sleep(1);
                FTDIDevice.GetRxBytesAvailable(ref RxByte);
                if (RxByte > 0)
                {
                    ftStatus = FTDIDevice.Read(out strRead, RxByte, ref byteRead);
                    if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        return -2;

                    recDataStr = recDataStr + strRead;

                    if (recDataStr.Contains('!'))
                    {
                        return 0;
                    }
                }
            }
            return -4;
        }

        /// <summary>
        /// Sends two bare carriage returns, then reads and discards input for all 100 polls. It
        /// always waits through every poll and returns 0 unless a write or read fails.
        /// </summary>
        public int ClrUARTRx()
        {
            string strFlush = "\r";
            UInt32 numberOfByte = 0;

            ftStatus = FTDIDevice.Write(strFlush, strFlush.Length, ref numberOfByte);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }
            ftStatus = FTDIDevice.Write(strFlush, strFlush.Length, ref numberOfByte);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            uint byteRead = 0;
            uint RxByte = 0;
            string strRead = "";
            for (int i = 0; i < 100; i++)
            {
                System.Threading.Thread.Sleep(1);
                FTDIDevice.GetRxBytesAvailable(ref RxByte);
                if (RxByte > 0)
                {
                    ftStatus = FTDIDevice.Read(out strRead, RxByte, ref byteRead);
                    if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        return -1;
                }
            }
            return 0;
        }
    }
}
