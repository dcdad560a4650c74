// Stand-in SMS gateway (test double): answers SendSMS and GetSMSErrorCode of SMSServicesSoap over SOAP 1.1.
// Usage: SmsGateway <port|0> <user> <password>; prints "LISTENING <port>" when ready.
// SendSMS returns the new message id ("1", "2", ...) or "-1" wrong user name/password, "-2" invalid phone number.
// GetSMSErrorCode returns "0" (message accepted) for a kept id, "-1" wrong user name/password, "-3" unknown id.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;

XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", ns = "http://SMSGateWayServer.dalleFen.dk/";
int port = int.Parse(args[0]);
if (port == 0)
{
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
}
var messages = new ConcurrentDictionary<string, (string Phone, string Text)>();
int lastId = 0;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"LISTENING {port}");
Console.Out.Flush();

while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(ctx));
}

void Handle(HttpListenerContext ctx)
{
    var (status, body) = (200, (XElement)null);
    try
    {
        var call = XDocument.Load(ctx.Request.InputStream).Root.Element(soap + "Body").Elements().First();
        string Arg(string name) => (string)call.Element(ns + name) ?? "";
        bool login = Arg("Username") == args[1] && Arg("Password") == args[2];
        string op = ctx.Request.Headers["SOAPAction"]?.Trim('"').Replace(ns.NamespaceName, "");
        string result = op switch
        {
            "SendSMS" when !login => "-1",
            "SendSMS" when !Regex.IsMatch(Arg("MobilePhone"), @"^\+?[0-9]+$") => "-2",
            "SendSMS" => Keep(Arg("MobilePhone"), Arg("Message")),
            "GetSMSErrorCode" when !login => "-1",
            "GetSMSErrorCode" => messages.ContainsKey(Arg("ID")) ? "0" : "-3",
            _ => throw new InvalidOperationException("Unknown SOAPAction " + op)
        };
        body = new XElement(ns + (op + "Response"), new XElement(ns + (op + "Result"), result));
    }
    catch (Exception e)
    {
        status = 500;
        body = new XElement(soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", e.Message));
    }
    var envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", body));
    var bytes = System.Text.Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "text/xml; charset=utf-8";
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

// The message is only recorded in memory and nothing is sent to a phone, unlike a real SMS
// gateway.
string Keep(string phone, string text)
{
    string id = Interlocked.Increment(ref lastId).ToString();
    messages[id] = (phone, text);
    return id;
}
