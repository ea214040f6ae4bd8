using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace MDisplayDFU.Tests
{
    // One class, so that xunit runs these one at a time: the stand-in's state is process-wide.
    public class STM32DeviceTests : IDisposable
    {
        private const string UsbInterface = "#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        private const string DfuPath = @"\\?\USB#VID_0483&PID_DF11#0001" + UsbInterface;
        private const string SerialPath = @"\\?\USB#VID_0483&PID_5740#0002" + UsbInterface;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public STM32DeviceTests()
        {
            Directory.CreateDirectory(_dir);
            Environment.SetEnvironmentVariable("USB_DEVICES", Path.Combine(_dir, "usb-devices.txt"));
            Environment.SetEnvironmentVariable("DFU_FLASH", Path.Combine(_dir, "flash.bin"));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string Write(string name, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(_dir, name), lines);
            return Path.Combine(_dir, name);
        }

        [Fact]
        public void FindsBoardInDfuModeAmongOtherDevices()
        {
            Write("usb-devices.txt", @"\\?\USB#VID_046D&PID_C52B#0003" + UsbInterface, DfuPath);
            STM32Device device = new STM32Device(STM32Device.DeviceState.DFU);
            Assert.Equal(STM32Device.DeviceState.DFU, device.State);
            Assert.Equal(DfuPath.ToLower(), device.Id);
        }

        [Fact]
        public void FindsBoardAsVirtualSerialPortWithOrWithoutPortName()
        {
            Write("usb-devices.txt", SerialPath + " COM3");
            STM32Device device = new STM32Device(STM32Device.DeviceState.VirtualSerialPort);
            Assert.Equal(STM32Device.DeviceState.VirtualSerialPort, device.State);
            Assert.Equal("COM3", device.PortName);
            Write("usb-devices.txt", SerialPath);
            Assert.Null(new STM32Device(STM32Device.DeviceState.VirtualSerialPort).PortName);
        }

        [Fact]
        public void FollowsPlugAndUnplugOfItsOwnDeviceOnly()
        {
            STM32Device device = new STM32Device(STM32Device.DeviceState.DFU);
            int changes = 0;
            device.OnChanged += () => changes++;
            Write("usb-devices.txt", DfuPath);
            device.DeviceAdded(DfuPath);
            Assert.Equal(STM32Device.DeviceState.DFU, device.State);
            device.DeviceAdded(DfuPath);
            device.DeviceRemoved(SerialPath);
            Assert.Equal(STM32Device.DeviceState.DFU, device.State);
            Assert.Equal(1, changes);
            device.DeviceRemoved(DfuPath);
            Assert.Equal(STM32Device.DeviceState.Disconnected, device.State);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void DownloadWritesTheImageAndFailsOnBadFiles()
        {
            Write("usb-devices.txt", DfuPath);
            STM32Device device = new STM32Device(STM32Device.DeviceState.DFU);
            // 4 bytes at 0x08000000 and 2 at 0x08001000
            string hex = Write("firmware.hex", ":020000040800F2", ":04000000DEADBEEFC4", ":021000001234A8", ":00000001FF");
            uint size = 0, erase = 0, download = 0;
            device.Download(hex, s => size = s, p => erase = p, p => download = p);
            byte[] flash = File.ReadAllBytes(Path.Combine(_dir, "flash.bin"));
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF, 0xFF }, flash.Take(5));
            Assert.Equal(new byte[] { 0x12, 0x34, 0xFF }, flash.Skip(0x1000).Take(3));
            Assert.Equal(new uint[] { 6, 100, 100 }, new[] { size, erase, download });

            Assert.Throws<FileNotFoundException>(() => device.Download(Path.Combine(_dir, "missing.hex"), s => { }, p => { }, p => { }));
            // the same record at 0x08020000, just past the flash
            hex = Write("outside.hex", ":020000040802F0", ":04000000DEADBEEFC4", ":00000001FF");
            Assert.Throws<ApplicationException>(() => device.Download(hex, s => { }, p => { }, p => { }));
        }

        private class NotifiedForm : MainForm
        {
            // Sends the window a WM_DEVICECHANGE for a device interface, as Windows does
            public void Notify(int deviceEvent, string path)
            {
                // dbcc_name at byte 28, dbcc_devicetype 5 at byte 4
                IntPtr broadcast = Marshal.StringToHGlobalAuto(new string(' ', 28) + path);
                Marshal.WriteInt32(broadcast, 4, 5);
                Message m = Message.Create(Handle, 0x0219, new IntPtr(deviceEvent), broadcast);
                WndProc(ref m);
                Marshal.FreeHGlobal(broadcast);
            }
        }

        [Fact]
        public void WindowShowsBothDevicesAndForwardsNotifications()
        {
            Write("usb-devices.txt", DfuPath, SerialPath + " COM3");
            using (NotifiedForm form = new NotifiedForm())
            {
                // from the bottom: status, progress bar, Download, serial label, DFU label
                Assert.Contains(DfuPath.ToLower(), form.Controls[4].Text);
                Assert.Contains("COM3", form.Controls[3].Text);
                form.Notify(0x8004, DfuPath);
                Assert.Contains("Disconnected", form.Controls[4].Text);
                Assert.False(form.Controls[2].Enabled);
                form.Notify(0x8000, DfuPath);
                Assert.True(form.Controls[2].Enabled);
            }
        }
    }
}
