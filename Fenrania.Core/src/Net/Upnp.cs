using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Fenrania.Core.Net;

/// <summary>
/// A UPnP Internet Gateway Device: found by SSDP, then asked through its WAN connection service's SOAP
/// control URL to map ports to this PC.
/// </summary>
public sealed class Upnp
{
    private static readonly IPEndPoint SsdpMulticast = new(IPAddress.Parse("239.255.255.250"), 1900);
    // Its own client: SOAP needs a text/xml body and a SOAPAction header, which IHttpGet's JSON POST can't send.
    private static readonly HttpClient Http = new();
    private readonly Uri _controlUrl;
    private readonly string _serviceType;

    /// <summary>This PC's address as the router sees it: the mappings point here.</summary>
    public string LocalAddress { get; }

    private Upnp(Uri controlUrl, string serviceType, string localAddress)
    {
        _controlUrl = controlUrl;
        _serviceType = serviceType;
        LocalAddress = localAddress;
    }

    /// <summary>The PC's LAN IPv4: the first address of an interface that is up and has a gateway; null when none.</summary>
    public static string? LocalIp()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetIPProperties())
                .Where(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                .SelectMany(p => p.UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// Sends an SSDP search for an internet gateway (to <paramref name="ssdp"/>, by default the SSDP multicast group)
    /// and returns the first answering device that has a WAN connection service; null when none answers in time.
    /// </summary>
    public static async Task<Upnp?> DiscoverAsync(TimeSpan timeout, IPEndPoint? ssdp = null)
    {
        using var cts = new CancellationTokenSource(timeout);
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var target = ssdp ?? SsdpMulticast;
        var search = Encoding.ASCII.GetBytes(
            $"M-SEARCH * HTTP/1.1\r\nHOST: {target}\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\n" +
            "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
        try
        {
            await udp.SendAsync(search, target, cts.Token);
            while (true)
            {
                var reply = await udp.ReceiveAsync(cts.Token);
                var location = Regex.Match(Encoding.ASCII.GetString(reply.Buffer), @"^LOCATION:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (location.Success && Uri.TryCreate(location.Groups[1].Value, UriKind.Absolute, out var uri)
                    && await FromDescriptionAsync(uri, cts.Token) is { } device)
                    return device;
            }
        }
        catch { return null; }
    }

    /// <summary>Reads the device description and picks its WANIPConnection (or WANPPPConnection) service.</summary>
    private static async Task<Upnp?> FromDescriptionAsync(Uri location, CancellationToken ct)
    {
        XDocument xml;
        // A device whose description can't be read is passed over; another may still answer.
        try { xml = XDocument.Parse(await Http.GetStringAsync(location, ct)); }
        catch { return null; }
        var service = xml.Descendants().Where(e => e.Name.LocalName == "service")
            .Select(s => (Type: Child(s, "serviceType"), Control: Child(s, "controlURL")))
            .FirstOrDefault(s => s.Type is not null && s.Control is not null
                && (s.Type.Contains(":WANIPConnection:") || s.Type.Contains(":WANPPPConnection:")));
        if (service.Type is null) return null;
        var baseUrl = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value.Trim();
        var control = new Uri(string.IsNullOrEmpty(baseUrl) ? location : new Uri(baseUrl), service.Control);
        // The address this PC reaches the router from is the one a mapping must name.
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(control.Host, control.Port);
        return new Upnp(control, service.Type, ((IPEndPoint)probe.LocalEndPoint!).Address.ToString());
    }

    private static string? Child(XElement e, string name) =>
        e.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value.Trim();

    /// <summary>Maps external <paramref name="port"/> ("TCP"/"UDP") to the same port on this PC, with no lease expiry.</summary>
    public async Task<bool> AddPortMappingAsync(int port, string protocol, string description, TimeSpan timeout) =>
        await SoapAsync("AddPortMapping", timeout,
            ("NewRemoteHost", ""), ("NewExternalPort", port.ToString()), ("NewProtocol", protocol),
            ("NewInternalPort", port.ToString()), ("NewInternalClient", LocalAddress), ("NewEnabled", "1"),
            ("NewPortMappingDescription", description), ("NewLeaseDuration", "0")) is not null;

    /// <summary>The LAN address an external port is mapped to; null when the router holds no such mapping.</summary>
    public async Task<string?> MappedClientAsync(int port, string protocol, TimeSpan timeout) =>
        (await SoapAsync("GetSpecificPortMappingEntry", timeout,
            ("NewRemoteHost", ""), ("NewExternalPort", port.ToString()), ("NewProtocol", protocol)))?.GetValueOrDefault("NewInternalClient");

    /// <summary>The router's public IP; null when it does not say.</summary>
    public async Task<string?> ExternalIpAsync(TimeSpan timeout) =>
        (await SoapAsync("GetExternalIPAddress", timeout))?.GetValueOrDefault("NewExternalIPAddress");

    /// <summary>Calls one action; the reply's out-arguments by name, or null on a SOAP fault or no answer.</summary>
    private async Task<Dictionary<string, string>?> SoapAsync(string action, TimeSpan timeout, params (string Name, string Value)[] args)
    {
        XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/";
        XNamespace u = _serviceType;
        var envelope = new XDocument(new XElement(s + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", s), new XAttribute(s + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
            new XElement(s + "Body", new XElement(u + action, new XAttribute(XNamespace.Xmlns + "u", u),
                args.Select(a => new XElement(a.Name, a.Value))))));
        using var request = new HttpRequestMessage(HttpMethod.Post, _controlUrl)
        {
            Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml"),
        };
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{_serviceType}#{action}\"");
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            using var response = await Http.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode) return null;
            var reply = XDocument.Parse(await response.Content.ReadAsStringAsync(cts.Token));
            var result = reply.Descendants().FirstOrDefault(e => e.Name.LocalName == action + "Response");
            return result?.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value.Trim());
        }
        catch { return null; }
    }
}
