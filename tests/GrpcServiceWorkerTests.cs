/*
 * Integration tests that run the real GrpcServiceWorker once for the whole class and talk to it
 * over an insecure gRPC channel, and over UDP for discovery. Before calling, tests set registry
 * values: the mode under HKCU and an install location under HKLM. The fixture saves the values it
 * finds at start and writes them back on dispose. Parallel test runs are switched off for the
 * assembly because these tests share the process PATH, the registry, the job data folder and the
 * UDP port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Google.Protobuf;
using Grpc.Core;
using LanlaZa.CAMair.Api.Protocol;
using LanlaZa.CAMair.Api.Protocol.V1;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DCAMair.Tests;

/// <summary>
/// The program's own GrpcServiceWorker on a free local port (and UDP 6643), with stubs/ on PATH.
/// The registry values the tests change are put back afterwards.
/// </summary>
public sealed class RunningWorker : IDisposable
{
    public const string UninstallKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{E93D1F81-6C70-48D6-9E3E-164DB7346874}";
    /// <summary>
    /// Static fields initialize in textual order, so Stubs is set before CamLog is built from it.
    /// </summary>
    public static readonly string Stubs = FindStubs();
    public static readonly string CamLog = Path.Combine(Stubs, "dcam", "CAM.log");

    private readonly GrpcServiceWorker _worker;
    /// <summary>
    /// CreateSubKey opens the key and creates it when absent, so reading the prior value works on a
    /// fresh registry. A null result means the value did not exist, and Write deletes it again on
    /// dispose.
    /// </summary>
    private readonly object _mode = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\camair").GetValue("mode");
    private readonly object _installLocation = Registry.LocalMachine.CreateSubKey(UninstallKey).GetValue("InstallLocation");
    /// <summary>
    /// Field initializers run before the constructor body, so Port is known when the worker is
    /// built.
    /// </summary>
    public readonly int Port = FreePort();
    public readonly Channel Channel;

    public RunningWorker()
    {
        // Putting the stubs directory first means names looked up on PATH resolve there before
        // anywhere else. The change is process-wide and stays for the rest of the run.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        _worker = new GrpcServiceWorker(NullLogger<GrpcServiceWorker>.Instance, Port);
        _worker.StartAsync(CancellationToken.None).Wait();
        Channel = new Channel("127.0.0.1", Port, ChannelCredentials.Insecure);
    }

    public void Dispose()
    {
        Channel.ShutdownAsync().Wait();
        _worker.StopAsync(CancellationToken.None).Wait();
        Write(Registry.CurrentUser, @"SOFTWARE\camair", "mode", _mode);
        Write(Registry.LocalMachine, UninstallKey, "InstallLocation", _installLocation);
    }

    /// <summary>
    /// Sets the value, or deletes it when null, and saves it at once: Mono saves registry changes
    /// only seconds later, and other processes (stubs/powershell) read them from its files.
    /// </summary>
    public static void Write(RegistryKey root, string keyName, string name, object value)
    {
        using var key = root.CreateSubKey(keyName);
        // Passing false makes DeleteValue silent when the value is already absent.
        if (value == null) key.DeleteValue(name, false);
        else key.SetValue(name, value);
        key.Flush();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Binding port 0 makes the OS pick a free port. The listener is stopped at once so the
        // caller can bind that port itself.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindStubs()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs");
    }
}

/// <summary>
/// IClassFixture shares one RunningWorker across every test here, so a registry value set by one
/// test stays until another test overwrites it.
/// </summary>
public class GrpcServiceWorkerTests : IClassFixture<RunningWorker>
{
    private readonly RunningWorker _running;
    private readonly CAMairIntegration.CAMairIntegrationClient _client;

    public GrpcServiceWorkerTests(RunningWorker running)
    {
        _running = running;
        _client = new CAMairIntegration.CAMairIntegrationClient(running.Channel);
    }

    [Theory]
    [InlineData("nexodm1", "NEXOD M1", "WELDAVIK")]
    [InlineData("raymillc", "RAYMill C", "RAY")]
    public void Connect_ListsTheMachineOfTheMode(string mode, string model, string manufacturer)
    {
        RunningWorker.Write(Registry.CurrentUser, @"SOFTWARE\camair", "mode", mode);

        var response = _client.Connect(new ConnectRequest());

        Assert.Equal(3, response.ServerProtocolVersion);
        Assert.Equal("D+CAM Air", response.PicCustomName);
        var machine = Assert.Single(response.MachineIds);
        Assert.Equal(model, machine.MachineModelId);
        Assert.Equal(manufacturer, machine.ManufacturerId);
    }

    [Fact]
    public void GetNeededData_AsksForMeshMountDirectionAndMaterial()
    {
        var response = _client.GetNeededData(new GetNeededDataRequest());

        Assert.True(response.Mesh);
        Assert.True(response.MountDirection);
        Assert.True(response.Material);
    }

    /// <summary>
    /// The first vertex is twice the mount direction. Every direction used has length 1, for
    /// example (0, 0.6, 0.8), so once the mesh is turned to bring that direction onto -Z, the
    /// vertex lands at (0, 0, -2), which AssertJobSaved checks.
    /// </summary>
    private static JobData Job(double x, double y, double z, string material) => new()
    {
        Mesh = new Mesh
        {
            Vertices = { new Point3d { X = 2 * x, Y = 2 * y, Z = 2 * z }, new Point3d(), new Point3d { X = 1.0 } },
            Facets = { new Facet { V0Idx = 0, V1Idx = 1, V2Idx = 2, Normal = new DirectionVector { Z = 1.0 } } },
        },
        MountDirection = new DirectionVector { X = x, Y = y, Z = z },
        JobDescription = new JobDescription { Material = material },
    };

    // Sends the jobs on one StartJob stream; returns the job id answered for each key.
    private async Task<Dictionary<string, string>> StartJobs(params (string Key, JobData Data)[] jobs)
    {
        // Every request is written and the request stream completed before any response is read.
        // Responses are matched by key rather than by position.
        using var call = _client.StartJob();
        foreach (var (key, data) in jobs)
            await call.RequestStream.WriteAsync(new StartJobRequest { Key = key, JobData = data });
        await call.RequestStream.CompleteAsync();
        var answered = new Dictionary<string, string>();
        while (await call.ResponseStream.MoveNext())
            answered.Add(call.ResponseStream.Current.Key, call.ResponseStream.Current.JobId);
        return answered;
    }

    // Each job folder holds the mesh turned so that its mount direction points along -Z, and the
    // job description.
    private static void AssertJobSaved(string jobId, string material)
    {
        var folder = Path.Combine(JobManager.JobDataPath, jobId);
        using var mesh = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "rotatedMesh_0.json")));
        var mountedVertex = mesh.RootElement.GetProperty("Vertices")[0];
        Assert.Equal(0.0, mountedVertex.GetProperty("X").GetDouble(), 9);
        Assert.Equal(0.0, mountedVertex.GetProperty("Y").GetDouble(), 9);
        Assert.Equal(-2.0, mountedVertex.GetProperty("Z").GetDouble(), 9);
        Assert.Contains(material, File.ReadAllText(Path.Combine(folder, "JobDescription_0.json")));
    }

    [Fact]
    public async Task StartJob_SavesEachJobTurnedOntoMinusZ_AndStartsCamOnTheirFolders()
    {
        // Pointing the install location at stubs/dcam lets the job start the program there, which
        // writes CAM.log. The old log is deleted so that only this run's lines are read.
        RunningWorker.Write(Registry.LocalMachine, RunningWorker.UninstallKey, "InstallLocation", Path.Combine(RunningWorker.Stubs, "dcam"));
        File.Delete(RunningWorker.CamLog);

        var answered = await StartJobs(("first", Job(1.0, 0.0, 0.0, "zirconia")), ("second", Job(0.0, 0.6, 0.8, "wax")));

        Assert.Equal(new[] { "first", "second" }, answered.Keys.OrderBy(k => k));
        AssertJobSaved(answered["first"], "zirconia");
        AssertJobSaved(answered["second"], "wax");
        // The log can appear after the stream has ended, so the test polls up to 20 s for it and
        // then waits another half second for lines still being written.
        var deadline = DateTime.Now.AddSeconds(20);
        while (!File.Exists(RunningWorker.CamLog) && DateTime.Now < deadline) await Task.Delay(100);
        await Task.Delay(500);
        var log = File.ReadAllLines(RunningWorker.CamLog);
        var arguments = log.Where(l => l.StartsWith("argument: ")).Select(l => l.Substring("argument: ".Length)).ToList();
        Assert.Equal(new[] { "-sourcetype", "trios-dm" }, arguments.Take(2));
        var folders = answered.Values.Select(id => JobManager.JobDataPath + "/" + id + "/").ToList();
        var expected = folders.SelectMany(f => new[] { "-sourcepath", f, "-designpath", f });
        // Both jobs go to one CAM start: after the two fixed arguments come a -sourcepath and a
        // -designpath pair for each job folder. Sorting both sides makes the comparison
        // independent of job order.
        Assert.Equal(expected.OrderBy(a => a), arguments.Skip(2).OrderBy(a => a));
        foreach (var folder in folders)
            Assert.Contains($"in {folder}: rotatedMesh_0.json", log);
    }

    [Fact]
    public async Task StartJob_WithoutInstallLocation_SavesAndAnswersButStartsNoCam()
    {
        // A null value deletes the install location, so the worker has nowhere to start CAM from.
        // The job must still be saved and answered.
        RunningWorker.Write(Registry.LocalMachine, RunningWorker.UninstallKey, "InstallLocation", null);
        File.Delete(RunningWorker.CamLog);

        var answered = await StartJobs(("only", Job(0.0, 0.0, 1.0, "pmma")));

        AssertJobSaved(answered["only"], "pmma");
        // Two seconds without a log counts as showing that no CAM process was started.
        await Task.Delay(2000);
        Assert.False(File.Exists(RunningWorker.CamLog));
    }

    [Fact]
    public async Task GetJobStatuses_SendsOneNotImplementedStatusThenEnds()
    {
        using var call = _client.GetJobStatuses(new JobStatusRequest());

        Assert.True(await call.ResponseStream.MoveNext());
        Assert.Equal(JobStatus.NotImplemented, call.ResponseStream.Current.CurrentStatus);
        Assert.Equal(ErrorCategory.NotUsed, call.ResponseStream.Current.JobStatusErrorData.Category);
        // A second MoveNext returning false shows that the server ended the stream after one
        // status.
        Assert.False(await call.ResponseStream.MoveNext());
    }

    [Fact]
    public void GetSupportedMajorVersions_IsOne()
    {
        var client = new CAMairMajorVersionCheck.CAMairMajorVersionCheckClient(_running.Channel);

        var response = client.GetSupportedMajorVersions(new GetSupportedMajorVersionsRequest());

        Assert.Equal(new[] { 1 }, response.ServerSupportedMajorVersions);
    }

    [Fact]
    public void Discovery_DropsAPacketThatDoesNotParse_AndAnswersTheNextRequest()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Client.ReceiveTimeout = 1000;
        var discovery = new IPEndPoint(IPAddress.Loopback, 6643);
        var from = new IPEndPoint(IPAddress.Any, 0);

        // The single 0xFF byte does not parse as a request, so no answer comes and Receive raises
        // SocketException once the 1 s ReceiveTimeout passes.
        udp.Send(new byte[] { 0xFF }, 1, discovery);
        Assert.Throws<SocketException>(() => udp.Receive(ref from));

        // A default request must be answered with the worker's gRPC port and this machine's host
        // name.
        var request = new ComponentDiscoveryRequest().ToByteArray();
        udp.Send(request, request.Length, discovery);
        var response = ComponentDiscoveryResponse.Parser.ParseFrom(udp.Receive(ref from));
        Assert.Equal(_running.Port, response.Port);
        Assert.Equal(Dns.GetHostName(), response.Host);
    }
}
