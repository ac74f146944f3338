/*
 * Tests the agent's single-purpose helpers one by one: site-script parsing, appending to the error
 * and status files, failure handling on quit, registry settings, download date ranges, the
 * Internet Explorer version check and download-folder handling. Most tests build HealthNeMain in a
 * fresh WorkingFolder that holds no startup script. Each then calls one method directly and
 * inspects the files or registry values it leaves behind.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace WebEcs.Tests
{
    public class RuleTests
    {
        [Fact]
        public void SiteScriptReplacesNamedFieldsAndKeepsDefaults()
        {
            using (new WorkingFolder())
            {
                // Covers three cases: a named field is replaced, an element with no text still
                // replaces its default, and a repeated element is applied in order, so the last
                // one ("Second") wins.
                WorkingFolder.WriteSiteScript("<LoginUrl>http://127.0.0.1:8080/login/</LoginUrl>\n<UploadPageMessage></UploadPageMessage>\n"
                    + "<HomePageTitle>First</HomePageTitle>\n<HomePageTitle>Second</HomePageTitle>");
                // Never initialized, so it keeps the built-in values that the fields missing from
                // the script must still equal.
                WebScript defaults = new WebScript();
                WebScript webScript = new WebScript();

                webScript.InitializeWebScript();

                Assert.Equal("http://127.0.0.1:8080/login/", webScript.sHneDirectLoginUrl);
                Assert.Equal("", webScript.sUploadPageMessage);
                Assert.Equal("Second", webScript.sHomePageTitle);
                Assert.Equal(defaults.sHneUploadUrl, webScript.sHneUploadUrl);
                Assert.Equal(defaults.sLoginButton, webScript.sLoginButton);
                Assert.Equal(defaults.sUploadDirectory, webScript.sUploadDirectory);
            }
        }

        [Fact]
        public void QuitAfterAnErrorLogsFailureAndStillWritesDoneFile()
        {
            using (new WorkingFolder())
            {
                HealthNeMain agent = new HealthNeMain();
                // Recording an error first is what makes QuitWebAgent end the log with a failure
                // line; the done file is written anyway.
                agent.WriteErrorFile("Login was unsuccessful", WebEcsBase.USER_LOGIN_ERROR);

                agent.QuitWebAgent();

                string sLastLine = WorkingFolder.Read(WebEcsBase.WEB_ECS_CAPTURE_LOG).Trim().Split('\n').Last();
                Assert.Contains("Did NOT Finish Successfully", sLastLine);
                Assert.True(File.Exists(WebEcsBase.WEB_ECS_DONE_FILE));
            }
        }

        [Fact]
        public void ErrorAndStatusFilesKeepEveryEntry()
        {
            using (new WorkingFolder())
            {
                HealthNeMain agent = new HealthNeMain();

                agent.WriteErrorFile("first error", WebEcsBase.URL_ACCESS_ERROR);
                agent.WriteStatusFile(WebEcsBase.WEB_ECS_TRACKING_NUMBER, "1001");
                // Snapshots after the first writes; the StartsWith checks below prove later
                // entries are appended and earlier text is kept unchanged.
                string sFirstError = File.ReadAllText(WebEcsBase.WEB_ECS_ERROR_FILE);
                string sFirstStatus = File.ReadAllText(WebEcsBase.WEB_ECS_STATUS_FILE);
                agent.WriteErrorFile("second error", WebEcsBase.TRANSFER_ERROR);
                agent.WriteStatusFile(WebEcsBase.WEB_ECS_PASSWORD_CHANGE, "changed");

                string sErrors = File.ReadAllText(WebEcsBase.WEB_ECS_ERROR_FILE);
                Assert.StartsWith(sFirstError, sErrors);
                Assert.Contains("<ErrorType>7</ErrorType>", sErrors);
                Assert.Contains("second error", sErrors);
                string sStatus = File.ReadAllText(WebEcsBase.WEB_ECS_STATUS_FILE);
                Assert.StartsWith(sFirstStatus, sStatus);
                Assert.Contains("<PasswordChange>changed</PasswordChange>", sStatus);
            }
        }

        [Fact]
        public void RegistryGetsTrustedSiteAndDownloadFolder()
        {
            using (new WorkingFolder())
            {
                // A random domain name avoids clashing with existing entries; only this key is
                // removed afterwards.
                string sDomain = "test-" + Guid.NewGuid().ToString("N") + ".example";
                string sDomainKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + sDomain;
                // Makes sure the Internet Explorer key exists in HKCU before the agent writes its
                // download folder there.
                Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer").Close();
                HealthNeMain agent = new HealthNeMain();
                try
                {
                    agent.SetWebsiteAsTrustedSiteInRegistry("www", sDomain);
                    agent.SetDownloadDirectoryInRegistry(@"c:\norrimex\ecs\HealthNewEngland\Download\");

                    using (RegistryKey HostRegKey = Registry.CurrentUser.OpenSubKey(sDomainKey + @"\www"))
                    {
                        Assert.Equal(2, HostRegKey.GetValue("https"));
                    }
                    using (RegistryKey FilesRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer"))
                    {
                        Assert.Equal(@"c:\norrimex\ecs\HealthNewEngland\Download\", FilesRegKey.GetValue("Download Directory"));
                    }
                }
                finally
                {
                    // The false argument stops an exception if the key was never created; the
                    // Download Directory value is not restored.
                    Registry.CurrentUser.DeleteSubKeyTree(sDomainKey, false);
                }
            }
        }

        /// <summary>
        /// The params array collects the four expected strings; "01302008" to "02022008" is read as
        /// month, day, year and expanded inclusively. Jan 30 and 31, then Feb 1 and 2, give four
        /// entries, written in the layout chosen by the format mode.
        /// </summary>
        [Theory]
        [InlineData(0, "1/30/2008", "1/31/2008", "2/1/2008", "2/2/2008")]
        [InlineData(1, "01-30-2008", "01-31-2008", "02-01-2008", "02-02-2008")]
        [InlineData(2, "2008/01/30", "2008/01/31", "2008/02/01", "2008/02/02")]
        public void DownloadDateRangeCrossesMonthEnd(int iFormatMode, params string[] asExpected)
        {
            using (new WorkingFolder())
            {
                ArrayList alDateRange = new ArrayList();

                new HealthNeMain().GenerateDownloadDateRange("01302008", "02022008", alDateRange, iFormatMode);

                Assert.Equal(asExpected, alDateRange.Cast<string>());
            }
        }

        [Fact]
        public void DownloadDateRangeLogsAFromDateThatIsNotANumber()
        {
            using (new WorkingFolder())
            {
                ArrayList alDateRange = new ArrayList();

                // A from-date that is not a number adds nothing to the list; the exception is
                // caught and logged, and error type 9 is written.
                new HealthNeMain().GenerateDownloadDateRange("January", "02022008", alDateRange, 0);

                Assert.Empty(alDateRange);
                Assert.Contains("Exception Error: GenerateDownloadDateRange() failed", WorkingFolder.Read(WebEcsBase.WEB_ECS_CAPTURE_LOG));
                Assert.Contains("<ErrorType>9</ErrorType>", File.ReadAllText(WebEcsBase.WEB_ECS_ERROR_FILE));
            }
        }

        [Theory]
        [InlineData("5.5", false, 5)]
        [InlineData("7.0.5730.13", true, 7)]
        public void IeVersionCheckNeedsVersion6OrLater(string sVersion, bool bUsable, int iIeVersion)
        {
            using (new WorkingFolder())
            {
                // The version is written to HKLM before construction; the agent keeps the leading
                // number, so "5.5" gives 5 (refused) and "7.0.5730.13" gives 7 (accepted).
                Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Internet Explorer").SetValue("Version", sVersion);
                HealthNeMain agent = new HealthNeMain();

                Assert.Equal(bUsable, agent.InitializeIeSpecifics());
                Assert.Equal(iIeVersion, agent.iIeVersion);
                // The error file holds type 2 only in the refused case.
                Assert.Equal(!bUsable, File.Exists(WebEcsBase.WEB_ECS_ERROR_FILE) && File.ReadAllText(WebEcsBase.WEB_ECS_ERROR_FILE).Contains("<ErrorType>2</ErrorType>"));
            }
        }

        [Fact]
        public void DownloadedFileIsFoundByPrefixOrMatchAndFolderIsEmptied()
        {
            using (new WorkingFolder())
            {
                // The subfolder checks that emptying the folder deletes files only and leaves
                // directories in place.
                Directory.CreateDirectory(Path.Combine("download", "kept"));
                File.WriteAllText(Path.Combine("download", "remit-0131.835"), "ISA");
                HealthNeMain agent = new HealthNeMain();

                // "remit" matches as a file-name prefix, while "0131" alone does not; given a
                // second string, the file is found through "0131" even though "claims" is not its
                // prefix.
                Assert.True(agent.CheckIfFileDownloaded("download", "remit"));
                Assert.False(agent.CheckIfFileDownloaded("download", "0131"));
                Assert.True(agent.CheckIfFileDownloaded("download", "claims", "0131"));
                Assert.True(agent.EmptyFolderOfAllFiles("download"));
                Assert.Empty(Directory.GetFiles("download"));
                Assert.True(Directory.Exists(Path.Combine("download", "kept")));
            }
        }
    }
}
