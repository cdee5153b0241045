/*
 * Answers UDP discovery packets on port 6643 so clients can learn where the gRPC service listens.
 * Start binds one socket and loops until cancellation, calling StartReceivingMessages once per
 * datagram. Each packet that parses as a ComponentDiscoveryRequest is answered to its sender with
 * this machine's host name and the gRPC port. Socket errors are logged and the loop keeps going.
 */
using System.Net;
using System.Net.Sockets;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using LanlaZa.CAMair.Api.Protocol;

namespace DCAMair;

public class PartnerComponentDiscoveryServer
{
    private readonly ILogger<GrpcServiceWorker> _logger;

    public PartnerComponentDiscoveryServer(ILogger<GrpcServiceWorker> logger)
    {
        _logger = logger;
    }

    public async Task Start(int grpcCommunicationPort, CancellationToken cancellationToken)
    {
        using var udpClient = new UdpClient
        {
            ExclusiveAddressUse = false,
            EnableBroadcast = true,
            MulticastLoopback = false
        };
        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        // Binding to IPAddress.Any receives packets arriving on any interface, and
        // ExclusiveAddressUse false lets other sockets share the port.
        udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 6643));

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await StartReceivingMessages(udpClient, grpcCommunicationPort, cancellationToken);
            }
            catch (SocketException exception)
            {
                // A failed receive or send (on Windows, a reset after replying to a closed port)
                // is logged, and the loop goes on answering.
                _logger.LogWarning(exception.ToString());
            }
        }

        udpClient.Close();
    }

    private async Task StartReceivingMessages(UdpClient udpClient, int grpcCommunicationPort, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return;

        var receivingTask = udpClient.ReceiveAsync();
        // Task.Delay(-1, token) never finishes on its own, so it completes only on cancellation,
        // which ends the wait without a datagram.
        var result = await Task.WhenAny(receivingTask, Task.Delay(-1, cancellationToken));
        // On cancellation the pending receive is abandoned and the caller's loop sees the token
        // and stops.
        if (result != receivingTask) return;
        var udpResult = await receivingTask;
        var clientIpEndPoint = udpResult.RemoteEndPoint;

        try
        {
            // The parsed request is discarded; parsing only screens out packets that are not
            // discovery requests.
            ComponentDiscoveryRequest.Parser.ParseFrom(udpResult.Buffer);
        }
        catch (InvalidProtocolBufferException exception)
        {
            _logger.LogWarning("Invalid UDP packet:");
            _logger.LogWarning(exception.ToString());
            return;
        }
        
        var responseBytes = new ComponentDiscoveryResponse()
            {
                Port = grpcCommunicationPort,
                Host = Dns.GetHostName()
            }
            .ToByteArray();
        // The reply is sent to the requesting endpoint alone, not broadcast.
        await udpClient.SendAsync(responseBytes, responseBytes.Length, clientIpEndPoint);

    }
}
