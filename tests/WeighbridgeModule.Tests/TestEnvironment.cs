/*
 * Per-test setup that gives each test a new temporary folder and points the static log file and
 * Program.Settings (database, attachments, output) into it. ReadLog returns whatever was logged.
 * Because this state is static, the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using GenLib.Utils;
using WeighbridgeModule.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// A fresh temporary folder with the program's settings pointing into it, the log file there, and no scales open.
    /// </summary>
    internal class TestEnvironment : IDisposable
    {
        public TestEnvironment()
        {
            // A GUID in the folder name keeps every environment separate from earlier runs.
            Folder = Path.Combine(Path.GetTempPath(), "wbm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Logger.LogFile = Path.Combine(Folder, "test.log");
            Program.Settings = new AppConfig
            {
                DatabaseFile = Path.Combine(Folder, "test.db"),
                AttachmentsFolder = Path.Combine(Folder, "Attachments"),
                OutputFolder = Path.Combine(Folder, "Output"),
            };
            Device.Open();
        }

        public string Folder { get; private set; }

        public string ReadLog()
        {
            // Returns an empty string when nothing has been logged yet.
            return File.Exists(Logger.LogFile) ? File.ReadAllText(Logger.LogFile) : string.Empty;
        }

        public void Dispose()
        {
            try
            {
                // The folder is deleted recursively. An IOException, for example from a file still
                // held open, is ignored so cleanup cannot fail the test, but other exceptions
                // still propagate.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
