// Stand-in for the Xray core (xray.exe), which can't be had here: takes "run -c <config>", opens
// the config's first inbound on its listen address and port, and relays HTTP proxy traffic
// (CONNECT tunnels and plain requests) directly to the target, ignoring the VLESS outbound.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

var configIndex = Array.IndexOf(args, "-c");
if (args.FirstOrDefault() != "run" || configIndex < 0 || configIndex + 1 >= args.Length)
{
    Console.Error.WriteLine("usage: xray run -c <config.json>");
    return 1;
}

using var config = JsonDocument.Parse(File.ReadAllText(args[configIndex + 1]));
var inbound = config.RootElement.GetProperty("inbounds")[0];
var listen = IPAddress.Parse(inbound.TryGetProperty("listen", out var address) ? address.GetString()! : "127.0.0.1");
var listener = new TcpListener(listen, inbound.GetProperty("port").GetInt32());
listener.Start();
Console.WriteLine($"xray stand-in listening on {listener.LocalEndpoint}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => RelayAsync(client));
}

static async Task RelayAsync(TcpClient client)
{
    using var _ = client;
    try
    {
        var source = client.GetStream();
        var head = await ReadHeadAsync(source);
        if (head is null)
        {
            return;
        }

        var lines = Encoding.ASCII.GetString(head).Split("\r\n");
        var parts = lines[0].Split(' ');
        using var target = new TcpClient();
        if (parts[0] == "CONNECT")
        {
            var (host, port) = SplitHostPort(parts[1], 443);
            await target.ConnectAsync(host, port);
            await source.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        }
        else
        {
            // A proxied request names the absolute URI; the origin server wants only the path.
            var uri = new Uri(parts[1]);
            await target.ConnectAsync(uri.Host, uri.Port);
            lines[0] = $"{parts[0]} {uri.PathAndQuery} {parts[2]}";
            var rewritten = string.Join("\r\n", lines.Where(line => !line.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)));
            await target.GetStream().WriteAsync(Encoding.ASCII.GetBytes(rewritten + "\r\n\r\n"));
        }

        var remote = target.GetStream();
        await Task.WhenAny(source.CopyToAsync(remote), remote.CopyToAsync(source));
    }
    catch (Exception ex) when (ex is IOException or SocketException or UriFormatException or IndexOutOfRangeException)
    {
        Console.Error.WriteLine("relay failed: " + ex.Message);
    }
}

// Reads up to the blank line that ends the request head, one byte at a time so no body byte is
// consumed before the relay starts.
static async Task<byte[]?> ReadHeadAsync(NetworkStream stream)
{
    var buffer = new List<byte>();
    var one = new byte[1];
    while (await stream.ReadAsync(one) == 1)
    {
        buffer.Add(one[0]);
        if (buffer.Count >= 4 && buffer[^4] == '\r' && buffer[^3] == '\n' && buffer[^2] == '\r' && buffer[^1] == '\n')
        {
            return buffer.Take(buffer.Count - 4).ToArray();
        }
    }

    return null;
}

static (string Host, int Port) SplitHostPort(string value, int defaultPort)
{
    var colon = value.LastIndexOf(':');
    return colon > 0 && int.TryParse(value[(colon + 1)..], out var port) ? (value[..colon].Trim('[', ']'), port) : (value, defaultPort);
}
