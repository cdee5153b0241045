/*
 * End-to-end tests start the built program as a user would and watch it from outside: through the
 * Mono registry files under a private HOME, its gRPC port and its console output. ProgramRun
 * launches one copy and finds its process id by comparing the running copies before and after the
 * launch. StartedProgram runs one copy for a whole test class.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Grpc.Core;
using LanlaZa.CAMair.Api.Protocol.V1;
using Xunit;

namespace DCAMair.Tests;

/// <summary>
/// DCAMair.exe started as a user starts it: under the test's display, from a pseudo-terminal
/// (`script`) whose input stays open, with its own empty HOME and so its own empty HKCU.
/// </summary>
public sealed class ProgramRun : IDisposable
{
    /// <summary>
    /// The constructor replaces this fresh path when a shared home is passed, and only a home it
    /// made itself is deleted on dispose.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "dcamair-home-" + Guid.NewGuid());
    public readonly Process Script;
    private readonly StringBuilder _output = new();
    private readonly int _programId;
    private readonly bool _ownsHome;

    public ProgramRun(string arguments, string home = null)
    {
        _ownsHome = home == null;
        Home = home ?? Home;
        var before = Process.GetProcessesByName("DCAMair").Select(p => p.Id).ToList();
        // script -qfc runs the command in a pseudo-terminal, discards its transcript to /dev/null
        // and flushes as output arrives, so the program's console lines reach the redirected
        // stdout.
        var start = new ProcessStartInfo("script", $"-qfc \"./DCAMair DCAMair.exe {arguments}\" /dev/null")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.EnvironmentVariables["HOME"] = Home;
        Script = Process.Start(start);
        Script.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Script.BeginOutputReadLine();
        // Waits for a new copy to appear, or for script to end when the copy quits at once. If no
        // new copy is found, FirstOrDefault leaves _programId at 0.
        WaitUntil(() => Script.HasExited || Process.GetProcessesByName("DCAMair").Any(p => !before.Contains(p.Id)));
        _programId = Process.GetProcessesByName("DCAMair").Select(p => p.Id).FirstOrDefault(id => !before.Contains(id));
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public void Dispose()
    {
        // Either exception means the process is already gone, so there is nothing to kill.
        try { Process.GetProcessById(_programId).Kill(); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { } // it has ended
        // script ends when the program has ended.
        if (!Script.WaitForExit(10000)) Script.Kill();
        if (_ownsHome && Directory.Exists(Home)) Directory.Delete(Home, true);
    }

    public static void WaitUntil(Func<bool> condition, int seconds = 60)
    {
        for (var deadline = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(200))
            Assert.True(DateTime.Now < deadline, "waited " + seconds + " s in vain");
    }

    /// <summary>
    /// A value of the HKCU key as Mono keeps it (~/.mono/registry/CurrentUser/key/values.xml); null
    /// when absent.
    /// </summary>
    public string CurrentUserValue(string key, string name)
    {
        // The key path is lowercased and its backslashes become folders: SOFTWARE\camair maps to
        // .mono/registry/CurrentUser/software/camair/values.xml.
        var file = Path.Combine(Home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        if (!File.Exists(file)) return null;
        return XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value;
    }

    public static ConnectResponse Connect(int port)
    {
        var channel = new Channel("127.0.0.1", port, ChannelCredentials.Insecure);
        try
        {
            // The 2 s deadline keeps a port that does not answer from blocking. The RpcException
            // it raises is what Answers treats as not ready yet.
            return new CAMairIntegration.CAMairIntegrationClient(channel).Connect(new ConnectRequest(), deadline: DateTime.UtcNow.AddSeconds(2));
        }
        finally
        {
            channel.ShutdownAsync().Wait();
        }
    }
}

public sealed class StartedProgram : IDisposable
{
    public readonly int Port = RunningWorker.FreePort();
    public readonly ProgramRun Run;

    public StartedProgram()
    {
        Run = new ProgramRun("--Port " + Port);
        // The fixture counts as ready only once Connect on the chosen port answers with protocol
        // version 3.
        ProgramRun.WaitUntil(() => Answers(Port));
    }

    public static bool Answers(int port)
    {
        try { return ProgramRun.Connect(port).ServerProtocolVersion == 3; }
        catch (RpcException) { return false; }
    }

    public void Dispose() => Run.Dispose();
}

public class TrayProgramTests : IClassFixture<StartedProgram>
{
    private readonly StartedProgram _started;

    public TrayProgramTests(StartedProgram started) => _started = started;

    [Fact]
    public void Start_WritesTheDefaultModeAndTheRunEntry_AndAnswersOnTheGivenPort()
    {
        var run = _started.Run;

        // The values may not be written yet when the fixture is ready, so the test polls for them.
        ProgramRun.WaitUntil(() => run.CurrentUserValue(@"SOFTWARE\camair", "mode") == "raymillc"
            && run.CurrentUserValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "DCAMAIR_AUTO") != null);
        var runEntry = run.CurrentUserValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "DCAMAIR_AUTO");
        Assert.Equal("\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DCAMair.exe") + "\"", runEntry);
        Assert.Equal("RAYMill C", ProgramRun.Connect(_started.Port).MachineIds.Single().MachineModelId);
    }

    [Fact]
    public void ASecondCopy_EndsAtOnce_AndTheFirstKeepsAnswering()
    {
        // The second copy shares the first one's HOME and so its registry. It must end by itself
        // within 30 s while the first copy keeps answering.
        using var second = new ProgramRun("--Port " + RunningWorker.FreePort(), _started.Run.Home);

        Assert.True(second.Script.WaitForExit(30000));
        Assert.True(StartedProgram.Answers(_started.Port));
    }
}

public class CommandLineTests
{
    [Fact]
    public void ABadOption_StartsNoHost()
    {
        using var run = new ProgramRun("--Port abc");

        // ERROR(S) shows the option parser rejected the non-numeric port. The extra three seconds
        // give a host time to come up if one had been started.
        ProgramRun.WaitUntil(() => run.Output.Contains("ERROR(S)"), 15);
        Thread.Sleep(3000);
        // Nothing may accept connections on TCP 21836, and binding UDP 6643 must succeed, which
        // shows no listener holds it.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 21836).Dispose());
        new UdpClient(6643).Dispose();
    }
}
