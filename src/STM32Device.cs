/*
 * Tracks one USB device in a chosen mode (DFU or virtual serial port) and raises OnChanged
 * whenever the tracked snapshot changes. It finds devices by enumerating present device interfaces
 * through SetupAPI and classifying each by substrings in its lower-cased path. DeviceAdded and
 * DeviceRemoved take id strings from the caller and either re-enumerate or reset the tracked
 * state. Download runs an erase and then an upgrade through the ST DFU libraries, polling each to
 * 100 percent. It then calls LeaveDFU, and like Download, LeaveDFU acts on whatever device _info
 * last recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using ST;
using ST.DFUFiles;
using ST.DFUPRT;
using ST.DFU;

namespace MDisplayDFU
{
    class STM32Device
    {
        public enum DeviceState
        {
            Disconnected,
            DFU,
            VirtualSerialPort
        };

        /// <summary>
        /// Value-type snapshot of a device; object.Equals on a boxed struct compares all three
        /// fields, so a change in any one of them counts as a change.
        /// </summary>
        private struct DeviceInfo
        {
            public string Id;
            public DeviceState State;
            public string PortName;
        }

        /// <summary>
        /// Starts as default: Id null, State Disconnected (the first member, value 0), PortName
        /// null. That equals the snapshot Disconnect builds, so the constructor's Disconnect call
        /// raises no event.
        /// </summary>
        private DeviceInfo _info;

        /// <summary>
        /// Raised synchronously on whichever thread calls the constructor, DeviceAdded or
        /// DeviceRemoved; handlers read State, PortName and Id afterwards.
        /// </summary>
        public event Action OnChanged;

        public DeviceState State { get { return _info.State; } }
        public string PortName { get { return _info.PortName; } }
        public string Id { get { return _info.Id; } }

        /// <summary>
        /// Classifies a raw id by lower-casing it and matching substrings, with the 5740 check
        /// first; for example "USB\VID_0483&amp;PID_DF11\X" becomes DFU, and an id matching neither
        /// string yields Disconnected.
        /// </summary>
        private static DeviceState GetState(string id)
        {
            id = id.ToLower();
            if (id.Contains(@"vid_0483&pid_5740"))
                return DeviceState.VirtualSerialPort;
            if (id.Contains(@"vid_0483&pid_df11"))
                return DeviceState.DFU;
            return DeviceState.Disconnected;
        }

        /// <summary>
        /// Returns the interface at devicePortIndex, returns false once enumeration runs past the
        /// last interface, and throws on any other failure. It fills deviceID from the device
        /// instance and devicePath from the interface detail.
        /// </summary>
        private static bool GetDevicePath(IntPtr hDevInfoSet, Guid deviceGUID, out string deviceID, out string devicePath, out SetupAPI.DevInfoData infoData, int devicePortIndex)
        {
            deviceID = string.Empty;
            devicePath = null;

            SetupAPI.DeviceInterfaceData deviceInterfaceData = new SetupAPI.DeviceInterfaceData();
            infoData = new SetupAPI.DevInfoData();
            SetupAPI.DeviceInterfaceDetailData deviceInterfaceDetailData = new SetupAPI.DeviceInterfaceDetailData();

            bool result = true;
            IntPtr ptrDevID;
            uint nSize = 0;

            deviceInterfaceData.Init();
            infoData.Init();
            deviceInterfaceDetailData.Init();

            result = SetupAPI.SetupDiEnumDeviceInterfaces(hDevInfoSet, 0, ref deviceGUID, (uint)devicePortIndex, ref deviceInterfaceData);

            if (!result)
            {
                int lastError = Marshal.GetLastWin32Error();
                if (lastError == 259)
                    // no more data
                    return false;
                else
                    throw new ApplicationException(string.Format("SetupDiEnumDeviceInterfaces failed: 0x{0}", lastError.ToString("X8")));
            }

            // Sizing call with no buffer: its result is ignored, and it only fills nSize with the
            // required length and infoData with the device node.
            result = SetupAPI.SetupDiGetDeviceInterfaceDetail(hDevInfoSet, ref deviceInterfaceData,
                IntPtr.Zero, 0, ref nSize, ref infoData);

            deviceInterfaceDetailData.Size = 5;
            result = SetupAPI.SetupDiGetDeviceInterfaceDetail(hDevInfoSet, ref deviceInterfaceData,
                ref deviceInterfaceDetailData, nSize, ref nSize, ref infoData);

            if (!result)
            {
                int lastError = Marshal.GetLastWin32Error();
                throw new ApplicationException(string.Format("SetupDiGetDeviceInterfaceDetail failed: 0x{0}", lastError.ToString("X8")));
            }

            // 1024-byte buffer passed to CM_Get_Device_ID, freed on both paths
            ptrDevID = Marshal.AllocHGlobal(1024);

            // Reads the instance id of the device node found by the detail call into the unmanaged
            // buffer.
            SetupAPI.CRErrorCode er = SetupAPI.CM_Get_Device_ID(infoData.DevInst, ptrDevID, 1024, 0);
            if (er != SetupAPI.CRErrorCode.CR_SUCCESS)
            {
                Marshal.FreeHGlobal(ptrDevID);
                throw new ApplicationException(string.Format("CM_Get_Device_ID failed: {0}", er.ToString()));
            }

            deviceID = Marshal.PtrToStringAuto(ptrDevID);
            Marshal.FreeHGlobal(ptrDevID);
            // The path, not deviceID, is what GetDevices records as a device's Id.
            devicePath = deviceInterfaceDetailData.DevicePath;

            return true;
        }

        /// <summary>
        /// Opens the device's hardware registry key and reads its "PortName" value. It throws if
        /// the key cannot be opened and returns null if the query returns nonzero.
        /// </summary>
        private static string GetPortName(IntPtr hDevInfoSet, ref SetupAPI.DevInfoData devInfoData)
        {
            string portName = null;

            IntPtr hDevRegKey = SetupAPI.SetupDiOpenDevRegKey(hDevInfoSet, ref devInfoData, SetupAPI.DICS.GLOBAL, SetupAPI.DICS.CURRENT, SetupAPI.DIREG.DEV, SetupAPI.REGKEYSECURITY.EXECUTE);
            if (hDevRegKey.ToInt32() == -1)
                throw new Exception("SetupDiOpenDevRegKey failed");

            UInt32 type = 0;
            StringBuilder data = new StringBuilder(1024);
            UInt32 nSize = (uint)data.Capacity;

            if (SetupAPI.RegQueryValueEx(hDevRegKey, "PortName", 0, out type, data, ref nSize) == 0)
                portName = data.ToString();

            // The key is closed whether or not the value was read.
            SetupAPI.RegCloseKey(hDevRegKey);

            return portName;
        }

        /// <summary>
        /// Lazy iterator, so the whole SetupAPI enumeration reruns each time the sequence is
        /// enumerated. Refresh enumerates it twice, through Count() and ElementAt(0).
        /// </summary>
        private static IEnumerable<DeviceInfo> GetDevices()
        {
            Guid guid = Guid.Empty;
            IntPtr hDevInfoSet = IntPtr.Zero;
            String deviceID = null, devicePath = null;

            guid = new Guid("A5DCBF10653011D2901F00C04FB951ED");
            hDevInfoSet = SetupAPI.SetupDiGetClassDevs(ref guid, 0, IntPtr.Zero, SetupAPI.DIGCF.PRESENT | SetupAPI.DIGCF.DEVICEINTERFACE);
            if (hDevInfoSet.ToInt64() == -1L)
                throw new Exception("SetupDiGetClassDevs failed");

            // Walks interface indexes 0, 1, 2 and so on until GetDevicePath reports no more items;
            // devices matching neither string are skipped without being yielded.
            for (int devicePortIndex = 0; ; ++devicePortIndex)
            {
                SetupAPI.DevInfoData infoData;
                bool found = GetDevicePath(hDevInfoSet, guid, out deviceID, out devicePath, out infoData, devicePortIndex);
                if (!found)
                    break;

                // Id holds the lower-cased path, which is why DeviceRemoved lower-cases its
                // argument before comparing.
                devicePath = devicePath.ToLower();
                // A port name is looked up only for the serial-port device; DFU entries keep
                // PortName null.
                if (devicePath.Contains(@"vid_0483&pid_5740"))
                    yield return new DeviceInfo { State = DeviceState.VirtualSerialPort, Id = devicePath, PortName = GetPortName(hDevInfoSet, ref infoData) };
                else if (devicePath.Contains(@"vid_0483&pid_df11"))
                    yield return new DeviceInfo { State = DeviceState.DFU, Id = devicePath, PortName = null };
            }
        }

        /// <summary>
        /// Disconnect first sets a known empty state, then Refresh looks for a present device in
        /// the requested state.
        /// </summary>
        public STM32Device(DeviceState state)
        {
            Disconnect();
            Refresh(state);
        }

        /// <summary>
        /// Takes the first matching device in enumeration order and fires OnChanged only if it
        /// differs from _info. If none matches, it falls back to Disconnect, which fires only when
        /// something was being tracked.
        /// </summary>
        private void Refresh(DeviceState state)
        {
            // check for device of matching state
            var devices = from d in GetDevices()
                          where d.State == state
                          select d;
            // if there is a matching device state and it's not the same as before
            if (devices.Count() > 0)
            {
                var d = devices.ElementAt(0);
                if (!object.Equals(d, _info))
                {
                    _info = d;
                    FireOnChanged();
                }
            }
            // otherwise disconnect the tracked state
            else
                Disconnect();
        }

        private void Disconnect()
        {
            var d = new DeviceInfo { Id = null, State = DeviceState.Disconnected, PortName = null };
            if (!object.Equals(d, _info))
            {
                _info = d;
                FireOnChanged();
            }
        }

        private void FireOnChanged()
        {
            if (OnChanged != null) OnChanged();
        }

        /// <summary>
        /// Uses exact string equality against the stored lower-cased path, so the id must have the
        /// same form as the interface path; a removal while already Disconnected is ignored.
        /// </summary>
        public void DeviceRemoved(string id)
        {
            // make sure there is both a matching id and if the device we're tracking is connected
            if (_info.State != DeviceState.Disconnected && _info.Id == id.ToLower())
                // disconnect
                Disconnect();
        }

        /// <summary>
        /// Acts only when nothing is tracked. For example, while the serial port is tracked, an
        /// arriving DFU device is ignored until the port is removed, and only then is the mode
        /// looked up.
        /// </summary>
        public void DeviceAdded(string id)
        {
            // if we're tracking a device that's already connected, ignore
            if (_info.State == DeviceState.Disconnected)
            {
                // determine the state of the device that was added
                var state = GetState(id);
                // if it's not disconnected refresh our state
                if (state != DeviceState.Disconnected) Refresh(state);
            }
        }

        /// <summary>
        /// Polls the operation status with no wait between polls and passes each Percent to
        /// displayStatus, stopping only when Percent equals exactly 100. If a status call throws,
        /// the operation is stopped and the original exception is rethrown.
        /// </summary>
        private void MonitorOperation(uint operationId, Action<uint> displayStatus)
        {
            DFUThreadContext resultContext = default(DFUThreadContext);
            do
            {
                try
                {
                    STDFUFunction.Call(() => ST.DFUPRT.API.GetOperationStatus(operationId, out resultContext));
                }
                catch
                {
                    STDFUFunction.Call(() => ST.DFUPRT.API.StopOperation(operationId, out resultContext));
                    throw;
                }
                displayStatus(resultContext.Percent);
            }
            while (resultContext.Percent != 100);
        }

        public void Download(string filePath, Action<uint> displayImageSize, Action<uint> displayEraseStatus, Action<uint> displayDownloadStatus)
        {
            // These two GUIDs go into both launch contexts as DfuGUID and AppGUID.
            Guid guidDfu = new Guid(0x3fe809ab, 0xfb91, 0x4cb5, 0xa6, 0x43, 0x69, 0x67, 0x0d, 0x52, 0x36, 0x6e);
            Guid guidApp = new Guid(0xcb979912, 0x5029, 0x420a, 0xae, 0xb1, 0x34, 0xfc, 0x0a, 0x7d, 0x57, 0x26);

            if (!File.Exists(filePath))
            {
                Path.GetFullPath(filePath);
                throw new FileNotFoundException("File not found", filePath);
            }

            // create a dfu mapping
            ST.DFUPRT.MappingList mappings = null;
            STDFUFunction.Call(() => ST.DFUPRT.API.CreateMappingFromDevice(_info.Id, out mappings));
            // Only the first mapping reported for the device is used, for both the erase and the
            // upgrade filtering.
            ST.DFUPRT.MAPPING mapping = mappings.ElementAt(0);

            // open a combined image from the filesystem
            IntPtr hImage = IntPtr.Zero;
            STDFUFunction.Call(() => ST.DFUFiles.API.ImageFromFile(filePath, out hImage, 0));
            displayImageSize(ST.DFUFiles.API.GetImageSize(hImage));

            // make a copy for erasing
            IntPtr hEraseImage = IntPtr.Zero;
            // The erase runs on a duplicate filtered for erase, and hImage itself is filtered for
            // upgrade later, so each operation gets its own filtered image.
            STDFUFunction.Call(() => ST.DFUFiles.API.DuplicateImage(hImage, out hEraseImage));

            // filter the image for erasing
            STDFUFunction.Call(() => ST.DFUFiles.API.FilterImageForOperation(hEraseImage, ref mapping, ST.DFUPRT.Operation.OPERATION_ERASE, true));

            // launch erase
            uint eraseOperationId = 0;
            // Starts from a default context so that only the fields set here are non-zero;
            // bDontSendFFTransfersForUpgrade is set the same way for both operations.
            DFUThreadContext context = default(DFUThreadContext);
            context.szDevLink = _info.Id;
            context.DfuGUID = guidDfu;
            context.AppGUID = guidApp;
            context.Operation = ST.DFUPRT.Operation.OPERATION_ERASE;
            context.bDontSendFFTransfersForUpgrade = true;
            context.hImage = hEraseImage;
            STDFUFunction.Call(() => ST.DFUPRT.API.LaunchOperation(ref context, out eraseOperationId));

            // The erase must reach 100 percent before its image is destroyed and the upgrade is
            // launched.
            MonitorOperation(eraseOperationId, displayEraseStatus);

            // destroy our erase instance
            STDFUFunction.Call(() => ST.DFUFiles.API.DestroyImage(ref hEraseImage));

            // filter for upgrade
            STDFUFunction.Call(() => ST.DFUFiles.API.FilterImageForOperation(hImage, ref mapping, ST.DFUPRT.Operation.OPERATION_UPGRADE, true));

            // lauch download
            uint downloadOperationId = 0;
            // Reset to default so nothing from the erase context carries into the upgrade context.
            context = default(DFUThreadContext);
            context.szDevLink = _info.Id;
            context.DfuGUID = guidDfu;
            context.AppGUID = guidApp;
            context.Operation = ST.DFUPRT.Operation.OPERATION_UPGRADE;
            context.bDontSendFFTransfersForUpgrade = true;
            context.hImage = hImage;
            STDFUFunction.Call(() => ST.DFUPRT.API.LaunchOperation(ref context, out downloadOperationId));

            MonitorOperation(downloadOperationId, displayDownloadStatus);

            // close image
            STDFUFunction.Call(() => ST.DFUFiles.API.DestroyImage(ref hImage));

            // free mapping instance
            ST.DFUPRT.API.DestroyMapping(mappings);

            // leave dfu
            LeaveDFU();

        }

        /// <summary>
        /// Opens a DFU handle on _info.Id and sends the start-address command, checking the status
        /// twice. It then sends a zero-length download and expects dfuMANIFEST. The handle is
        /// closed in finally, even when a check throws.
        /// </summary>
        private void LeaveDFU()
        {
            // open dfu handle
            IntPtr hSTDFU = IntPtr.Zero;
            STDFUFunction.Call(() => ST.DFU.API.Open(_info.Id, out hSTDFU));

            try
            {
                // set start address
                uint address = 0x08000000;
                // A command byte followed by the address in little-endian order; 0x08000000 gives
                // 0x21, 0x00, 0x00, 0x00, 0x08.
                byte[] addressMessage = { 0x21, (byte)((address >> 0) & 0xFF), (byte)((address >> 8) & 0xFF), (byte)((address >> 16) & 0xFF), (byte)((address >> 24) & 0xFF) };
                STDFUFunction.Call(() => ST.DFU.API.Dnload(ref hSTDFU, addressMessage, (uint)addressMessage.Length, 0));
                       
                ST.DFU.DFUSTATUS status = default(ST.DFU.DFUSTATUS);
                STDFUFunction.Call(() => ST.DFU.API.GetStatus(ref hSTDFU, ref status));
                // The first status after the address command must be dfuDNBUSY; any other state
                // aborts with that state in the message.
                if (status.bState != ST.DFU.StateCode.dfuDNBUSY)
                    throw new Exception(string.Format("Set Start Address failed: {0}", status.bState.ToString()));
                status = default(ST.DFU.DFUSTATUS);

                // The second status read catches the target rejecting the address, reported as
                // dfuERROR together with errTARGET.
                STDFUFunction.Call(() => ST.DFU.API.GetStatus(ref hSTDFU, ref status));
                if (status.bState == ST.DFU.StateCode.dfuERROR && status.bStatus == ST.DFU.StatusCode.errTARGET)
                    throw new Exception(string.Format("Start address 0x{0} is not supported", address.ToString("X8")));

                // send zero length dummy transfer - this triggers a reset
                byte[] dummy = new byte[0];
                STDFUFunction.Call(() => ST.DFU.API.Dnload(ref hSTDFU, dummy, 0, 0));

                // check status            
                status = default(ST.DFU.DFUSTATUS);
                STDFUFunction.Call(() => ST.DFU.API.GetStatus(ref hSTDFU, ref status));
                // After the zero-length transfer the device must report dfuMANIFEST, otherwise
                // leaving DFU is treated as failed.
                if (status.bState != ST.DFU.StateCode.dfuMANIFEST)
                    throw new Exception(string.Format("Failed to leave DFU mode: {0}", status.bState.ToString()));
            }
            finally
            {
                // close dfu handle
                STDFUFunction.Call(() => ST.DFU.API.Close(ref hSTDFU));
            }
        }

    }
}
