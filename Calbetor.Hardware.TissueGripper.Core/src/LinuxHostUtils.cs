/*
 * Runs bash commands on a Linux host to reboot it, list services, read its temperature, rotate
 * journal logs and get its IP addresses. Every helper goes through ExecuteCommand, which starts
 * the process and returns at once, and the readers then consume standard output line by line until
 * end of stream.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Calbetor.Hardware.TissueGripper.Core
{
    public static class LinuxHostUtils
    {
        public static Process ExecuteCommand(string command)
        {
            // The command is wrapped in double quotes and passed to bash -c. Output is redirected
            // so callers can read it, and the process is returned without waiting for it to exit.
            var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \" {command} \"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };

            process.Start();

            return process;
        }

        /// <summary>
        /// Reboots the tool.
        /// </summary>
        public static void RebootTool() => ExecuteCommand("sudo reboot now");
        
        public static List<string> GetRunningServices()
        {
            var runningServices = new List<string>();
            // Every output line is kept, so the list holds whatever systemctl prints, not only
            // service names.
            var process = ExecuteCommand("systemctl list-units --type=service | cat");

            while (!process.StandardOutput.EndOfStream)
            {
                var service = process.StandardOutput.ReadLine();

                if (service != null)
                    runningServices.Add(service);
            }

            return runningServices;
        }

        public static double GetHostTemp()
        {
            double temperature = -1;

            try
            {
                var process = ExecuteCommand("vcgencmd measure_temp");

                while (!process.StandardOutput.EndOfStream)
                {
                    var output = process.StandardOutput.ReadLine();

                    // A line such as temp=48.3'C becomes 48.3. The last line read wins, and a line
                    // that fails to parse sets temperature to 0 rather than leaving -1.
                    if (output != null)
                        double.TryParse(output.Replace("temp=", "").Replace("'C", ""), out temperature);
                }

                return temperature;
            }
            catch
            {
                return temperature;
            }
        }

        public static void RotateJournalLogs()
        {
            // Neither command is awaited, so both may still be running when the method returns.
            ExecuteCommand("sudo journalctl --rotate");
            ExecuteCommand("sudo journalctl --vacuum-time=1s");
        }

        public static string GetHostIpAddress()
        {
            var process = ExecuteCommand("sudo hostname -I");

            while (!process.StandardOutput.EndOfStream)
            {
                var output = process.StandardOutput.ReadLine();

                // hostname -I prints all addresses on one space-separated line, so the result can
                // hold several addresses.
                if (output != null)
                    return output.Trim();
            }

            return string.Empty;
        }
    }
}
