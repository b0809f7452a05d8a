using System.Runtime.InteropServices;

namespace PriraTor.Connectors.Sftp.Common
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct SHFILEINFO
    {
        // The icon
        public System.IntPtr hIcon;

        // The icon index
        public int iIcon;

        // The file attributes
        public uint dwAttributes;

        // The Display name
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;

        // The type name
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
}
