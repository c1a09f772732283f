using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using MelriVan.unit;

namespace MelriVan
{
    /// <summary>
    /// The caller's file, member and line are filled in at compile time, so callers pass only the
    /// value.
    /// </summary>
    internal class Debug
    {
        // Use [CallerMemberName] to get the name of the calling method
        // Use [CallerLineNumber] to get the line number of the call
        public static void WriteLine(String value,
            [CallerFilePath] String filePath = "",
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            // Log message with information about the caller
            write(filePath, lineNumber, memberName, value ?? "");
        }


        public static void WriteLine(Boolean value,
            [CallerFilePath] String filePath = "",
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            // Log message with information about the caller
            write(filePath, lineNumber, memberName, $"{value}");
        }

        public static void WriteLine(int value,
            [CallerFilePath] String filePath = "",
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            // Log message with information about the caller
            write(filePath, lineNumber, memberName, $"{value}");
        }

        public static void WriteLine(float value,
            [CallerFilePath] String filePath = "",
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            // Log message with information about the caller
            write(filePath, lineNumber, memberName, $"{value}");
        }

        private static readonly object lockObject = new object();

        private static void write(string filePath, int lineNumber, string memberName, String value)
        {
            // Keeps the text after the last backslash, e.g. C:\src\Program.cs gives Program.cs. A
            // path using '/' is kept whole.
            var fileName = filePath.Split('\\').Last();
            // Message includes filename, method name, line number
            // and original message
            var logMessage = $"[{DateTime.Now:yyyy MM dd HH:mm:ss}]{fileName}({lineNumber}) {memberName} ==> {value}";
            // Print the message to standard output
            Console.WriteLine(logMessage);

            // The file name carries the hour, so a new log file starts every hour.
            var fileTimeStr = $"{DateTime.Now:yyyy_MM_dd_HH}";

            // Serialises appends from concurrent threads so lines from two callers do not
            // interleave or collide on the open file.
            lock (lockObject)
            {
                // 添加到文本文件
                File.AppendAllText($"{DirectoryManager.LogPath}\\log_{fileTimeStr}.log", logMessage + "\n");
            }
        }
    }
}
