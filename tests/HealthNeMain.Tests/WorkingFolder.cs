using System;
using System.IO;
using Xunit;

// The agent works in the current folder, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebEcs.Tests
{
    // A fresh current folder for one test; the agent's fixed c:\norrimex\ecs\ paths land in it.
    public class WorkingFolder : IDisposable
    {
        public const string HEALTH_NE_SCRIPT_FILE = @"c:\norrimex\ecs\HealthNe\HealthNeScript.ccs";

        private readonly string sPreviousFolder = Directory.GetCurrentDirectory();
        private readonly string sFolder;

        public WorkingFolder()
        {
            sFolder = Path.Combine(Path.GetTempPath(), "HealthNe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sFolder);
            Directory.SetCurrentDirectory(sFolder);
        }

        // Reads a file that the agent may still hold open for writing.
        public static string Read(string sPath)
        {
            using (StreamReader reader = new StreamReader(new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public static void WriteStartupScript(string sLogin, string sPassword, string sTransmitMode)
        {
            File.WriteAllText(WebEcsBase.WEB_ECS_STARTUP_SCRIPT, "<?xml version=\"1.0\"?>\n<WebEcsInfo>\n<Login>" + sLogin + "</Login>\n<Password>" + sPassword
                + "</Password>\n<TransmitMode>" + sTransmitMode + "</TransmitMode>\n</WebEcsInfo>\n");
        }

        public static void WriteSiteScript(string sElements)
        {
            File.WriteAllText(HEALTH_NE_SCRIPT_FILE, "<?xml version=\"1.0\"?>\n<HealthNeScript>\n" + sElements + "\n</HealthNeScript>\n");
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(sPreviousFolder);
            Directory.Delete(sFolder, true);
        }
    }
}
