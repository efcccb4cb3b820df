using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Runtime.InteropServices;

namespace RootPaApp
{
   /// <summary>
   /// Layout is sequential by default for structs, so the field order here fixes the native layout;
   /// reordering or inserting fields changes every offset after productId.
   /// </summary>
   public struct mcVersionInfo_t
   {
        /// <summary>
        /// Product ID is a string identifying the product for which the version information apply.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public char[] productId;

        /// <summary>
        /// The MCI protocol version supported. MobiCore software and MobiCore driver must both support this
        /// version.
        /// </summary>
        public uint versionMci;

        /// <summary>
        /// Version of the MobiCore OS API.
        /// </summary>
        public uint versionSo;

        /// <summary>
        /// Version of the MobiCore Loadformat available.
        /// </summary>
        public uint versionMclf;

        /// <summary>
        /// Version of the Trustlet Container format.
        /// </summary>
        public uint versionContainer;

        /// <summary>
        /// Version of the MobiCore configuration file.
        /// </summary>
        public uint versionMcConfig;

        /// <summary>
        /// Minimum version of the Trustlet TLAPI the TL Manager can handle.
        /// </summary>
        public uint versionTlApi;

        /// <summary>
        /// Minimum version of the Trustlet DRAPI the TL Manager can handle.
        /// </summary>
        public uint versionDrApi;

        /// <summary>
        /// Version of communication mechanism that is used to communicate with/inside the TEE.
        /// </summary>
        public uint versionCmp;
   }

   /// <summary>
   /// trustletSize must match the number of bytes readable at trustletP.
   /// </summary>
   public struct tltInfo_t
   {
        /// <summary>
        /// Content of the trusted application file(s).
        /// </summary>
        public IntPtr trustletP;

        /// <summary>
        /// Size of the trustletP data in bytes.
        /// </summary>
        public uint trustletSize;
   }

   public struct trustletInstallationData_t
   {
        /// <summary>
        /// The byte[] fields here are not given a fixed size, so this struct cannot be marshaled
        /// inline the way the fixed-array structs can.
        /// </summary>
        public byte[] dataP;
        public uint dataLength;
        public TltInstallationRequestDataType dataType;
        public mcUuid_t uuid;
        public uint minTltVersion;
        public byte[] tltPukHashP;
        public uint tltPukHashLength;
        public uint memoryType;
        public uint numberOfInstances;
        public uint flags;
   }

   public struct mcUuid_t
   {
        /// <summary>
        /// The UUID is marshaled inline as exactly 16 bytes; an array of another length must not be
        /// assigned before marshaling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] value;
   }

   public struct osInfo_t
   {
        /// <summary>
        /// These fields hold unmanaged pointers; whoever allocates the memory they point to must
        /// keep it alive while the struct is in use.
        /// </summary>
        public IntPtr imeiEsnP;
        public IntPtr mnoP;
        public IntPtr brandP;
        public IntPtr manufacturerP;
        public IntPtr hardwareP;
        public IntPtr modelP;
        public IntPtr versionP;
   }

   public struct suidData_t
   {
        /// <summary>
        /// SUID data is marshaled as a fixed 12-byte inline array, so its length must stay 12.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] data;
   }
}
