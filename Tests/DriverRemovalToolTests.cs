/*
 * Runs the driver removal executable under Mono in a fresh working folder seeded with one fake
 * file per known driver name. The tests check that only the exact /remove argument deletes the
 * files and writes an OK record to the tool's log. With no argument or a differently cased one,
 * the tool prints a message and every file stays.
 */
using System;
using System.Diagnostics;
using System.IO;
using Shared;
using Xunit;

namespace FenviNix.Tests
{
    public class DriverRemovalToolTests
    {
        /// <summary>
        /// The drivers folder is created relative to the current working folder, and RunTool starts
        /// the tool in that same folder, so both see the same files.
        /// </summary>
        static string SeedDrivers()
        {
            Directory.CreateDirectory("drivers");
            foreach (var driver in DriverTools.DriversNamesList)
            {
                File.WriteAllText(Path.Combine("drivers", driver), "driver");
            }

            return "drivers";
        }

        static string RunTool(string arguments)
        {
            var tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Driver_Removal_Tool.exe");
            var startInfo = new ProcessStartInfo("mono", "\"" + tool + "\" " + arguments)
                            {
                                WorkingDirectory = Environment.CurrentDirectory,
                                UseShellExecute = false,
                                RedirectStandardOutput = true
                            };
            using (var process = Process.Start(startInfo))
            {
                // All output is read before WaitForExit, so a child that fills the redirected pipe
                // cannot block both processes.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void RemoveDeletesTheDriverFilesAndLogs()
        {
            Scratch.NewWorkingFolder();
            var drivers = SeedDrivers();

            RunTool("/remove");

            Assert.Empty(Directory.GetFiles(drivers));
            Assert.Contains("[OK] Deleted", File.ReadAllText(Path.Combine("Logs", "Driver_removal_log.txt")));
        }

        [Fact]
        public void NoArgumentOrAnotherArgumentDeletesNothing()
        {
            Scratch.NewWorkingFolder();
            var drivers = SeedDrivers();

            Assert.Equal("This is internal tool, do not use it", RunTool("").Trim());
            // The uppercase /REMOVE being rejected shows that the argument check is
            // case-sensitive.
            Assert.Equal("Invalid arguments", RunTool("/REMOVE").Trim());
            Assert.Equal(DriverTools.DriversNamesList.Count, Directory.GetFiles(drivers).Length);
        }
    }
}
