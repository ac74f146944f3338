/*
 * Runs the HealthNeMain agent end to end against a ProviderSite web server on a free loopback
 * port. It then reads back the capture log, error file and done file that the agent writes into
 * the current folder. Each test runs inside a WorkingFolder, so the agent's fixed script and log
 * paths land in a fresh temporary folder. StartSite points the site script's login and upload URLs
 * at that server. StartAgent then assembles the agent so a test can call navigation, login, upload
 * and logout one step at a time. Any server a test starts is stopped in finally, even when an
 * assertion fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace WebEcs.Tests
{
    public class AgentTests
    {
        [Fact]
        public void StartWithoutStartupScriptEndsWithoutDoneFile()
        {
            using (new WorkingFolder())
            {
                // The constructor does the whole start-up by itself; with no startup script in the
                // folder, it only logs the missing script and never writes the done file.
                new HealthNeMain();

                Assert.Contains("Agent startup script not found", WorkingFolder.Read(WebEcsBase.WEB_ECS_CAPTURE_LOG));
                Assert.False(File.Exists(WebEcsBase.WEB_ECS_DONE_FILE));
            }
        }

        [Fact]
        public void StartReadsBothScriptsMakesFoldersAndStopsAtOsCheck()
        {
            using (new WorkingFolder())
            {
                // Both scripts must exist before the constructor runs, because construction is
                // what reads them.
                WorkingFolder.WriteStartupScript("provider01", "secret", "0");
                WorkingFolder.WriteSiteScript("<UploadDirectory>to-payer</UploadDirectory>\n<DownloadDirectory>from-payer</DownloadDirectory>");

                new HealthNeMain();

                // The agent deletes the startup script once it has read it, and creates the upload
                // and download folders named in the site script.
                Assert.False(File.Exists(WebEcsBase.WEB_ECS_STARTUP_SCRIPT));
                Assert.True(Directory.Exists("to-payer"));
                Assert.True(Directory.Exists("from-payer"));
                // Trim drops the trailing newline, so Last gives the final log entry rather than
                // an empty string.
                string sLastLine = WorkingFolder.Read(WebEcsBase.WEB_ECS_CAPTURE_LOG).Trim().Split('\n').Last();
                Assert.EndsWith("Could Not determine Operating System!</LogMessage>", sLastLine);
            }
        }

        [Fact]
        public void UploadJobSendsTheInterchangeAndKeepsTheInvalidFile()
        {
            using (new WorkingFolder())
            {
                ProviderSite.ProviderSite site = StartSite();
                try
                {
                    Directory.CreateDirectory("upload");
                    // Only the file holding interchange text is expected to be sent; notes.txt
                    // checks that other files are rejected and left where they are.
                    File.WriteAllText(Path.Combine("upload", "claims.x12"), "ISA*00*          *00*          *ZZ*SENDER~");
                    File.WriteAllText(Path.Combine("upload", "notes.txt"), "not a claims file");
                    HealthNeMain agent = StartAgent("secret");

                    // && short-circuits, so login runs only after navigation succeeds, and logout
                    // only after login; QuitWebAgent runs in every case and is what writes the
                    // done file.
                    if (agent.NavigateToWebsite() && agent.LoginToWebsite())
                    {
                        if (agent.NavigateToUploadPage())
                        {
                            agent.UploadClaimsFile();
                        }
                        agent.LogoutFromWebsite();
                    }
                    agent.QuitWebAgent();

                    // The site was started with "site" as its storage folder, so the received file
                    // appears there; the sent file is removed from the upload folder.
                    Assert.Equal("ISA*00*          *00*          *ZZ*SENDER~", File.ReadAllText(Path.Combine("site", "claims.x12")));
                    Assert.False(File.Exists(Path.Combine("upload", "claims.x12")));
                    Assert.True(File.Exists(Path.Combine("upload", "notes.txt")));
                    string sCapture = WorkingFolder.Read(WebEcsBase.WEB_ECS_CAPTURE_LOG);
                    Assert.Matches("claims.x12' was successfully uploaded", sCapture);
                    Assert.Matches("notes.txt' is invalid", sCapture);
                    Assert.Contains("Finished Successfully", sCapture);
                    Assert.True(File.Exists(WebEcsBase.WEB_ECS_DONE_FILE));
                }
                finally
                {
                    site.Stop();
                }
            }
        }

        [Fact]
        public void WrongPasswordFailsLoginWithErrorType5()
        {
            using (new WorkingFolder())
            {
                ProviderSite.ProviderSite site = StartSite();
                try
                {
                    // The site account is provider01/secret, so "wrong" is refused while
                    // navigation itself still succeeds.
                    HealthNeMain agent = StartAgent("wrong");

                    Assert.True(agent.NavigateToWebsite());
                    Assert.False(agent.LoginToWebsite());
                    Assert.Contains("<ErrorType>5</ErrorType>", WorkingFolder.Read(WebEcsBase.WEB_ECS_ERROR_FILE));
                }
                finally
                {
                    site.Stop();
                }
            }
        }

        [Fact]
        public void CertificateWarningPageEndsTheVisitWithoutGoingOn()
        {
            using (new WorkingFolder())
            {
                ProviderSite.ProviderSite site = StartSite();
                HttpListener warningPage = new HttpListener();
                try
                {
                    HealthNeMain agent = StartAgent("secret");
                    // Internet Explorer's own page for a certificate it does not trust, whose link
                    // would go on to the login page.
                    string sLoginUrl = agent.webScript.sHneDirectLoginUrl;
                    string sWarningUrl = "http://127.0.0.1:" + FreePort() + "/";
                    warningPage.Prefixes.Add(sWarningUrl);
                    warningPage.Start();
                    // GetContext serves exactly one request, which is enough for the single
                    // navigation below; it runs on a background task so the test thread can drive
                    // the agent.
                    Task.Run(() =>
                    {
                        HttpListenerContext context = warningPage.GetContext();
                        byte[] abPage = Encoding.UTF8.GetBytes("<html><head><title>Certificate Error: Navigation Blocked</title></head><body>"
                            + "<p>There is a problem with this website's security certificate.</p><a href=\"" + sLoginUrl
                            + "\">Continue to this website (not recommended).</a></body></html>");
                        context.Response.OutputStream.Write(abPage, 0, abPage.Length);
                        context.Response.Close();
                    });
                    agent.webScript.sHneDirectLoginUrl = sWarningUrl;

                    // Navigation fails and the browser stays on the warning page, whose title is
                    // checked; the link is not followed, and error type 3 is recorded.
                    Assert.False(agent.NavigateToWebsite());
                    Assert.Equal("Certificate Error: Navigation Blocked", agent.ieDriver.GetLocationName());
                    Assert.Contains("<ErrorType>3</ErrorType>", WorkingFolder.Read(WebEcsBase.WEB_ECS_ERROR_FILE));
                }
                finally
                {
                    // Closed before the site is stopped, whether or not the page was ever
                    // requested.
                    warningPage.Close();
                    site.Stop();
                }
            }
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused loopback port; the listener
        /// is stopped at once so the caller can bind that number.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        // The provider website stand-in, on a free port, with the account provider01/secret.
        private static ProviderSite.ProviderSite StartSite()
        {
            int iPort = FreePort();

            // Created before the server starts, since the server is given this folder to store
            // uploads in.
            Directory.CreateDirectory("site");
            ProviderSite.ProviderSite site = new ProviderSite.ProviderSite(iPort, "site", new Dictionary<string, string> { { "provider01", "secret" } });
            site.Start();
            // Written after the port is known, so the agent's login and upload URLs point at this
            // server; uploads are read from "upload".
            WorkingFolder.WriteSiteScript("<LoginUrl>http://127.0.0.1:" + iPort + "/login/</LoginUrl>\n<UploadUrl>http://127.0.0.1:" + iPort
                + "/Provider/CFT.aspx</UploadUrl>\n<UploadDirectory>upload</UploadDirectory>\n<DownloadDirectory>download</DownloadDirectory>");
            return site;
        }

        // The agent as its constructor joins it up to the website, which stops at the OS check
        // here: the start-up script is read after construction, and the IE driver and the
        // watchers are started as in transmit mode 0.
        private static HealthNeMain StartAgent(string sPassword)
        {
            HealthNeMain agent = new HealthNeMain();
            WorkingFolder.WriteStartupScript("provider01", sPassword, "0");
            agent.GetStartupInformation();
            // A fresh WebScript re-reads the site script, so the URLs that StartSite wrote are
            // used.
            agent.webScript = new WebScript();
            agent.webScript.InitializeWebScript();
            agent.ieDriver = new IeDriver();
            // The driver writes into the agent's own capture log, so browser steps and agent steps
            // end up in one file.
            agent.ieDriver.InitializeCaptureLog(agent.XmlCaptureWriter);
            agent.CheckIfAndMakeIeVisible(agent.ieDriver);
            agent.autoIePopUp = new AutoDialog.AutoIePopUp(agent, agent.ieDriver);
            agent.checkUserAbort = new WebEcsBase.CheckForUserAbort(agent, agent.ieDriver);
            return agent;
        }
    }
}
