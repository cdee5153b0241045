/*
 * Starts an updater executable from the same install folder that the integration server reads,
 * asking for elevation through the "runas" verb and passing update arguments. The folder is found
 * by a PowerShell registry query that copies the server's helper. updateEXEStart reports only
 * whether the process could be started, not whether the update succeeded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;


namespace DCAMAIR
{
    /// <summary>
    /// Holds no state, and the constructor only logs.
    /// </summary>
    class Updater
    {
        public Updater()
        {
            Console.WriteLine("startUpdater");
        }

        /// <summary>
        /// Returns true once Start returns without throwing. The program is not awaited and its
        /// exit code is never read. Any exception, such as the elevation prompt being declined, is
        /// logged and gives false.
        /// </summary>
        public Boolean updateEXEStart()
        {
            Boolean flag = false;
            Console.WriteLine("exeStart");
            //インストール先ディレクトリ取得
            string subKeyPath = @"HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{E93D1F81-6C70-48D6-9E3E-164DB7346874}";
            string valueName = "InstallLocation";
            string path = ReadRegistryValueWithPowerShell(subKeyPath, valueName);
            path += "\\bin" + "\\manager.exe";
            Console.WriteLine(path);
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.FileName = path;
            processInfo.Arguments = "callAPI -camairupdate true";
            processInfo.Verb = "runas";

            try
            {
                // プロセスを開始
                using (Process process = new Process())
                {
                    process.StartInfo = processInfo;
                    process.Start();
                    flag = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            return flag;
        }

        /// <summary>
        /// Returns PowerShell's trimmed output: empty when it prints nothing, null on an exception.
        /// </summary>
        public static string ReadRegistryValueWithPowerShell(string registryPath, string valueName)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell";
                string script = $"Get-ItemProperty -Path '{EscapeForPowerShell(registryPath)}' -Name '{EscapeForPowerShell(valueName)}' | Select-Object -ExpandProperty '{EscapeForPowerShell(valueName)}'";
                psi.Arguments = "-EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (Process process = Process.Start(psi))
                {
                    using (StreamReader reader = process.StandardOutput)
                    {
                        return reader.ReadToEnd().Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Doubles single quotes so each value stays one quoted PowerShell literal. Null becomes
        /// empty.
        /// </summary>
        private static string EscapeForPowerShell(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
    }
}
