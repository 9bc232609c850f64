/*
 * Runs an external command, optionally elevated, and returns its captured standard output as text.
 * ExecuteCommand builds the process through CreateProcess, which chooses between an elevated shell
 * start with no redirection and a redirected start without the shell. Only the redirected form
 * yields output. While the caller waits, asynchronous read handlers collect stdout and stderr and
 * signal wait handles at the end of each stream. The result is returned only when the process and
 * both streams finish within the timeout, and ConvertConsoleOutput re-encodes it on older Windows
 * with a Cyrillic ANSI code page. Failures are logged and reported as null.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Shared
{
    public static class WindowsTools
    {
        /// <summary>
        /// Returns null when waitForExit is false, on a timeout and on any exception. An elevated
        /// start on Vista or newer captures nothing, so after a successful wait it returns an empty
        /// string.
        /// </summary>
        public static string ExecuteCommand(
            string fileName,
            string arguments,
            bool waitForExit,
            int timeout,
            bool elevate)
        {
            try
            {
                Logger.WriteLogRecord("Executing command: {0} {1} waitForExit={2} timeout={3} elevate={4}",
                                      fileName, arguments, waitForExit, timeout, elevate);

                using (Process process = CreateProcess(fileName, arguments, elevate))
                {
                    var stdOutput = new StringBuilder();
                    var stdError = new StringBuilder();
                    // Output is read only when both streams are redirected and the caller waits.
                    // Otherwise no handlers are attached.
                    bool isRedirected = process.StartInfo.RedirectStandardOutput &&
                                        process.StartInfo.RedirectStandardError && waitForExit;
                    using (var outputWaitHandle = new AutoResetEvent(false))
                    using (var errorWaitHandle = new AutoResetEvent(false))
                    {
                        if (isRedirected)
                        {
                            process.OutputDataReceived += (sender, e) =>
                                                          {
                                                              // Null data marks the end of the stream, so the
                                                              // handle is signalled instead of a line being
                                                              // appended.
                                                              if (e.Data == null)
                                                              {
                                                                  try
                                                                  {
                                                                      outputWaitHandle.Set();
                                                                  }
                                                                  catch (ObjectDisposedException)
                                                                  {
                                                                      // The handler can still run after the using block
                                                                      // has disposed the handle, for example after a
                                                                      // timeout has ended the method. That case is logged
                                                                      // instead of thrown.
                                                                      Logger.WriteLogRecord(
                                                                          @"ExecuteCommand: output wait handle is disposed");
                                                                  }
                                                              }
                                                              else
                                                              {
                                                                  stdOutput.AppendLine(e.Data);
                                                              }
                                                          };
                            process.ErrorDataReceived += (sender, e) =>
                                                         {
                                                             if (e.Data == null)
                                                             {
                                                                 try
                                                                 {
                                                                     errorWaitHandle.Set();
                                                                 }
                                                                 catch (ObjectDisposedException)
                                                                 {
                                                                     Logger.WriteLogRecord(
                                                                         @"ExecuteCommand: error wait handle is disposed");
                                                                 }
                                                             }
                                                             else
                                                             {
                                                                 stdError.AppendLine(e.Data);
                                                             }
                                                         };
                        }

                        // Handlers are attached before Start, and reading begins only after it,
                        // because the asynchronous read calls need a started process.
                        process.Start();
                        if (isRedirected)
                        {
                            process.BeginOutputReadLine();
                            process.BeginErrorReadLine();
                        }

                        if (!waitForExit)
                        {
                            // The started process is left running. Disposing the Process object at
                            // the end of the using block does not stop it.
                            return null;
                        }

                        // A zero or negative timeout means waiting practically without limit, as
                        // int.MaxValue milliseconds.
                        timeout = timeout <= 0 ? int.MaxValue : timeout;
                        bool resultOk = process.WaitForExit(timeout);
                        // The same timeout is applied again to each stream handle, so the total
                        // wait can reach three times the timeout. The handles are not awaited if
                        // the process itself timed out.
                        var redirectsOk = !isRedirected || (resultOk && outputWaitHandle.WaitOne(timeout) &&
                                                            errorWaitHandle.WaitOne(timeout));
                        if (resultOk && redirectsOk)
                        {
                            // Standard error is only logged and is never returned to the caller.
                            if (stdError.Length > 0)
                            {
                                Logger.WriteLogRecord(@"Process {0} standard error: {1}", fileName,
                                                      ConvertConsoleOutput(stdError.ToString()));
                            }
                            return ConvertConsoleOutput(stdOutput.ToString());
                        }

                        // Reached when the process or a stream timed out. The process is killed
                        // only if it is still running, and the method falls through to return
                        // null.
                        if (!process.HasExited)
                        {
                            Logger.WriteLogRecord("Process {0} has timed out timeout={1}. Killing it.", fileName, timeout);
                            process.Kill();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLogRecord("Error executing command {0} {1}: {2}", fileName, arguments, ex.Message);
            }

            return null;
        }

        static Process CreateProcess(String fileName, String arguments, bool elevate)
        {
            var result = new Process {StartInfo = {FileName = fileName, Arguments = arguments, CreateNoWindow = true}};
            // Elevation needs the shell and the runas verb, which rule out redirection. Before
            // Vista the elevate flag is ignored, and the process starts redirected like a normal
            // one.
            if (elevate && IsVistaOrNewer)
            {
                result.StartInfo.Verb = @"runas";
                result.StartInfo.RedirectStandardOutput = false;
                result.StartInfo.RedirectStandardError = false;
                result.StartInfo.UseShellExecute = true;
            }
            else
            {
                result.StartInfo.RedirectStandardOutput = true;
                result.StartInfo.RedirectStandardError = true;
                result.StartInfo.UseShellExecute = false;
            }

            return result;
        }

        public static bool IsVistaOrNewer
        {
            // A major version of 6 or higher counts as Vista or newer.
            get { return Environment.OSVersion.Version.Major >= 6; }
        }

        static string ConvertConsoleOutput(String output)
        {
            // Built-in command output on pre-Vista Windows with a Cyrillic ANSI code page is OEM-encoded
            if (!IsVistaOrNewer && Equals(Encoding.Default, Encoding.GetEncoding(1251)))
            {
                var oemEncoding = Encoding.GetEncoding(866);
                var ansiEncoding = Encoding.Default;

                // The string is turned back into raw bytes with the ANSI code page. Those bytes
                // are then converted as if they were code page 866 into ANSI bytes and decoded
                // again.
                var bytes = ansiEncoding.GetBytes(output);
                var converted = Encoding.Convert(oemEncoding, ansiEncoding, bytes);

                var chars = new char[ansiEncoding.GetCharCount(converted, 0, converted.Length)];
                ansiEncoding.GetChars(converted, 0, converted.Length, chars, 0);

                output = new string(chars);
            }

            return output;
        }
    }
}
