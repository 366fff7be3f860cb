/*
 * P/Invoke bindings to three native DLLs: StDfu.dll opens a USB device and reads its device and
 * DFU descriptors. StDfuFiles.dll opens DFU files and reads, filters, patches and builds firmware
 * images. StDfuPrt.dll builds a memory mapping from a device and launches, polls and stops DFU
 * operations. Structs use explicit byte offsets so their fields line up with packed native
 * layouts. Each import returns a uint-backed error enum whose success value is NOERROR. Handles
 * come back as opaque IntPtr values through out or ref parameters and go back to the matching
 * close or destroy call.
 */
using System;
using System.Runtime.InteropServices;

namespace FensaZa.Dfu
{
    public static class DfuNative
    {

        #region StDfu.dll

        /// <summary>
        /// Mirrors the 18-byte USB standard device descriptor. Explicit offsets keep bcdUSB at byte
        /// 2 and the three 16-bit IDs at bytes 8, 10 and 12 with no padding. The bcd fields hold
        /// binary-coded decimal, so a bcdUSB of 0x0200 reads as USB 2.00.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Auto)]
        public struct USB_DEVICE_DESCRIPTOR
        {
            [FieldOffset(0)]
            public Byte bLength;
            [FieldOffset(1)]
            public Byte bDescriptorType;
            [FieldOffset(2)]
            public UInt16 bcdUSB;
            [FieldOffset(4)]
            public Byte bDeviceClass;
            [FieldOffset(5)]
            public Byte bDeviceSubClass;
            [FieldOffset(6)]
            public Byte bDeviceProtocol;
            [FieldOffset(7)]
            public Byte bMaxPacketSize0;
            [FieldOffset(8)]
            public UInt16 idVendor;
            [FieldOffset(10)]
            public UInt16 idProduct;
            [FieldOffset(12)]
            public UInt16 bcdDevice;
            [FieldOffset(14)]
            public Byte iManufacturer;
            [FieldOffset(15)]
            public Byte iProduct;
            [FieldOffset(16)]
            public Byte iSerialNumber;
            [FieldOffset(17)]
            public Byte bNumConfigurations;
        }

        /// <summary>
        /// The 9-byte DFU functional descriptor has its 16-bit fields at odd offsets 3, 5 and 7.
        /// Sequential layout would pad them to even offsets, so explicit offsets are what keep
        /// wTransfertSize at byte 5.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Auto)]
        public struct DFU_FUNCTIONAL_DESCRIPTOR
        {
            [FieldOffset(0)]
            public byte bLength;
            [FieldOffset(1)]
            public byte bDescriptorType;
            [FieldOffset(2)]
            public byte bmAttributes;
            [FieldOffset(3)]
            public UInt16 wDetachTimeOut;
            [FieldOffset(5)]
            public UInt16 wTransfertSize;
            [FieldOffset(7)]
            public UInt16 bcdDFUVersion;
        }


        /// <summary>
        /// SetLastError is set on every import, so Marshal.GetLastWin32Error can be read right
        /// after a call. The handle written into handle here is the one later passed by reference
        /// to the other StDfu calls and finally to STDFU_Close.
        /// </summary>
        [DllImport("StDfu.dll", SetLastError = true)]
        public static extern DfuError STDFU_Open(string devicePath, ref IntPtr handle);

        [DllImport("StDfu.dll", SetLastError = true)]
        public static extern DfuError STDFU_Close(ref IntPtr handle);

        [DllImport("StDfu.dll", SetLastError = true)]
        public static extern DfuError STDFU_GetDeviceDescriptor(ref IntPtr handle, ref USB_DEVICE_DESCRIPTOR pDesc);

        /// <summary>
        /// Besides filling pDesc, this reports the DFU interface number and the count of alternate
        /// settings through the two UInt32 references.
        /// </summary>
        [DllImport("StDfu.dll", SetLastError = true)]
        public static extern DfuError STDFU_GetDFUDescriptor(ref IntPtr Handle,
               ref UInt32 DFUInterfaceNum,
               ref UInt32 nbOfAlternates,
               ref DFU_FUNCTIONAL_DESCRIPTOR pDesc);

        #endregion

        #region StDfuFiles.dll

        /// <summary>
        /// Size fixes the record at 512 bytes whatever fields are declared.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 512, CharSet = CharSet.Auto)]
        public struct MAPPING
        {
            [FieldOffset(0)]
            public byte nAlternate;
            /// <summary>
            /// Bytes 1 through 260 are the name region; this field maps only its first character,
            /// and NbSectors starts right after it at 261.
            /// </summary>
            [FieldOffset(1)]
            public char Name;
            [FieldOffset(261)]
            public UInt32 NbSectors;
            /// <summary>
            /// Points to NbSectors MAPPINGSECTOR records owned by the native side, stepped through
            /// with unsafe pointer arithmetic.
            /// </summary>
            [FieldOffset(265)]
            public unsafe MAPPINGSECTOR* pSectors;
        };

        /// <summary>
        /// The fields end at byte 19, since UseForOperation is an unaligned 16-bit value at 17. The
        /// explicit Size of 21 sets the record length used when stepping from one sector to the
        /// next.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 21, CharSet = CharSet.Auto)]
        public struct MAPPINGSECTOR
        {
            [FieldOffset(0)]
            public UInt32 dwStartAddress;
            [FieldOffset(4)]
            public UInt32 dwAliasedAddress;
            [FieldOffset(8)]
            public UInt32 dwSectorIndex;
            [FieldOffset(12)]
            public UInt32 dwSectorSize;
            [FieldOffset(16)]
            public byte bSectorType;
            [FieldOffset(17)]
            public UInt16 UseForOperation;
        }

        /// <summary>
        /// Data points to dwDataLength bytes of image content meant for the target address
        /// dwAddress.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DFUIMAGEELEMENT
        {
            [FieldOffset(0)]
            public UInt32 dwAddress;
            [FieldOffset(4)]
            public UInt32 dwDataLength;
            [FieldOffset(8)]
            public IntPtr Data;
        }

        /// <summary>
        /// The last argument of STDFUFILES_FilterImageForOperation; eNone keeps leading 0xFF data.
        /// </summary>
        public enum FilterFlags
        {
            eNone = 0
        }

        /// <summary>
        /// On success phFile stays open until STDFUFILES_CloseDFUFile. pNbImages gives the number
        /// of images that ReadImageFromDFUFile can select by Rank.
        /// </summary>
        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_OpenExistingDFUFile(string pPathFile, out IntPtr phFile, out UInt16 pVid, out UInt16 pPid, out UInt16 pBcd, out byte pNbImages);

        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_CloseDFUFile(IntPtr hFile);

        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_ReadImageFromDFUFile(IntPtr hFile, int Rank, out IntPtr pImage);

        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_GetImageAlternate(IntPtr Handle, out byte pAlternate);

        /// <summary>
        /// Takes the image handle by reference so the library can change the caller's variable when
        /// it releases the image.
        /// </summary>
        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_DestroyImage(ref IntPtr pHandle);

        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_DuplicateImage(IntPtr hSource, out IntPtr pDest);

        /// <summary>
        /// Operation is passed as a UInt32, so Operation enum values are widened by the caller. The
        /// last argument takes a FilterFlags value such as eNone.
        /// </summary>
        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_FilterImageForOperation(IntPtr Handle, ref MAPPING pMapping, UInt32 Operation, UInt16 bTruncateLeadFFForUpgrade);

        /// <summary>
        /// Call this first to learn how many elements an image holds, then fetch each one by rank
        /// with STDFUFILES_GetImageElement.
        /// </summary>
        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_GetImageNbElement(IntPtr Handle, ref UInt32 pNbElements);

        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_GetImageElement(IntPtr Handle, UInt32 dwRank, ref DFUIMAGEELEMENT pElement);

        /// <summary>
        /// data is a single byte value written into the image at index over size bytes.
        /// </summary>
        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_PatchImage(IntPtr Image, UInt32 index, UInt32 size, byte data);

        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_CreateImageFromMapping(out IntPtr pHandle, ref MAPPING pMapping);

        [DllImport("StDfuFiles.dll", SetLastError = true)]
        public static extern DfuFilesError STDFUFILES_SetImageName(IntPtr Handle, string Name);

        #endregion

        #region StDfuPrt.dll

        /// <summary>
        /// The enum is short-backed, but the native calls take an int in DFUThreadContext.Operation
        /// and a UInt32 elsewhere, so values are cast at the call site.
        /// </summary>
        public enum Operation : short
        {
            DETACH = 0,
            RETURN = 1,
            UPLOAD = 2,
            ERASE = 3,
            UPGRADE = 4,
        }

        /// <summary>
        /// Offsets are packed with no alignment: hImage at 40 leaves four bytes before szDevLink at
        /// 44. LastDFUStatus takes 6 bytes from 311, which places CurrentRequest at 317. This
        /// layout therefore presumes 4-byte pointers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DFUThreadContext
        {
            [FieldOffset(0)]
            public Guid DfuGUID;
            [FieldOffset(16)]
            public Guid AppGUID;
            [FieldOffset(32)]
            public int Operation;
            [FieldOffset(36)]
            public ushort bDontSendFFTransfersForUpgrade;
            [FieldOffset(40)]
            public IntPtr hImage;
            /// <summary>
            /// Marshalled as a fixed 260-character inline buffer, so dwTag starts at 44 + 260 =
            /// 304.
            /// </summary>
            [FieldOffset(44), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDevLink;
            [FieldOffset(304)]
            public UInt32 dwTag;
            [FieldOffset(308)]
            public byte Percent;
            [FieldOffset(309)]
            public ushort wTransferSize;
            [FieldOffset(311)]
            public DFUSTATUS LastDFUStatus;
            [FieldOffset(317)]
            public int CurrentRequest;
            [FieldOffset(321)]
            public UInt32 CurrentNBlock;
            [FieldOffset(325)]
            public UInt32 CurrentLength;
            [FieldOffset(329)]
            public UInt32 CurrentAddress;
            [FieldOffset(333)]
            public UInt32 CurrentImageElement;
            [FieldOffset(337)]
            public UInt32 ErrorCode;
            [FieldOffset(341)]
            public IntPtr hDevice;
        };

        /// <summary>
        /// Matches the 6-byte DFU GETSTATUS reply.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Auto)]
        public struct DFUSTATUS
        {
            [FieldOffset(0)]
            public byte bStatus;
            /// <summary>
            /// The three bytes form a little-endian 24-bit poll timeout in milliseconds, e.g. 0x10,
            /// 0x27, 0x00 gives 0x002710 = 10000 ms.
            /// </summary>
            [FieldOffset(1)]
            public byte bwPollTimeout_0;
            [FieldOffset(2)]
            public byte bwPollTimeout_1;
            [FieldOffset(3)]
            public byte bwPollTimeout_2;
            [FieldOffset(4)]
            public byte bState;
            [FieldOffset(5)]
            public byte iString;
        }

        /// <summary>
        /// ppMapping receives a native MAPPING pointer and pNbAlternates a count. Each MAPPING
        /// carries its own nAlternate and sector list.
        /// </summary>
        [DllImport("StDfuPrt.dll", SetLastError = true)]
        public unsafe static extern DfuPrtError STDFUPRT_CreateMappingFromDevice(string szDevLink, ref MAPPING* ppMapping, out UInt32 pNbAlternates);

        /// <summary>
        /// pOperation is passed by reference so the library can write back the code that
        /// GetOperationStatus and StopOperation take as OperationCode. Those two calls then refresh
        /// the context with progress, current address and error fields.
        /// </summary>
        [DllImport("StDfuPrt.dll", SetLastError = true)]
        public static extern DfuPrtError STDFUPRT_LaunchOperation(ref DFUThreadContext pContext, ref UInt32 pOperation);

        [DllImport("StDfuPrt.dll", SetLastError = true)]
        public static extern DfuPrtError STDFUPRT_StopOperation(UInt32 OperationCode, ref DFUThreadContext pLastContext);

        [DllImport("StDfuPrt.dll", SetLastError = true)]
        public static extern DfuPrtError STDFUPRT_GetOperationStatus(UInt32 OperationCode, ref DFUThreadContext pContext);

        #endregion

        #region Error code enums

        /// <summary>
        /// All three error enums share the 0x1234 high word, and success is 0x12340000 rather than
        /// zero, so results must be compared with NOERROR. A returned value not listed here still
        /// converts and shows as a plain number.
        /// </summary>
        public enum DfuError : uint
        {
            NOERROR = 0x12340000,
            MEMORY = 0x12340001,
            BADPARAMETER = 0x12340002,
            NOTIMPLEMENTED = 0x12340003,
            ENUMFINISHED = 0x12340004,
            OPENDRIVERERROR = 0x12340005,
            ERRORDESCRIPTORBUILDING = 0x12340006,
            PIPECREATIONERROR = 0x12340007,
            PIPERESETERROR = 0x12340008,
            PIPEABORTERROR = 0x12340009,
            STRINGDESCRIPTORERROR = 0x1234000A,
            DRIVERISCLOSED = 0x1234000B,
            VENDOR_RQ_PB = 0x1234000C,
            ERRORWHILEREADING = 0x1234000D,
            ERRORBEFOREREADING = 0x1234000E,
            ERRORWHILEWRITING = 0x1234000F,
            ERRORBEFOREWRITING = 0x12340010,
            DEVICERESETERROR = 0x12340011,
            CANTUSEUNPLUGEVENT = 0x12340012,
            INCORRECTBUFFERSIZE = 0x12340013,
            DESCRIPTORNOTFOUND = 0x12340014,
            PIPESARECLOSED = 0x12340015,
            PIPESAREOPEN = 0x12340016,
            TIMEOUTWAITINGFORRESET = 0x12340017,
        }

        /// <summary>
        /// File errors sit in the 0x6000 band of the low word.
        /// </summary>
        public enum DfuFilesError : uint
        {
            NOERROR = 0x12340000,
            BADSUFFIX = 0x12346002,
            UNABLETOOPENFILE = 0x12346003,
            UNABLETOOPENTEMPFILE = 0x12346004,
            BADFORMAT = 0x12346005,
            BADADDRESSRANGE = 0x12346006,
            BADPARAMETER = 0x12346008,
            UNEXPECTEDERROR = 0x1234600A,
            FILEGENERALERROR = 0x1234600D,
        }

        /// <summary>
        /// Operation errors sit in the 0x5000 band of the low word.
        /// </summary>
        public enum DfuPrtError : uint
        {
            NOERROR = 0x12340000,
            UNABLETOLAUNCHDFUTHREAD = 0x12345001,
            DFUALREADYRUNNING = 0x12345007,
            BADPARAMETER = 0x12345008,
            BADFIRMWARESTATEMACHINE = 0x12345009,
            UNEXPECTEDERROR = 0x1234500A,
            DFUERROR = 0x1234500B,
            RETRYERROR = 0x1234500C,
            UNSUPPORTEDFEATURE = 0x1234500D,
        }

        #endregion
    }
}
