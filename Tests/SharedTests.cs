/*
 * Tests the shared Logger, the process helpers, command execution and driver detection against
 * real files and processes in a fresh working folder. Logger is static, so each test sets its own
 * file name. Tests that install an extra output reset it in finally so later tests do not inherit
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared;
using Xunit;

namespace FenviNix.Tests
{
    public class SharedTests
    {
        [Fact]
        public void LoggerStartsAFreshFileAndKeepsARecordWithBraces()
        {
            var log = Path.Combine(Scratch.NewWorkingFolder(), "Logs", "log.txt");
            Logger.SetFileName(log);
            Logger.WriteLogRecord("old run");

            // Setting the same file name again is expected to start the file over, so only the
            // second record remains. The braces are expected verbatim, so a message without
            // arguments must not be treated as a format string.
            Logger.SetFileName(log);
            Logger.WriteLogRecord("Removing {685F6AB3-7C61-42D1-AE5B-3864E48D1035}");

            Assert.Equal("[OK] Removing {685F6AB3-7C61-42D1-AE5B-3864E48D1035}" + Environment.NewLine, File.ReadAllText(log));
        }

        [Fact]
        public void LoggerSendsTheExceptionMessageToTheExtraOutputAndTheStackTraceToTheFile()
        {
            var log = Path.Combine(Scratch.NewWorkingFolder(), "log.txt");
            Logger.SetFileName(log);
            var output = new List<string>();
            Logger.SetAdditionalOutput(output.Add);
            try
            {
                throw new InvalidOperationException("broken");
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex);
            }
            finally
            {
                Logger.SetAdditionalOutput(null);
            }

            Assert.Equal(new[] { "[ERROR] broken" }, output);
            // The stack trace written to the file names this test method, because this method is
            // where the exception was thrown.
            Assert.Contains(nameof(LoggerSendsTheExceptionMessageToTheExtraOutputAndTheStackTraceToTheFile), File.ReadAllText(log));
        }

        [Fact]
        public void FindProcessesMatchesTheNameOrTheNameAndADotIgnoringCaseAndKillProcessEndsThem()
        {
            Scratch.NewWorkingFolder();
            // FNXTOOL must match exact by name and dotted by name plus a dot, ignoring case.
            // longer shares the prefix without a dot and must not match.
            var exact = Scratch.StartSleeper("fnxtool");
            var dotted = Scratch.StartSleeper("FnxTool.vshost");
            var longer = Scratch.StartSleeper("fnxtoolbox");
            try
            {
                var found = ProcessUtils.FindProcesses("FNXTOOL");
                Assert.Equal(new[] { exact.Id, dotted.Id }.OrderBy(x => x), found.Select(x => x.Id).OrderBy(x => x));

                found.ForEach(ProcessUtils.KillProcess);
                Assert.True(exact.HasExited && dotted.HasExited);
                Assert.False(longer.HasExited);
            }
            finally
            {
                // longer is the only sleeper the test expects to still be running at this point.
                longer.Kill();
            }
        }

        [Fact]
        public void ExecuteCommandReturnsOutputAndNullOnTimeoutOrMissingProgram()
        {
            Scratch.NewWorkingFolder();
            File.Copy("/bin/sleep", "fnxsleeper");

            Assert.Equal("hello" + Environment.NewLine, WindowsTools.ExecuteCommand("echo", "hello", true, 5000, false));
            // A 300 ms timeout on a 30 s sleep yields null, and the next line checks that the
            // timed-out process was ended rather than left running.
            Assert.Null(WindowsTools.ExecuteCommand(Path.GetFullPath("fnxsleeper"), "30", true, 300, false));
            Assert.DoesNotContain(ProcessUtils.FindProcesses("fnxsleeper"), x => !x.HasExited);
            // A program that cannot be started is expected to return null rather than throw.
            Assert.Null(WindowsTools.ExecuteCommand("fnx-no-such-program", "", true, 5000, false));
        }

        [Fact]
        public void IsTdiDriverExistsFollowsTheTdiDriverFile()
        {
            Scratch.NewWorkingFolder();
            Directory.CreateDirectory("drivers");
            File.WriteAllText(Path.Combine("drivers", "prirenorwfpdrv.sys"), "driver");
            // With only the WFP driver file present, detection must report false, so it does not
            // match just any .sys file. Adding the TDI file flips the result to true.
            Assert.False(DriverTools.IsTdiDriverExists());

            File.WriteAllText(Path.Combine("drivers", "prirenortdidrv.sys"), "driver");
            Assert.True(DriverTools.IsTdiDriverExists());
        }
    }
}
