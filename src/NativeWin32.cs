/*
 * Declares the Win32 constants, structures, callback delegates and imports from user32, kernel32
 * and oleacc. With them the program can find, message and activate windows, list processes and
 * threads through a Toolhelp snapshot, and fetch the HTML document behind a window. The class
 * holds no state or logic of its own: each entry maps to the native function or structure of the
 * same name. For that reason the order and sizes of the structure fields must match the native
 * layouts.
 */
using System;
using System.Runtime.InteropServices;

namespace WebEcs
{
    public class NativeWin32
    {
        //
        // Window messages and notifications
        //
        public const int WM_SETTEXT = 0x000C;
        /// <summary>
        /// A dialog gets this with the control ID in the low word of wParam and the notification in
        /// the high word. With BN_CLICKED (0), wParam is just the button's ID.
        /// </summary>
        public const int WM_COMMAND = 0x0111;
        /// <summary>
        /// A down message followed by an up message makes a mouse click; lParam carries the client
        /// coordinates.
        /// </summary>
        public const int WM_LBUTTONDOWN = 0x0201;
        public const int WM_LBUTTONUP = 0x0202;
        public const int BN_CLICKED = 0;
        /// <summary>
        /// Used with ShowWindow, this restores a minimized or maximized window to its normal size.
        /// </summary>
        public const int SW_RESTORE = 9;
        /// <summary>
        /// With this flag, SendMessageTimeout returns without waiting out the timeout if the
        /// receiving thread seems hung.
        /// </summary>
        public const int SMTO_ABORTIFHUNG = 0x0002;

        //
        // Tool help snapshot of the running processes and their threads
        //
        public const uint TH32CS_SNAPPROCESS = 0x00000002;
        /// <summary>
        /// A thread snapshot holds the threads of every process, whatever process ID is given, so
        /// entries must be filtered by th32OwnerProcessID.
        /// </summary>
        public const uint TH32CS_SNAPTHREAD = 0x00000004;

        /// <summary>
        /// A fixed 256-character buffer marshalled inline, for the out parameters of GetWindowText
        /// and GetClassName. The iMaxCount passed with it must not exceed 256.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct STRINGBUFFER
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szText;
        }

        /// <summary>
        /// With CharSet.Auto the strings are Unicode on Windows NT. dwSize must be set to the
        /// marshalled size of the structure before Process32First, or the call fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            /// <summary>
            /// The native field is pointer-sized, so IntPtr keeps the layout right on both 32-bit
            /// and 64-bit processes.
            /// </summary>
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        /// <summary>
        /// This structure holds no strings, so it needs no CharSet. dwSize must still be set before
        /// Thread32First.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct THREADENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public int th32ThreadId;
            public uint th32OwnerProcessID;
            public int tpBasePri;
            public int tpDeltaPri;
            public uint dwFlags;
        }

        /// <summary>
        /// The callback returns true to go on to the next window and false to stop the enumeration.
        /// </summary>
        public delegate bool EnumThreadProc(IntPtr hWnd, IntPtr lParam);
        public delegate bool WndEnumProc(IntPtr hWnd, IntPtr lParam);

        //
        // user32
        //
        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string sClassName, string sWindowTitle);

        /// <summary>
        /// The SendMessage overloads differ only in how lParam is marshalled. The string overload
        /// passes a pointer to the text, as WM_SETTEXT expects.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern int SendMessage(IntPtr hWnd, int iMsg, int wParam, int lParam);

        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern int SendMessage(IntPtr hWnd, int iMsg, int wParam, IntPtr lParam);

        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern int SendMessage(IntPtr hWnd, int iMsg, int wParam, string lParam);

        /// <summary>
        /// Returns zero when the call fails or times out; the message's own result comes back
        /// through lResult.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, int iMsg, IntPtr wParam, IntPtr lParam, int iFlags, int iTimeout, out UIntPtr lResult);

        /// <summary>
        /// The same name gives the same message ID in every process of the session; zero means
        /// failure.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern int RegisterWindowMessage(string sMessage);

        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, out STRINGBUFFER oText, int iMaxCount);

        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr hWnd, out STRINGBUFFER oClassName, int iMaxCount);

        [DllImport("user32")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// Visits every descendant window, not only the direct children.
        /// </summary>
        [DllImport("user32")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, WndEnumProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32")]
        public static extern bool EnumThreadWindows(int iThreadId, EnumThreadProc lpfn, IntPtr lParam);

        [DllImport("user32")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// The second argument is a plain int, so passing 0 is a null pointer and the call gives
        /// back only the thread ID.
        /// </summary>
        [DllImport("user32")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, int iProcessId);

        /// <summary>
        /// Sharing input state with another thread lets SetForegroundWindow and SetActiveWindow act
        /// on that thread's windows. Call it again with false to detach.
        /// </summary>
        [DllImport("user32")]
        public static extern bool AttachThreadInput(int iAttach, int iAttachTo, bool bAttach);

        [DllImport("user32")]
        public static extern bool ShowWindow(IntPtr hWnd, int iCmdShow);

        [DllImport("user32")]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32")]
        public static extern IntPtr SetActiveWindow(IntPtr hWnd);

        //
        // kernel32
        //
        [DllImport("kernel32")]
        public static extern IntPtr CreateToolhelp32Snapshot(uint iFlags, uint iProcessId);

        [DllImport("kernel32", CharSet = CharSet.Auto)]
        public static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 oProcess);

        [DllImport("kernel32", CharSet = CharSet.Auto)]
        public static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 oProcess);

        [DllImport("kernel32")]
        public static extern bool Thread32First(IntPtr hSnapshot, ref THREADENTRY32 oThread);

        [DllImport("kernel32")]
        public static extern bool Thread32Next(IntPtr hSnapshot, ref THREADENTRY32 oThread);

        /// <summary>
        /// Snapshot handles from CreateToolhelp32Snapshot must be closed with this call.
        /// </summary>
        [DllImport("kernel32")]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32")]
        public static extern int GetCurrentThreadId();

        /// <summary>
        /// Ends the process at once, without the usual managed shutdown.
        /// </summary>
        [DllImport("kernel32")]
        public static extern void ExitProcess(uint iExitCode);

        //
        // oleacc
        //
        [DllImport("oleacc")]
        public static extern int ObjectFromLresult(UIntPtr lResult, ref Guid riid, IntPtr wParam, [MarshalAs(UnmanagedType.IUnknown)] out object oObject);
    }
}
