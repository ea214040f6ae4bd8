using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MDisplayDFU
{
    // Shows both devices, flashes the DFU one, and hands Windows' device notifications to both
    class MainForm : Form
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, byte[] notificationFilter, uint flags);

        private STM32Device _dfuDevice = new STM32Device(STM32Device.DeviceState.DFU);
        private STM32Device _serialDevice = new STM32Device(STM32Device.DeviceState.VirtualSerialPort);
        private Label _dfuLabel = new Label(), _serialLabel = new Label(), _statusLabel = new Label();
        private Button _downloadButton = new Button();
        private ProgressBar _progressBar = new ProgressBar();
        private uint _imageSize;

        public MainForm()
        {
            Text = "STM32 DFU";
            Width = 560;
            // the device paths hold '&', which is no mnemonic
            _dfuLabel.UseMnemonic = _serialLabel.UseMnemonic = false;
            _downloadButton.Text = "Download...";
            _downloadButton.Click += DownloadClick;
            // docked to the top, the last added comes first
            foreach (Control control in new Control[] { _statusLabel, _progressBar, _downloadButton, _serialLabel, _dfuLabel })
            {
                control.Dock = DockStyle.Top;
                Controls.Add(control);
            }

            _dfuDevice.OnChanged += ShowDevices;
            _serialDevice.OnChanged += ShowDevices;
            ShowDevices();
        }

        private void ShowDevices()
        {
            _dfuLabel.Text = string.Format("DFU: {0} {1}", _dfuDevice.State, _dfuDevice.Id);
            _serialLabel.Text = string.Format("Virtual serial port: {0} {1}", _serialDevice.State, _serialDevice.PortName);
            _downloadButton.Enabled = _dfuDevice.State == STM32Device.DeviceState.DFU;
        }

        private void ShowStatus(string step, uint percent)
        {
            _statusLabel.Text = string.Format("{0} bytes: {1} {2}%", _imageSize, step, percent);
            _progressBar.Value = (int)percent;
            // Download runs on this thread, so paint now rather than when it returns
            Refresh();
        }

        private void DownloadClick(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Firmware (*.hex, *.s19)|*.hex;*.s19";
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                _dfuDevice.Download(dialog.FileName, size => _imageSize = size, percent => ShowStatus("erasing", percent), percent => ShowStatus("downloading", percent));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // DEV_BROADCAST_DEVICEINTERFACE: size, type, reserved, GetDevices' USB class
            byte[] filter = new byte[32];
            filter[0] = 32;
            filter[4] = DBT_DEVTYP_DEVICEINTERFACE;
            new Guid("A5DCBF10653011D2901F00C04FB951ED").ToByteArray().CopyTo(filter, 12);
            RegisterDeviceNotification(Handle, filter, 0);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WM_DEVICECHANGE)
                return;
            int deviceEvent = m.WParam.ToInt32();
            if ((deviceEvent == DBT_DEVICEARRIVAL || deviceEvent == DBT_DEVICEREMOVECOMPLETE) && Marshal.ReadInt32(m.LParam, 4) == DBT_DEVTYP_DEVICEINTERFACE)
            {
                // dbcc_name, the device interface path, starts at byte 28
                string id = Marshal.PtrToStringAuto(new IntPtr(m.LParam.ToInt64() + 28));
                foreach (STM32Device device in new STM32Device[] { _dfuDevice, _serialDevice })
                {
                    if (deviceEvent == DBT_DEVICEARRIVAL)
                        device.DeviceAdded(id);
                    else
                        device.DeviceRemoved(id);
                }
            }
        }
    }
}
