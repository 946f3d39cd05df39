/*
 * Hosts the real Worker in-process and talks to it over loopback UDP from one client socket.
 * Before start, a stubs folder goes first on PATH and SHUTDOWN_LOG names a per-test file; a
 * shutdown is expected to appear there as the line "shutdown.exe /s /t 0". Each test first asks
 * for the interface list, which also waits until the Worker answers, and then builds commands from
 * the first reported MAC. The tests judge shutdown commands only by what lands in that file.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace TorbeBex.Tests;

// Runs the Worker as the service does, with stubs/shutdown.exe first on PATH.
public sealed class WorkerTests : IAsyncLifetime
{
    /// <summary>
    /// A MAC that no local interface is expected to have.
    /// </summary>
    private const string OtherMac = "00:00:5E:00:53:01";

    private readonly string _shutdownLog = Path.Combine(Path.GetTempPath(), $"shutdown-{Guid.NewGuid():N}.log");
    /// <summary>
    /// Unbound until its first send, so replies come back to the port that send picks.
    /// </summary>
    private readonly UdpClient _udp = new();
    private readonly IHost _host = Host.CreateDefaultBuilder()
        .ConfigureServices(services => services.AddHostedService<Worker>())
        .Build();

    public Task InitializeAsync()
    {
        // Walks up from the output folder until one holding "stubs" is found.
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        // The change is process-wide, so the shutdown.exe the Worker starts resolves to the stub.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SHUTDOWN_LOG", _shutdownLog);
        return _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        _udp.Dispose();
        File.Delete(_shutdownLog);
    }

    [Fact]
    public async Task InterfacesRequestIsAnsweredWithThisMachinesInterfaces()
    {
        var reply = await RequestInterfacesAsync();

        Assert.NotEmpty(reply);
        var nics = NetworkInterface.GetAllNetworkInterfaces().ToDictionary(n => n.Name);
        foreach (var meta in reply)
        {
            // The lookup throws if a reported name is not a real interface.
            var nic = nics[meta.DeviceName];
            Assert.NotEqual(NetworkInterfaceType.Loopback, nic.NetworkInterfaceType);
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", meta.MacAddress);
            Assert.Equal(nic.GetPhysicalAddress(), PhysicalAddress.Parse(meta.MacAddress));
            // The reported address and mask must be one pair on that interface.
            Assert.Contains(nic.GetIPProperties().UnicastAddresses,
                a => a.Address.ToString() == meta.IpAddress && a.IPv4Mask.ToString() == meta.SubnetMask);
        }
    }

    [Fact]
    public async Task ShutdownRunsOnlyForThisMachinesMac()
    {
        // Turned into lowercase hyphen form so a match must come from byte comparison, not text.
        var ownMac = (await RequestInterfacesAsync())[0].MacAddress.Replace(':', '-').ToLowerInvariant();

        // The foreign MAC goes first; acting on it would leave two lines in the log.
        await SendAsync($$"""{"MacAddress":"{{OtherMac}}","Command":"Shutdown"}""");
        await SendAsync($$"""{"MacAddress":"{{ownMac}}","Command":"Shutdown"}""");

        // Waits up to 50 × 100 ms = 5 s for the log, then 300 ms more so a second line would have
        // time to land.
        for (var i = 0; i < 50 && !File.Exists(_shutdownLog); i++) await Task.Delay(100);
        await Task.Delay(300);
        Assert.Equal(["shutdown.exe /s /t 0"], File.ReadAllLines(_shutdownLog));
    }

    [Fact]
    public async Task MalformedMessagesAreDroppedAndTheServiceGoesOn()
    {
        var ownMac = (await RequestInterfacesAsync())[0].MacAddress;

        // Covers, in order: invalid JSON, null, missing Command, unknown command name, integer
        // command, null MAC and unknown request type.
        await SendAsync("not json");
        await SendAsync("null");
        await SendAsync($$"""{"MacAddress":"{{ownMac}}"}""");
        await SendAsync($$"""{"MacAddress":"{{ownMac}}","Command":"Reboot"}""");
        await SendAsync($$"""{"MacAddress":"{{ownMac}}","Command":0}""");
        await SendAsync($$"""{"MacAddress":null,"Command":"Shutdown"}""");
        await SendAsync("""{"Request":"Everything"}""");

        // Datagrams are handled in order on one socket, so this reply means every earlier message
        // was handled and the loop survived.
        Assert.NotEmpty(await RequestInterfacesAsync());
        await Task.Delay(300);
        Assert.False(File.Exists(_shutdownLog));
    }

    private Task SendAsync(string json) =>
        _udp.SendAsync(Encoding.UTF8.GetBytes(json), new IPEndPoint(IPAddress.Loopback, Worker.Port)).AsTask();

    // The Worker binds its port in the background after start, so the first requests may go unheard.
    private async Task<NetworkInterfaceMetaData[]> RequestInterfacesAsync()
    {
        // Up to 10 tries of 1 s each; on the tenth failure the filter no longer matches and the
        // exception reaches the test.
        for (var attempt = 1; ; attempt++)
        {
            await SendAsync("""{"Request":"NetworkInterfaces"}""");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try
            {
                var reply = await _udp.ReceiveAsync(timeout.Token);
                // Read with default options, so property names must match the record's own.
                return JsonSerializer.Deserialize<NetworkInterfaceMetaData[]>(reply.Buffer)!;
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException && attempt < 10)
            {
            }
        }
    }
}
