using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace BrivoVel.Tests;

/// <summary>
/// Runs the e-invoice bridge (QuantumElectronicBridge, net48 under mono) the way the server's ErpElectronicBridge does: the program
/// Erp:ElectronicBridgePath names (here the wrapper beside the exe), no arguments, the input record as JSON on stdin, and
/// {"ok","data"|"error"} read from stdout. The providers are the stand-in stubs/EInvoiceProviders on a free loopback port.
/// </summary>
public sealed class ElectronicBridgeTests : IClassFixture<ElectronicBridgeTests.Providers>
{
    // The fields of the server's ElectronicBridgeInput, with its defaults; serialized as the server does.
    record Input(string Provider, string Operation, string Endpoint, string InvoiceEndpoint, string Username, string Password,
        string Uuid = "", string Number = "", string Date = "", string Format = "XML", string Response = "", string Explanation = "", string Content = "", string Hash = "",
        string Sender = "", string Receiver = "", string SenderTaxId = "", string ReceiverTaxId = "", bool Archive = false, string DeliveryType = "", string InternetInfo = "");

    static readonly string Root = FindRoot();
    /// <summary>
    /// For a base folder like .../bin/Debug/net10.0/ this is Debug. The bridge and the stub are
    /// then taken from the same configuration's build.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    readonly Providers providers;
    public ElectronicBridgeTests(Providers providers) => this.providers = providers;

    static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "BrivoVel.slnx"))) directory = directory.Parent!;
        return directory.FullName;
    }

    static (int Exit, JsonElement Answer) Bridge(Input? input, params string[] args)
    {
        var executable = Path.Combine(Root, "QuantumElectronicBridge", "bin", Configuration, "net48", "QuantumElectronicBridge.sh");
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Path.GetDirectoryName(executable)! };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both streams are read before stdin is written, so a full stdout or stderr pipe cannot
        // stall the bridge while the test waits on it.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        if (input != null) process.StandardInput.Write(JsonSerializer.Serialize(input));
        // Closing stdin marks the end of the record. With no input, this is all the self-test
        // gets.
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(90_000), "the bridge did not answer in 90 s");
        // stderr is drained only to let the process finish; its text is not checked.
        errors.Wait();
        using var answer = JsonDocument.Parse(output.Result);
        // Cloned so the element stays usable after the document is disposed.
        return (process.ExitCode, answer.RootElement.Clone());
    }

    static string Invoice(string uuid, string number, string day) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes($"""<?xml version="1.0" encoding="UTF-8"?><Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"><cbc:ProfileID>TEMELFATURA</cbc:ProfileID><cbc:ID>{number}</cbc:ID><cbc:UUID>{uuid}</cbc:UUID><cbc:IssueDate>{day}</cbc:IssueDate></Invoice>"""));

    [Fact]
    public void SelfTestAnswersOk()
    {
        var (exit, answer) = Bridge(null, "--self-test");
        Assert.Equal(0, exit);
        Assert.True(answer.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void EdmSentInvoicesHaveStatusAndListInTheReceiversInbox()
    {
        var endpoint = providers.Url + "/EFaturaEDM/EFaturaEDM.svc";
        var day = DateTime.Today.ToString("yyyy-MM-dd");
        string sender = "urn:mail:gb@edm-satici.test", receiver = "urn:mail:pk@edm-alici.test";
        // Fresh UUIDs keep runs against the same stub from matching one another's invoices.
        var sent = new[] { (Guid.NewGuid().ToString(), "EDM2026000000001"), (Guid.NewGuid().ToString(), "EDM2026000000002") };
        foreach (var (uuid, number) in sent)
        {
            var (exit, answer) = Bridge(new Input("edm", "sendInvoice", endpoint, "", sender, "secret", Uuid: uuid, Number: number, Date: day, Content: Invoice(uuid, number, day),
                Sender: sender, Receiver: receiver, SenderTaxId: "1111111111", ReceiverTaxId: "2222222222"));
            Assert.Equal(0, exit);
            Assert.Equal(uuid, answer.GetProperty("data").GetProperty("invoiceId").GetString());
        }
        foreach (var (uuid, number) in sent)
        {
            var (exit, answer) = Bridge(new Input("edm", "sentQuery", endpoint, "", sender, "secret", Uuid: uuid, Number: number));
            Assert.Equal(0, exit);
            Assert.Equal("1300", answer.GetProperty("data").GetProperty("GIB_STATUS_CODE").GetString());
        }
        // The list is asked for as the receiver for today's date, and must hold exactly the two
        // invoices sent above.
        var list = Bridge(new Input("edm", "list", endpoint, "", receiver, "secret", Date: day));
        Assert.Equal(0, list.Exit);
        var items = list.Answer.GetProperty("data").GetProperty("items").EnumerateArray().Select(i => (i.GetProperty("uuid").GetString()!, i.GetProperty("id").GetString()!)).ToArray();
        Assert.Equal(sent.OrderBy(s => s.Item1), items.OrderBy(i => i.Item1));
    }

    [Fact]
    public void GibSendIsRefusedWhenTheReturnedHashDiffers()
    {
        var envelope = Encoding.UTF8.GetBytes("PK zarf " + Guid.NewGuid());
        var hash = Convert.ToHexString(MD5.HashData(envelope)).ToLowerInvariant();
        Input Send(string sentHash) => new("gib", "send", providers.Url + "/EFaturaMerkez/services/EFatura", "", "", "", Number: Guid.NewGuid() + ".zip", Content: Convert.ToBase64String(envelope), Hash: sentHash);
        // The hash goes out in upper case and comes back in lower case, so upper and lower case
        // are accepted alike.
        var accepted = Bridge(Send(hash.ToUpperInvariant()));
        Assert.Equal(0, accepted.Exit);
        Assert.Equal(hash, accepted.Answer.GetProperty("data").GetProperty("hash").GetString());
        // The hash has the right length but differs from the returned one, so the send must be
        // refused.
        var refused = Bridge(Send(new string('0', 32)));
        Assert.Equal(1, refused.Exit);
        Assert.False(refused.Answer.GetProperty("ok").GetBoolean());
        Assert.StartsWith("E-Fatura · Gönderim: Entegratör yanıtı doğrulanamadı", refused.Answer.GetProperty("error").GetString());
    }

    [Fact]
    public void UnknownProviderAnswersNotOkWithItsMessage()
    {
        var (exit, answer) = Bridge(new Input("nowhere", "list", providers.Url + "/x", "", "user", "secret", Date: "2026-01-01"));
        Assert.Equal(1, exit);
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal("E-dönüşüm bağlantı/işlem parametreleri geçersiz.", answer.GetProperty("error").GetString());
    }

    /// <summary>The providers' stand-in, started on a free loopback port for these tests and stopped after them.</summary>
    public sealed class Providers : IDisposable
    {
        readonly Process process;
        public string Url { get; }

        public Providers()
        {
            // Port 0 lets the system pick a free port. The listener is stopped so the stub can
            // bind it, which leaves a short gap where another process could take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.Combine(Root, "stubs", "EInvoiceProviders") };
            foreach (var arg in new[] { Path.Combine(Root, "stubs", "EInvoiceProviders", "bin", Configuration, "net10.0", "EInvoiceProviders.dll"), "--urls", Url }) start.ArgumentList.Add(arg);
            process = Process.Start(start)!;
            // Empty handlers keep reading the stub's output so its pipes never fill and block it.
            process.OutputDataReceived += (_, _) => { }; process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            for (var waited = 0; ; waited += 200)
            {
                try { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return; }
                catch (SocketException) when (waited < 30_000 && !process.HasExited) { Thread.Sleep(200); }
            }
        }

        public void Dispose()
        {
            // Kills the whole tree so no child of the stub keeps the port after the tests.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.WaitForExit();
            process.Dispose();
        }
    }
}
