/*
 * Announces this server on the local network by sending a UDP broadcast datagram every three
 * seconds on a background task until it is stopped. Start creates the cancellation source and
 * launches the loop, and Stop cancels it. The text message carries the server port and version,
 * plus the SQL data source and database name when those are not blank.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RestaurantPOS.Client.KDS;

public class UdpBroadcastService
{
    private readonly int _port;
    private readonly int _broadcastPort;
    private readonly string _version;
    private readonly string _sqlDataSource;
    private readonly string _databaseName;
    private CancellationTokenSource? _cts;

    public UdpBroadcastService(
        int serverPort,
        int broadcastPort = 52525,
        string version = "1.0",
        string sqlDataSource = "",
        string databaseName = "")
    {
        _port = serverPort;
        _broadcastPort = broadcastPort;
        _version = version;
        _sqlDataSource = sqlDataSource ?? string.Empty;
        _databaseName = databaseName ?? string.Empty;
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        Task.Run(async () =>
        {
            using var client = new UdpClient();
            client.EnableBroadcast = true;
            var endPoint = new IPEndPoint(IPAddress.Broadcast, _broadcastPort);
            while (!_cts.IsCancellationRequested)
            {
                // For example, port 5000, version 1.0 and database Pos with a blank data source
                // yield RESTAURANT_POS|5000|1.0|DB=Pos.
                var message = $"RESTAURANT_POS|{_port}|{_version}";
                if (!string.IsNullOrWhiteSpace(_sqlDataSource))
                    message += $"|SQL={_sqlDataSource}";
                if (!string.IsNullOrWhiteSpace(_databaseName))
                    message += $"|DB={_databaseName}";
                var data = Encoding.UTF8.GetBytes(message);
                await client.SendAsync(data, data.Length, endPoint);
                await Task.Delay(3000, _cts.Token);
            }
        }, _cts.Token);
    }

    public void Stop()
    {
        // The null check makes Stop before Start a no-op, and cancelling also interrupts the
        // pending Task.Delay, which ends the loop.
        _cts?.Cancel();
    }
}
