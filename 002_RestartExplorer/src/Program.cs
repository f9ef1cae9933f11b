/*
 * Closes or starts the Windows shell based on one command-line argument. Main gathers all running
 * processes named explorer; "close" kills each one, skipping any that throw Win32Exception, and
 * "start" launches explorer.exe only if none is running. Any other argument or argument count does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace RestartExplorer
{
    class Program
    {
        /// <summary>
        /// ProcessName has no .exe suffix, so the lowered name is compared to "explorer".
        /// </summary>
        private static List<Process> GetExplorers()
        {
            List<Process> exes = new List<Process>();
            Process[] processlist = Process.GetProcesses();

            foreach (Process theprocess in processlist)
            {
                if (theprocess.ProcessName.ToLower() == "explorer")
                {
                    exes.Add(theprocess);
                    
                }
            }

            return exes;
        }

        static void Main(string[] args)
        {
            if (args.Length == 1)
            {
                List<Process> exes = GetExplorers();

                if (args[0].ToLower() == "close")
                {
                    foreach (var item in exes)
                    {
                        try
                        {
                            item.Kill();
                        }
                        catch (Win32Exception)
                        {
                            // Another user's shell can't be ended; the others still are.
                        }
                    }
                }
                else if (args[0].ToLower() == "start")
                {
                    // The launch is skipped if any explorer process remains, such as one that
                    // close could not kill.
                    if (exes.Count == 0)
                    {
                        Process.Start("explorer.exe");
                    }
                }
            }
        }
    }
}
