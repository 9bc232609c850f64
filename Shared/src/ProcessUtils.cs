/*
 * Finds running processes by name and kills them, logging each step and each error through Logger
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Shared
{
    public static class ProcessUtils
    {
        public static List<Process> FindProcesses(string processName)
        {
            var result = new List<Process>();
            try
            {
                var allProcesses = Process.GetProcesses();
                foreach (var process in allProcesses)
                {
                    var name = process.ProcessName;
                    // Matches, case-insensitively, either the exact name or the name followed by a
                    // dot, so "app" finds "App" and "app.host" but not "application".
                    if (name.Equals(processName, StringComparison.InvariantCultureIgnoreCase) ||
                        name.StartsWith(processName + @".", StringComparison.InvariantCultureIgnoreCase))
                    {
                        result.Add(process);
                    }
                }
            }
            catch (Exception ex)
            {
                // Processes matched before the failure stay in the returned list.
                Logger.WriteException(ex);
            }

            return result;
        }

        public static void KillProcess(Process process)
        {
            try
            {
                Logger.WriteLogRecord("Try to kill process: {0}", process.ProcessName);

                process.Kill();
                // Waits up to 5000 ms. A slower exit is turned into an exception so that it is
                // logged the same way as a failed Kill.
                if (!process.WaitForExit(5000))
                {
                    throw new Exception("Process killing take too long...");
                }

                Logger.WriteLogRecord("Process kiled");
            }
            catch (Exception ex)
            {
                Logger.WriteLogRecord("Can't kill process");
                Logger.WriteException(ex);
            }
        }
    }
}
