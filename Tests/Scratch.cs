using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share the process's working folder, registry and Logger.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenviNix.Tests
{
    static class Scratch
    {
        const string ROOT = "/tmp/fenvinix-tests";

        /// <summary>
        /// Makes a new empty working folder the current one, once test.runsettings has pointed the
        /// user's folders and the registry at ROOT.
        /// </summary>
        public static string NewWorkingFolder()
        {
            Assert.StartsWith(ROOT, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            var folder = Path.Combine(ROOT, "work", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            return folder;
        }

        /// <summary>Starts a copy of sleep under the given process name.</summary>
        public static Process StartSleeper(string name)
        {
            var path = Path.Combine(Environment.CurrentDirectory, name);
            File.Copy("/bin/sleep", path, true);
            return Process.Start(path, "60");
        }
    }
}
