using System.IO;
using System.Linq;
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
                WorkingFolder.WriteStartupScript("provider01", "secret", "0");
                WorkingFolder.WriteSiteScript("<UploadDirectory>to-payer</UploadDirectory>\n<DownloadDirectory>from-payer</DownloadDirectory>");

                new HealthNeMain();

                Assert.False(File.Exists(WebEcsBase.WEB_ECS_STARTUP_SCRIPT));
                Assert.True(Directory.Exists("to-payer"));
                Assert.True(Directory.Exists("from-payer"));
                string sLastLine = WorkingFolder.Read(WebEcsBase.WEB_ECS_CAPTURE_LOG).Trim().Split('\n').Last();
                Assert.EndsWith("Could Not determine Operating System!</LogMessage>", sLastLine);
            }
        }
    }
}
