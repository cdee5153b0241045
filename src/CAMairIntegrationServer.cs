/*
 * Serves gRPC calls for an integration client. Connect returns the machine identifiers picked by a
 * "mode" value in the current user's registry. GetNeededData and GetJobStatuses pass straight to
 * the shared JobManager. StartJob collects a stream of keyed job data, hands it to JobManager,
 * streams back the key/job id pairs, then starts an installed executable with a source and design
 * path for each accepted job. The install folder comes from a PowerShell query of an uninstall
 * registry entry, and a second service reports major version 1.
 */
using Google.Protobuf.Collections;
using Microsoft.Extensions.Configuration;
using LanlaZa.CAMair.Api.Protocol.V1;
using System.Net.Mail;
using System.Windows.Forms;
using Grpc.Core;
using LanlaZa.CAMair.Api.Protocol;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration.CommandLine;
using System.Diagnostics;
using CommandLine;
using Microsoft.Win32;
using System.IO;

namespace DCAMair
{
    /// <summary>
    /// Every handler uses the one JobManager given to the constructor, so state on it such as
    /// workCount is shared by all calls.
    /// </summary>
    class CAMairIntegrationGrpcServer : CAMairIntegration.CAMairIntegrationBase
    {

        private readonly JobManager _jobManager;

        /// <summary>
        /// Compared case-sensitively with the value from _nowMode. Any other value, including the
        /// empty string returned when the key is missing, falls back to JobManager.MachineIds.
        /// </summary>
        private string DEF_NEXOD_M1 = "nexodm1";
        private string DEF_RayMill_C = "raymillc";

        public CAMairIntegrationGrpcServer(JobManager jobManager)
        {
            _jobManager = jobManager;
        }

        public override Task<ConnectResponse> Connect(ConnectRequest request, ServerCallContext context)
        {
            // The mode is read on every Connect, so a registry change applies to the next client
            // without a server restart.
            string nowMode = _nowMode();

            List<MachineIdentifier> nowMachineIds;
            if (nowMode == DEF_NEXOD_M1)
            {
                nowMachineIds = _jobManager.MachineIdsNEXODM1;
            }
            else if (nowMode == DEF_RayMill_C)
            {
                nowMachineIds = _jobManager.MachineIdsRayMillC;
            }
            else
            {
                nowMachineIds = _jobManager.MachineIds;
            }
            // The protocol version is a constant 3 whatever the request says, and the MachineIds
            // collection initializer adds every element of the chosen list.
            return Task.FromResult(new ConnectResponse
            {
                ServerProtocolVersion = 3,
                MachineIds = { nowMachineIds },
                PicCustomName = _jobManager.PicDisplayName
            });
        }

        public override async Task<GetNeededDataResponse> GetNeededData(GetNeededDataRequest request, ServerCallContext context)
        {
            return await _jobManager.GetNeededData(request);
        }

        public override async Task StartJob(IAsyncStreamReader<StartJobRequest> requestStream, IServerStreamWriter<StartJobResponse> responseStream, ServerCallContext context)
        {
            //ストリームを受信する
            //受信したストリームは、このメソッドの最後でまとめて処理するために、一時的に記録しておく
            var accumulatedData = new Dictionary<string, JobData>();
            var key = "";
            var jobId = "";

            while (await requestStream.MoveNext())
            {
                // If a key arrives more than once, only its first JobData is kept and later ones
                // are dropped. The whole stream is read before JobManager sees anything, so no
                // response is written until the client finishes sending.
                if (!accumulatedData.TryGetValue(requestStream.Current.Key, out JobData existingData))
                {
                    accumulatedData.Add(requestStream.Current.Key, requestStream.Current.JobData);
                }
            }

            // These pairs drive both the response stream and the launch arguments below, so each
            // job gets one StartJobResponse and, if its folder passes the check, one pair of path
            // arguments.
            var keyJobIdDictionary = _jobManager.StartJob(accumulatedData);

            foreach (var d in keyJobIdDictionary)
            {
                (key, jobId) = d;
                await responseStream.WriteAsync(new StartJobResponse
                {
                    JobId = jobId,
                    Key = key
                });
                Console.WriteLine(key);
                Console.WriteLine(jobId);
            }

            //D+CAMの起動開始

            //インストール先ディレクトリ取得
            string subKeyPath = @"HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{E93D1F81-6C70-48D6-9E3E-164DB7346874}";
            string valueName = "InstallLocation";

            // Returns null on an exception and an empty string when PowerShell prints nothing. The
            // IsNullOrEmpty checks treat both cases as not installed.
            string registryValue = ReadRegistryValueWithPowerShell(subKeyPath, valueName);
            if (!string.IsNullOrEmpty(registryValue))
            {
                Console.WriteLine("Registry Value: " + registryValue);
            }
            else
            {
                Console.WriteLine("Failed to read the registry value.");
            }

            if (!string.IsNullOrEmpty(registryValue))
            {
                registryValue += "\\bin" + "\\CAM.exe";
                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.FileName = registryValue;

                Console.WriteLine(_jobManager.savedResult);
                // work is only logged. The real arguments go through Arguments, each one quoted,
                // so each path stays one argument even if it contains spaces.
                string work = "-sourcetype trios-dm";
                processInfo.Arguments = "\"-sourcetype\" \"trios-dm\"";

                // The job folders were saved under JobManager.JobDataPath. GetFullPath gives
                // "C:\ddstemp\3shape\" with a trailing separator, so the prefix test below rejects
                // siblings such as "C:\ddstemp\3shape2\".
                string baseDir = Path.GetFullPath(JobManager.JobDataPath + "/");
                foreach (var d in keyJobIdDictionary)
                {
                    (key, jobId) = d;
                    string path = JobManager.JobDataPath + "/" + jobId;
                    string fullPath = Path.GetFullPath(path);
                    // The prefix test rejects a jobId such as "..\other", which resolves above
                    // baseDir. The length test rejects a jobId that resolves to baseDir itself,
                    // for example an empty one.
                    if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || fullPath.Length <= baseDir.Length)
                    {
                        Console.WriteLine("Skipped job folder outside work directory: " + jobId);
                        continue;
                    }
                    work += " -sourcepath ";
                    work = work + path + "/";
                    work += " -designpath ";
                    work = work + path + "/";
                    // Each job passes the same folder, with a trailing slash, as both source and
                    // design path, in the order JobManager returned the pairs.
                    processInfo.Arguments += " \"-sourcepath\" \"" + path + "/\"";
                    processInfo.Arguments += " \"-designpath\" \"" + path + "/\"";
                }
                Console.WriteLine(work);

                Console.WriteLine("workcount");
                Console.WriteLine(_jobManager.workCount);

                // プロセスを開始
                using (Process process = new Process())
                {
                    process.StartInfo = processInfo;
                    // The handler does not wait for the program to exit. Disposing the Process
                    // object releases only its handle, and the started program keeps running.
                    process.Start();
                }
            }
            else
            {
                Console.WriteLine("Not install D+CAM");
            }
            // Resets the counter after each StartJob, whether or not the executable was found.
            // This is reached only if nothing above throws.
            _jobManager.workCount = 0;
        }

        public override async Task GetJobStatuses(JobStatusRequest request, IServerStreamWriter<JobStatusResponse> responseStream, ServerCallContext context)
        {
            // The request's contents are not passed on, and updates are written to this caller's
            // stream until JobManager returns.
            await _jobManager.SendJobStatusUpdatesForJob(responseStream);
        }
        /// <summary>
        /// Runs Get-ItemProperty in a hidden PowerShell process and returns its trimmed standard
        /// output. The script goes through -EncodedCommand as Base64 of its UTF-16LE bytes, so
        /// braces and quotes in the path need no command-line escaping. Any exception, such as
        /// PowerShell not being found, gives null.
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
        /// Doubles each single quote so the value stays one single-quoted PowerShell literal, for
        /// example it's becomes 'it''s'. Null becomes empty.
        /// </summary>
        private static string EscapeForPowerShell(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// A missing key or mode value yields "", which selects the default machine list in
        /// Connect.
        /// </summary>
        private string _nowMode()
        {
            using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\camair"))
            {
                // キーから値を取得
                return regkey?.GetValue("mode")?.ToString() ?? "";
            }
        }
    }

    /// <summary>
    /// Answers with the single major version 1, whatever the request holds.
    /// </summary>
    public class CAMairMajorVersionCheckGrpcServer : CAMairMajorVersionCheck.CAMairMajorVersionCheckBase
    {
        public override Task<GetSupportedMajorVersionsResponse> GetSupportedMajorVersions(
            GetSupportedMajorVersionsRequest request, ServerCallContext context)
        {
            return Task.FromResult(
                new GetSupportedMajorVersionsResponse
                {
                    ServerSupportedMajorVersions = {1}
                });
        }
    }

    public class CommandLineOptions
    {
        /// <summary>
        /// Parsed by the CommandLine library. Without -p or --Port the value is 21836.
        /// </summary>
        [Option('p', "Port", HelpText = "Port on which server will listen to incoming requests", Default = 21836)]
        public int Port { get; set; }
    }

}
