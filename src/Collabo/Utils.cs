/*
 * Writes timestamped log lines to a file in the user's local application data folder, and clears a
 * console line. The static constructor finds the base folder. GetLogPath adds a ClientName
 * subfolder and builds the file name from the entry assembly name and the addendum. The addendum
 * only affects the file name if SetFileNameAddendum runs before the first successful Log call,
 * because Log opens the file once and keeps that stream for every later call.
 */
using System;
using System.IO;

using System.Reflection;
using System.Text;

namespace Collabo
{
    static class Utils
    {
        public static readonly string m_appLocalPath = null;
        private static readonly object m_WriteLock = new object();

        private static string m_fileNameAddendum = "";
        private static FileStream m_fileStream = null;

        static Utils()
        {
            try
            {
                // If the lookup throws, the path stays null and Log skips file output.
                m_appLocalPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            catch (Exception)
            { }
        }

        public static string GetLogPath(string filename)
        {
            var ds = Path.DirectorySeparatorChar;
			string appPath = m_appLocalPath + ds + Constants.ClientName + ds;
			// For example, "Router" with addendum "a" gives "Router_a.log", and an empty addendum
			// gives "Router_.log".
			string fullFilename = filename + "_" + m_fileNameAddendum + ".log";
            try
            {
                Directory.CreateDirectory(appPath);
            }
            catch (Exception)
            { }
			return appPath + fullFilename;
		}

        public static void SetFileNameAddendum(string addendum) {
            m_fileNameAddendum = addendum;
        }

        public static void Log(string text, bool writeInConsole = false)
        {
            // The lock makes console output, opening the stream and writes take turns across
            // threads.
            lock (m_WriteLock)
            {
                if (writeInConsole) Console.WriteLine(text);

                if (string.IsNullOrEmpty(m_appLocalPath))
                    return;

                var appName = Assembly.GetEntryAssembly().GetName().Name;
                var time = DateTime.Now;
                byte[] b = Encoding.UTF8.GetBytes(string.Format("{0} - {1:yyyy-MM-dd HH:mm:ss.fff}: {2}\n", appName, time, text));
                
				if (m_fileStream == null)
                {
                    try
                    {
						// Create empties an old log, so each run starts a fresh one.
						m_fileStream = File.Create(GetLogPath(appName));
					}
                    catch (Exception)
                    {
                        // A failed create leaves the stream null, so the next call tries again.
                        return;
                    }
                }
                
				try
				{
					m_fileStream.Write(b, 0, b.Length);
					m_fileStream.Flush();
				}
				catch (System.IO.IOException)
				{
					return;
				}
			}
        }

        public static void ClearCurrentConsoleLine()
        {
            int currentLineCursor = Console.CursorTop;
            Console.SetCursorPosition(0,Console.CursorTop);
            // Overwrites the line with spaces, then puts the cursor back at the start of that
            // line.
            Console.Write(new string(' ', Console.WindowWidth));
            Console.SetCursorPosition(0, currentLineCursor);
        }
    }
}
