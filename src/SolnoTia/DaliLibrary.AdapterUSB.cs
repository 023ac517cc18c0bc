/*
 * Finds the adapter among the HID interfaces that are present by matching a vendor/product
 * substring in each device path. It opens that path with CreateFile and exchanges fixed 37-byte
 * reports: Send writes through HidD_SetOutputReport on the handle, and Recv reads input reports
 * from a FileStream wrapped around the same handle. Open must succeed before Send or Recv, and
 * Close releases the handle and stream. Two WMI watchers started at construction call
 * DeviceAddRemove on any USB controller change; it repeats the path search and tells the owning
 * DaliLibrary only when presence flips, using a flag it shares with ListAvailablePorts.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using Microsoft.Win32.SafeHandles;
using System.Management;
using System.Threading.Tasks;

namespace SolnoTia
{
    public partial class DaliLibrary
    {
        /// <summary>
        /// Talks to the USB HID adapter through output reports and a read stream; WMI watchers
        /// report insertion and removal.
        /// </summary>
        public class AdapterUSB : Adapter
        {
            /* Windows USB HID definitions */
            #region Windows Handles, structs, constants etc
            internal static class NativeMethods
            {
                /// <summary>
                /// Flags for SetupDiGetClassDevs, so that only interfaces of devices currently
                /// present are listed, in device-interface form.
                /// </summary>
                internal const int DIGCF_PRESENT = 0x00000002;
                internal const int DIGCF_DEVICEINTERFACE = 0x00000010;
                /// <summary>
                /// Passing both share flags to CreateFile lets other handles to the device read and
                /// write while this one is open.
                /// </summary>
                internal const int FileShareRead = 1;
                internal const int FileShareWrite = 2;
                /// <summary>
                /// GenericRead is a uint because its top bit is set; Connect ORs it with
                /// GenericWrite, so the combined access mask stays a uint for dwDesiredAccess.
                /// </summary>
                internal const uint GenericRead = 0x80000000;
                internal const int GenericWrite = 0x40000000;
                internal const int InvalidHandleValue = -1;
                internal const int OpenExisting = 3;

                /// <summary>
                /// Fills HidGuid with the HID interface class GUID, which FindDevicePath passes to
                /// the setup API calls to select HID devices.
                /// </summary>
                [DllImport("hid.dll", SetLastError = true)]
                internal static extern void HidD_GetHidGuid(
                    ref Guid HidGuid);

                /// <summary>
                /// Returns false once MemberIndex passes the last interface, which is what ends the
                /// enumeration loop in FindDevicePath.
                /// </summary>
                [DllImport("setupapi.dll", SetLastError = true)]
                internal static extern
                bool
                SetupDiEnumDeviceInterfaces(
                   IntPtr DeviceInfoSet,
                   IntPtr DeviceInfoData,
                   ref Guid InterfaceClassGuid,
                   Int32 MemberIndex,
                   ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData
                );

                [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
                internal static extern
                IntPtr SetupDiGetClassDevs(
                   ref Guid ClassGuid,
                   IntPtr Enumerator,
                   IntPtr hwndParent,
                   Int32 Flags
                );


                /// <summary>
                /// FindDevicePath calls this twice per interface: first with a null buffer to learn
                /// RequiredSize, then with a buffer of that size to receive the path.
                /// </summary>
                [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
                internal static extern
                bool SetupDiGetDeviceInterfaceDetail(
                    IntPtr DeviceInfoSet,
                    ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
                    IntPtr DeviceInterfaceDetailData,
                    int DeviceInterfaceDetailDataSize,
                    ref int RequiredSize,
                    IntPtr DeviceInfoData
                );

                /// <summary>
                /// CharSet.Auto selects the Unicode entry point on Windows, which matches the
                /// PtrToStringAuto read of the device path.
                /// </summary>
                [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
                internal static extern
                SafeFileHandle CreateFile(
                    string lpFileName,
                    UInt32 dwDesiredAccess,
                    int dwShareMode,
                    IntPtr lpSecurityAttributes,
                    int dwCreationDisposition,
                    int dwFlagsAndAttributes,
                    IntPtr hTemplateFile
                );

                [DllImport("setupapi.dll", SetLastError = true)]
                internal static extern
                bool SetupDiDestroyDeviceInfoList(
                    IntPtr DeviceInfoSet
                );

                /// <summary>
                /// Sends the whole buffer as one output report; a false return is turned into an
                /// IOException by Send.
                /// </summary>
                [DllImport("hid.dll", SetLastError = true)]
                internal static extern
                bool HidD_SetOutputReport(
                   SafeFileHandle HidDeviceObject,
                   byte[] lpReportBuffer,
                   int ReportBufferLength
                   );


                /// <summary>
                /// The field layout must match the native structure; FindDevicePath sets cbSize
                /// from Marshal.SizeOf before enumerating.
                /// </summary>
                internal struct SP_DEVICE_INTERFACE_DATA
                {
                    internal int cbSize;
                    internal System.Guid InterfaceClassGuid;
                    internal int Flags;
                    internal IntPtr Reserved;
                }
            }
            #endregion

            #region Private variables
            /// <summary>
            /// Only the length of the input buffer is used; Recv reads each report into a fresh
            /// array instead.
            /// </summary>
            byte[] m_inputReportBuffer;
            byte[] m_outputReportBuffer;
            string m_devicePath;
            /// <summary>
            /// The handle and stream are null while closed; Connect sets both, and CloseResources
            /// clears both.
            /// </summary>
            SafeFileHandle m_deviceHandle;
            FileStream m_deviceStream;
            ManagementEventWatcher m_deviceAddedWatcher;
            ManagementEventWatcher m_deviceRemovedWatcher;
            DaliLibrary m_dali;
            /// <summary>
            /// Last known presence of the adapter; DeviceAddRemove notifies only when a new search
            /// disagrees with this flag.
            /// </summary>
            bool _elvotraConnected;
            #endregion

            public AdapterUSB(DaliLibrary dali)
            {
                m_dali = dali;
                m_deviceHandle = null;
                m_deviceStream = null;
                m_devicePath = null;
                // 37 bytes hold a report ID byte, a length byte, and up to 35 payload bytes.
                m_inputReportBuffer = new byte[37];
                m_outputReportBuffer = new byte[37];
                _elvotraConnected = false;
                // Starting the watchers in the constructor means any WMI failure makes the
                // DaliLibrary constructor throw.
                CreateWatchers();
            }

            /// <summary>
            /// Stops both watchers only and does not close the device; the finalizer also calls it.
            /// </summary>
            public void Finish()
            {
                DeleteWatchers();
            }

            /// <summary>
            /// Only the name returned by GetName is accepted; any other port string returns false
            /// without touching the device.
            /// </summary>
            public bool Open(string port)
            {
                if (port.Equals(GetName()))
                {
                    return Connect();
                }
                return false;
            }

            public void Close()
            {
                CloseResources();
            }

            /// <summary>
            /// Returns a single "USB" entry when the adapter is present, and null rather than an
            /// empty array when it is not.
            /// </summary>
            public string[] ListAvailablePorts()
            {
                // Also refreshes the connected flag that DeviceAddRemove compares against.
                string devicePath = FindDevicePath();
                if (devicePath == null)
                {
                    _elvotraConnected = false;
                    return null;
                }

                _elvotraConnected = true;
                return new string[1] { GetName() };
            }

            ~AdapterUSB()
            {
                Finish();
            }

            /// <summary>
            /// Fixed port name used by Open, ListAvailablePorts and the availability notifications.
            /// </summary>
            public string GetName()
            {
                return "USB";
            }

            /// <summary>
            /// Returns the path of the last present HID interface whose lowercased path contains
            /// the vendor/product substring, or null when none matches.
            /// </summary>
            private string FindDevicePath()
            {
                string devicePath = null;
                Guid HidGuid = Guid.Empty;
                NativeMethods.HidD_GetHidGuid(ref HidGuid);
                IntPtr DeviceInfoSet;
                DeviceInfoSet = new IntPtr();
                // The device info set returned here is destroyed once enumeration ends.
                DeviceInfoSet = NativeMethods.SetupDiGetClassDevs(ref HidGuid, IntPtr.Zero, IntPtr.Zero, NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);
                NativeMethods.SP_DEVICE_INTERFACE_DATA deviceInterfaceData;
                deviceInterfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);
                int requiredSize = 0;
                // i is the member index; the loop stops at the first index for which
                // SetupDiEnumDeviceInterfaces returns false.
                int i = 0;

               while(true == NativeMethods.SetupDiEnumDeviceInterfaces(DeviceInfoSet, IntPtr.Zero, ref HidGuid, i, ref deviceInterfaceData))
               {
                    // With a null buffer and size 0, this call only fills requiredSize; its return
                    // value is ignored.
                    NativeMethods.SetupDiGetDeviceInterfaceDetail(DeviceInfoSet, ref deviceInterfaceData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);
                    IntPtr detailDataBuffer = Marshal.AllocHGlobal(requiredSize);
                    if (IntPtr.Size == 4)
                    {
                        // cbSize of the detail struct: 4 + the char size on 32-bit, and 8 on
                        // 64-bit because of padding. The path starts at offset 4.
                        Marshal.WriteInt32(detailDataBuffer, 4 + Marshal.SystemDefaultCharSize);
                    }
                    else
                    {
                        Marshal.WriteInt32(detailDataBuffer, 8);
                    }
                    NativeMethods.SetupDiGetDeviceInterfaceDetail(DeviceInfoSet, ref deviceInterfaceData, detailDataBuffer, requiredSize, ref requiredSize, IntPtr.Zero);
                    // Skips the 4-byte cbSize field to read the null-terminated path that follows
                    // it.
                    string devicePathTest = Marshal.PtrToStringAuto(new IntPtr(detailDataBuffer.ToInt64() + 4));

                    // The last matching interface in the enumeration wins when several match.
                    if (devicePathTest.ToLower().Contains("vid_16eb&pid_0510"))
                    {
                        devicePath = devicePathTest;
                    }

                    if (detailDataBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(detailDataBuffer);
                    }
                    i++;
                }
                NativeMethods.SetupDiDestroyDeviceInfoList(DeviceInfoSet);
                return devicePath;
            }

            /// <summary>
            /// Searches again rather than reusing an earlier path, so it returns false if the
            /// adapter has been unplugged since it was listed.
            /// </summary>
            private bool Connect()
            {
                string devicePath = FindDevicePath();
                if (devicePath == null)
                {
                    return false;
                }
                try
                {
                    m_devicePath = devicePath;
                    m_deviceHandle = NativeMethods.CreateFile(devicePath, NativeMethods.GenericRead | NativeMethods.GenericWrite, NativeMethods.FileShareRead | NativeMethods.FileShareWrite, IntPtr.Zero, NativeMethods.OpenExisting, 0, IntPtr.Zero);
                    // FileStream reads use the same 37-byte size as the input report buffer.
                    m_deviceStream = new FileStream(m_deviceHandle, FileAccess.ReadWrite, m_inputReportBuffer.Length, false);
                    return true; // Success
                    
                }
                catch (Exception)
                {
                    throw;
                }
            }

            /// <summary>
            /// The stream is closed before the handle it wraps; each field is then nulled, so a
            /// second Close finds nothing to release.
            /// </summary>
            private void CloseResources()
            {
                try
                {
                    if (m_deviceStream != null)
                    {
                        m_deviceStream.Close();
                        m_deviceStream = null;
                    }
                    if (m_deviceHandle != null)
                    {
                        m_deviceHandle.Close();
                        m_deviceHandle = null;
                    }
                    m_devicePath = null;
                }
                catch (Exception)
                {
                    throw;
                }
            }

            /// <summary>
            /// Both watchers share one scope and the DeviceAddRemove handler; if either setup step
            /// throws, any watcher already started is stopped before the exception is rethrown.
            /// </summary>
            private void CreateWatchers()
            {
                // Create a scope to look for USB device insertions, removals
                ManagementScope scope = new ManagementScope(@"root\CIMV2");
                scope.Options.EnablePrivileges = true;

                try
                {
                    WqlEventQuery query = new WqlEventQuery();
                    query.EventClassName = "__InstanceCreationEvent";
                    // WMI polls every 3 seconds, so insertion or removal is reported with up to
                    // that much delay.
                    query.WithinInterval = new TimeSpan(0, 0, 3);
                    // This condition matches every USB controller-device association, not only
                    // this adapter, which is why the handler searches for the device again.
                    query.Condition = "TargetInstance ISA 'Win32_USBControllerdevice'";
                    m_deviceAddedWatcher = new ManagementEventWatcher(scope, query);
                    m_deviceAddedWatcher.EventArrived += new EventArrivedEventHandler(DeviceAddRemove);
                    m_deviceAddedWatcher.Start();

                    query = new WqlEventQuery();
                    query.EventClassName = "__InstanceDeletionEvent";
                    query.WithinInterval = new TimeSpan(0, 0, 3);
                    query.Condition = "TargetInstance ISA 'Win32_USBControllerdevice'";
                    m_deviceRemovedWatcher = new ManagementEventWatcher(scope, query);
                    m_deviceRemovedWatcher.EventArrived += new EventArrivedEventHandler(DeviceAddRemove);
                    m_deviceRemovedWatcher.Start();
                }
                catch
                {
                    DeleteWatchers();
                    throw;
                }
            }

            /// <summary>
            /// Each watcher field is nulled after Stop, so calling this again from Finish or the
            /// finalizer does nothing.
            /// </summary>
            private void DeleteWatchers()
            {
                if (m_deviceRemovedWatcher != null)
                {
                    m_deviceRemovedWatcher.Stop();
                    m_deviceRemovedWatcher = null;
                }
                if (m_deviceAddedWatcher != null)
                {
                    m_deviceAddedWatcher.Stop();
                    m_deviceAddedWatcher = null;
                }
            }

            /// <summary>
            /// Runs on a WMI thread. The callback fires only when presence actually changes, not
            /// for every USB event.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            private void DeviceAddRemove(object sender, EventArrivedEventArgs e)
            {
                // Check if our device is still available
                string devicePath = FindDevicePath();
                // Synchronized serialises the callbacks of both watchers on this instance.
                // Example: the flag is true and the search returns null, so false is reported and
                // the flag is cleared; the flag is true and a path is found, so nothing happens.
                if (_elvotraConnected && devicePath == null)
                {
                    m_dali.AdapterAvailabilityChanged(GetName(), false);
                    _elvotraConnected = false;
                }
                else if (!_elvotraConnected && devicePath != null)
                {
                    m_dali.AdapterAvailabilityChanged(GetName(), true);
                    _elvotraConnected = true;
                }
            }

            /// <summary>
            /// bytes may hold at most 35 values, because the payload fills indices 2 to 36 after
            /// the ID and count bytes.
            /// </summary>
            public void Send(byte[] bytes)
            {
                // Byte 0 is the report ID and byte 1 the payload length; the report is the whole
                // 37-byte buffer, as long as the input report.
                m_outputReportBuffer[0] = 0;
                // Example: Send of {0x10, 0x20} puts 0, 2, 0x10, 0x20 at the start of the buffer.
                m_outputReportBuffer[1] = (byte)(bytes.Length);
                int i = 2;
                foreach (var val in bytes)
                {
                    m_outputReportBuffer[i++] = val;
                }
                try
                {
                  // Uses m_deviceHandle, so Open must have succeeded first.
                  if (!NativeMethods.HidD_SetOutputReport(m_deviceHandle, m_outputReportBuffer, m_outputReportBuffer.Length))
                  {
                      throw new IOException("HidD_SetOutputReport failed");
                  }
                } catch (Exception)
                {
                    System.Console.WriteLine("Error sending USB output report");
                    throw;
                }
            }

            /// <summary>
            /// Returns the payload bytes, or null when the report's length byte is 0; throws
            /// TimeoutException if no report arrives within 2 seconds.
            /// </summary>
            public byte[] Recv()
            {
                try
                {
                    int retcode = 0;
                    // The read runs on a task so a 2-second timeout can be enforced. On timeout
                    // the read keeps running, into its own buffer, and takes the late report, so a
                    // later call reads the next one.
                    byte[] inputReport = new byte[m_inputReportBuffer.Length];
                    Task task = Task.Run(() => {
                        retcode = m_deviceStream.Read(inputReport, 0, inputReport.Length);
                    });

                    TimeSpan duration = TimeSpan.FromMilliseconds(2000);
                    // If the read itself fails, Wait throws an AggregateException that wraps the
                    // read's exception.
                    if (!task.Wait(duration))
                    {
                        throw new TimeoutException("Recv timed out!");
                    }
                    // Byte 0 is the report ID, byte 1 the length, and the payload starts at byte
                    // 2.
                    int length = (int)(inputReport[1]);
                    // Example: a report starting 0, 3, a, b, c gives the three-byte array {a, b,
                    // c}.
                    if (length == 0)
                    {
                        return null;
                    }
                    byte[] resultBuffer = new byte[length];
                    for (int i = 0; i < length; ++i)
                    {
                        resultBuffer[i] = inputReport[2 + i];
                    }
                    return resultBuffer;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

    }
}
