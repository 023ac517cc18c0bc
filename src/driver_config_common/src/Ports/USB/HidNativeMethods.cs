/*
 * Declares the hid.dll, setupapi.dll and kernel32.dll entry points and structs needed to talk to a
 * USB HID device, plus one helper that finds device paths. FindHidDevicePaths gets the HID class
 * GUID and takes a device info set of the present interfaces of that class. It walks the set by
 * index, reads each interface's device path and keeps the matching ones. The other declarations
 * cover opening a path, reading report sizes from preparsed data and sending output reports.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace driver_config_common.src.Ports.USB
{
    /// <summary>
    /// The Windows HID calls the USB adapter needs: finding the device paths of present HID
    /// interfaces, opening one, reading its report sizes and sending output reports.
    /// </summary>
    internal static class HidNativeMethods
    {
        /// <summary>
        /// Flags for SetupDiGetClassDevs; access, share and creation values for CreateFile; and the
        /// status that HidP_GetCaps returns on success.
        /// </summary>
        internal const int DIGCF_PRESENT = 0x00000002;
        internal const int DIGCF_DEVICEINTERFACE = 0x00000010;
        internal const int FILE_SHARE_READ = 1;
        internal const int FILE_SHARE_WRITE = 2;
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const int OPEN_EXISTING = 3;
        internal const int HIDP_STATUS_SUCCESS = 0x00110000;

        /// <summary>
        /// cbSize must hold the managed size of this struct before enumerating; because of the
        /// IntPtr field that is 28 bytes in a 32-bit process and 32 in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            internal int cbSize;
            internal Guid InterfaceClassGuid;
            internal int Flags;
            internal IntPtr Reserved;
        }

        /// <summary>
        /// Laid out like the Windows HIDP_CAPS: five ushorts, 17 reserved ushorts, then ten counts;
        /// the report byte lengths include the report ID byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct HIDP_CAPS
        {
            internal ushort Usage;
            internal ushort UsagePage;
            internal ushort InputReportByteLength;
            internal ushort OutputReportByteLength;
            internal ushort FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            internal ushort[] Reserved;
            internal ushort NumberLinkCollectionNodes;
            internal ushort NumberInputButtonCaps;
            internal ushort NumberInputValueCaps;
            internal ushort NumberInputDataIndices;
            internal ushort NumberOutputButtonCaps;
            internal ushort NumberOutputValueCaps;
            internal ushort NumberOutputDataIndices;
            internal ushort NumberFeatureButtonCaps;
            internal ushort NumberFeatureValueCaps;
            internal ushort NumberFeatureDataIndices;
        }

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern void HidD_GetHidGuid(ref Guid hidGuid);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_SetOutputReport(SafeFileHandle hidDeviceObject, byte[] reportBuffer, int reportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetPreparsedData(SafeFileHandle hidDeviceObject, out IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

        /// <summary>
        /// Returns a status code to compare with HIDP_STATUS_SUCCESS rather than a bool.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern int HidP_GetCaps(IntPtr preparsedData, ref HIDP_CAPS capabilities);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid,
            int memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            IntPtr deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, ref int requiredSize, IntPtr deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// The SafeFileHandle closes the handle when disposed; on failure the handle is invalid,
        /// and SetLastError makes the error code readable through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, int shareMode, IntPtr securityAttributes,
            int creationDisposition, int flagsAndAttributes, IntPtr templateFile);

        /// <summary>
        /// Device paths of the present HID interfaces whose path contains the given text
        /// (compared in lower case, e.g. "vid_16eb&amp;pid_0510").
        /// </summary>
        internal static List<string> FindHidDevicePaths(string pathContains)
        {
            var paths = new List<string>();
            Guid hidGuid = Guid.Empty;
            // The HID class GUID filters both the device info set and the enumeration below.
            HidD_GetHidGuid(ref hidGuid);
            IntPtr deviceInfoSet = SetupDiGetClassDevs(ref hidGuid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            try
            {
                var interfaceData = new SP_DEVICE_INTERFACE_DATA();
                interfaceData.cbSize = Marshal.SizeOf(interfaceData);
                // Enumeration runs by index until the call returns false past the last interface;
                // interfaceData is reused and overwritten each round.
                for (int i = 0; SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref hidGuid, i, ref interfaceData); i++)
                {
                    int requiredSize = 0;
                    // With no buffer this call fails on purpose and only reports in requiredSize
                    // how many bytes the detail struct with its path needs.
                    SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);
                    IntPtr detail = Marshal.AllocHGlobal(requiredSize);
                    try
                    {
                        // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA: 8 on 64-bit, 4 + char size on
                        // 32-bit. The path follows the 4-byte cbSize field.
                        Marshal.WriteInt32(detail, IntPtr.Size == 4 ? 4 + Marshal.SystemDefaultCharSize : 8);
                        if (SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detail, requiredSize, ref requiredSize, IntPtr.Zero))
                        {
                            // PtrToStringAuto reads the path in the same character set as the
                            // CharSet.Auto detail call.
                            string path = Marshal.PtrToStringAuto(IntPtr.Add(detail, 4));
                            // Only the path is lowered, so pathContains must already be lower case
                            // to match anything.
                            if (path != null && path.ToLowerInvariant().Contains(pathContains))
                            {
                                paths.Add(path);
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(detail);
                    }
                }
            }
            finally
            {
                // The device info set is destroyed even if enumeration throws, and each detail
                // buffer is freed in its own finally.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            return paths;
        }
    }
}
