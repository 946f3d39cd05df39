/*
 * Runs as a hosted background service that receives UTF-8 JSON datagrams on UDP port 47631 and
 * handles them one at a time. A JSON object with a top-level Request property is read as a network
 * request and answered with this machine's up, non-loopback interfaces that have an IPv4 address.
 * Anything else is read as a device command, carried out only if its MAC address matches one of
 * those same interfaces: shutdown through shutdown.exe, otherwise sleep through powrprof.
 * Malformed or failing messages are logged and the loop keeps going until the service stops.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorbeBex;

public sealed class Worker(ILogger<Worker> logger) : BackgroundService
{
    public const int Port = 47631;
    /// <summary>
    /// Used below with a four-byte zero input; unchecked because the value is above int.MaxValue.
    /// </summary>
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    /// <summary>
    /// Enums must be given by name, so "Command":0 fails, and missing required constructor
    /// parameters or nulls in non-nullable members throw JsonException, which drops the message.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter(allowIntegerValues: false) },
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
    };

    /// <summary>
    /// Called with hibernate false, so it asks for sleep; a false return is logged as a failure.
    /// </summary>
    [DllImport("powrprof.dll")]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
        if (OperatingSystem.IsWindows())
        {
            // A reply to a controller port that has closed must not end the next receive with a connection reset.
            udp.Client.IOControl(SioUdpConnReset, [0, 0, 0, 0], null);
        }
        logger.LogInformation("Listening for Draledor on UDP port {Port}", Port);
        while (!stoppingToken.IsCancellationRequested)
        {
            // When the service stops, cancellation throws out of the loop rather than returning.
            var datagram = await udp.ReceiveAsync(stoppingToken);
            var json = Encoding.UTF8.GetString(datagram.Buffer);
            logger.LogInformation("Request from {Sender}: {Json}", datagram.RemoteEndPoint, json);
            object? message;
            try
            {
                var node = JsonNode.Parse(json);
                // Only the presence of Request picks the type, so {"Request":"Everything"} takes
                // the request path and fails on the unknown enum name.
                message = node is JsonObject o && o.ContainsKey(nameof(DraledorNetworkRequest.Request))
                    ? node.Deserialize<DraledorNetworkRequest>(JsonOptions)
                    : node.Deserialize<DraledorDeviceCommand>(JsonOptions);
            }
            catch (JsonException ex)
            {
                logger.LogWarning("Dropped malformed message {Json}: {Error}", json, ex.Message);
                continue;
            }
            try
            {
                switch (message)
                {
                    case DraledorNetworkRequest { Request: NetworkRequestType.NetworkInterfaces }:
                        var interfaces = GetInterfaces().ToList();
                        // The interface list goes back as a JSON array to the exact endpoint the
                        // request came from.
                        await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(interfaces, JsonOptions), datagram.RemoteEndPoint, stoppingToken);
                        logger.LogInformation("Sent {Count} network interfaces to {Sender}", interfaces.Count, datagram.RemoteEndPoint);
                        break;
                    case DraledorDeviceCommand command:
                        Execute(command);
                        break;
                    default:
                        logger.LogWarning("Dropped message {Json}", json);
                        break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is left to propagate so stopping ends the loop; any other failure
                // costs only this message.
                logger.LogError(ex, "Request {Json} failed", json);
            }
        }
    }

    private void Execute(DraledorDeviceCommand command)
    {
        // Addresses are compared as bytes, so "aa-bb-…" and "AA:BB:…" match alike; an empty
        // address is rejected so it can't match an interface with an empty physical address.
        if (!PhysicalAddress.TryParse(command.MacAddress, out var mac) || mac.Equals(PhysicalAddress.None) ||
            !GetInterfaces().Any(i => PhysicalAddress.Parse(i.MacAddress).Equals(mac)))
        {
            logger.LogInformation("Ignored {Command} for {MacAddress}: not this machine", command.Command, command.MacAddress);
            return;
        }
        logger.LogInformation("Carrying out {Command} for {MacAddress}", command.Command, command.MacAddress);
        if (command.Command == DeviceCommandType.Shutdown)
        {
            // Found through PATH, which the tests rely on; "/s /t 0" asks for an immediate
            // shutdown, and Dispose releases the handle without waiting.
            Process.Start("shutdown.exe", "/s /t 0").Dispose();
        }
        else if (!SetSuspendState(false, false, false))
        {
            logger.LogError("Sleep failed");
        }
    }

    /// <summary>
    /// Each interface reports only its first IPv4 address; the MAC becomes uppercase hex pairs
    /// joined by colons, as in "00:00:5E:00:53:01". The query is lazy and runs again on each call.
    /// </summary>
    private static IEnumerable<NetworkInterfaceMetaData> GetInterfaces() =>
        from nic in NetworkInterface.GetAllNetworkInterfaces()
        where nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
        let ip = nic.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
        where ip is not null
        select new NetworkInterfaceMetaData(
            nic.Name,
            BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes()).Replace('-', ':'),
            ip.Address.ToString(),
            ip.IPv4Mask.ToString());
}
