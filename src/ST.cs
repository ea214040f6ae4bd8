using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// ST's DfuSe DLLs, as far as STM32Device uses them: __stdcall, char* strings, structs packed to 1 byte
namespace ST
{
    static class STDFUFunction
    {
        public static void Call(Func<uint> function)
        {
            uint result = function();
            if (result != 0x12340000)
                throw new ApplicationException(string.Format("DfuSe call failed: 0x{0}", result.ToString("X8")));
        }
    }
}

namespace ST.DFU
{
    enum StateCode : byte
    {
        appIDLE = 0,
        appDETACH = 1,
        dfuIDLE = 2,
        dfuDNLOAD_SYNC = 3,
        dfuDNBUSY = 4,
        dfuDNLOAD_IDLE = 5,
        dfuMANIFEST_SYNC = 6,
        dfuMANIFEST = 7,
        dfuMANIFEST_WAIT_RESET = 8,
        dfuUPLOAD_IDLE = 9,
        dfuERROR = 10
    }

    enum StatusCode : byte
    {
        OK = 0,
        errTARGET = 1
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct DFUSTATUS
    {
        public StatusCode bStatus;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] bwPollTimeout;
        public StateCode bState;
        public byte iString;
    }

    static class API
    {
        [DllImport("STDFU.dll", EntryPoint = "STDFU_Open")]
        public static extern uint Open(string devicePath, out IntPtr hDevice);

        [DllImport("STDFU.dll", EntryPoint = "STDFU_Dnload")]
        public static extern uint Dnload(ref IntPtr hDevice, byte[] buffer, uint nBytes, ushort nBlock);

        [DllImport("STDFU.dll", EntryPoint = "STDFU_Getstatus")]
        public static extern uint GetStatus(ref IntPtr hDevice, ref DFUSTATUS status);

        [DllImport("STDFU.dll", EntryPoint = "STDFU_Close")]
        public static extern uint Close(ref IntPtr hDevice);
    }
}

namespace ST.DFUPRT
{
    enum Operation
    {
        OPERATION_ERASE = 3,
        OPERATION_UPGRADE = 4
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MAPPING
    {
        public byte nAlternate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Name;
        public uint NbSectors;
        public IntPtr pSectors;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct DFUThreadContext
    {
        public Guid DfuGUID, AppGUID;
        public Operation Operation;
        public bool bDontSendFFTransfersForUpgrade;
        public IntPtr hImage;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDevLink;
        public uint dwTag;
        public byte Percent;
        public ushort wTransferSize;
        public ST.DFU.DFUSTATUS LastDFUStatus;
        public int CurrentRequest;
        public uint CurrentNBlock, CurrentLength, CurrentAddress, CurrentImageElement, ErrorCode;
        public IntPtr hDevice;
    }

    // The MAPPING array that CreateMappingFromDevice allocates, read into a list
    class MappingList : List<MAPPING>
    {
        internal IntPtr _mappings;
    }

    static class API
    {
        [DllImport("STDFUPRT.dll", EntryPoint = "STDFUPRT_CreateMappingFromDevice")]
        private static extern uint CreateMappingFromDevice(string devLink, out IntPtr mappings, out uint count);

        [DllImport("STDFUPRT.dll", EntryPoint = "STDFUPRT_DestroyMapping")]
        private static extern uint DestroyMapping(ref IntPtr mappings);

        [DllImport("STDFUPRT.dll", EntryPoint = "STDFUPRT_LaunchOperation")]
        public static extern uint LaunchOperation(ref DFUThreadContext context, out uint operationCode);

        [DllImport("STDFUPRT.dll", EntryPoint = "STDFUPRT_GetOperationStatus")]
        public static extern uint GetOperationStatus(uint operationCode, out DFUThreadContext context);

        [DllImport("STDFUPRT.dll", EntryPoint = "STDFUPRT_StopOperation")]
        public static extern uint StopOperation(uint operationCode, out DFUThreadContext context);

        public static uint CreateMappingFromDevice(string devLink, out MappingList mappings)
        {
            IntPtr pMappings;
            uint count;
            uint result = CreateMappingFromDevice(devLink, out pMappings, out count);
            mappings = new MappingList();
            mappings._mappings = pMappings;
            for (int i = 0; i < count; ++i)
                mappings.Add((MAPPING)Marshal.PtrToStructure(new IntPtr(pMappings.ToInt64() + i * Marshal.SizeOf(typeof(MAPPING))), typeof(MAPPING)));
            return result;
        }

        public static uint DestroyMapping(MappingList mappings)
        {
            return DestroyMapping(ref mappings._mappings);
        }
    }
}

namespace ST.DFUFiles
{
    static class API
    {
        [DllImport("STDFUFiles.dll", EntryPoint = "STDFUFILES_ImageFromFile")]
        public static extern uint ImageFromFile(string path, out IntPtr hImage, byte nAlternate);

        [DllImport("STDFUFiles.dll", EntryPoint = "STDFUFILES_GetImageSize")]
        public static extern uint GetImageSize(IntPtr hImage);

        [DllImport("STDFUFiles.dll", EntryPoint = "STDFUFILES_DuplicateImage")]
        public static extern uint DuplicateImage(IntPtr hSource, out IntPtr hCopy);

        [DllImport("STDFUFiles.dll", EntryPoint = "STDFUFILES_FilterImageForOperation")]
        public static extern uint FilterImageForOperation(IntPtr hImage, ref ST.DFUPRT.MAPPING mapping, ST.DFUPRT.Operation operation, bool truncateLeadFF);

        [DllImport("STDFUFiles.dll", EntryPoint = "STDFUFILES_DestroyImage")]
        public static extern uint DestroyImage(ref IntPtr hImage);
    }
}
