// A plain stand-in for a home router's UPnP Internet Gateway Device, on loopback only. A real router can't be had
// here. It answers an SSDP M-SEARCH sent to its UDP port with a LOCATION header, serves a device description with
// one WANIPConnection service, and answers that service's SOAP actions AddPortMapping, GetSpecificPortMappingEntry
// and GetExternalIPAddress from its own mapping table. Like a real gateway it refuses (error 718) to map an external
// port that is already mapped to another LAN address.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Fenrania.Stubs.UpnpRouter;

/// <summary>Loopback UPnP gateway with a port-mapping table.</summary>
public sealed class UpnpRouterStandIn : IDisposable
{
    private const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
    private readonly UdpClient _ssdp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly HttpListener _http = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly string _externalIp;
    private readonly int _httpPort;

    /// <summary>The table: (external port, protocol) → internal client address.</summary>
    public Dictionary<(int Port, string Protocol), string> Mappings { get; } = new();

    /// <summary>Where SSDP searches go.</summary>
    public IPEndPoint SsdpEndPoint => (IPEndPoint)_ssdp.Client.LocalEndPoint!;

    public UpnpRouterStandIn(string externalIp)
    {
        _externalIp = externalIp;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _http.Prefixes.Add($"http://127.0.0.1:{_httpPort}/");
        _http.Start();
        _ = AnswerSearchesAsync();
        _ = ServeAsync();
    }

    private async Task AnswerSearchesAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var search = await _ssdp.ReceiveAsync(_cts.Token);
                // Any M-SEARCH gets the gateway reply whatever its ST target, whereas a UPnP
                // device answers only the search targets it matches.
                if (!Encoding.ASCII.GetString(search.Buffer).StartsWith("M-SEARCH", StringComparison.Ordinal)) continue;
                var reply = $"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n" +
                            $"USN: uuid:stand-in::urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\nLOCATION: http://127.0.0.1:{_httpPort}/desc.xml\r\n\r\n";
                await _ssdp.SendAsync(Encoding.ASCII.GetBytes(reply), search.RemoteEndPoint, _cts.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { }
        }
    }

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch { return; }
            try
            {
                var (status, body) = ctx.Request.Url!.AbsolutePath == "/desc.xml" ? (200, Description()) : Control(ctx.Request);
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "text/xml; charset=\"utf-8\"";
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            finally { ctx.Response.Close(); }
        }
    }

    // Services sit two devices deep, as on a real gateway (InternetGatewayDevice → WANDevice → WANConnectionDevice).
    private static string Description() =>
        "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
        "<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><deviceList><device>" +
        "<deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType><deviceList><device>" +
        "<deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType><serviceList><service>" +
        $"<serviceType>{Service}</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>" +
        "<controlURL>/ctl/IPConn</controlURL><SCPDURL>/WANIPCn.xml</SCPDURL>" +
        "</service></serviceList></device></deviceList></device></deviceList></device></root>";

    private (int Status, string Body) Control(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream);
        var call = XDocument.Parse(reader.ReadToEnd()).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
        string Arg(string name) => call.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
        var key = (int.TryParse(Arg("NewExternalPort"), out var p) ? p : 0, Arg("NewProtocol"));
        lock (Mappings)
        {
            switch (call.Name.LocalName)
            {
                case "AddPortMapping":
                    // Only the internal client is recorded here. The internal port, lease
                    // duration, description and enabled flag that AddPortMapping carries are
                    // ignored, while a WANIPConnection service stores them.
                    if (Mappings.TryGetValue(key, out var holder) && holder != Arg("NewInternalClient")) return Fault(718, "ConflictInMappingEntry");
                    Mappings[key] = Arg("NewInternalClient");
                    return Ok("AddPortMapping");
                case "GetSpecificPortMappingEntry":
                    // Since no internal port is stored, the external port is returned as
                    // NewInternalPort, and the description and lease duration that the standard
                    // action also returns are left out.
                    return Mappings.TryGetValue(key, out var client)
                        ? Ok("GetSpecificPortMappingEntry", ("NewInternalPort", key.Item1.ToString()), ("NewInternalClient", client), ("NewEnabled", "1"))
                        : Fault(714, "NoSuchEntryInArray");
                case "GetExternalIPAddress":
                    return Ok("GetExternalIPAddress", ("NewExternalIPAddress", _externalIp));
                default:
                    return Fault(401, "Invalid Action");
            }
        }
    }

    private static (int, string) Ok(string action, params (string Name, string Value)[] outArgs) =>
        (200, Envelope($"<u:{action}Response xmlns:u=\"{Service}\">" +
                       string.Concat(outArgs.Select(a => $"<{a.Name}>{a.Value}</{a.Name}>")) + $"</u:{action}Response>"));

    private static (int, string) Fault(int code, string text) =>
        (500, Envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>" +
                       $"<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{code}</errorCode><errorDescription>{text}</errorDescription></UPnPError>" +
                       "</detail></s:Fault>"));

    private static string Envelope(string body) =>
        "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
        $"s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>{body}</s:Body></s:Envelope>";

    public void Dispose()
    {
        _cts.Cancel();
        _ssdp.Dispose();
        _http.Close();
    }
}
