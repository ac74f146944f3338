/*
 * Serves as the shared base for an agent that drives Internet Explorer through an IeDriver. It
 * checks the Windows and IE versions, adjusts browser, file-type and network settings in the
 * registry, builds lists of download dates and checks for downloaded files. Progress and failures
 * go to files in one fixed folder: a timestamped capture log held open for the object's lifetime,
 * plus status, error, activity and done files. iOsVersion is set by InitializeOsSpecifics and read
 * by OsIsWindowsXp, OsIsWindowsVista and AddDownloadFileTypesToRegistry, so that call must come
 * first. CheckForUserAbort polls for an abort marker on a timer thread and ends the process when
 * it appears, which is why capture writes are serialised.
 */
using System;
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Security.Cryptography;
using System.Xml;
using Microsoft.Win32;
using System.Timers;
using System.Windows.Forms;

namespace WebEcs
{
    public class WebEcsBase
    {
        //
        // Supporting Windows Platform Identifier
        //
        private const int WINDOWS_XP = 5;
        private const int WINDOWS_VISTA = 6;

        //
        // NORRIMEX file constants
        //
        public const string WEB_ECS_STARTUP_SCRIPT = @"c:\norrimex\ecs\EcsInfo.ccs";
        /// <summary>
        /// WriteDoneFile writes the text "Done" here, including when the abort timer ends the
        /// process.
        /// </summary>
        public const string WEB_ECS_DONE_FILE = @"c:\norrimex\ecs\webecsdone.ccs";
        /// <summary>
        /// Only its existence matters; CheckForUserAbort never reads its contents.
        /// </summary>
        public const string WEB_ECS_ABORT_FILE = @"c:\norrimex\ecs\WebEcsAbort.ccs";

        //
        // Main ECS Startup XML tags
        //
        public const string WEB_ECS_INFO_XML_TAG = "WebEcsInfo";
        public const string LOGIN_NAME_XML_TAG = "Login";
        public const string PASSWORD_XML_TAG = "Password";
        public const string NEW_PASSWORD_XML_TAG = "NewPassword";
        public const string TRANSMIT_MODE_XML_TAG = "TransmitMode";
        public const string RUN_MODE_XML_TAG = "RunMode";
        public const string INTERFACE_MODE_XML_TAG = "InterfaceMode";
        public const string BATCH_TYPE_XML_TAG = "BatchType";
        public const string FILE_DOWNLOAD_TYPE_TAG = "FileTypes";
        public const string ALLOW_DELETE_XML_TAG = "EcsAllowDelete";
        public const string DOWNLOAD_FROM_XML_TAG = "DownloadFrom";
        public const string DOWNLOAD_THRU_XML_TAG = "DownloadThru";
        public const string WIZARD_INSTALL_XML_TAG = "WizardInstall";
        public const string ADMIN_USER_XML_TAG = "AdminUser";

        //
        // Capture file members and constants
        //
        public const string WEB_ECS_CAPTURE_LOG = @"c:\norrimex\ecs\WebEcsCapture.ccs";
        /// <summary>
        /// Created as a field initializer, so constructing a WebEcsBase creates or truncates the
        /// capture log at once and keeps it open. Each WriteCaptureFile call appends one element to
        /// it, and a call with mode 2 closes it.
        /// </summary>
        public XmlTextWriter XmlCaptureWriter = new XmlTextWriter(WEB_ECS_CAPTURE_LOG, null);
        public const string CAPTURE_LOG_MESSAGE = "LogMessage";
        public const string WEBSITE_LOG_MESSAGE = "WebMessage";

        //
        // Status file 
        //
        public const string WEB_ECS_STATUS_FILE = @"c:\norrimex\ecs\WebEcsStatus.ccs";
        public const string WEB_ECS_STATUS_ENTRY = "StatusEntry";
        public const string WEB_ECS_PASSWORD_CHANGE = "PasswordChange";
        public const string WEB_ECS_TRACKING_NUMBER = "TrackingNumber";

        //
        // Error file
        //
        public const string WEB_ECS_ERROR_FILE = @"c:\norrimex\ecs\WebEcsError.ccs";
        public const string WEB_ECS_ERROR_ENTRY = "ErrorEntry";
        public const string WEB_ECS_ERROR_TYPE = "ErrorType";
        public const string WEB_ECS_ERROR_MESSAGE = "ErrorMessage";
        /// <summary>
        /// These codes are written as the decimal text of the ErrorType element, so a user abort is
        /// recorded as "10".
        /// </summary>
        public const int UNDEFINED_ERROR = 0;
        public const int OS_VERSION_ERROR = 1;
        public const int IE_VERSION_ERROR = 2;
        public const int URL_ACCESS_ERROR = 3;
        public const int PAGE_LOAD_ERROR = 4;
        public const int USER_LOGIN_ERROR = 5;
        public const int WEBSITE_ERROR = 6;
        public const int TRANSFER_ERROR = 7;
        public const int INSTALL_ERROR = 8;
        public const int EXCEPTION_ERROR = 9;
        public const int USER_ABORT_ERROR = 10;

        //
        // Specific site info
        //
        public int iOsVersion;
        /// <summary>
        /// Holds only the major version, taken from the first character of the registry Version
        /// string.
        /// </summary>
        public int iIeVersion;

        //
        // Checking for the users desire the abort
        //
        public class CheckForUserAbort
        {
            private IeDriver ieDriver;
            private WebEcsBase webBase;

            /// <summary>
            /// Starts a System.Timers.Timer that fires every 1000 ms and repeats. The handler runs
            /// on a thread-pool thread at the same time as the main work, and it shares the
            /// WebEcsBase writers and the IeDriver with that work.
            /// </summary>
            public CheckForUserAbort(WebEcsBase webBaseIn, IeDriver ieDriverIn)
            {
                ieDriver = ieDriverIn;

                webBase = webBaseIn;

                System.Timers.Timer timer = new System.Timers.Timer();
                timer.Elapsed += new ElapsedEventHandler(OnTimerCheckForUserAbort);
                timer.Interval = 1000;
                timer.Start();
            }

            /// <summary>
            /// Checks only whether the abort file exists. Once it is seen, the order is fixed: the
            /// capture log is written and closed with mode 2, the error and done files are written,
            /// IE is quit, and the process is ended through NativeWin32.ExitProcess with code 0. An
            /// exception is logged, and the timer keeps firing.
            /// </summary>
            private void OnTimerCheckForUserAbort(object oSender, ElapsedEventArgs argElapsedEvent)
            {
                try
                {
                    if (File.Exists(WEB_ECS_ABORT_FILE))
                    {
                        webBase.WriteCaptureFile("Aborting Web ECS Agent!", 2);
                        // sLastActivityMessage is whatever WriteActivityFile last stored, so the
                        // error text names the step in progress. If no activity was written yet it
                        // is null, and the concatenation leaves that part empty.
                        webBase.WriteErrorFile("Web ECS aborted while " + webBase.sLastActivityMessage + "!", USER_ABORT_ERROR);
                        webBase.WriteDoneFile();
                        ieDriver.Quit();
                        NativeWin32.ExitProcess(0);
                    }
                }
                catch (Exception exception)
                {
                    webBase.WriteExceptionError("CheckForUserAbort() failed", exception);
                }
            }
        }

        //
        // Activity file
        //
        public const string WEB_ECS_ACTIVITY_FILE = @"c:\norrimex\ecs\WebEcsActivity.ccs";
        public const string WEB_ECS_ACTIVITY_MESSAGE = "ActMessage";
        /// <summary>
        /// WriteActivityFile updates this on each call that does not throw, even when the activity
        /// file already exists, and the abort timer reads it from another thread.
        /// </summary>
        public string sLastActivityMessage;

        /// <summary>
        /// Mode 1 switches the writer to indented output before writing, and mode 3 writes the
        /// message without a time prefix. Mode 2 writes and then closes the log. Any other value, 0
        /// in most calls here, writes with a prefix and flushes so the entry reaches disk at once.
        /// Example: mode 0 with "Done" at 3:04:05 PM writes a LogMessage element holding "[3:04:05
        /// PM] Done", in the current culture's long time format.
        /// </summary>
        public void WriteCaptureFile(string sLogMessage, int iMode)
        {
            //
            // The abort and dialog timers write here from their own threads, one writer at a time
            //
            lock (XmlCaptureWriter)
            {
                if (iMode == 1)
                {
                    XmlCaptureWriter.Formatting = Formatting.Indented;
                }

                if (iMode == 3)
                {
                    XmlCaptureWriter.WriteElementString(CAPTURE_LOG_MESSAGE, sLogMessage);
                }
                else
                {
                
                    String sMessage = "[" + DateTime.Now.ToLongTimeString() + "] ";
                    XmlCaptureWriter.WriteElementString(CAPTURE_LOG_MESSAGE, sMessage + sLogMessage);
                }

                if (iMode == 2)
                {
                    // Closing ends the log for this object, so mode 2 is used only on the final
                    // message, as the abort handler does.
                    XmlCaptureWriter.Close();
                }
                else
                {
                    XmlCaptureWriter.Flush();
                }
            }
        }

        /// <summary>
        /// Sends one text both to the capture log, without a timestamp, and to the error file as
        /// type 9. For example, "X failed" with exception message "Access denied." becomes
        /// "Exception Error: X failed! Access denied.".
        /// </summary>
        public void WriteExceptionError(string sLogMessage, Exception exception)
        {
            WriteCaptureFile("Exception Error: " + sLogMessage + "! " + exception.Message, 3);
            WriteErrorFile("Exception Error: " + sLogMessage + "! " + exception.Message, EXCEPTION_ERROR);
        }

        /// <summary>
        /// Appends by rewriting the whole file: it reads the existing text into memory, reopens the
        /// file with a new writer (which truncates it), copies the old text back raw and adds a new
        /// StatusEntry element after it. The file therefore holds sibling StatusEntry elements with
        /// no enclosing root, and each call costs a full read and write. No lock is taken here,
        /// unlike the capture log.
        /// </summary>
        public void WriteStatusFile(string sEntryType, string sEntry)
        {
            // The first entry creates the file, since there is no earlier text to copy back.
            if (!File.Exists(WEB_ECS_STATUS_FILE))
            {
                XmlTextWriter writer = new XmlTextWriter(WEB_ECS_STATUS_FILE, null);
                writer.Formatting = Formatting.Indented;
                writer.WriteStartElement(WEB_ECS_STATUS_ENTRY);
                writer.WriteElementString(sEntryType, sEntry);
                writer.WriteEndElement();
                writer.Close();
            }
            else
            {
                // The text must be read and the reader closed before the writer opens the same
                // path, because creating the writer truncates the file.
                StreamReader reader = new StreamReader(WEB_ECS_STATUS_FILE);
                String sFileString = reader.ReadToEnd();
                reader.Close();

                XmlTextWriter writer = new XmlTextWriter(WEB_ECS_STATUS_FILE, null);
                writer.Formatting = Formatting.Indented;
                writer.WriteRaw(sFileString);
                writer.WriteStartElement(WEB_ECS_STATUS_ENTRY);
                writer.WriteElementString(sEntryType, sEntry);
                writer.WriteEndElement();
                writer.Close();
            }
        }

        /// <summary>
        /// Uses the same read, truncate and rewrite pattern as WriteStatusFile. Each ErrorEntry
        /// holds an ErrorType element with the decimal code, such as "1" for OS_VERSION_ERROR, and
        /// an ErrorMessage element.
        /// </summary>
        public void WriteErrorFile(string sMessage, int iType)
        {
            // Concatenating with an empty string turns the integer code into its decimal text.
            string sTypeString = "" + iType;

            if (!File.Exists(WEB_ECS_ERROR_FILE))
            {
                XmlTextWriter writer = new XmlTextWriter(WEB_ECS_ERROR_FILE, null);
                writer.Formatting = Formatting.Indented;
                writer.WriteStartElement(WEB_ECS_ERROR_ENTRY);
                writer.WriteElementString(WEB_ECS_ERROR_TYPE, sTypeString);
                writer.WriteElementString(WEB_ECS_ERROR_MESSAGE, sMessage);
                writer.WriteEndElement();
                writer.Close();
            }
            else
            {
                StreamReader reader = new StreamReader(WEB_ECS_ERROR_FILE);
                String sFileString = reader.ReadToEnd();
                reader.Close();

                XmlTextWriter writer = new XmlTextWriter(WEB_ECS_ERROR_FILE, null);
                writer.Formatting = Formatting.Indented;
                writer.WriteRaw(sFileString);
                writer.WriteStartElement(WEB_ECS_ERROR_ENTRY);
                writer.WriteElementString(WEB_ECS_ERROR_TYPE, sTypeString);
                writer.WriteElementString(WEB_ECS_ERROR_MESSAGE, sMessage);
                writer.WriteEndElement();
                writer.Close();
            }
        }

        /// <summary>
        /// Writes the message to the activity file only when the file is absent, so an existing
        /// file keeps its earlier content; either way the message goes into sLastActivityMessage
        /// for the abort handler. On any exception the field is left unchanged and the call waits
        /// one second, so callers never see a failure.
        /// </summary>
        public void WriteActivityFile(string sMessage)
        {
            try
            {
                if (!File.Exists(WEB_ECS_ACTIVITY_FILE))
                {
                    XmlTextWriter writer = new XmlTextWriter(WEB_ECS_ACTIVITY_FILE, null);
                    writer.Formatting = Formatting.Indented;
                    writer.WriteElementString(WEB_ECS_ACTIVITY_MESSAGE, sMessage);
                    writer.Close();
                }

                sLastActivityMessage = sMessage;
            }
            catch
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Creates or overwrites the done file with the four characters "Done".
        /// </summary>
        public void WriteDoneFile()
        {
            StreamWriter writer = new StreamWriter(WEB_ECS_DONE_FILE);
            writer.Write("Done");
            writer.Close();
        }

        /// <summary>
        /// True only after InitializeOsSpecifics has recognised Windows NT 5.x with a nonzero minor
        /// version.
        /// </summary>
        public bool OsIsWindowsXp()
        {
            if (iOsVersion == WINDOWS_XP)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only after InitializeOsSpecifics has recognised a Windows NT major version of 6,
        /// with any minor version.
        /// </summary>
        public bool OsIsWindowsVista()
        {
            if (iOsVersion == WINDOWS_VISTA)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sorts Environment.OSVersion: 9x systems by minor version and NT systems by major
        /// version, rejecting NT 5.0 and accepting 5.1 or higher. Only an accepted system sets
        /// iOsVersion and returns true. Each rejected older system that is named here writes
        /// OS_VERSION_ERROR to the error file. Unrecognised versions, including NT majors above 6,
        /// return false with only a capture-log line. Example: version 5.1 stores 5 and returns
        /// true, and 5.0 returns false.
        /// </summary>
        public bool InitializeOsSpecifics()
        {
            try
            {
                OperatingSystem osInfo = Environment.OSVersion;

                WriteCaptureFile("Checking Operating System specifics (XP SP2 or Vista is required)", 0);

                switch (osInfo.Platform)
                {
                    // The major version is not checked on this platform; minor versions 0, 10 and
                    // 90 select the system named in the log.
                    case PlatformID.Win32Windows:
                        {
                            // This is a Windows 9x-based operating system.
                            switch (osInfo.Version.Minor)
                            {
                                case 0:
                                    {
                                        WriteCaptureFile("Using Windows 95, this application cannot run with this Operating System", 0);
                                        WriteErrorFile("This application does run with Windows 95. XP sp2 or later is needed", OS_VERSION_ERROR);
                                        return false;
                                    }
                                case 10:
                                    {
                                        WriteCaptureFile("Using Windows 98, this application cannot run with this Operating System", 0);
                                        WriteErrorFile("This application does run with Windows 98. XP sp2 or later is needed", OS_VERSION_ERROR);                                        
                                        return false;
                                    }
                                case 90:
                                    {
                                        WriteCaptureFile("Using Windows ME, this application cannot run with this Operating System", 0);
                                        WriteErrorFile("This application does run with Windows ME. XP sp2 or later is needed", OS_VERSION_ERROR);                                        
                                        return false;
                                    }
                                default:
                                    {
                                        WriteCaptureFile("Could Not determine Operating System!", 0);
                                        return false;
                                    }
                            }
                        }
                    case PlatformID.Win32NT:
                        {
                            switch (osInfo.Version.Major)
                            {
                                case 3:
                                    {
                                        WriteCaptureFile("Using Windows NT 3.51, this application cannot run with this Operating System", 0);
                                        WriteErrorFile("This application does run with Windows NT 3.51. XP sp2 or later is needed", OS_VERSION_ERROR);                                        
                                        return false;
                                    }
                                case 4:
                                    {
                                        WriteCaptureFile("Using Windows NT 4.0, this application cannot run with this Operating System", 0);
                                        WriteErrorFile("This application does run with Windows NT 4.0. XP sp2 or later is needed", OS_VERSION_ERROR);                                        
                                        return false;
                                    }
                                // Minor version 0 is rejected, and any other minor version under
                                // major 5 is treated as XP.
                                case 5:
                                    {
                                        if (osInfo.Version.Minor == 0)
                                        {
                                            WriteCaptureFile("Using Windows 2000, this application cannot run with this Operating System", 0);
                                            WriteErrorFile("This application does run with Windows 2000. XP sp2 or later is needed", OS_VERSION_ERROR);
                                            return false;
                                        }
                                        else
                                        {
                                            WriteCaptureFile("Using Windows XP", 0);
                                            iOsVersion = WINDOWS_XP;
                                            return true;
                                        }
                                    }
                                // Every 6.x version takes this branch.
                                case 6:
                                    {
                                        WriteCaptureFile("Using Windows Vista", 0);
                                        iOsVersion = WINDOWS_VISTA;
                                        return true;
                                    }
                                default:
                                    {
                                        WriteCaptureFile("Could Not determine Operating System!", 0);
                                        return false;
                                    }
                            }

                        }
                    default:
                        WriteCaptureFile("Could Not determine Operating System!", 0);
                        return false;
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot set operating system specifics", exception);
                return false;
            }
        }

        /// <summary>
        /// Reads Version from the Internet Explorer key under HKEY_LOCAL_MACHINE and keeps only its
        /// first character as iIeVersion. A value starting with "6" gives 6 and passes, and one
        /// starting with "5" gives 5 and fails with IE_VERSION_ERROR. If the key or value is
        /// missing, the following calls throw, and the catch turns that into a logged exception
        /// error and false.
        /// </summary>
        public bool InitializeIeSpecifics()
        {
            RegistryKey IeRegKey = null;

            try
            {
                //
                // Check for the version of Internet Explorer
                //
                WriteCaptureFile("Checking Internet Explorer version (6 or later is required)", 0);
                // The key is opened writable although it is only read, so this call needs write
                // access to it; a refusal throws into the catch.
                IeRegKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer", true);
                String sVersion = (string)IeRegKey.GetValue("Version");
                IeRegKey.Close();

                // Substring(0, 1) throws on an empty string and Convert.ToInt32 throws on a
                // non-digit, and both end in the catch.
                iIeVersion = Convert.ToInt32(sVersion.Substring(0, 1));

                if (iIeVersion < 6)
                {
                    WriteCaptureFile("Running Internet Explorer version " + iIeVersion + ", cannot use application", 0);
                    WriteErrorFile("Internet Explorer 6 or later is needed to run this application", IE_VERSION_ERROR);
                    return false;
                }
                else
                {
                    WriteCaptureFile("Running Internet Explorer version " + iIeVersion, 0);
                    return true;
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot check IE version", exception);
                return false;
            }
            finally
            {
                // The key is also closed in the try; closing it here covers the paths where an
                // exception skipped that call.
                if (IeRegKey != null)
                {
                    IeRegKey.Close();
                }
            }
        }

        /// <summary>
        /// Does nothing when iOsVersion is Vista. For each extension it checks the key under
        /// HKEY_CLASSES_ROOT and the one under HKEY_LOCAL_MACHINE\Software\Classes, and creates
        /// either one only if it is missing, with a default value of "WordPad.Document.1". Existing
        /// keys are left as they are. An exception stops the rest of the list, and the finally
        /// closes whichever key was open at that point.
        /// </summary>
        public void AddDownloadFileTypesToRegistry(String[] sDownloadTypeList)
        {
            if (iOsVersion == WINDOWS_VISTA)
            {
                return;
            }

            RegistryKey AssocRegKey = null;
            RegistryKey LMRegKey = null;

            try
            {
                WriteCaptureFile("Adding download file types to Windows registry", 0);

                foreach (String sDownloadTypeEntry in sDownloadTypeList)
                {
                    // The list may be padded with nulls; the first null ends processing, so any
                    // entries after it are ignored.
                    if (sDownloadTypeEntry == null)
                    {
                        break;
                    }

                    // Opened writable only to test whether the key exists; an existing key is
                    // closed without changes.
                    AssocRegKey = Registry.ClassesRoot.OpenSubKey(sDownloadTypeEntry, true);

                    if (AssocRegKey == null)
                    {
                        WriteCaptureFile("Setting file extension '" + sDownloadTypeEntry + "' as a recognized file type in the Windows registry", 0);
                        AssocRegKey = Registry.ClassesRoot.CreateSubKey(sDownloadTypeEntry);
                        AssocRegKey.SetValue("", "WordPad.Document.1");
                    }
                    AssocRegKey.Close();

                    // The extension is also registered at machine level. The two checks are
                    // independent, so a key present in one place may still be created in the
                    // other.
                    String sLMTypeKeyString = @"Software\Classes\" + sDownloadTypeEntry;
                    LMRegKey = Registry.LocalMachine.OpenSubKey(sLMTypeKeyString, true);

                    if (LMRegKey == null)
                    {
                        WriteCaptureFile("Setting file extension '" + sDownloadTypeEntry + "' as a recognized file type in the Windows registry", 0);
                        LMRegKey = Registry.LocalMachine.CreateSubKey(sLMTypeKeyString);
                        LMRegKey.SetValue("", "WordPad.Document.1");
                    }
                    LMRegKey.Close();
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot add download file types to Windows registry", exception);
            }
            finally
            {
                if (AssocRegKey != null)
                {
                    AssocRegKey.Close();
                }
                if (LMRegKey != null)
                {
                    LMRegKey.Close();
                }
            }
        }

        /// <summary>
        /// Writes the given directory to IE's "Download Directory" value for the current user. If
        /// the key is missing, OpenSubKey returns null and SetValue throws, and the exception is
        /// logged rather than passed on.
        /// </summary>
        public void SetDownloadDirectoryInRegistry(String sDirectory)
        {
            RegistryKey FilesRegKey = null;

            try
            {
                WriteCaptureFile("Setting download directory in Windows registry", 0);
                FilesRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer", true);
                FilesRegKey.SetValue("Download Directory", sDirectory);
                FilesRegKey.Close();
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot set download directory in Windows registry", exception);
            }
            finally
            {
                if (FilesRegKey != null)
                {
                    FilesRegKey.Close();
                }
            }
        }

        /// <summary>
        /// For host h and domain d, ensures the keys ZoneMap\Domains\d and ZoneMap\Domains\d\h
        /// exist under the current user. The value "https" = 2 is written only when the host key is
        /// newly created, so an existing host key keeps whatever value it had.
        /// </summary>
        public void SetWebsiteAsTrustedSiteInRegistry(String sHost, String sDomain)
        {
            RegistryKey DomainsRegKey = null;
            RegistryKey HostRegKey = null;

            try
            {
                WriteCaptureFile("Setting website as trusted site in Windows registry", 0);
                WriteCaptureFile("Using host and domain for site https://" + sHost + "." + sDomain, 0);

                DomainsRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + sDomain, true);

                // The domain key is closed as soon as it is created, since only its existence is
                // needed.
                if (DomainsRegKey == null)
                {
                    DomainsRegKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + sDomain);
                    DomainsRegKey.Close();
                }

                HostRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + sDomain + @"\" + sHost, true);

                if (HostRegKey == null)
                {
                    HostRegKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + sDomain + @"\" + sHost);
                    HostRegKey.SetValue("https", 2);
                    HostRegKey.Close();
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot set website as a trusted site in Windows registry", exception);
            }
            finally
            {
                if (DomainsRegKey != null)
                {
                    DomainsRegKey.Close();
                }
                if (HostRegKey != null)
                {
                    HostRegKey.Close();
                }
            }
        }

        /// <summary>
        /// Adds the URL as a value name under IE's New Windows\Allow key with value 0, only if that
        /// value is not already there. If the Allow key itself is missing, nothing is written and
        /// no error is logged.
        /// </summary>
        public void SetUrlAsAllowedSiteInRegistry(String sAllowedUrl)
        {
            RegistryKey AllowRegKey = null;

            try
            {
                WriteCaptureFile("Setting URL " + sAllowedUrl + " as a trusted site, allowed to have pop-ups", 0);
                AllowRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\New Windows\Allow", true);

                if (AllowRegKey != null)
                {
                    if (AllowRegKey.GetValue(sAllowedUrl) == null)
                    {
                        AllowRegKey.SetValue(sAllowedUrl, 0);
                    }
                    AllowRegKey.Close();
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Setting URL " + sAllowedUrl + " as a trusted site, allowed to have pop-ups", exception);
            }
            finally
            {
                if (AllowRegKey != null)
                {
                    AllowRegKey.Close();
                }
            }
        }

        /// <summary>
        /// Sets "ProxyHttp1.1" to 1 under the current user's Internet Settings key, and skips a
        /// missing key without any error.
        /// </summary>
        public void EnableIeProxySettingsInRegistry()
        {
            RegistryKey WebRegKey = null;

            try
            {
                WriteCaptureFile("Setting enabling IE proxy settings in registry", 0);
                WebRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);

                if (WebRegKey != null)
                {
                    WebRegKey.SetValue("ProxyHttp1.1", 1);
                    WebRegKey.Close();
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot enable IE proxy settings in registry", exception);
            }
            finally
            {
                if (WebRegKey != null)
                {
                    WebRegKey.Close();
                }
            }
        }

        /// <summary>
        /// Unlike the other registry helpers, this writes no capture line before starting. It acts
        /// only when NdisWan\Parameters exists and has no Protocols subkey; it then creates
        /// Protocols\0 and writes PPPProtocolType 33, ProtocolMTU 1480 and ProtocolType 2048 as
        /// integer values. An existing Protocols key is left untouched with whatever it holds, so
        /// repeat calls change nothing.
        /// </summary>
        public void SetOptimalMtuForVpnPptpInRegistry()
        {
            RegistryKey MTURegKey = null;
            RegistryKey ProtocolRegKey = null;
            RegistryKey ZeroRegKey = null;

            try
            {
                MTURegKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NdisWan\Parameters", true);

                if (MTURegKey != null)
                {
                    ProtocolRegKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NdisWan\Parameters\Protocols", true);

                    if (ProtocolRegKey == null)
                    {
                        ProtocolRegKey = MTURegKey.CreateSubKey("Protocols");
                        // The "0" key is created and closed, then reopened writable by its full
                        // path to set the values.
                        ProtocolRegKey.CreateSubKey("0").Close();
                        ZeroRegKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NdisWan\Parameters\Protocols\0", true);
                        ZeroRegKey.SetValue("PPPProtocolType", 33);
                        ZeroRegKey.SetValue("ProtocolMTU", 1480);
                        ZeroRegKey.SetValue("ProtocolType", 2048);
                        ZeroRegKey.Close();
                        ProtocolRegKey.Close();
                    }

                    MTURegKey.Close();
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot set optimal MTU for VPN PPTP in registry", exception);
            }
            finally
            {
                if (MTURegKey != null)
                {
                    MTURegKey.Close();
                }
                if (ProtocolRegKey != null)
                {
                    ProtocolRegKey.Close();
                }
                if (ZeroRegKey != null)
                {
                    ZeroRegKey.Close();
                }
            }
        }

        /// <summary>
        /// Sets "SyncMode5" to 4 under the current user's Internet Settings key when that key
        /// exists.
        /// </summary>
        public void SetSyncMode5InRegistry()
        {
            RegistryKey WebRegKey = null;

            try
            {
                WriteCaptureFile("Setting IE SyncMode5 to always check for newer web pages", 0);
                WebRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);

                if (WebRegKey != null)
                {
                    WebRegKey.SetValue("SyncMode5", 4);
                    WebRegKey.Close();
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot set IE SyncMode5 to always check for newer versions of stored pages", exception);
            }
            finally
            {
                if (WebRegKey != null)
                {
                    WebRegKey.Close();
                }
            }
        }

        /// <summary>
        /// Writes value "1809" as 3 under the current user's Internet Settings Zones\2 key; nothing
        /// happens if that key is missing.
        /// </summary>
        public void DisableIePopupBlocker()
        {
            RegistryKey WebRegKey = null;

            try
            {
                WriteCaptureFile("Disabling IE pop-up blocker", 0);
                WebRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\2", true);

                if (WebRegKey != null)
                {
                    WebRegKey.SetValue("1809", 3);
                    WebRegKey.Close();
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot disable IE pop-up blocker", exception);
            }
            finally
            {
                if (WebRegKey != null)
                {
                    WebRegKey.Close();
                }
            }
        }

        /// <summary>
        /// Rewrites "Disable Performance Counters" to 0 only when the value already exists. An
        /// absent value stays absent, and nothing is done if the PerfProc key is missing.
        /// </summary>
        public void EnableProcessPerformanceCounter()
        {
            RegistryKey ProcRegKey = null;

            try
            {
                WriteCaptureFile("Enabling the process performance counter", 0);
                ProcRegKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PerfProc\Performance", true);

                if (ProcRegKey != null)
                {
                    if (ProcRegKey.GetValue("Disable Performance Counters") != null)
                    {
                        ProcRegKey.SetValue("Disable Performance Counters", 0);
                    }
                    ProcRegKey.Close();
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot enable process performance counter", exception);
            }
            finally
            {
                if (ProcRegKey != null)
                {
                    ProcRegKey.Close();
                }
            }
        }

        /// <summary>
        /// Asks ieDriver.CheckPageForError whether the current page shows the fixed
        /// certificate-warning sentence. True means the warning was seen and URL_ACCESS_ERROR was
        /// recorded. False covers both a page without the warning and an exception, so a failed
        /// check lets the caller carry on.
        /// </summary>
        public bool CheckForIe7SecurityCertificateError(IeDriver ieDriver)
        {
            try
            {
                String sCertificateWarning = "There is a problem with this website's security certificate.";

                //
                // Does this warning exist?
                //
                WriteCaptureFile("Checking for security certification error page", 0);
                
                if (ieDriver.CheckPageForError(sCertificateWarning))
                {
                    WriteCaptureFile("Certification error page seen, not continuing to website", 0);
                    WriteErrorFile("The website's security certificate is not valid, not continuing to website", URL_ACCESS_ERROR);

                    return true;
                }
                else
                {
                    WriteCaptureFile("Certification error page not seen", 0);
                    return false;
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot check for certificate error", exception);
                return false;
            }
        }

        /// <summary>
        /// Looks for the fixed "could not be retrieved" sentence on the current page. When it is
        /// found, the method records URL_ACCESS_ERROR naming sUrl and returns true. Both outcomes
        /// update the activity message and pause one second before returning, and an exception
        /// returns false, the same as a successful retrieval.
        /// </summary>
        public bool CheckForUrlNotRetrievedError(IeDriver ieDriver, String sUrl)
        {
            try
            {
                String sUrlNotRetrieved = "The requested URL could not be retrieved";

                if (ieDriver.CheckPageForError(sUrlNotRetrieved))
                {
                    WriteErrorFile("Cannot access '" + sUrl + "' !", URL_ACCESS_ERROR);
                    WriteActivityFile("The URL could not be retrieved!");
                    WriteCaptureFile("The URL could not be retrieved, Cannot connect to the Website", 0);

                    Thread.Sleep(1000);

                    return true;
                }
                else
                {
                    WriteActivityFile("The URL was retrieved");
                    WriteCaptureFile("The URL was retrieved", 0);
                    Thread.Sleep(1000);

                    return false;
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("Cannot check URL retrieval", exception);
                return false;
            }
        }

        /// <summary>
        /// Deletes every file directly in the directory and leaves subdirectories and their
        /// contents alone. A failure partway, such as a file in use or a missing directory, is
        /// logged and returns false, and files deleted before it stay deleted.
        /// </summary>
        public bool EmptyFolderOfAllFiles(String sDirectory)
        {
            try
            {
                DirectoryInfo diDirectory = new DirectoryInfo(sDirectory);
                FileInfo[] fiFileArray = diDirectory.GetFiles("*");

                WriteCaptureFile("Emptying directory " + sDirectory + " of all files", 0);

                for (int i = 0; i < fiFileArray.Length; i++)
                {
                    fiFileArray[i].Delete();
                }

                return true;
            }
            catch (Exception exception)
            {
                WriteExceptionError("EmptyFolderOfAllFiles() failed", exception);
                return false;
            }
        }

        /// <summary>
        /// Treats dates as integers in month-day-year digit order, MMDDYYYY, so a one-digit month
        /// gives seven digits (1052024 is month 1, day 5, year 2024). Each pass adds the current
        /// date to alDateRange as text in the chosen layout, then steps the integer to the next
        /// day. The loop stops once the counter passes sDownloadThru, and in any case after 500
        /// passes. Non-numeric input throws in Convert.ToInt32 and is logged, and any dates already
        /// added stay in the list.
        /// </summary>
        public void GenerateDownloadDateRange(String sDownloadFrom, String sDownloadThru, ArrayList alDateRange, int iFormatMode)
        {
            try
            {
                WriteCaptureFile("Using date range for file download from '" + sDownloadFrom + "' to '" + sDownloadThru + "'", 0);

                int iDateCounter = Convert.ToInt32(sDownloadFrom);
                int iMaxDate = Convert.ToInt32(sDownloadThru);

                bool bYearChange = false;
                if (iDateCounter > iMaxDate)
                {
                    bYearChange = true;
                }

                // The 500-pass cap also bounds the loop when the counter never passes the end
                // value.
                for (int j = 0; j < 500; j++)
                {
                    WriteCaptureFile("Date counter is '" + iDateCounter, 0);

                    // Before a year crossing the counter is numerically larger than the end value,
                    // so the end check is skipped until the flag is cleared.
                    if (bYearChange == false)
                    {
                        if (iDateCounter > iMaxDate)
                        {
                            WriteCaptureFile("Max date counter is " + iDateCounter + " search array complete", 0);
                            break;
                        }
                    }

                    // Mode 2 gives "YYYY/MM/DD" with a two-digit month, and mode 1 gives
                    // "MM-DD-YYYY". Any other mode gives month and day without leading zeros,
                    // "M/D/YYYY". Example for 1052024: mode 2 gives "2024/01/05", mode 1 gives
                    // "01-05-2024", and any other mode gives "1/5/2024".
                    String sFormatDate = Convert.ToString(iDateCounter, 10);
                    String sMonthString = "00";
                    String sDayString = "00";
                    String sYearString = "0000";
                    String sDirectoryFormatDate = "";

                    // A counter of any other length adds nothing and keeps the placeholder
                    // strings, so it only advances by the plain one-day step below.
                    if (sFormatDate.Length == 7)
                    {
                        if (iFormatMode == 2)
                        {
                            sMonthString = sFormatDate.Substring(0, 1);
                            sDayString = sFormatDate.Substring(1, 2);
                            sYearString = sFormatDate.Substring(3, 4);
                            sDirectoryFormatDate = sYearString + "/" + "0" + sMonthString + "/" + sDayString;
                            alDateRange.Add(sDirectoryFormatDate);
                        }
                        else if (iFormatMode == 1)
                        {
                            sMonthString = sFormatDate.Substring(0, 1);
                            sDayString = sFormatDate.Substring(1, 2);
                            sYearString = sFormatDate.Substring(3, 4);
                            sDirectoryFormatDate = "0" + sMonthString + "-" + sDayString + "-" + sYearString;
                            alDateRange.Add(sDirectoryFormatDate);
                        }
                        else
                        {
                            // The day's leading zero is dropped only in this layout; the step
                            // logic below reads the shortened string, but its numeric value is
                            // unchanged.
                            sMonthString = sFormatDate.Substring(0, 1);
                            sDayString = sFormatDate.Substring(1, 2);
                            if (sDayString.StartsWith("0"))
                            {
                                sDayString = sDayString.Remove(0, 1);
                            }
                            sYearString = sFormatDate.Substring(3, 4);
                            sDirectoryFormatDate = sMonthString + "/" + sDayString + "/" + sYearString;
                            alDateRange.Add(sDirectoryFormatDate);
                        }

                        WriteCaptureFile("Added date '" + sDirectoryFormatDate + "' to the search array", 0);
                    }
                    else if (sFormatDate.Length == 8)
                    {
                        if (iFormatMode == 2)
                        {
                            sMonthString = sFormatDate.Substring(0, 2);
                            sDayString = sFormatDate.Substring(2, 2);
                            sYearString = sFormatDate.Substring(4, 4);
                            sDirectoryFormatDate = sYearString + "/" + sMonthString + "/" + sDayString;
                            alDateRange.Add(sDirectoryFormatDate);
                        }
                        else if (iFormatMode == 1)
                        {
                            sMonthString = sFormatDate.Substring(0, 2);
                            sDayString = sFormatDate.Substring(2, 2);
                            sYearString = sFormatDate.Substring(4, 4);
                            sDirectoryFormatDate = sMonthString + "-" + sDayString + "-" + sYearString;
                            alDateRange.Add(sDirectoryFormatDate);
                        }
                        else
                        {
                            sMonthString = sFormatDate.Substring(0, 2);
                            sDayString = sFormatDate.Substring(2, 2);
                            if (sDayString.StartsWith("0"))
                            {
                                sDayString = sDayString.Remove(0, 1);
                            }
                            sYearString = sFormatDate.Substring(4, 4);
                            sDirectoryFormatDate = sMonthString + "/" + sDayString + "/" + sYearString;
                            alDateRange.Add(sDirectoryFormatDate);
                        }

                        WriteCaptureFile("Added date '" + sDirectoryFormatDate + "' to the search array", 0);
                    }

                    // Applies only when sDownloadFrom was numerically greater than sDownloadThru,
                    // which is taken as a range crossing a year end. At month 12, day 31 the
                    // counter moves to month 1, day 1 of the next year: 12312023 + 1 = 12312024,
                    // minus 11000000 = 1312024, minus 300000 = 1012024. The flag is then cleared,
                    // so the normal end check starts to apply.
                    if ((sMonthString.Equals("12")) && (sDayString.Equals("31")) && (bYearChange != false))
                    {
                        iDateCounter = iDateCounter + 1;
                        iDateCounter = iDateCounter - 11000000;
                        iDateCounter = iDateCounter - 300000;
                        bYearChange = false;
                    }
                    else if (sFormatDate.Length >= 7 && sFormatDate.Length <= 8 && Convert.ToInt32(sDayString) >= DateTime.DaysInMonth(Convert.ToInt32(sYearString), Convert.ToInt32(sMonthString)))
                    {
                        // On the last day of a month, the month digits go up by one and the day
                        // digits reset to 01: 1312024 + 1000000 = 2312024, minus (31 - 1) × 10000
                        // = 2012024. DaysInMonth is given the real year, so February of a leap
                        // year ends at day 29.
                        iDateCounter = iDateCounter + 1000000;
                        iDateCounter = iDateCounter - (Convert.ToInt32(sDayString) - 1) * 10000;
                    }
                    else
                    {
                        // Any other day adds 10000, which moves the day digits up by one: 1052024
                        // becomes 1062024.
                        iDateCounter = iDateCounter + 10000;
                    }
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("GenerateDownloadDateRange() failed", exception);
            }
        }

        /// <summary>
        /// True as soon as any file directly in the directory has a name starting with sFileName;
        /// an empty sFileName matches any file. No exceptions are caught here, so a missing
        /// directory throws to the caller.
        /// </summary>
        public bool CheckIfFileDownloaded(String sDownloadDirectory, String sFileName)
        {
            DirectoryInfo diDownloadDirectory = new DirectoryInfo(sDownloadDirectory);
            FileInfo[] fiFileArray = diDownloadDirectory.GetFiles("*");

            foreach (FileInfo fiFile in fiFileArray)
            {
                if (fiFile.Name.StartsWith(sFileName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Works like the two-argument overload, but a file also counts when its name contains
        /// sFileMatch anywhere.
        /// </summary>
        public bool CheckIfFileDownloaded(String sDownloadDirectory, String sFileName, String sFileMatch)
        {
            DirectoryInfo diDownloadDirectory = new DirectoryInfo(sDownloadDirectory);
            FileInfo[] fiFileArray = diDownloadDirectory.GetFiles("*");

            foreach (FileInfo fiFile in fiFileArray)
            {
                if (fiFile.Name.StartsWith(sFileName))
                {
                    return true;
                }
                else if (fiFile.Name.Contains(sFileMatch))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the IE window when the debug marker file exists and hides it otherwise; an
        /// exception is logged and the window is left as it was.
        /// </summary>
        public void CheckIfAndMakeIeVisible(IeDriver ieDriver)
        {
            try
            {
                if (File.Exists(@"c:\norrimex\ccsdebugecs.ccs"))
                {
                    ieDriver.MakeVisible(true);
                }
                else
                {
                    ieDriver.MakeVisible(false);
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("CheckIfAndMakeIeVisible() failed", exception);
            }
        }

        /// <summary>
        /// Returns true only when the developer test marker file exists; its contents are never
        /// read, and an exception is logged and yields false.
        /// </summary>
        public bool CheckForWebEcsDeveloperTestFile()
        {
            try
            {
                if (File.Exists(@"c:\norrimex\ecs\WebEcsDeveloperTest.ccs"))
                {
                    WriteCaptureFile("Developer test file seen", 0);
                    return true;
                }
            }
            catch (Exception exception)
            {
                WriteExceptionError("CheckForWebEcsDeveloperTestFile()", exception);
            }

            return false;
        }

    }
}
