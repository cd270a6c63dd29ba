/*
 * COM declarations of the Windows shell's ShellLink object, used by Deploy.CreateLink. The
 * interfaces list their methods in the Windows SDK's vtable order, up to the last one called.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Evraro
{
    public static class NativeClasses
    {
        /// <summary>
        /// InterfaceIsIUnknown maps each method, in declaration order, to the vtable slots after
        /// the three IUnknown ones. Reordering, removing or inserting a member makes calls reach a
        /// different native method. The Guid must stay IShellLinkW's interface ID.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IShellLinkW
        {
            /// <summary>
            /// PreserveSig returns the native HRESULT as an int instead of throwing, so callers
            /// must check it (0 means success). For the getters, the StringBuilder needs a capacity
            /// of at least cch characters.
            /// </summary>
            [PreserveSig] int GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
            [PreserveSig] int GetIDList(out IntPtr ppidl);
            [PreserveSig] int SetIDList(IntPtr pidl);
            [PreserveSig] int GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            [PreserveSig] int SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            [PreserveSig] int GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            [PreserveSig] int SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            [PreserveSig] int GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            [PreserveSig] int SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            [PreserveSig] int GetHotkey(out short pwHotkey);
            [PreserveSig] int SetHotkey(short wHotkey);
            [PreserveSig] int GetShowCmd(out int piShowCmd);
            [PreserveSig] int SetShowCmd(int iShowCmd);
            [PreserveSig] int GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            [PreserveSig] int SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            [PreserveSig] int SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            [PreserveSig] int Resolve(IntPtr hwnd, int fFlags);
            [PreserveSig] int SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// The same slot rule applies here: GetClassID from IPersist comes first, then
        /// IPersistFile's own methods in order, so reordering them changes which native method
        /// runs.
        /// </summary>
        [ComImport, Guid("0000010B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IPersistFile
        {
            [PreserveSig] int GetClassID(out Guid pClassID);
            [PreserveSig] int IsDirty();
            [PreserveSig] int Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, int dwMode);
            /// <summary>
            /// UnmanagedType.Bool passes fRemember as a four-byte Win32 BOOL.
            /// </summary>
            [PreserveSig] int Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
        }

        /// <summary>
        /// Instantiating this ComImport class asks COM to create the object with this class ID. The
        /// body stays empty because COM supplies the implementation.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }

        /// <summary>
        /// Creates the shell's ShellLink object.
        /// </summary>
        public static IShellLinkW CreateShellLink()
        {
            // The cast queries the new COM object for IShellLinkW and throws InvalidCastException
            // if it refuses.
            return (IShellLinkW)new ShellLink();
        }
    }
}
