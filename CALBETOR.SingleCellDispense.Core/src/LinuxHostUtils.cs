/*
 * Runs shell commands on the Linux host through /bin/bash to reboot it, list systemd services,
 * read the CPU temperature, rotate the journal and get its IP address. ExecuteCommand starts a
 * process and returns it at once without waiting for it to finish. Methods that need a result read
 * its standard output line by line until the end of the stream. RebootTool and RotateJournalLogs
 * start their commands and return without reading anything. Standard error is redirected too, but
 * only standard output is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;

namespace CALBETOR.SingleCellDispense.Core
{
    public static class LinuxHostUtils
    {
        /// <summary>
        /// Execute bash command.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public static Process ExecuteCommand(string command)
        {
            Process process = new Process()
            {
                StartInfo =
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \" {command} \"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true

                }
            };

            process.Start();

            // The process is already started, and the caller owns it and its redirected streams.
            return process;
        }


        /// <summary>
        /// Reboot the host.
        /// </summary>
        public static void RebootTool()
        {
            // Returns as soon as the process starts and does not wait for the reboot.
            ExecuteCommand("sudo reboot now");
        }

        /// <summary>
        /// Get the running systemd services of the host.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetRunningServices()
        {
            List<string> services = new List<string>();
            var process = ExecuteCommand("systemctl list-units --type=service | cat");

            // Every output line is kept as is, including systemctl's header and legend text, with
            // no parsing into unit names.
            while (!process.StandardOutput.EndOfStream)
            {
                string line = process.StandardOutput.ReadLine();
                if (line != null)
                {
                    services.Add(line);
                }
            }
            return services;
        }



        /// <summary>
        /// Get the current host CPU temperature.
        /// </summary>
        /// <returns></returns>
        public static double GetHostTemp()
        {
            // Stays -1 only when nothing is read. TryParse writes 0 into temperature when a line
            // does not parse.
            double temperature = -1;

            try
            {
                var process = ExecuteCommand("vcgencmd measure_temp");

                while (!process.StandardOutput.EndOfStream)
                {
                    string line = process.StandardOutput.ReadLine();
                    if (line != null)
                    {
                        // For example, "temp=48.3'C" becomes "48.3" and parses to 48.3. If there
                        // are several lines, the last one read wins.
                        double.TryParse(line.Replace("temp=", "").Replace("'C", ""), out temperature);
                    }

                }
                return temperature;
            }
            catch
            {
                return temperature;
            }
        }

        /// <summary>
        /// Rotate journalctl logs.
        /// </summary>
        public static void RotateJournalLogs()
        {
            ExecuteCommand("sudo journalctl --rotate");
            ExecuteCommand("sudo journalctl --vacuum-time=1s");
        }


        /// <summary>
        /// Get the IP address of the host.
        /// </summary>
        /// <returns></returns>
        public static string GetHostIpAddress()
        {
            // Returns the first output line trimmed. If the host has several addresses, they all
            // appear in that one space-separated string. An empty string means there was no
            // output.
            var process = ExecuteCommand("sudo hostname -I");

            while (!process.StandardOutput.EndOfStream)
            {
                string line = process.StandardOutput.ReadLine();
                if (line != null)
                {
                    return line.Trim();
                }
            }
            return string.Empty;
        }

    }
}
