/*
 * Removes a fixed set of drivers when the tool is run with /remove, and writes each step to a log
 * file. Main checks the arguments and sets the log file. If the process bitness differs from the
 * OS bitness, it starts its own executable again with /remove and does no removal itself.
 * Otherwise RemoveDrivers runs: for each listed driver it stops the service, unregisters it with
 * the NetReg helper, and deletes its file from the system drivers folder.
 */
using System;
using System.IO;
using System.Linq;
using Shared;

namespace Driver_Removal_Tool
{
    class Program
    {
        /// <summary>
        /// Relaunch timeout, twice REGISTRATION_TIMEOUT, since the child process runs several
        /// commands of up to REGISTRATION_TIMEOUT each.
        /// </summary>
        public const int CMD_EXECUTE_COMMAND_TIMEOUT = 120000;

        private const int REGISTRATION_TIMEOUT = 60000;

        private const string REMOVE_DRIVER_ARG = "/remove";

        private const string INSTALLER_64 = @"NetReg\x64\SollenixNetReg.exe";

        private const string INSTALLER_86 = @"NetReg\x86\SollenixNetReg.exe";

        private static string LOG_FILE_NAME = @"Logs\Driver_removal_log.txt";

        /// <summary>
        /// The relative helper path follows the OS bitness, not the process bitness.
        /// </summary>
        public static string NetRegPath
        {
            get
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    return INSTALLER_64;
                }

                return INSTALLER_86;
            }
        }

        static void Main(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                Console.WriteLine("This is internal tool, do not use it");
                return;
            }

            // /remove may appear at any position, and any other arguments are ignored.
            if (args.FirstOrDefault(x => x == REMOVE_DRIVER_ARG) == null)
            {
                Console.WriteLine("Invalid arguments");
                return;
            }

            Logger.SetFileName(LOG_FILE_NAME);

            // Example: a 32-bit process on a 64-bit OS takes this branch.
            if (Environment.Is64BitOperatingSystem != Environment.Is64BitProcess)
            {
                WindowsTools.ExecuteCommand(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Driver_Removal_Tool.exe"), REMOVE_DRIVER_ARG, true, CMD_EXECUTE_COMMAND_TIMEOUT, true);
                return;
            }
            else
            {
                RemoveDrivers();
            }
        }

        /// <summary>
        /// we just delete drivers
        /// </summary>
        private static void RemoveDrivers()
        {
            try
            {
                Logger.WriteLogRecord("Try to delete drivers");
                foreach (string driverName in DriverTools.DriversNamesList)
                {
                    try
                    {
                        string driver = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", driverName);
                        Logger.WriteLogRecord("Deleting driver: {0}", driver);
                        // The service name is the driver file name without its extension, so
                        // "name.sys" gives "name".
                        var serviceName = Path.GetFileNameWithoutExtension(driverName);
                        var outputStr = WindowsTools.ExecuteCommand("sc", "stop " + serviceName, true, REGISTRATION_TIMEOUT, true);
                        Logger.WriteLogRecord("sc output is: {0}", outputStr);
                        outputStr = WindowsTools.ExecuteCommand(NetRegPath, "-u " + serviceName, true, REGISTRATION_TIMEOUT, true);
                        Logger.WriteLogRecord("SollenixNetReg command output is {0}", outputStr);
                        Logger.WriteLogRecord(outputStr);
                        // The stop and unregister steps run even when the file is absent.
                        if (File.Exists(driver))
                        {
                            File.Delete(driver);
                            Logger.WriteLogRecord("Deleted");
                        }
                        else
                        {
                            Logger.WriteLogRecord("Not found");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteException(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex);
            }

        }
    }
}
