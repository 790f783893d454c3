using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace NorreVik
{
    /// <summary>
    /// Mounts and dismounts App Attach disks: CIM images through cimfs.dll, VHD and VHDX files
    /// through virtdisk.dll. Both are Windows DLLs; elsewhere every call reports the failure.
    /// </summary>
    internal static class DiskMountHelper
    {
        [DllImport("cimfs.dll", CharSet = CharSet.Unicode)]
        private static extern int CimMountImage(string imageContainingPath, string imageName, int mountImageFlags, ref Guid volumeId);

        [DllImport("cimfs.dll")]
        private static extern int CimDismountImage(ref Guid volumeId);

        [StructLayout(LayoutKind.Sequential)]
        private struct VirtualStorageType
        {
            public int DeviceId;
            public Guid VendorId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AttachVirtualDiskParameters
        {
            public int Version;
            public int Reserved;
        }

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int OpenVirtualDisk(ref VirtualStorageType virtualStorageType, string path, int accessMask, int flags, IntPtr parameters, out IntPtr handle);

        [DllImport("virtdisk.dll")]
        private static extern int AttachVirtualDisk(IntPtr handle, IntPtr securityDescriptor, int flags, int providerSpecificFlags, ref AttachVirtualDiskParameters parameters, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private const int CimMountImageFlagNone = 0;
        private const int AttachReadOnlyNoDriveLetterPermanent = 0x1 | 0x2 | 0x4;
        private const int VirtualDiskAccessAll = 0x003f0000;

        /// <summary>
        /// The root of a mounted volume, from its volume GUID.
        /// </summary>
        internal static string GetVolumeRoot(string volumeGuid)
        {
            return @"\\?\Volume{" + (volumeGuid ?? "").Trim('{', '}') + @"}\";
        }

        /// <summary>
        /// Mounts a CIM image under the given volume GUID, or attaches a VHD(X) read-only without
        /// a drive letter. Returns null on success, else the reason.
        /// </summary>
        internal static string AttachDisk(string diskPath, string diskType, string volumeGuid)
        {
            try
            {
                if (string.Equals(diskType, "cim", StringComparison.OrdinalIgnoreCase))
                {
                    Guid volumeId = Guid.Parse(volumeGuid);
                    int hr = CimMountImage(Path.GetDirectoryName(diskPath), Path.GetFileName(diskPath), CimMountImageFlagNone, ref volumeId);
                    return hr == 0 ? null : "0x" + hr.ToString("X8");
                }

                VirtualStorageType storageType = new VirtualStorageType();
                IntPtr handle;
                int result = OpenVirtualDisk(ref storageType, diskPath, VirtualDiskAccessAll, 0, IntPtr.Zero, out handle);
                if (result != 0)
                    return result.ToString();
                try
                {
                    AttachVirtualDiskParameters parameters = new AttachVirtualDiskParameters { Version = 1 };
                    result = AttachVirtualDisk(handle, IntPtr.Zero, AttachReadOnlyNoDriveLetterPermanent, 0, ref parameters, IntPtr.Zero);
                    return result == 0 ? null : result.ToString();
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Dismounts the CIM image mounted under volumeId. Returns the success text that
        /// AppControlDeployer.RemoveAppForUser compares with, else the reason.
        /// </summary>
        internal static string DetachDisk(string volumeId)
        {
            try
            {
                Guid id = Guid.Parse(volumeId);
                int hr = CimDismountImage(ref id);
                return hr == 0 ? ResourceStringTable.GetString(202874) : "0x" + hr.ToString("X8");
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
