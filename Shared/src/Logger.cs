/*
 * Keeps one log file path and an optional callback in static fields that every caller in the
 * process shares. SetFileName should run first: it stores the path, creates the folder and deletes
 * any old file, so each run starts with a fresh log. Records then go to the callback, the console
 * and the file, while exceptions go to the callback and the file only. Every method catches its
 * own failures and prints them to the console instead of throwing.
 */
using System;
using System.IO;

namespace Shared
{
    public static class Logger
    {
        /// <summary>
        /// Null until SetFileName runs, so appends made before then fail inside the try and only
        /// print an error to the console.
        /// </summary>
        static string m_FileName;
        static Action<string> m_AdditionalAddToLogAction;

        public static void SetFileName(String filename)
        {
            try
            {
                m_FileName = filename;

                var directoryName = Path.GetDirectoryName(m_FileName);
                if (!String.IsNullOrEmpty(directoryName))
                {
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                }

                // Deletes the previous log so that later appends start from an empty file.
                if (File.Exists(m_FileName))
                {
                    File.Delete(m_FileName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// The record goes through String.Format only when parameters are given, so a record
        /// without parameters is written as it is, braces included.
        /// </summary>
        public static void WriteLogRecord(String record, params object[] parameters)
        {
            try
            {
                var logRecord = "[OK] " + record;
                if (parameters != null && parameters.Length > 0)
                {
                    logRecord = String.Format(logRecord, parameters);
                }

                if (m_AdditionalAddToLogAction != null)
                {
                    m_AdditionalAddToLogAction(logRecord);
                }

                Console.WriteLine(logRecord);

                File.AppendAllText(m_FileName, logRecord + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while saving error record: " + ex.Message);
            }
        }

        public static void WriteException(Exception exception)
        {
            try
            {
                if (m_AdditionalAddToLogAction != null)
                {
                    // The callback gets only the message, while the file also gets the stack
                    // trace.
                    m_AdditionalAddToLogAction("[ERROR] " + exception.Message);
                }

                var exceptionText = exception.Message + Environment.NewLine + exception.StackTrace + Environment.NewLine;

                File.AppendAllText(m_FileName, exceptionText);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while saving error report: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces any earlier callback, and passing null turns the extra output off.
        /// </summary>
        public static void SetAdditionalOutput(Action<string> addItem)
        {
            m_AdditionalAddToLogAction = addItem;
        }
    }
}
