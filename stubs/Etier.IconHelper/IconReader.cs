// Small replacement for the outside library Etier.IconHelper (the IconReader sample class):
// shell icons through SHGetFileInfo. The file and folder icons of real paths come back as
// WPF images; the default folder and drive icons and the icon of a file type (for names on
// another computer, which need not exist here) come back as System.Drawing icons.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Etier.IconHelper
{
    public static class IconReader
    {
        public enum IconSize
        {
            Large = 0,
            Small = 1
        }

        public enum FolderType
        {
            Open = 0,
            Closed = 1
        }

        private const uint SHGFI_ICON = 0x000000100;
        private const uint SHGFI_LARGEICON = 0x000000000;
        private const uint SHGFI_SMALLICON = 0x000000001;
        private const uint SHGFI_OPENICON = 0x000000002;
        private const uint SHGFI_LINKOVERLAY = 0x000008000;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>The icon of a folder on this computer.</summary>
        public static ImageSource GetFolderIcon(string path, IconSize size, FolderType folderType)
        {
            uint flags = SHGFI_ICON | SizeFlag(size);
            if (folderType == FolderType.Open)
            {
                flags |= SHGFI_OPENICON;
            }
            return ToImageSource(GetHIcon(path, FILE_ATTRIBUTE_DIRECTORY, flags));
        }

        /// <summary>The icon of a file on this computer, with the shortcut arrow when asked for.</summary>
        public static ImageSource GetFileIcon(string path, IconSize size, bool linkOverlay)
        {
            uint flags = SHGFI_ICON | SizeFlag(size);
            if (linkOverlay)
            {
                flags |= SHGFI_LINKOVERLAY;
            }
            return ToImageSource(GetHIcon(path, FILE_ATTRIBUTE_NORMAL, flags));
        }

        /// <summary>The shell's icon for any closed folder.</summary>
        public static Icon GetDefaultFolderIcon(IconSize size)
        {
            return ToIcon(GetHIcon("folder", FILE_ATTRIBUTE_DIRECTORY, SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | SizeFlag(size)));
        }

        /// <summary>The shell's icon for a fixed drive.</summary>
        public static Icon GetDefaultDriveIcon(IconSize size)
        {
            string systemDrive = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
            return ToIcon(GetHIcon(string.IsNullOrEmpty(systemDrive) ? "C:\\" : systemDrive, 0, SHGFI_ICON | SizeFlag(size)));
        }

        /// <summary>The shell's icon for a file type, e.g. ".txt"; the file need not exist.</summary>
        public static Icon IconFromExtension(string extension, IconSize size)
        {
            if (!string.IsNullOrEmpty(extension) && !extension.StartsWith("."))
            {
                extension = "." + extension;
            }
            return ToIcon(GetHIcon("file" + extension, FILE_ATTRIBUTE_NORMAL, SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | SizeFlag(size)));
        }

        private static uint SizeFlag(IconSize size)
        {
            return size == IconSize.Small ? SHGFI_SMALLICON : SHGFI_LARGEICON;
        }

        private static IntPtr GetHIcon(string path, uint attributes, uint flags)
        {
            SHFILEINFO info = new SHFILEINFO();
            SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf(info), flags);
            return info.hIcon;
        }

        /// <summary>A copy of the shell icon as a managed icon; the shell's handle is released.</summary>
        private static Icon ToIcon(IntPtr hIcon)
        {
            if (hIcon == IntPtr.Zero)
            {
                return (Icon)SystemIcons.WinLogo.Clone();
            }
            Icon icon = (Icon)Icon.FromHandle(hIcon).Clone();
            DestroyIcon(hIcon);
            return icon;
        }

        /// <summary>A frozen WPF image of the shell icon (usable from any thread); the handle is released.</summary>
        private static ImageSource ToImageSource(IntPtr hIcon)
        {
            if (hIcon == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                BitmapSource image = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            finally
            {
                DestroyIcon(hIcon);
            }
        }
    }
}
