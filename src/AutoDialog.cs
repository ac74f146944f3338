/*
 * Drives Internet Explorer dialogs from outside the browser by finding windows through their
 * title, caption or class with Win32 calls, then sending them click, text or command messages.
 * AutoDialog holds the shared search-and-click helpers and the title and caption strings they
 * match. Its nested subclasses add behaviour on top: three of them poll on a one-second timer
 * while the test continues, and the file-download helper runs its own blocking loop inside its
 * constructor. Timer-driven searches take a snapshot of processes and threads and walk the windows
 * of each thread with a callback that checks titles and then looks at child controls. Results come
 * back as boolean flags that callers read after stopping the timer or after a wait method returns.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Timers;

namespace WebEcs
{
    /// <summary>
    /// The base class is also the outer type of the subclasses below, so they can read the
    /// protected webBase and ieDriver of another AutoDialog instance passed to their constructors.
    /// </summary>
    public class AutoDialog
    {
        /// <summary>
        /// Window titles are compared for an exact match, or by prefix in AutoIeModalDialog, so
        /// these strings must match the title IE shows, including case.
        /// </summary>
        public const string sAutoCompleteDialog = "AutoComplete Passwords";
        public const string sDigitalCertDialog = "Choose a digital certificate";
        public const string sMsIeWarningDialog = "Microsoft Internet Explorer";
        public const string sIeMessageDialog = "Internet Explorer";
        public const string sWindowsIeDialog = "Windows Internet Explorer";
        public const string sMessageFromWebPageDialog = "Message from webpage";
        public const string sSecurityAlertDialog = "Security Alert";
        public const string sSecurityInformation = "Security Information";
        public const string sInformationBarDialog = "Information Bar";
        public const string sChooseFileDialog = "Choose file";
        public const string sChooseFileToUploadDialog = "Choose File to Upload";
        public const string sFileDownloadDialog = "File Download";
        public const string sFileSecurityDialog = "File Download - Security Warning";
        public const string sFileSaveAsDialog = "Save As";
        public const string sDownloadCompleteDialog = "Download complete";

        /// <summary>
        /// Button captions keep the ampersand that marks the mnemonic letter, because GetWindowText
        /// returns it. "&amp;Save" matches where "Save" would not.
        /// </summary>
        public const string sOpenButton = "&Open";
        public const string sCancelButton = "Cancel";
        public const string sOkButton = "OK";
        public const string sYesButton = "&Yes";
        public const string sNoButton = "&No";
        public const string sSaveButton = "&Save";
        public const string sCloseButton = "Close";
        public const string sAmpCloseButton = "&Close";

        /// <summary>
        /// Ids 1 and 2 are the standard Win32 IDOK and IDCANCEL ids. They go into the low word of
        /// the WM_COMMAND wParam sent by the control-id overloads of AutomateDialogButton.
        /// </summary>
        public const int CONTROL_ID_CANCEL_BUTTON = 2;
        public const int CONTROL_ID_CLOSE_BUTTON = 2;
        public const int CONTROL_ID_XP_SAVE_BUTTON = 4424;
        public const int CONTROL_ID_VISTA_SAVE_BUTTON = 4427;
        public const int CONTROL_ID_SAVE_AS_BUTTON = 1;

        /// <summary>
        /// Used for exception logging, OS detection and download checks. If it is unset, an
        /// exception handler that reaches it throws NullReferenceException.
        /// </summary>
        protected WebEcsBase webBase;
        protected IeDriver ieDriver;

        /// <summary>
        /// Window class names passed to FindWindowEx or compared with GetClassName output. These
        /// are instance fields, not constants.
        /// </summary>
        public string CLASS_ATOM_COMBO_BOX_EX32 = "ComboBoxEx32";
        public string CLASS_ATOM_BUTTON = "Button";
        public string CLASS_ATOM_IE_SERVER = "Internet Explorer_Server";

        /// <summary>
        /// Backing field for StartFromIeBrowser. Writing it directly does not update hStart, so set
        /// it through the property.
        /// </summary>
        public bool bStartFromIeBrowser = false;

        /// <summary>
        /// Parent handle given to FindWindowEx by the Automate methods. A zero handle makes
        /// FindWindowEx search top-level windows.
        /// </summary>
        private IntPtr hStart = IntPtr.Zero;
        private IntPtr hDeskTop = IntPtr.Zero;
        private IntPtr hIeBrowser = IntPtr.Zero;

        /// <summary>
        /// Used implicitly by the subclass constructors, which then fill webBase and ieDriver
        /// themselves.
        /// </summary>
        public AutoDialog()
        {
        }

        public AutoDialog(WebEcsBase setWebEcsBase, IeDriver setIeDriver)
        {
            webBase = setWebEcsBase;
            ieDriver = setIeDriver;
        }

        public void SetWebEcsBase(WebEcsBase setWebEcsBase)
        {
            webBase = setWebEcsBase;
        }

        public void SetIeDriver(IeDriver setIeDriver)
        {
            ieDriver = setIeDriver;
        }

        /// <summary>
        /// Setting true copies hIeBrowser into hStart and setting false copies hDeskTop, so later
        /// Automate calls search under the chosen parent window.
        /// </summary>
        public bool StartFromIeBrowser
        {
            get
            {
                return bStartFromIeBrowser;
            }
            set
            {
                bStartFromIeBrowser = value;
                if (bStartFromIeBrowser)
                {
                    hStart = hIeBrowser;
                }
                else
                {
                    hStart = hDeskTop;
                }
            }
        }

        /// <summary>
        /// Packs two 16-bit words into one int. The low word is masked and the high word is
        /// shifted. Example: MakeLParam(0x10005, 2) gives (2 &lt;&lt; 16) | 5 = 0x20005, because
        /// the mask drops the 0x10000 bit. A high word above 0x7FFF sets the sign bit.
        /// </summary>
        public int MakeLParam(int LoWord, int HiWord)
        {
            return ((HiWord << 16) | (LoWord & 0xffff));
        }

        /// <summary>
        /// Same packing as MakeLParam. For WM_COMMAND the low word is the control id and the high
        /// word is the notification code.
        /// </summary>
        public int MakeWParam(int LoWord, int HiWord)
        {
            return ((HiWord << 16) | (LoWord & 0xffff));
        }

        /// <summary>
        /// Windows restricts which threads may change the foreground window. Attaching this
        /// thread's input to the thread that currently owns the foreground window lets
        /// SetForegroundWindow take effect. Restore comes first so a minimized dialog is shown
        /// before it is raised.
        /// </summary>
        public void BringWindowToForeground(IntPtr hWnd)
        {
            int iCurrentId;
            int iAppId;

            iCurrentId = NativeWin32.GetCurrentThreadId();
            // The second argument of 0 asks for the thread id only, without the process id.
            iAppId = NativeWin32.GetWindowThreadProcessId(NativeWin32.GetForegroundWindow(), 0);
            NativeWin32.AttachThreadInput(iCurrentId, iAppId, true);

            NativeWin32.ShowWindow(hWnd, NativeWin32.SW_RESTORE);
            NativeWin32.BringWindowToTop(hWnd);
            NativeWin32.SetForegroundWindow(hWnd);

            // Detach again so the two threads stop sharing input state after the switch.
            NativeWin32.AttachThreadInput(iCurrentId, iAppId, false);
        }

        /// <summary>
        /// Works like BringWindowToForeground, but attaches to the target window's own thread and
        /// only makes it the active window, without restoring or raising it.
        /// </summary>
        public void ActivateForegroundWindow(IntPtr hWnd)
        {
            int iCurrentId;
            int iAppId;

            iCurrentId = NativeWin32.GetCurrentThreadId();
            iAppId = NativeWin32.GetWindowThreadProcessId(hWnd, 0);
            NativeWin32.AttachThreadInput(iCurrentId, iAppId, true);

            NativeWin32.SetActiveWindow(hWnd);

            NativeWin32.AttachThreadInput(iCurrentId, iAppId, false);
        }

        /// <summary>
        /// Reports whether any top-level window has exactly this title. It ignores hStart and
        /// always searches from the desktop. WaitForFileUpload and AutoFileDownload poll it to see
        /// whether a dialog is present or gone.
        /// </summary>
        public bool SearchForDialog(string sDialogTitle)
        {
            IntPtr hParentWnd = System.IntPtr.Zero;
            IntPtr hChildWnd = System.IntPtr.Zero;

            try
            {
                // A null class name matches any class. A zero child handle starts from the first
                // window in z-order, so only the first match counts.
                hChildWnd = NativeWin32.FindWindowEx(hParentWnd, hChildWnd, null, sDialogTitle);
                if (!hChildWnd.Equals(IntPtr.Zero))
                {
                    return true;
                }
                // Dialog seems to be displayed before IE dialog handle is assigned
                return false;
            }

            catch (Exception e)
            {
                webBase.WriteExceptionError("SearchForDialog() by title '" + sDialogTitle + "'", e);
                return false;
            }
        }

        /// <summary>
        /// Finds the first window with title sDialog under hStart, then a direct child whose
        /// caption is sButton, and sends it a press and release. Returns true once the messages are
        /// sent. That does not prove the dialog closed. It returns false when either window is
        /// missing or a call throws.
        /// </summary>
        public bool AutomateDialogButton(string sDialog, string sButton)
        {
            IntPtr hParentWnd = System.IntPtr.Zero;
            IntPtr hChildWnd = System.IntPtr.Zero;

            try
            {
                // FindWindowEx searches only direct children of hStart, so a dialog nested deeper
                // is not found.
                hParentWnd = NativeWin32.FindWindowEx(hStart, hParentWnd, null, sDialog);
                if (!hParentWnd.Equals(IntPtr.Zero))
                {
                    // Matches on caption alone, with class null, so any child control with this
                    // text qualifies. The first one in z-order wins.
                    hChildWnd = NativeWin32.FindWindowEx(hParentWnd, hChildWnd, null, sButton);
                    if (!hChildWnd.Equals(IntPtr.Zero))
                    {
                        BringWindowToForeground(hParentWnd);
                        // Both messages carry lParam 0, so the button sees the click at its client
                        // point (0,0). SendMessage waits until the button has processed each
                        // message.
                        NativeWin32.SendMessage(hChildWnd, NativeWin32.WM_LBUTTONDOWN, 0, 0);
                        NativeWin32.SendMessage(hChildWnd, NativeWin32.WM_LBUTTONUP, 0, 0);
                        return true;
                    }
                }
                // Dialog seems to be displayed before IE dialog handle is assigned
                return false;
            }

            catch (Exception e)
            {
                webBase.WriteExceptionError("AutomateDialogButton() for dialog '" + sDialog + "' and button '" + sButton + "'", e);
                return false;
            }
        }

        /// <summary>
        /// Clicks the same way as the two-argument overload. If the dialog still exists half a
        /// second later, it also sends WM_COMMAND with iControlId, as a button click would, so
        /// dialogs that ignored the mouse messages still act.
        /// </summary>
        public bool AutomateDialogButton(string sDialog, string sButton, int iControlId)
        {
            IntPtr hParentWnd = System.IntPtr.Zero;
            IntPtr hChildWnd = System.IntPtr.Zero;

            try
            {
                hParentWnd = NativeWin32.FindWindowEx(hStart, hParentWnd, null, sDialog);
                if (!hParentWnd.Equals(IntPtr.Zero))
                {
                    hChildWnd = NativeWin32.FindWindowEx(hParentWnd, hChildWnd, null, sButton);
                    if (!hChildWnd.Equals(IntPtr.Zero))
                    {
                        BringWindowToForeground(hParentWnd);
                        NativeWin32.SendMessage(hChildWnd, NativeWin32.WM_LBUTTONDOWN, 0, 0);
                        NativeWin32.SendMessage(hChildWnd, NativeWin32.WM_LBUTTONUP, 0, 0);
                        // Gives the dialog time to close after the click before IsWindow decides
                        // whether the WM_COMMAND fallback is needed.
                        System.Threading.Thread.Sleep(500);
                        if (NativeWin32.IsWindow(hParentWnd))
                        {
                            // The wParam holds the control id in the low word and BN_CLICKED in
                            // the high word. The lParam is the button handle, the same layout a
                            // dialog procedure receives for a real button click.
                            NativeWin32.SendMessage(hParentWnd, NativeWin32.WM_COMMAND, MakeWParam(iControlId, NativeWin32.BN_CLICKED), hChildWnd);
                        }
                        return true;
                    }
                }
                // Dialog seems to be displayed before IE dialog handle is assigned
                return false;
            }

            catch (Exception e)
            {
                webBase.WriteExceptionError("AutomateDialogButtonControlId() for dialog '" + sDialog + "' and button '" + sButton + "'", e);
                return false;
            }
        }

        /// <summary>
        /// Same as the control-id overload, but picks one of two control ids depending on whether
        /// webBase reports Windows Vista, since the button id differs between the two dialog
        /// versions.
        /// </summary>
        public bool AutomateDialogButton(string sDialog, string sButton, int iXpControlId, int iVistaControlId)
        {
            IntPtr hParentWnd = System.IntPtr.Zero;
            IntPtr hChildWnd = System.IntPtr.Zero;
            int iControlId = 0;

            try
            {
                // Only the choice of id depends on the OS. The search and click steps are the same
                // either way.
                if (webBase.OsIsWindowsVista())
                {
                    iControlId = iVistaControlId;
                }
                else
                {
                    iControlId = iXpControlId;
                }
                hParentWnd = NativeWin32.FindWindowEx(hStart, hParentWnd, null, sDialog);
                if (!hParentWnd.Equals(IntPtr.Zero))
                {
                    hChildWnd = NativeWin32.FindWindowEx(hParentWnd, hChildWnd, null, sButton);
                    if (!hChildWnd.Equals(IntPtr.Zero))
                    {
                        BringWindowToForeground(hParentWnd);
                        NativeWin32.SendMessage(hChildWnd, NativeWin32.WM_LBUTTONDOWN, 0, 0);
                        NativeWin32.SendMessage(hChildWnd, NativeWin32.WM_LBUTTONUP, 0, 0);
                        System.Threading.Thread.Sleep(500);
                        if (NativeWin32.IsWindow(hParentWnd))
                        {
                            NativeWin32.SendMessage(hParentWnd, NativeWin32.WM_COMMAND, MakeWParam(iControlId, NativeWin32.BN_CLICKED), hChildWnd);
                        }
                        return true;
                    }
                }
                // Dialog seems to be displayed before IE dialog handle is assigned
                return false;
            }

            catch (Exception e)
            {
                webBase.WriteExceptionError("AutomateDialogButtonControlId() for dialog '" + sDialog + "' and button '" + sButton + "'", e);
                return false;
            }
        }

        /// <summary>
        /// Finds the dialog by title under hStart, then its first direct child of class sClass, and
        /// replaces that control's text with sText through WM_SETTEXT. Returns true once the
        /// message is sent. That does not prove the control accepted the text.
        /// </summary>
        public bool AutomateDialogText(string sDialog, string sClass, string sText)
        {
            IntPtr hParentWnd = System.IntPtr.Zero;
            IntPtr hChildWnd = System.IntPtr.Zero;

            try
            {
                hParentWnd = NativeWin32.FindWindowEx(hStart, hParentWnd, null, sDialog);
                if (!hParentWnd.Equals(IntPtr.Zero))
                {
                    // The lookup here is by class, not by caption. For a file dialog with
                    // CLASS_ATOM_COMBO_BOX_EX32 this reaches the file-name combo box.
                    hChildWnd = NativeWin32.FindWindowEx(hParentWnd, hChildWnd, sClass, null);
                    if (!hChildWnd.Equals(IntPtr.Zero))
                    {
                        BringWindowToForeground(hParentWnd);
                        // WM_SETTEXT sets the text directly and sends no keystrokes, so the dialog
                        // does not need keyboard focus.
                        NativeWin32.SendMessage(hChildWnd, NativeWin32.WM_SETTEXT, 0, sText);
                        return true;
                    }
                }
                // Dialog seems to be displayed before IE dialog handle is assigned
                return false;
            }

            catch (Exception e)
            {
                webBase.WriteExceptionError("AutomateDialogText() for dialog '" + sDialog + "' and class '" + sClass + "' with text '" + sText + "'", e);
                return false;
            }
        }

        /// <summary>
        /// Takes one Toolhelp snapshot of processes and threads. For each process whose executable
        /// name equals iexplore.exe, ignoring case, it walks the snapshot's threads and hands each
        /// thread's top-level windows to SearchCallBack. Exceptions are logged, not rethrown, so a
        /// timer tick that fails just does nothing that time.
        /// </summary>
        public void SearchForIeProcess(EnumThreadWindowsProc SearchCallBack)
        {
            IntPtr hIeSnapshot = IntPtr.Zero;
            NativeWin32.PROCESSENTRY32 oProcess;

            try
            {
                // Processes and threads go in the same snapshot so SearchForIeWindows can reuse
                // the handle for Thread32First and Thread32Next.
                hIeSnapshot = NativeWin32.CreateToolhelp32Snapshot(NativeWin32.TH32CS_SNAPPROCESS | NativeWin32.TH32CS_SNAPTHREAD, 0);
                oProcess = new NativeWin32.PROCESSENTRY32();
                // The Toolhelp API requires dwSize to be set before Process32First, or the call
                // fails and the method returns with nothing searched.
                oProcess.dwSize = (uint)Marshal.SizeOf(typeof(NativeWin32.PROCESSENTRY32));
                if (!NativeWin32.Process32First(hIeSnapshot, ref oProcess))
                {
                    return;
                }

                do
                {
                    // The third argument true makes the comparison ignore case, so IEXPLORE.EXE
                    // also matches.
                    if (string.Compare(oProcess.szExeFile, "iexplore.exe", true) == 0)
                    {
                        SearchForIeWindows(hIeSnapshot, SearchCallBack);
                    }
                }
                while (NativeWin32.Process32Next(hIeSnapshot, ref oProcess));

            }
            catch (Exception e)
            {
                webBase.WriteExceptionError("Could not get handle to IE process or enumerate IE pop-up threads for Vista", e);
            }

            finally
            {
                // Runs on every path, including the early return when Process32First fails, so the
                // snapshot handle is released on each tick.
                NativeWin32.CloseHandle(hIeSnapshot);
                hIeSnapshot = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Walks the thread entries of the given snapshot and, for each thread, runs
        /// EnumThreadWindows with the caller's callback. A callback that returns true lets the walk
        /// reach every top-level window of that thread.
        /// </summary>
        private void SearchForIeWindows(IntPtr hSnapshot, EnumThreadWindowsProc SearchCallBack)
        {
            NativeWin32.THREADENTRY32 threadEntry;

            try
            {
                threadEntry = new NativeWin32.THREADENTRY32();
                // Thread32First also needs dwSize set to the marshalled struct size before the
                // first call.
                threadEntry.dwSize = (uint)Marshal.SizeOf(typeof(NativeWin32.THREADENTRY32));

                if (!NativeWin32.Thread32First(hSnapshot, ref threadEntry))
                {
                    return;
                }

                do
                {
                    // Wraps the managed callback in the NativeWin32 delegate type that
                    // EnumThreadWindows expects. The wrapper only needs to live for the
                    // synchronous enumeration call.
                    NativeWin32.EnumThreadProc CallBack = new NativeWin32.EnumThreadProc(SearchCallBack);
                    NativeWin32.EnumThreadWindows(threadEntry.th32ThreadId, CallBack, IntPtr.Zero);
                }
                while (NativeWin32.Thread32Next(hSnapshot, ref threadEntry));
            }

            catch
            {
                // Rethrows unchanged so the caller's handler logs the failure.
                throw;
            }
        }

        /// <summary>
        /// Another way to find IE, using System.Diagnostics instead of Toolhelp. GetProcessesByName
        /// takes the name without the .exe extension. Failures go to the capture file instead of
        /// WriteExceptionError.
        /// </summary>
        protected void SearchForIeProcessAlt(EnumThreadWindowsProc SearchCallBack)
        {
            Process[] oProcesses;

            try
            {
                // Returns an empty array when no IE process runs, so the loop simply does nothing.
                oProcesses = System.Diagnostics.Process.GetProcessesByName("IEXPLORE");
                foreach (Process oProcess in oProcesses)
                {
                    SearchForIeWindowsAlt(oProcess, SearchCallBack);
                }
            }

            catch (Exception e)
            {
                webBase.WriteCaptureFile("** Exception Error: Could not get handle to IE process or enumerate IE pop-up threads for XP!", 0);
                webBase.WriteCaptureFile("** " + e.Message, 0);
            }
        }

        /// <summary>
        /// Enumerates the top-level windows of each thread that belongs to the given process, using
        /// the managed thread list. Errors are rethrown to SearchForIeProcessAlt.
        /// </summary>
        protected void SearchForIeWindowsAlt(Process pProcess, EnumThreadWindowsProc SearchCallBack)
        {
            int iThreadId;

            try
            {
                foreach (ProcessThread oThread in pProcess.Threads)
                {
                    iThreadId = oThread.Id;
                    NativeWin32.EnumThreadProc CallBack = new NativeWin32.EnumThreadProc(SearchCallBack);
                    NativeWin32.EnumThreadWindows(iThreadId, CallBack, IntPtr.Zero);
                }
            }

            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Callback shape for the window enumerations. Returning true continues the enumeration and
        /// returning false stops it. Every callback in this file returns true, so each pass visits
        /// every window.
        /// </summary>
        public delegate Boolean EnumThreadWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Background helper that dismisses common IE pop-ups. Its timer starts in the constructor
        /// and scans IE threads every second. When a known title is found, it clicks the standard
        /// No, Cancel, OK, Yes or Close button. Stop and ReStart pause and resume the scanning.
        /// </summary>
        public class AutoIePopUp : AutoDialog
        {
            private System.Timers.Timer AutoTimer;
            /// <summary>
            /// Set when the Information Bar's Close button is clicked. Nothing resets it, so it
            /// stays true for the life of the object.
            /// </summary>
            private bool bCaughtInformationBarDialog = false;

            public AutoIePopUp(WebEcsBase setWebEcsBase, IeDriver setIeDriver)
            {
                webBase = setWebEcsBase;
                ieDriver = setIeDriver;

                InitializeTimer();
            }

            /// <summary>
            /// Copies webBase and ieDriver from an existing helper but not its hStart or
            /// StartFromIeBrowser setting. This helper's searches do not use hStart anyway.
            /// </summary>
            public AutoIePopUp(AutoDialog autoDialogIn)
            {
                webBase = autoDialogIn.webBase;
                ieDriver = autoDialogIn.ieDriver;

                InitializeTimer();
            }

            /// <summary>
            /// System.Timers.Timer raises Elapsed on a thread-pool thread and repeats by default,
            /// so the scan runs in parallel with the test thread until Stop is called.
            /// </summary>
            private void InitializeTimer()
            {
                AutoTimer = new System.Timers.Timer();
                AutoTimer.Elapsed += new ElapsedEventHandler(OnTimerAutomateIePopUp);
                AutoTimer.Interval = 1000;
                AutoTimer.Start();
            }

            /// <summary>
            /// Each tick scans all IE threads once. The callback sees every top-level window of
            /// those threads.
            /// </summary>
            private void OnTimerAutomateIePopUp(object oSender, ElapsedEventArgs argElapsedEvent)
            {
                SearchForIeProcess(SearchForIePopUpDialog);
            }

            /// <summary>
            /// Top-level window filter. Windows with an empty title are skipped, and a title equal
            /// to one of the nine handled dialog titles triggers a scan of that window's child
            /// controls.
            /// </summary>
            private Boolean SearchForIePopUpDialog(IntPtr hWnd, IntPtr lParam)
            {
                NativeWin32.STRINGBUFFER oBuffer;

                NativeWin32.GetWindowText(hWnd, out oBuffer, 256);
                string sTitle = oBuffer.szText;
                if (sTitle.Length == 0)
                {
                    return true;
                }

                // This list has to stay in step with the title checks in
                // EnumThreadChildWindowsProc. A title added here alone gets its children
                // enumerated but nothing clicked.
                if (sTitle.Equals(sAutoCompleteDialog) || sTitle.Equals(sDigitalCertDialog) || sTitle.Equals(sMsIeWarningDialog) || sTitle.Equals(sIeMessageDialog) || sTitle.Equals(sWindowsIeDialog) || sTitle.Equals(sMessageFromWebPageDialog) || sTitle.Equals(sSecurityAlertDialog) || sTitle.Equals(sSecurityInformation) || sTitle.Equals(sInformationBarDialog))
                {
                    NativeWin32.WndEnumProc CallBack = new NativeWin32.WndEnumProc(EnumThreadChildWindowsProc);
                    NativeWin32.EnumChildWindows(hWnd, CallBack, IntPtr.Zero);
                }
                // Keep going till complete
                return true;
            }

            /// <summary>
            /// Runs for every descendant of a matched dialog. It reads the parent's title and the
            /// control's own caption, then clicks the button that fits that pair. A control counts
            /// only if its immediate parent carries the dialog title, so controls nested deeper
            /// fail the title checks.
            /// </summary>
            protected bool EnumThreadChildWindowsProc(IntPtr hWnd, IntPtr lParam)
            {
                NativeWin32.STRINGBUFFER oTitle;
                NativeWin32.STRINGBUFFER oClass;
                NativeWin32.STRINGBUFFER oChild;

                // EnumChildWindows also visits grandchildren, so the title is read from the
                // control's own parent and not from the window enumeration started with.
                NativeWin32.GetWindowText(NativeWin32.GetParent(hWnd), out oTitle, 256);
                NativeWin32.GetClassName(hWnd, out oClass, 256);
                NativeWin32.GetWindowText(hWnd, out oChild, 256);

                string sTitle = oTitle.szText;
                string sChild = oChild.szText;

                // Password update
                if (sTitle.Equals(sAutoCompleteDialog) && sChild.Equals(sNoButton))
                {
                    // AutoComplete Passwords is answered with No. The caption includes the
                    // ampersand, as in sNoButton.
                    BringWindowToForeground(NativeWin32.GetParent(hWnd));
                    NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONDOWN, 0, 0);
                    NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONUP, 0, 0);
                }

                // Digital certificate
                if (sTitle.Equals(sDigitalCertDialog) && sChild.Equals(sCancelButton))
                {
                    // The certificate chooser is cancelled through "Cancel", which has no
                    // ampersand.
                    BringWindowToForeground(NativeWin32.GetParent(hWnd));
                    NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONDOWN, 0, 0);
                    NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONUP, 0, 0);
                }

                // Msg from webpage
                if (sTitle.Equals(sMsIeWarningDialog) || sTitle.Equals(sIeMessageDialog) || sTitle.Equals(sWindowsIeDialog) || sTitle.Equals(sMessageFromWebPageDialog))
                {
                    // Generic OK
                    if (sChild.Equals(sOkButton))
                    {
                        // Message-box style dialogs get OK, or Yes when that is offered. Both
                        // checks run, so a dialog with both buttons receives both clicks in
                        // enumeration order.
                        BringWindowToForeground(NativeWin32.GetParent(hWnd));
                        NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONDOWN, 0, 0);
                        NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONUP, 0, 0);
                    }

                    // Generic Yes
                    if (sChild.Equals(sYesButton))
                    {
                        BringWindowToForeground(NativeWin32.GetParent(hWnd));
                        NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONDOWN, 0, 0);
                        NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONUP, 0, 0);
                    }  
                }

                // Microsoft Security Alert
                if (sTitle.Equals(sSecurityAlertDialog) || sTitle.Equals(sSecurityInformation))
                {
                    // Generic OK
                    if (sChild.Equals(sOkButton))
                    {
                        // Security Alert and Security Information are accepted with OK or Yes in
                        // the same way as the message dialogs.
                        BringWindowToForeground(NativeWin32.GetParent(hWnd));
                        NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONDOWN, 0, 0);
                        NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONUP, 0, 0);
                    }

                    // Security Alert Yes
                    if (sChild.Equals(sYesButton))
                    {
                        BringWindowToForeground(NativeWin32.GetParent(hWnd));
                        NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONDOWN, 0, 0);
                        NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONUP, 0, 0);
                    }  
                }

                // Information Bar
                if (sTitle.Equals(sInformationBarDialog) && sChild.Equals(sAmpCloseButton))
                {
                    BringWindowToForeground(NativeWin32.GetParent(hWnd));
                    NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONDOWN, 0, 0);
                    NativeWin32.SendMessage(hWnd, NativeWin32.WM_LBUTTONUP, 0, 0);
                    // Lets the caller find out later, through CaughtInformationBarDialog, that an
                    // Information Bar notice appeared and was closed.
                    bCaughtInformationBarDialog = true;
                }

                // Keep going till complete
                return true;
            }

            public bool CaughtInformationBarDialog()
            {
                return bCaughtInformationBarDialog;
            }

            /// <summary>
            /// Stops further ticks. A tick that is already running finishes.
            /// </summary>
            public void Stop()
            {
                AutoTimer.Stop();
            }

            public void ReStart()
            {
                AutoTimer.Start();
            }
        }

        /// <summary>
        /// Timer-driven helper that watches IE message dialogs for text containing sSearchMessage,
        /// ignoring case, and clicks OK or Yes on a dialog once that text has been seen. Callers
        /// read CaughtMessageDialog and CaughtSearchMessage to find out what appeared.
        /// </summary>
        public class AutoSearchIeMessage : AutoDialog
        {
            private System.Timers.Timer AutoTimer;
            /// <summary>
            /// Set when any message-type dialog is seen, whether or not its text matched. It is
            /// never cleared.
            /// </summary>
            private bool bCaughtMessageDialog = false;
            /// <summary>
            /// The OK and Yes flags and hWndChildButton describe the dialog being scanned now.
            /// SearchForIePopUpDialog clears them before each dialog's children are walked.
            /// </summary>
            private bool bCaughtButtonOk = false;
            private bool bCaughtButtonYes = false;
            /// <summary>
            /// Once set it is never cleared, so after the first match any later message dialog of
            /// these titles also gets its OK or Yes button clicked.
            /// </summary>
            private bool bCaughtSearchMessage = false;
            IntPtr hWndChildButton = IntPtr.Zero;
            /// <summary>
            /// With an empty search string, IndexOf returns 0 for any caption, so the first child
            /// visited already counts as a match.
            /// </summary>
            private string sSearchMessage = "";

            public AutoSearchIeMessage(WebEcsBase setWebEcsBase, IeDriver setIeDriver, string sSearchMessageIn)
            {
                webBase = setWebEcsBase;
                ieDriver = setIeDriver;
                sSearchMessage = sSearchMessageIn;

                InitializeTimer();
            }

            public AutoSearchIeMessage(AutoDialog autoDialogIn, string sSearchMessageIn)
            {
                webBase = autoDialogIn.webBase;
                ieDriver = autoDialogIn.ieDriver;
                sSearchMessage = sSearchMessageIn;

                InitializeTimer();
            }

            private void InitializeTimer()
            {
                AutoTimer = new System.Timers.Timer();
                AutoTimer.Elapsed += new ElapsedEventHandler(OnTimerAutomateIePopUp);
                AutoTimer.Interval = 1000;
                AutoTimer.Start();
            }

            private void OnTimerAutomateIePopUp(object oSender, ElapsedEventArgs argElapsedEvent)
            {
                SearchForIeProcess(SearchForIePopUpDialog);
            }

            /// <summary>
            /// Same filter as in AutoIePopUp, but limited to the four message-dialog titles.
            /// </summary>
            private Boolean SearchForIePopUpDialog(IntPtr hWnd, IntPtr lParam)
            {
                NativeWin32.STRINGBUFFER oBuffer;

                NativeWin32.GetWindowText(hWnd, out oBuffer, 256);
                string sTitle = oBuffer.szText;
                if (sTitle.Length == 0)
                {
                    return true;
                }

                if (sTitle.Equals(sMsIeWarningDialog) || sTitle.Equals(sIeMessageDialog) || sTitle.Equals(sWindowsIeDialog) || sTitle.Equals(sMessageFromWebPageDialog))
                {
                    // Resetting the button state per dialog keeps one dialog from clicking a
                    // button handle remembered from another dialog.
                    bCaughtMessageDialog = true;
                    bCaughtButtonOk = false;
                    bCaughtButtonYes = false;
                    hWndChildButton = IntPtr.Zero;
                    NativeWin32.WndEnumProc CallBack = new NativeWin32.WndEnumProc(EnumThreadChildWindowsProc);
                    NativeWin32.EnumChildWindows(hWnd, CallBack, IntPtr.Zero);
                }
                // Keep going till complete
                return true;
            }

            /// <summary>
            /// Records the dialog's OK or Yes button handle and tests each control's caption for
            /// the search text. After the text is found, a click goes to the remembered button on
            /// every later child visit. Whether the click happens depends on the text control or
            /// the button coming first, since both must have been seen.
            /// </summary>
            protected bool EnumThreadChildWindowsProc(IntPtr hWnd, IntPtr lParam)
            {
                NativeWin32.STRINGBUFFER oTitle;
                NativeWin32.STRINGBUFFER oClass;
                NativeWin32.STRINGBUFFER oChild;

                NativeWin32.GetWindowText(NativeWin32.GetParent(hWnd), out oTitle, 256);
                NativeWin32.GetClassName(hWnd, out oClass, 256);
                NativeWin32.GetWindowText(hWnd, out oChild, 256);

                string sTitle = oTitle.szText;
                string sChild = oChild.szText;

                // IE message
                if (sTitle.Equals(sMsIeWarningDialog) || sTitle.Equals(sIeMessageDialog) || sTitle.Equals(sWindowsIeDialog) || sTitle.Equals(sMessageFromWebPageDialog))
                {
                    // Generic OK
                    if (sChild.Equals(sOkButton))
                    {
                        // The handle is kept because the click may happen on a later callback,
                        // after the message text has been visited.
                        bCaughtButtonOk = true;
                        hWndChildButton = hWnd;
                    }

                    // Generic Yes
                    if (sChild.Equals(sYesButton))
                    {
                        bCaughtButtonYes = true;
                        hWndChildButton = hWnd;
                    }

                    // Search for message
                    if (sChild.ToUpper().IndexOf(sSearchMessage.ToUpper()) >= 0)
                    {
                        // Example: search "saved" and caption "Changes were SAVED." Both are
                        // upper-cased, IndexOf finds "SAVED" at 13, so this is set.
                        bCaughtSearchMessage = true;
                    }

                    // Close the dialog if we caught it
                    if (bCaughtSearchMessage)
                    {
                        // If no OK or Yes button has been seen yet, nothing is clicked on this
                        // visit. It may still be clicked on a later child visit of the same
                        // dialog.
                        if (bCaughtButtonOk || bCaughtButtonYes)
                        {
                            BringWindowToForeground(NativeWin32.GetParent(hWndChildButton));
                            NativeWin32.SendMessage(hWndChildButton, NativeWin32.WM_LBUTTONDOWN, 0, 0);
                            NativeWin32.SendMessage(hWndChildButton, NativeWin32.WM_LBUTTONUP, 0, 0);
                        }
                    }
                }
                // Keep going till complete
                return true;
            }

            public bool CaughtMessageDialog()
            {
                return bCaughtMessageDialog;
            }

            public bool CaughtSearchMessage()
            {
                return bCaughtSearchMessage;
            }

            public void Stop()
            {
                AutoTimer.Stop();
            }

            public void ReStart()
            {
                AutoTimer.Start();
            }
        }

        /// <summary>
        /// Timer-driven helper that looks for an IE window whose title starts with sDialogTitle.
        /// When that window has an Internet Explorer_Server child, it records the catch and asks
        /// ieDriver to click inside that child, giving the web dialog focus.
        /// </summary>
        public class AutoIeModalDialog : AutoDialog
        {
            private System.Timers.Timer AutoTimer;
            private bool bCaughtDialog = false;
            /// <summary>
            /// Holds the last window whose title matched the prefix. It is overwritten on each
            /// match.
            /// </summary>
            IntPtr hDialogWindow = IntPtr.Zero;
            private string sDialogTitle = "";

            public AutoIeModalDialog(WebEcsBase setWebEcsBase, IeDriver setIeDriver, string sDialogTitleIn)
            {
                webBase = setWebEcsBase;
                ieDriver = setIeDriver;
                sDialogTitle = sDialogTitleIn;

                InitializeTimer();
            }

            public AutoIeModalDialog(AutoDialog autoDialogIn, string sDialogTitleIn)
            {
                webBase = autoDialogIn.webBase;
                ieDriver = autoDialogIn.ieDriver;
                sDialogTitle = sDialogTitleIn;

                InitializeTimer();
            }

            private void InitializeTimer()
            {
                AutoTimer = new System.Timers.Timer();
                AutoTimer.Elapsed += new ElapsedEventHandler(OnTimerAutomateIeDialog);
                AutoTimer.Interval = 1000;
                AutoTimer.Start();
            }

            private void OnTimerAutomateIeDialog(object oSender, ElapsedEventArgs argElapsedEvent)
            {
                // SearchForDialog here binds to this class's (IntPtr, IntPtr) overload, which fits
                // the delegate, and not to the base SearchForDialog(string).
                SearchForIeProcess(SearchForDialog);
            }

            /// <summary>
            /// Prefix filter on top-level windows. A match stores the handle and scans its
            /// descendants for the HTML host control.
            /// </summary>
            private Boolean SearchForDialog(IntPtr hWnd, IntPtr lParam)
            {
                NativeWin32.STRINGBUFFER oBuffer;

                NativeWin32.GetWindowText(hWnd, out oBuffer, 256);
                string sTitle = oBuffer.szText;
                if (sTitle.Length == 0)
                {
                    return true;
                }

                // StartsWith is case-sensitive. An empty sDialogTitle matches every titled window.
                if (sTitle.StartsWith(sDialogTitle))
                {
                    hDialogWindow = hWnd;
                    NativeWin32.WndEnumProc CallBack = new NativeWin32.WndEnumProc(EnumThreadSearchForDialogProc);
                    NativeWin32.EnumChildWindows(hWnd, CallBack, IntPtr.Zero);
                }
                // Keep going till complete
                return true;
            }

            /// <summary>
            /// Checks each descendant: the parent title must still start with the prefix, and the
            /// class must be the HTML renderer window, before ieDriver is asked to click.
            /// </summary>
            protected bool EnumThreadSearchForDialogProc(IntPtr hWnd, IntPtr lParam)
            {
                NativeWin32.STRINGBUFFER oTitle;
                NativeWin32.STRINGBUFFER oClass;
                NativeWin32.STRINGBUFFER oChild;

                NativeWin32.GetWindowText(NativeWin32.GetParent(hWnd), out oTitle, 256);
                NativeWin32.GetClassName(hWnd, out oClass, 256);
                NativeWin32.GetWindowText(hWnd, out oChild, 256);

                string sTitle = oTitle.szText;
                string sClass = oClass.szText;

                // Compared by class, not caption, because the renderer window has no useful title.
                // Nested renderers fail here since their parent title differs.
                if (sTitle.StartsWith(sDialogTitle) && sClass.Equals(CLASS_ATOM_IE_SERVER))
                {
                    // Set before the click, so CaughtDialog reports true even if
                    // ClickActiveElementFromHwnd then throws.
                    bCaughtDialog = true;

                    // Send a click to the HwndWrapper to give the IE dialog focus
                    ieDriver.ClickActiveElementFromHwnd(hWnd);
                }
                // Keep going till complete
                return true;
            }

            public bool CaughtDialog()
            {
                return bCaughtDialog;
            }

            public void Stop()
            {
                AutoTimer.Stop();
            }

            public void ReStart()
            {
                AutoTimer.Start();
            }
        }

        /// <summary>
        /// Timer-driven helper for the browser's file-upload chooser. Each tick writes sFilePath
        /// into the dialog's file-name box and presses Open. WaitForFileUpload blocks until the
        /// chooser has closed after both steps, or until time runs out.
        /// </summary>
        public class AutoFileUpload : AutoDialog
        {
            private System.Timers.Timer AutoTimer;
            private bool bFilePathSet = false;
            private bool bOpenButtonClicked = false;
            private string sFilePath = "";

            public AutoFileUpload(WebEcsBase setWebEcsBase, IeDriver setIeDriver, string sUploadPath)
            {
                webBase = setWebEcsBase;
                ieDriver = setIeDriver;
                sFilePath = sUploadPath;
                InitializeTimer();
            }

            public AutoFileUpload(AutoDialog autoDialogIn, string sUploadPath)
            {
                webBase = autoDialogIn.webBase;
                ieDriver = autoDialogIn.ieDriver;
                sFilePath = sUploadPath;
                InitializeTimer();
            }

            private void InitializeTimer()
            {
                AutoTimer = new System.Timers.Timer();
                AutoTimer.Elapsed += new ElapsedEventHandler(OnTimerAutomateFileUpload);
                AutoTimer.Interval = 1000;
                AutoTimer.Start();
            }

            /// <summary>
            /// Tries both chooser titles because the dialog's title differs between IE versions.
            /// The || stops at the first title that works.
            /// </summary>
            private void OnTimerAutomateFileUpload(object oSender, ElapsedEventArgs argElapsedEvent)
            {
                // The short pauses give a dialog that has just appeared time to create its
                // controls before they are looked up.
                System.Threading.Thread.Sleep(100);
                if (AutomateDialogText(sChooseFileDialog, CLASS_ATOM_COMBO_BOX_EX32, sFilePath) || AutomateDialogText(sChooseFileToUploadDialog, CLASS_ATOM_COMBO_BOX_EX32, sFilePath))
                {
                    bFilePathSet = true;
                }

                System.Threading.Thread.Sleep(100);
                // bFilePathSet and bOpenButtonClicked stay true once set. Nothing clears them, so
                // a later tick that finds no dialog does not undo them.
                if (AutomateDialogButton(sChooseFileDialog, sOpenButton) || AutomateDialogButton(sChooseFileToUploadDialog, sOpenButton))
                {
                    bOpenButtonClicked = true;
                }
            }

            /// <summary>
            /// Polls once a second. It returns true when the path has been entered, Open clicked
            /// and neither chooser title is still found. It returns false on timeout. Either way
            /// the timer is stopped before it returns.
            /// </summary>
            public bool WaitForFileUpload(int iMaxWait)
            {
                bool bFileUploaded = false;
                bool bWaitFlag = true;
                int iTimeCounter = 0;

                while (bWaitFlag)
                {
                    if (bFilePathSet && bOpenButtonClicked)
                    {
                        // The dialog being gone counts as finished. The check is made only after
                        // both steps, so a chooser that has not opened yet is not counted as
                        // success.
                        if (!SearchForDialog(sChooseFileDialog) && !SearchForDialog(sChooseFileToUploadDialog))
                        {
                            bFileUploaded = true;
                            bWaitFlag = false;
                        }
                    }
                    System.Threading.Thread.Sleep(1000);
                    iTimeCounter++;
                    // iMaxWait -1 waits with no limit. With iMaxWait 10 the loop ends after the
                    // eleventh one-second sleep, when the counter reaches 11, so about 11 seconds.
                    if (iMaxWait != -1 && iTimeCounter > iMaxWait)
                    {
                        bWaitFlag = false;
                    }
                }
                // The timer stops on both the success and the timeout paths, so no further ticks
                // reach a chooser opened later.
                AutoTimer.Stop();
                return bFileUploaded;
            }
        }

        /// <summary>
        /// Handles IE's download sequence synchronously. The constructor does not return until the
        /// file is detected or the wait times out, and in between it repeatedly clicks Save on the
        /// download and Save As dialogs and Close on the completion dialog. No IeDriver is needed.
        /// </summary>
        public class AutoFileDownload : AutoDialog
        {
            private bool bUseFileMatch = false;
            private bool bFileDownloaded = false;
            private int iTimeCounter = 0;

            /// <summary>
            /// Each Seen, Attempt and Stuck group tracks one of the three dialogs. An attempt count
            /// above 5 writes a request for manual help to the activity file.
            /// </summary>
            private int iFileDownloadDialogAttempt = 0;
            private bool bFileDownloadDialogSeen = false;
            private bool bFileDownloadDialogStuck = false;

            private int iFileSaveAsDialogAttempt = 0;
            private bool bFileSaveAsDialogSeen = false;
            private bool bFileSaveAsDialogStuck = false;

            private int iDownloadCompleteAttempt = 0;
            private bool bDownloadCompleteDialogSeen = false;
            private bool bDownloadCompleteDialogStuck = false;

            private string sDirectory = "";
            private string sFileName = "";
            private string sFileMatch = "";
            private bool bWaitFlag = true;
            /// <summary>
            /// Idle limit in seconds. The loop counts half-second passes and times out at
            /// iInitialWait * 2 of them.
            /// </summary>
            private int iInitialWait = 30;

            /// <summary>
            /// Without a match string, the check asks webBase only about sFileName in sDirectory.
            /// </summary>
            public AutoFileDownload(WebEcsBase setWebEcsBase, string sDirectoryIn, string sFileNameIn)
            {
                webBase = setWebEcsBase;
                sDirectory = sDirectoryIn;
                sFileName = sFileNameIn;

                // Blocking call. Callers get the object back only after the download loop has
                // finished, and then read FileDownloaded.
                AutomateFileDownload();
            }

            public AutoFileDownload(WebEcsBase setWebEcsBase, string sDirectoryIn, string sFileNameIn, string sFileMatchIn)
            {
                webBase = setWebEcsBase;
                sDirectory = sDirectoryIn;
                sFileName = sFileNameIn;
                sFileMatch = sFileMatchIn;
                bUseFileMatch = true;

                AutomateFileDownload();
            }

            public AutoFileDownload(WebEcsBase setWebEcsBase, string sDirectoryIn, string sFileNameIn, string sFileMatchIn, int iInitialWaitIn)
            {
                webBase = setWebEcsBase;
                sDirectory = sDirectoryIn;
                sFileName = sFileNameIn;
                sFileMatch = sFileMatchIn;
                bUseFileMatch = true;
                iInitialWait = iInitialWaitIn;

                AutomateFileDownload();
            }

            /// <summary>
            /// Each pass handles whichever dialogs are present, then checks the disk. Seeing any
            /// dialog resets iTimeCounter, so the timeout only counts passes in which no dialog was
            /// found and the file had not appeared.
            /// </summary>
            private void AutomateFileDownload()
            {
                while (bWaitFlag)
                {
                    // Either of the two titles counts. Both Automate calls below run, and the one
                    // whose title is absent returns false.
                    if (SearchForDialog(sFileDownloadDialog) || SearchForDialog(sFileSecurityDialog))
                    {
                        bFileDownloadDialogSeen = true;
                        iTimeCounter = 0;
                        System.Threading.Thread.Sleep(100);
                        // Save ids differ between XP and Vista. The overload picks one through
                        // OsIsWindowsVista and falls back to WM_COMMAND if the click leaves the
                        // dialog open.
                        AutomateDialogButton(sFileDownloadDialog, sSaveButton, CONTROL_ID_XP_SAVE_BUTTON, CONTROL_ID_VISTA_SAVE_BUTTON);
                        AutomateDialogButton(sFileSecurityDialog, sSaveButton, CONTROL_ID_XP_SAVE_BUTTON, CONTROL_ID_VISTA_SAVE_BUTTON);

                        iFileDownloadDialogAttempt++;
                        // From the sixth attempt on, each pass adds another request for manual
                        // help. The loop keeps trying after that.
                        if (iFileDownloadDialogAttempt > 5)
                        {
                            bFileDownloadDialogStuck = true;
                            webBase.WriteActivityFile("Please click the Save button for the " + sFileDownloadDialog + " dialog");
                        }
                    }

                    if (SearchForDialog(sFileSaveAsDialog))
                    {
                        bFileSaveAsDialogSeen = true;
                        iTimeCounter = 0;
                        System.Threading.Thread.Sleep(100);
                        // Save As uses id 1, the standard IDOK, so the WM_COMMAND fallback acts
                        // like pressing the default button.
                        AutomateDialogButton(sFileSaveAsDialog, sSaveButton, CONTROL_ID_SAVE_AS_BUTTON);

                        iFileSaveAsDialogAttempt++;
                        if (iFileSaveAsDialogAttempt > 5)
                        {
                            bFileSaveAsDialogStuck = true;
                            webBase.WriteActivityFile("Please click the Save button for the " + sFileSaveAsDialog + " dialog");
                        }
                    }

                    if (SearchForDialog(sDownloadCompleteDialog))
                    {
                        bDownloadCompleteDialogSeen = true;
                        iTimeCounter = 0;
                        System.Threading.Thread.Sleep(100);
                        // Caption "Close" without an ampersand, with id 2 as the fallback command.
                        AutomateDialogButton(sDownloadCompleteDialog, sCloseButton, CONTROL_ID_CLOSE_BUTTON);

                        iDownloadCompleteAttempt++;
                        if (iDownloadCompleteAttempt > 5)
                        {
                            bDownloadCompleteDialogStuck = true;
                            webBase.WriteActivityFile("Please click the Close button for the Download Complete dialog");
                        }
                    }

                    if (bUseFileMatch)
                    {
                        // webBase decides what counts as downloaded. This loop only repeats the
                        // check once per pass.
                        bFileDownloaded = webBase.CheckIfFileDownloaded(sDirectory, sFileName, sFileMatch);
                    }
                    else
                    {
                        bFileDownloaded = webBase.CheckIfFileDownloaded(sDirectory, sFileName);
                    }

                    if (bFileDownloaded)
                    {
                        // Gives IE a moment to show the completion dialog before the cleanup loop
                        // looks for it.
                        System.Threading.Thread.Sleep(500);

                        int i = 0;
                        // At most 50 tries, roughly 100 ms each plus the half second inside every
                        // Automate call. The loop ends early as soon as the dialog is gone.
                        while (SearchForDialog(sDownloadCompleteDialog) && i < 50)
                        {
                            AutomateDialogButton(sDownloadCompleteDialog, sCloseButton, CONTROL_ID_CLOSE_BUTTON);

                            // From the seventh try onward, each try also asks for a manual click.
                            if (i > 5)
                            {
                                webBase.WriteActivityFile("Please click the Close button for the Download Complete dialog");
                            }
                            i++;
                            System.Threading.Thread.Sleep(100);
                        }
                        webBase.WriteCaptureFile("File '" + sFileName + "' downloaded to '" + sDirectory + "'", 0);
                        bWaitFlag = false;
                    }
                    if (bWaitFlag)
                    {
                        iTimeCounter++;
                        // Example: iInitialWait 30 times out after 60 idle passes of at least 500
                        // ms, about 30 seconds. With 0 it times out on the first idle pass, since
                        // 1 >= 0.
                        if (iTimeCounter >= (iInitialWait * 2))
                        {
                            webBase.WriteCaptureFile("Time out waiting for file '" + sFileName + "' to download", 0);
                            bWaitFlag = false;
                        }
                        // This sleep runs only while waiting continues. The success and timeout
                        // paths leave without it.
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }

            /// <summary>
            /// Valid only after the constructor has returned. Reports the last file check, so a
            /// timeout leaves it false.
            /// </summary>
            public bool FileDownloaded()
            {
                return bFileDownloaded;
            }
        }    
    }
}
