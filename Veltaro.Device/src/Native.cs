/*
 * Declares the Win32 and hid.dll calls needed to read a HID collection's capabilities. A caller
 * opens the device path with CreateFile, gets preparsed data from that handle, passes it to
 * HidP_GetCaps, and then releases it with HidD_FreePreparsedData.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Veltaro.Device;

/// <summary>The Win32 calls that read a HID collection's capabilities (Windows only).</summary>
internal static class Native
{
    /// <summary>
    /// SetLastError lets a failed open be read back with Marshal.GetLastWin32Error. The
    /// SafeFileHandle closes the handle when it is disposed.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// The native BOOLEAN is one byte, so the result is marshalled as U1.
    /// </summary>
    [DllImport("hid.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool HidD_GetPreparsedData(SafeFileHandle device, out IntPtr preparsed);

    /// <summary>Returns HIDP_STATUS_SUCCESS (0x00110000) on success.</summary>
    [DllImport("hid.dll")]
    public static extern int HidP_GetCaps(IntPtr preparsed, out HIDP_CAPS capabilities);

    [DllImport("hid.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool HidD_FreePreparsedData(IntPtr preparsed);

    /// <summary>The native 64-byte HIDP_CAPS; Usage comes before UsagePage.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct HIDP_CAPS
    {
        public ushort Usage;
        public ushort UsagePage;
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
        public ushort FeatureReportByteLength;
        /// <summary>
        /// The 17 reserved words keep the count fields at their native offsets. The struct totals
        /// 5×2 + 17×2 + 10×2 = 64 bytes.
        /// </summary>
        public fixed ushort Reserved[17];
        public ushort NumberLinkCollectionNodes;
        public ushort NumberInputButtonCaps;
        public ushort NumberInputValueCaps;
        public ushort NumberInputDataIndices;
        public ushort NumberOutputButtonCaps;
        public ushort NumberOutputValueCaps;
        public ushort NumberOutputDataIndices;
        public ushort NumberFeatureButtonCaps;
        public ushort NumberFeatureValueCaps;
        public ushort NumberFeatureDataIndices;
    }
}
