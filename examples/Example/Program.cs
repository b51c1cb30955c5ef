/*
 * Runs the JI4516 calls in order against whatever devices are attached and prints each result
 * code. It first reports the device count and location mask, then the serial number at each set
 * bit of that mask. It then opens a device, clears its UART receive side, sends each command-line
 * argument through Read, prints the reply and closes.
 */
using System;
using JI4516A_NET;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            JI4516 ji4516 = new JI4516();

            int result = ji4516.GetJI4516DeviceCNT(out int deviceCount);
            Console.WriteLine("GetJI4516DeviceCNT: " + result + " count " + deviceCount);
            result = ji4516.GetJI4516Location(out int USBLocation);
            Console.WriteLine("GetJI4516Location: " + result + " mask " + USBLocation);
            // Only bits 0 to 30 are tested, so a mask of 0b101 queries positions 0 and 2.
            for (int i = 0; i < 31; i++)
            {
                if ((USBLocation & (1 << i)) != 0)
                {
                    result = ji4516.GetJI4516DeviceSerialNumber(i, out string serialNumber);
                    Console.WriteLine("GetJI4516DeviceSerialNumber(" + i + "): " + result + " " + serialNumber);
                }
            }

            Console.WriteLine("Open: " + ji4516.Open());
            Console.WriteLine("ClrUARTRx: " + ji4516.ClrUARTRx());
            foreach (string cmd in args)
            {
                result = ji4516.Read(cmd, out string recDataStr);
                Console.WriteLine("Read \"" + cmd + "\": " + result + " " + recDataStr);
            }
            Console.WriteLine("Close: " + ji4516.Close());
        }
    }
}
