using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Data;
using Main.Extensions;
using Noah;
using Pipeline;
using Xunit;

// The license runtime keeps its state in statics: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MainWPF.Tests
{
    public class ProgramTests
    {
        // Entry of the child process that runs the program's start-up license check alone.
        public static int Main(string[] args)
        {
            // Constructing the manager runs the start-up check. Without a license, it writes the
            // message to standard error and exits with 1 before return 0 is reached.
            new LunaLicense.LicenseManager();
            return 0;
        }

        [Fact]
        public void StartWithoutValidLicenseReportsFailureAndEndsTheProgram()
        {
            if (Type.GetType("Mono.Runtime") == null)
            {
                return; // Elsewhere the failure shows a modal message box.
            }
            // The test assembly runs itself as the child through its Main.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MainWPF.Tests.exe") + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            // Without DISPLAY there is no display, and the failure goes to standard error.
            start.EnvironmentVariables.Remove("DISPLAY");
            using (Process child = Process.Start(start))
            {
                // Standard error is read to the end before waiting, so a full pipe can't block the
                // child.
                string error = child.StandardError.ReadToEnd();
                Assert.True(child.WaitForExit(60000));
                Assert.Equal(1, child.ExitCode);
                Assert.Equal("PD-Luna has no valid license.", error.Trim());
            }
        }

        [Fact]
        public void ExecuteCommandRunsTheHandlersOfThatCommandOnly()
        {
            CommandPipeline pipeline = new CommandPipeline();
            List<string> ran = new List<string>();
            pipeline.AttachCommand(CommandIds.HybrisOn, () => ran.Add("on"));
            pipeline.AttachCommand(CommandIds.HybrisOn, () => ran.Add("on again"));
            pipeline.AttachCommand(CommandIds.HybrisOff, () => ran.Add("off"));

            pipeline.ExecuteCommand(CommandIds.HybrisOn);
            // A command with no handlers does nothing and does not throw.
            pipeline.ExecuteCommand(CommandIds.Novax_ClearLogFiles);

            // The handlers of one command run in the order they were attached.
            Assert.Equal(new[] { "on", "on again" }, ran);
        }

        [Fact]
        public void CrashFileContentRoundTripsThroughJson()
        {
            Crash crash = new Crash { Message = "failed", CallStack = "at Start", Software = "PD-Luna", UserName = "user", Dato = new DateTime(2026, 12, 10, 8, 30, 0) };

            List<Crash> read = JsonHandler.ListFromJson<Crash>(JsonHandler.JsonFromList(new List<Crash> { crash }));

            Assert.Single(read);
            Assert.Equal(crash.Message, read[0].Message);
            Assert.Equal(crash.CallStack, read[0].CallStack);
            // Dato must keep its exact time through JSON.
            Assert.Equal(crash.Dato, read[0].Dato);
        }

        [Fact]
        public void RegisterAndDeregisterWithNoah()
        {
            // The module registers under the name "PD-Luna", and Deregister removes it again.
            NoahDatabaseExtension.Register();
            Assert.True(ModuleRegistration.IsRegistered("PD-Luna"));

            NoahDatabaseExtension.Deregister();
            Assert.False(ModuleRegistration.IsRegistered("PD-Luna"));
        }
    }
}
