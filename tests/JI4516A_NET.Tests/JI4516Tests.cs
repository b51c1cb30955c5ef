/*
 * Tests JI4516 against an FTDI layer whose bus comes from the FTD2XX_DEVICES variable, with each
 * device answering a command with its text plus '!', or with '?' for an empty command. Each test
 * sets that variable, builds a JI4516 and checks the integer codes it returns: 0 on success and a
 * negative code for each failure case.
 */
using System;
using Xunit;

namespace JI4516A_NET.Tests
{
    // The stand-in's devices are shared by the whole process, so every test is in this one class
    // (run one at a time) and closes what it opens.
    public class JI4516Tests
    {
        /// <summary>
        /// Three entries, but only positions 0 and 2 carry the JI-4516A description, which gives a
        /// count of 2 and a mask of 0b101.
        /// </summary>
        const string Bus = "JI-4516A,JI0001;FT232R USB UART,A100;JI-4516A,JI0002";

        /// <summary>
        /// Opens the first free device on the given bus and fails the test unless Open returns 0.
        /// </summary>
        static JI4516 OpenOn(string bus)
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", bus);
            JI4516 ji4516 = new JI4516();
            Assert.Equal(0, ji4516.Open());
            return ji4516;
        }

        [Fact]
        public void NoDevicesGiveZeroCountAndNothingToOpen()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "");
            JI4516 ji4516 = new JI4516();

            Assert.Equal(0, ji4516.GetJI4516DeviceCNT(out int deviceCount));
            Assert.Equal(0, deviceCount);
            // With nothing on the bus, Open gives -2 while opening a named serial gives -1.
            Assert.Equal(-2, ji4516.Open());
            Assert.Equal(-1, ji4516.OpenBySerialNumber("JI0001"));
        }

        [Fact]
        public void CountMaskAndSerialsSkipOtherDevices()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", Bus);
            JI4516 ji4516 = new JI4516();

            Assert.Equal(0, ji4516.GetJI4516DeviceCNT(out int deviceCount));
            Assert.Equal(2, deviceCount);
            Assert.Equal(0, ji4516.GetJI4516Location(out int USBLocation));
            Assert.Equal(0b101, USBLocation);
            Assert.Equal(0, ji4516.GetJI4516DeviceSerialNumber(2, out string serialNumber));
            Assert.Equal("JI0002", serialNumber);
            // Position 1 holds a device of another kind and position 3 is past the bus, so both
            // fail with -1.
            Assert.Equal(-1, ji4516.GetJI4516DeviceSerialNumber(1, out serialNumber));
            Assert.Equal(-1, ji4516.GetJI4516DeviceSerialNumber(3, out serialNumber));
        }

        [Fact]
        public void OpenTakesTheNextFreeDevice()
        {
            // The first two opens take JI0001 and JI0002, so the third instance finds no free
            // device.
            JI4516 first = OpenOn(Bus);
            JI4516 second = OpenOn(Bus);
            JI4516 third = new JI4516();

            Assert.Equal(-2, third.Open());
            // A device held open elsewhere yields -1 and an empty serial number.
            Assert.Equal(-1, third.GetJI4516DeviceSerialNumber(0, out string serialNumber));
            Assert.Equal("", serialNumber);
            Assert.Equal(-1, third.GetJI4516DeviceSerialNumber(2, out serialNumber));
            Assert.Equal(0, first.Close());
            // Closing the first instance frees position 0 again.
            Assert.Equal(0, third.GetJI4516DeviceSerialNumber(0, out serialNumber));
            Assert.Equal("JI0001", serialNumber);
            Assert.Equal(0, second.Close());
        }

        [Fact]
        public void OpenBySerialNumberOpensThatDevice()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", Bus);
            JI4516 ji4516 = new JI4516();

            Assert.Equal(-1, ji4516.OpenBySerialNumber("JI0009"));
            Assert.Equal(0, ji4516.OpenBySerialNumber("JI0002"));
            // The device this instance just opened no longer reports a serial, while position 0 is
            // still free.
            Assert.Equal(-1, ji4516.GetJI4516DeviceSerialNumber(2, out string serialNumber));
            Assert.Equal(0, ji4516.GetJI4516DeviceSerialNumber(0, out serialNumber));
            Assert.Equal(0, ji4516.Close());
        }

        [Fact]
        public void WriteWaitsForTheMark()
        {
            JI4516 ji4516 = OpenOn(Bus);

            // The device answers "RUN!", ending in the '!' mark; an empty command gets '?', so
            // Write gives -1.
            Assert.Equal(0, ji4516.Write("RUN"));
            Assert.Equal(-1, ji4516.Write(""));
            Assert.Equal(0, ji4516.Close());
        }

        [Fact]
        public void ReadJoinsTheReplyAndDropsTheMark()
        {
            JI4516 ji4516 = OpenOn(Bus);

            // The reply "12.34!" comes back without its mark; the '?' from an empty command gives
            // -3.
            Assert.Equal(0, ji4516.Read("12.34", out string recDataStr));
            Assert.Equal("12.34", recDataStr);
            Assert.Equal(-3, ji4516.Read("", out recDataStr));
            Assert.Equal(0, ji4516.Close());
        }

        [Fact]
        public void ReadTestKeepsTheMarkAndEndsOnlyOnIt()
        {
            JI4516 ji4516 = OpenOn(Bus);

            // ReadTest returns "VER!" mark included, and on '?' it gives -4 and still hands back
            // "?".
            Assert.Equal(0, ji4516.ReadTest("VER", out string recDataStr));
            Assert.Equal("VER!", recDataStr);
            Assert.Equal(-4, ji4516.ReadTest("", out recDataStr));
            Assert.Equal("?", recDataStr);
            Assert.Equal(0, ji4516.Close());
        }

        [Fact]
        public void ClrUARTRxDropsWhatWriteWOLeft()
        {
            JI4516 ji4516 = OpenOn(Bus);

            // WriteWO leaves the reply "OLD!" unread, so the next Read returns that one instead of
            // its own.
            Assert.Equal(0, ji4516.WriteWO("OLD"));
            Assert.Equal(0, ji4516.Read("NEW", out string recDataStr));
            Assert.Equal("OLD", recDataStr);
            Assert.Equal(0, ji4516.WriteWO("OLD"));
            // Clearing drops every reply still waiting, so the following Read gets its own answer.
            Assert.Equal(0, ji4516.ClrUARTRx());
            Assert.Equal(0, ji4516.Read("NEW", out recDataStr));
            Assert.Equal("NEW", recDataStr);
            Assert.Equal(0, ji4516.Close());
        }

        [Fact]
        public void CloseWithNothingOpenFails()
        {
            // A fresh instance has opened nothing, so Close fails with -1.
            Assert.Equal(-1, new JI4516().Close());
        }
    }
}
