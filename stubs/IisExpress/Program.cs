// Stand-in for IIS Express (iisexpress.exe /config:<applicationhost.config> /site:<name>), which the server's
// WebReportDesignerHost starts for the report designer site. It reads the site's physical path and binding
// (":<port>:<host>") from the applicationhost.config it is given and serves the site on loopback with mono's
// ASP.NET (System.Web) in an application domain of the site's own, as IIS Express would. The environment the host
// sets (QUANTUM_DESIGNER_GATEWAY_SECRET, QUANTUM_DESIGNER_SESSION_ROOT) is this process's, so the site reads it.
// Debian's xsp4 (4.2) does not start under mono 6.8 (its server types need TLS classes Mono.Security no longer
// has), so the requests are handed to System.Web here, as xsp4 hands them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

static class Program
{
    static int Main(string[] args)
    {
        string Arg(string name) => args.Where(a => a.StartsWith(name, StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(name.Length)).FirstOrDefault();
        string config = Arg("/config:"), siteName = Arg("/site:");
        if (config == null) { Console.Error.WriteLine("Usage: iisexpress /config:<applicationhost.config> [/site:<name>]"); return 1; }
        var site = XDocument.Load(config).Root.Element("system.applicationHost").Element("sites").Elements("site").FirstOrDefault(s => siteName == null || (string)s.Attribute("name") == siteName);
        if (site == null) { Console.Error.WriteLine("Site not found: " + siteName); return 1; }
        string physicalPath = (string)site.Descendants("virtualDirectory").First(v => (string)v.Attribute("path") == "/").Attribute("physicalPath");
        string[] binding = ((string)site.Element("bindings").Element("binding").Attribute("bindingInformation")).Split(':');
        int port = int.Parse(binding[1]); string host = string.IsNullOrEmpty(binding[2]) ? "localhost" : binding[2];
        var app = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", Path.GetFullPath(physicalPath));
        var listener = new HttpListener();
        foreach (var name in new[] { host, "127.0.0.1" }.Distinct()) listener.Prefixes.Add("http://" + name + ":" + port + "/");
        listener.Start();
        Console.WriteLine("Successfully registered URL \"http://" + host + ":" + port + "/\" for site \"" + (string)site.Attribute("name") + "\" application \"/\"");
        Console.WriteLine("IIS Express is running.");
        while (true) { var context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(app, context)); }
    }

    static void Serve(SiteHost app, HttpListenerContext context)
    {
        var request = context.Request; var response = context.Response;
        try
        {
            var body = new MemoryStream(); request.InputStream.CopyTo(body);
            var reply = app.Process(request.HttpMethod, request.Url.AbsolutePath, request.Url.Query.TrimStart('?'), "HTTP/" + request.ProtocolVersion,
                request.Headers.AllKeys.Select(k => new[] { k, request.Headers[k] }).ToArray(), body.ToArray(), request.RemoteEndPoint.Address.ToString(), request.RemoteEndPoint.Port, request.LocalEndPoint.Port);
            response.StatusCode = reply.Status; response.StatusDescription = reply.Description;
            foreach (var header in reply.Headers)
                if (header[0].Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = header[1];
                else if (!new[] { "Content-Length", "Transfer-Encoding", "Connection", "Keep-Alive", "Server", "Date" }.Contains(header[0], StringComparer.OrdinalIgnoreCase)) response.AppendHeader(header[0], header[1]);
            response.ContentLength64 = reply.Body.Length;
            response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
        }
        catch (Exception error) { Console.Error.WriteLine(error); try { response.StatusCode = 500; } catch (InvalidOperationException) { } }
        finally { response.Close(); }
    }
}

/// <summary>What the site answered: status, headers and body, carried back out of the site's domain.</summary>
[Serializable]
public sealed class Reply { public int Status = 200; public string Description = "OK"; public List<string[]> Headers = new List<string[]>(); public byte[] Body = new byte[0]; }

/// <summary>Lives in the site's application domain and runs each request through ASP.NET there.</summary>
public sealed class SiteHost : MarshalByRefObject
{
    public override object InitializeLifetimeService() => null;
    public Reply Process(string verb, string path, string query, string protocol, string[][] headers, byte[] body, string remoteAddress, int remotePort, int localPort)
    {
        var request = new Request(verb, path, query, protocol, headers, body, remoteAddress, remotePort, localPort);
        HttpRuntime.ProcessRequest(request);
        request.Done.Wait();
        request.Reply.Body = request.Output.ToArray();
        return request.Reply;
    }

    sealed class Request : SimpleWorkerRequest
    {
        readonly string verb, path, query, protocol, remoteAddress; readonly string[][] headers; readonly byte[] body; readonly int remotePort, localPort;
        public readonly Reply Reply = new Reply(); public readonly MemoryStream Output = new MemoryStream(); public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        public Request(string verb, string path, string query, string protocol, string[][] headers, byte[] body, string remoteAddress, int remotePort, int localPort) : base(path.TrimStart('/'), query, TextWriter.Null)
        { this.verb = verb; this.path = path; this.query = query; this.protocol = protocol; this.headers = headers; this.body = body; this.remoteAddress = remoteAddress; this.remotePort = remotePort; this.localPort = localPort; }
        public override string GetHttpVerbName() => verb;
        public override string GetHttpVersion() => protocol;
        public override string GetRawUrl() => string.IsNullOrEmpty(query) ? path : path + "?" + query;
        public override string GetRemoteAddress() => remoteAddress;
        public override int GetRemotePort() => remotePort;
        public override string GetLocalAddress() => "127.0.0.1";
        public override int GetLocalPort() => localPort;
        public override string GetUnknownRequestHeader(string name) => headers.FirstOrDefault(h => h[0].Equals(name, StringComparison.OrdinalIgnoreCase))?[1];
        public override string GetKnownRequestHeader(int index) => GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
        public override string[][] GetUnknownRequestHeaders() => headers.Where(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray();
        public override byte[] GetPreloadedEntityBody() => body;
        public override int GetPreloadedEntityBodyLength() => body.Length;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override void SendStatus(int statusCode, string statusDescription) { Reply.Status = statusCode; Reply.Description = statusDescription; }
        public override void SendKnownResponseHeader(int index, string value) => Reply.Headers.Add(new[] { GetKnownResponseHeaderName(index), value });
        public override void SendUnknownResponseHeader(string name, string value) => Reply.Headers.Add(new[] { name, value });
        public override void SendResponseFromMemory(byte[] data, int length) => Output.Write(data, 0, length);
        public override void SendResponseFromFile(string filename, long offset, long length) { using (var file = File.OpenRead(filename)) { file.Position = offset; var data = new byte[length]; file.Read(data, 0, data.Length); Output.Write(data, 0, data.Length); } }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() => Done.Set();
    }
}
