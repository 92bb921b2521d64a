using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PlasticFs.Gui 
{
    /// <summary>
    /// Loads standard shell icons.
    /// </summary>
    internal class Shell32
    {



        #region SHGetStockIconInfo

        /// <summary>
        /// Available built-in icons to be accessed by name.
        /// </summary>
        public enum SHSTOCKICONID : uint
        {
            /// <summary>Document (blank) </summary>
            SIID_DOCNOASSOC = 0,
            /// <summary>Document (with stuff on it) </summary>
            SIID_DOCASSOC = 1,
            /// <summary>Generic Application </summary>
            SIID_APPLICATION = 2,
            /// <summary>Folder (closed)</summary>
            SIID_FOLDER = 3,
            /// <summary>Folder (open)</summary>
            SIID_FOLDEROPEN = 4,
            /// <summary>5.25" Removable Media </summary>
            SIID_DRIVE525 = 5,
            /// <summary>3.5" Removable Media </summary>
            SIID_DRIVE35 = 6,
            /// <summary>Removable drive </summary>
            SIID_DRIVEREMOVE = 7,
            /// <summary>Fixed drive </summary>
            SIID_DRIVEFIXED = 8,
            /// <summary>Network Drive </summary>
            SIID_DRIVENET = 9,
            /// <summary>Network Drive with link disconnected</summary>
            SIID_DRIVENETDISABLED = 10,
            /// <summary>CD Drive </summary>
            SIID_DRIVECD = 11,
            /// <summary>RAM Disk</summary>
            SIID_DRIVERAM = 12,
            /// <summary>The entire network </summary>
            SIID_WORLD = 13,
            SIID_SERVER = 15,
            SIID_PRINTER = 16,
            SIID_MYNETWORK = 17,
            /// <summary>Search</summary>
            SIID_FIND = 22,
            SIID_HELP = 23,
            /// <summary>Overlay for a shared item </summary>
            SIID_SHARE = 28,
            /// <summary>Overlay for a shortcut</summary>
            SIID_LINK = 29,
            /// <summary>Overlay for items that are expensive to open</summary>
            SIID_SLOWFILE = 30,
            /// <summary>Empty Recycle Bin </summary>
            SIID_RECYCLER = 31,
            /// <summary>Full Recycle Bin</summary>
            SIID_RECYCLERFULL = 32,
            /// <summary>Audio CD Media</summary>
            SIID_MEDIACDAUDIO = 40,
            /// <summary>Security lock</summary>
            SIID_LOCK = 47,
            /// <summary>A Auto list</summary>
            SIID_AUTOLIST = 49,
            /// <summary>A network printer</summary>
            SIID_PRINTERNET = 50,
            SIID_SERVERSHARE = 51,
            /// <summary>A fax printer</summary>
            SIID_PRINTERFAX = 52,
            /// <summary>A network fax printer</summary>
            SIID_PRINTERFAXNET = 53,
            /// <summary>A print to file printer </summary>
            SIID_PRINTERFILE = 54,
            /// <summary>A stack</summary>
            SIID_STACK = 55,
            /// <summary>A Video CD</summary>
            SIID_MEDIASVCD = 56,
            /// <summary>A folder containing only Videos</summary>
            SIID_STUFFEDFOLDER = 57,
            /// <summary>An unknown drive </summary>
            SIID_DRIVEUNKNOWN = 58,
            /// <summary>A DVD Drive </summary>
            SIID_DRIVEDVD = 59,
            /// <summary>A DVD Media </summary>
            SIID_MEDIADVD = 60,
            /// <summary>A DVD-RAM Media</summary>
            SIID_MEDIADVDRAM = 61,
            /// <summary>A DVD-RW Media</summary>
            SIID_MEDIADVDRW = 62,
            /// <summary>A DVD-R Media</summary>
            SIID_MEDIADVDR = 63,
            /// <summary>A DVD-ROM Media</summary>
            SIID_MEDIADVDROM = 64,
            /// <summary>A WinFS Audio CD Media</summary>
            SIID_MEDIACDAUDIOPLUS = 65,
            /// <summary>A CD-RW Disc</summary>
            SIID_MEDIACDRW = 66,
            /// <summary>A CD-R Disc</summary>
            SIID_MEDIACDR = 67,
            /// <summary>An unknown writeable CD Disc</summary>
            SIID_MEDIACDBURN = 68,
            /// <summary>A Blank writeable CD</summary>
            SIID_MEDIABLANKCD = 69,
            /// <summary>A CD-Rom Disc</summary>
            SIID_MEDIACDROM = 70,
            /// <summary>A folder with Audio Files</summary>
            SIID_AUDIOFILES = 71,
            /// <summary>A folder with Images</summary>
            SIID_IMAGEFILES = 72,
            /// <summary>A folder with Videos</summary>
            SIID_VIDEOFILES = 73,
            /// <summary>A Mixed Folder</summary>
            SIID_MIXEDFILES = 74,
            SIID_FOLDERBACK = 75,
            SIID_FOLDERFRONT = 76,
            /// <summary>Security</summary>
            SIID_SHIELD = 77,
            /// <summary>Warning</summary>
            SIID_WARNING = 78,
            /// <summary>Informational</summary>
            SIID_INFO = 79,
            /// <summary>Error</summary>
            SIID_ERROR = 80,
            /// <summary>Key</summary>
            SIID_KEY = 81,
            SIID_SOFTWARE = 82,
            /// <summary>A Rename </summary>
            SIID_RENAME = 83,
            /// <summary>A Delete</summary>
            SIID_DELETE = 84,
            /// <summary>A Media Audio DVD</summary>
            SIID_MEDIAAUDIODVD = 85,
            /// <summary>A Media Movie DVD</summary>
            SIID_MEDIAMOVIEDVD = 86,
            /// <summary>A Media Enhanced CD</summary>
            SIID_MEDIAENHANCEDCD = 87,
            /// <summary>A Media Enhanced DVD</summary>
            SIID_MEDIAENHANCEDDVD = 88,
            /// <summary>A Media HD DVD</summary>
            SIID_MEDIAHDDVD = 89,
            /// <summary>A Media Blu-ray Disc</summary>
            SIID_MEDIABLURAY = 90,
            /// <summary>A Media VCD</summary>
            SIID_MEDIAVCD = 91,
            /// <summary>A Media DVD+R</summary>
            SIID_MEDIADVDPLUSR = 92,
            /// <summary>A Media DVD+RW</summary>
            SIID_MEDIADVDPLUSRW = 93,
            /// <summary>A desktop computer</summary>
            SIID_DESKTOPPC = 94,
            /// <summary>A mobile computer (laptop)</summary>
            SIID_MOBILEPC = 95,
            /// <summary>The users of the computer</summary>
            SIID_USERS = 96,
            /// <summary>Smart Media</summary>
            SIID_MEDIASMARTMEDIA = 97,
            /// <summary>Compact Flash </summary>
            SIID_MEDIACOMPACTFLASH = 98,
            /// <summary>A cell phone</summary>
            SIID_DEVICECELLPHONE = 99,
            /// <summary>A camera</summary>
            SIID_DEVICECAMERA = 100,
            /// <summary>A video camera</summary>
            SIID_DEVICEVIDEOCAMERA = 101,
            /// <summary>An audio player</summary>
            SIID_DEVICEAUDIOPLAYER = 102,
            /// <summary>Connect to network</summary>
            SIID_NETWORKCONNECT = 103,
            /// <summary>The Internet</summary>
            SIID_INTERNET = 104,
            /// <summary>A Compressed file with Zip extension</summary>
            SIID_ZIPFILE = 105,
            /// <summary>Settings</summary>
            SIID_SETTINGS = 106,
            /// <summary>A Media HD DVD-Video</summary>
            SIID_DRIVEHDDVD = 132,
            /// <summary>A Media Blu-ray BD-Video</summary>
            SIID_DRIVEBD = 133,
            /// <summary>A Media HD DVD-ROM</summary>
            SIID_MEDIAHDDVDROM = 134,
            /// <summary>A Media HD DVD-R</summary>
            SIID_MEDIAHDDVDR = 135,
            /// <summary>A Media HD DVD-RAM</summary>
            SIID_MEDIAHDDVDRAM = 136,
            /// <summary>A Media Blu-ray BD-ROM</summary>
            SIID_MEDIABDROM = 137,
            /// <summary>A Media Blu-ray BD-R</summary>
            SIID_MEDIABDR = 138,
            /// <summary>A Media Blu-ray BD-RE</summary>
            SIID_MEDIABDRE = 139,
            /// <summary>A Cluster Disk</summary>
            SIID_CLUSTEREDDRIVE = 140,
            /// <summary>
            /// The enum is passed straight to SHGetStockIconInfo, so each value must match the
            /// native SHSTOCKICONID numbering and the names follow the native ones. The numbering
            /// has gaps, so only listed values are valid ids.
            /// </summary>
            SIID_MAX_ICONS = 175
        }

        /// <summary>
        ///  Possible flags for the SHGetStockIconInfo function.
        /// </summary>
        [Flags]
        private enum SHGSI : uint
        {
            /// <summary>Retrieve the location of the icon.</summary>
            SHGSI_ICONLOCATION = 0,
            /// <summary>Retrieve the handle to the icon.</summary>
            SHGSI_ICON = 0x000000100,
            /// <summary>Retrieve the index of the icon in the SystemImageList.</summary>
            SHGSI_SYSICONINDEX = 0x000004000,
            /// <summary>Add the link overlay to the icon.</summary>
            SHGSI_LINKOVERLAY = 0x000008000,
            /// <summary>Modify SHGSI_ICON / SHGSI_SMALLICON to get the selected icon.</summary>
            SHGSI_SELECTED = 0x000010000,
            /// <summary>Get the large version of the icon (as determined by SM_CXICON and SM_CYICON).
            /// Use with SHGSI_ICON or SHGSI_SYSICONINDEX.</summary>
            SHGSI_LARGEICON = 0x000000000,
            /// <summary>Get the small version of the icon (as determined by SM_CXSMICON and SM_CYSMICON). 
            /// Use with SHGSI_ICON or SHGSI_SYSICONINDEX.</summary>
            SHGSI_SMALLICON = 0x000000001,
            /// <summary>Get the shell size of the icon (as determined by SHIL_LARGE and SHIL_SMALL).
            /// Use with SHGSI_ICON or SHGSI_SYSICONINDEX.</summary>
            SHGSI_SHELLICONSIZE = 0x000000004
        }

        /// <summary>
        /// Holds information about a requested stock system icon.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHSTOCKICONINFO
        {
            /// <summary>
            /// Size of the <see cref="SHSTOCKICONINFO"/> structure.
            /// </summary>
            public uint cbSize;
            /// <summary>
            /// Handle to the icon.
            /// </summary>
            public IntPtr hIcon;
            /// <summary>
            /// The icon index.
            /// </summary>
            public int iSysIconIndex;
            /// <summary>
            /// The icon location/resource ID.
            /// </summary>
            public int iIcon;
            /// <summary>
            /// Path to the icon. Colud be a relative path or embedded resource location.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }

        /// <summary>
        /// Provides access to imported native shell function. Gets the stock system icon associated
        /// with a file, an image list index, or a standard shell icon.
        /// </summary>
        /// <remarks>
        /// This function is supported on Microsoft Windows XP with SP2 and later.
        /// </remarks>
        /// <param name="siid">SHSTOCKICONID enum.</param>
        /// <param name="uFlags">Optional flags.</param>
        /// <param name="info">Contains information about a requested system icon.</param>
        /// <returns>Information about a requested system icon. Check the hIcon member
        /// of the system icon information structure for the handle of the requested icon.</returns>
        [DllImport("Shell32.dll", EntryPoint = "SHGetStockIconInfo")]
        private static extern int SHGetStockIconInfo(
            SHSTOCKICONID siid,
            SHGSI uFlags,
            ref SHSTOCKICONINFO info);

        /// <summary>
        /// Loads a requested shell icon.
        /// </summary>
        /// <param name="iconId">Icon Id&Name.</param>
        /// <returns>An <see cref="System.Drawing.Icon"/> object representing the
        /// icon image.</returns>
        public static Icon LoadIcon(SHSTOCKICONID iconId )
        {
            // Get system icon
            SHSTOCKICONINFO iconInfo = new SHSTOCKICONINFO();
            // cbSize must equal the marshalled size of the struct, which includes the fixed
            // 260-character path, or the call fails.
            iconInfo.cbSize = (uint)Marshal.SizeOf(typeof(SHSTOCKICONINFO));
            // Retrieve the icon. Specify large or small icon with the
            // SHGSI_LARGEICON or SHGSI_SMALLICON flags.           
            try
            {
                Marshal.ThrowExceptionForHR(
                    SHGetStockIconInfo(iconId, SHGSI.SHGSI_ICON, ref iconInfo));
            }
            catch (DllNotFoundException)
            {
                // No shell32 off Windows (Mono): the nearest system icon.
                return iconId == SHSTOCKICONID.SIID_ERROR ? SystemIcons.Error :
                    iconId == SHSTOCKICONID.SIID_WARNING ? SystemIcons.Warning :
                    SystemIcons.Information;
            }
            // Icon.FromHandle does not take ownership of the handle, so the returned Icon is a copy
            // that owns its own handle, and the shell's handle is destroyed here. Requesting only
            // SHGSI_ICON gives the large icon, because the large-icon flag is zero.
            Icon result = (Icon)Icon.FromHandle(iconInfo.hIcon).Clone();
            DestroyIcon(iconInfo.hIcon);
            return result;
        }

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);
        #endregion
    }
}
