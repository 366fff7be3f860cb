using System;
using System.IO;
using System.Text;
using FensaZa.Controls;

namespace FensaZa
{
    /// <summary>
    /// Static class that logs string messages to a trace viewer and file
    /// </summary>
    public static class Log
    {
        private static string fileName;
        public static CtrlTrace TraceControl { get; set; }

        static Log()
        {
            // A relative path, resolved against the process working directory at each write, the
            // same folder searched for .dfu files.
            fileName = "FensaZa.log";
        }

        #region public methods

        /// <summary>
        /// Writes an info message in the log file and the Trace viewer.
        /// </summary>
        /// <param name="format">The message with format parameters</param>
        /// <param name="parameters">Parameters used in the message format</param>
        public static void Info(string format, params object[] parameters)
        {
            addTraceItem(format, CtrlTrace.TraceItem.TraceType.Info, parameters);
        }

        /// <summary>
        /// Writes a warning message in the log file and the Trace viewer.
        /// </summary>
        /// <param name="format">The message with format parameters</param>
        /// <param name="parameters">Parameters used in the message format</param>
        public static void Warning(string format, params object[] parameters)
        {
            addTraceItem(format, CtrlTrace.TraceItem.TraceType.Warning, parameters);
        }

        /// <summary>
        /// Writes an error message in the log file and the Trace viewer.
        /// </summary>
        /// <param name="format">The message with format parameters</param>
        /// <param name="parameters">Parameters used in the message format</param>
        public static void Error(string format, params object[] parameters)
        {
            addTraceItem(format, CtrlTrace.TraceItem.TraceType.Error, parameters);
        }

        /// <summary>
        /// Write a trace command in the log file and Trace viewer
        /// </summary>
        public static void Trace(string message)
        {
            addTraceItem(message, CtrlTrace.TraceItem.TraceType.Trace);
        }

        /// <summary>
        /// Write a command in hexadecimal in the log file.
        /// </summary>
        /// <param name="hexStr">Command string in hexadecimal format</param>
        /// <param name="traceType">Can be CmdRequest or CmdReply</param>
        public static void Command(string hexStr, CtrlTrace.TraceItem.TraceType traceType)
        {
            addTraceItem(hexStr, traceType);
        }
        #endregion

        /// <summary>
        /// Each message goes to the trace control when one is set and is then appended to the file.
        /// Any exception is swallowed and noted on the console, so logging never stops the caller.
        /// </summary>
        private static void addTraceItem(string format, CtrlTrace.TraceItem.TraceType traceType, params object[] parameters)
        {
            CtrlTrace.TraceItem item;

            // Write error must not prevent the application to perform is task.
            // This is the reason why we need to catch the exceptions
            try
            {
                item = new CtrlTrace.TraceItem(traceType, format, parameters);

                if (TraceControl != null)
                    TraceControl.AddTraceItems(new System.Collections.Generic.List<CtrlTrace.TraceItem>
                                               {
                                                   item
                                               });

                // The line layout is time, a four-character type tag, then the message, e.g.
                // "09:05:03.042 E   Verify failed". Tags of equal width keep the messages aligned.
                StringBuilder traceLine = new StringBuilder($"{item.DateTime.Hour:D2}:{item.DateTime.Minute:D2}:{item.DateTime.Second:D2}.{item.DateTime.Millisecond:D3} ");
                switch (item.Type)
                {
                    case CtrlTrace.TraceItem.TraceType.Info:
                        traceLine.Append("    ");
                        break;
                    case CtrlTrace.TraceItem.TraceType.Warning:
                        traceLine.Append("W   ");
                        break;
                    case CtrlTrace.TraceItem.TraceType.Error:
                        traceLine.Append("E   ");
                        break;
                    case CtrlTrace.TraceItem.TraceType.CmdRequest:
                        traceLine.Append("Req ");
                        break;
                    case CtrlTrace.TraceItem.TraceType.CmdReply:
                        traceLine.Append("Rep ");
                        break;
                    case CtrlTrace.TraceItem.TraceType.Trace:
                        traceLine.Append("T   ");
                        break;
                }

                traceLine.AppendLine(item.Message);
                // The file is opened and closed for each line.
                File.AppendAllText(fileName, traceLine.ToString());
            }
            catch (Exception)
            {
                // Braces in the format string are shown as brackets in the console note.
                string format2 = format.Replace('{', '[');
                format2 = format2.Replace('}', ']');
                System.Console.WriteLine("Log exception for format string {0}", format2);
            }
        }
    }
}
