/*
 * Talks to a plate-reading camera over its HTTP API: it turns the camera's multipart event stream
 * into PlateCapture records, pulls JPEG frames from its preview and picture endpoints, checks
 * reachability and sends barrier-open commands. Listen feeds the response stream to
 * ParseMultipart, which calls Parse for each XML section and attaches the image sections that
 * follow it. Preview and Snapshot both pass raw bytes through JpegFrames to cut out individual
 * JPEGs. All calls share one HttpClient whose base address and credentials come from the
 * constructor, and Dispose releases it.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.WebUtilities;
using ImageMagick;
using BrivoVel.Application;

namespace BrivoVel.Server;
sealed class PlateCameraClient : IDisposable
{
    /// <summary>
    /// Has no overall timeout, so the long-lived event and preview streams are not cut off; Test,
    /// Snapshot, OpenBarrier and Preview's connect step bound themselves with linked cancellation
    /// sources instead.
    /// </summary>
    private readonly HttpClient client;
    internal PlateCameraClient(IReadOnlyDictionary<string, object?> camera)
    {
        // The host must be a literal IP address; a hostname or a missing value fails here, before
        // any request is made.
        var host = Convert.ToString(camera.GetValueOrDefault("KameraIp")); if (!IPAddress.TryParse(host,out _)) throw new ArgumentException("Kamera IP tanımını kontrol edin.");
        // A missing, zero or negative port falls back to 80.
        var port=Convert.ToInt32(camera.GetValueOrDefault("KameraPort")??80); if(port<=0)port=80;
        var handler=new HttpClientHandler{Credentials=new NetworkCredential(Convert.ToString(camera.GetValueOrDefault("KullaniciAdi"))??"admin",Convert.ToString(camera.GetValueOrDefault("Sifre"))??""),PreAuthenticate=true,AllowAutoRedirect=false,UseProxy=false};
        // Paths used later are relative, such as "ISAPI/System/deviceInfo", and resolve against
        // this base address.
        client=new HttpClient(handler){BaseAddress=new UriBuilder("http",host!,port).Uri,Timeout=Timeout.InfiniteTimeSpan};
    }
    /// <summary>
    /// Uses the supplied client unchanged, so its BaseAddress must already be set; Dispose will
    /// dispose it.
    /// </summary>
    internal PlateCameraClient(HttpClient testClient)=>client=testClient;
    /// <summary>
    /// Elements are matched by local name, so namespaced and unnamespaced payloads both parse.
    /// Returns null unless the root is EventNotificationAlert with an ANPR child. An empty plate
    /// becomes "unknown", and an unparsable confidence or speed becomes 0. DTDs are refused and
    /// input is capped at 1,048,576 characters.
    /// </summary>
    internal static PlateCapture? Parse(string xml)
    {var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=1048576};using var reader=XmlReader.Create(new StringReader(xml),settings);var document=XDocument.Load(reader);var alert=document.Root;if(alert?.Name.LocalName!="EventNotificationAlert")return null;string Get(XElement node,string key)=>node.Elements().FirstOrDefault(e=>e.Name.LocalName==key)?.Value??"";var anpr=alert.Elements().FirstOrDefault(e=>e.Name.LocalName=="ANPR");if(anpr==null)return null;var vehicle=anpr.Elements().FirstOrDefault(e=>e.Name.LocalName=="vehicleInfo");var plate=Get(anpr,"licensePlate").Trim();var confidence=Get(anpr,"confidence");
        // Some payloads use confidenceLevel instead of confidence.
        if(confidence.Length==0)confidence=Get(anpr,"confidenceLevel");
        // Falls back from ANPR captureTime to the alert's dateTime. A time with no offset is taken
        // as server-local, converted to Turkey Standard Time, and the offset is dropped; if
        // neither value parses, PlateService.Now is used.
        var time=Get(anpr,"captureTime");if(time.Length==0)time=Get(alert,"dateTime");var captureTime=DateTimeOffset.TryParse(time,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeLocal,out var offset)?TimeZoneInfo.ConvertTime(offset,TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time")).DateTime:PlateService.Now;
        return new PlateCapture{Plate=plate.Length==0?"unknown":plate,Time=captureTime,Confidence=decimal.TryParse(confidence,System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out var c)?c:0,VehicleType=vehicle!=null?Get(vehicle,"type"):Get(anpr,"vehicleType"),Color=vehicle!=null?Get(vehicle,"color"):Get(anpr,"plateColor"),Direction=Get(anpr,"direction"),Speed=int.TryParse(Get(anpr,"speed"),out var s)?s:0,Xml=xml};}

    /// <summary>
    /// Each XML section starts a new capture and yields the previous one, and image sections after
    /// it are attached to that capture. If the XML is malformed or Parse returns null, latest stays
    /// null and the images that follow are dropped until the next valid XML. Images are recognised
    /// by content type or by the JPEG start bytes FF D8.
    /// </summary>
    internal static async IAsyncEnumerable<PlateCapture> ParseMultipart(Stream stream,string boundary,[EnumeratorCancellation] CancellationToken ct)
    {var reader=new MultipartReader(boundary,stream){BodyLengthLimit=1024*1024*20,HeadersLengthLimit=1024*16};PlateCapture? latest=null;MultipartSection? s;while((s=await reader.ReadNextSectionAsync(ct))!=null){using var memory=new MemoryStream();await s.Body.CopyToAsync(memory,ct);var data=memory.ToArray();var type=s.ContentType??"";if(type.Contains("xml",StringComparison.OrdinalIgnoreCase)||data.AsSpan().TrimStart((byte)' ').StartsWith("<?xml"u8)||data.AsSpan().StartsWith("<EventNotificationAlert"u8))
        {if(latest!=null)yield return latest;latest=null;try{latest=Parse(System.Text.Encoding.UTF8.GetString(data));}catch(XmlException){continue;}}
        else if(latest!=null&&(type.StartsWith("image/",StringComparison.OrdinalIgnoreCase)||(data.Length>2&&data[0]==0xFF&&data[1]==0xD8)))
        {
            // Content-Disposition keywords pick the slot first. Unnamed images fall back to size:
            // for example, 640x240 fills an empty plate slot, 1280x720 an empty vehicle slot, and
            // 1920x1080 becomes the scene. If opening an image raises CardRuleException, that
            // section is skipped.
            var header=(s.ContentDisposition??"").ToLowerInvariant();
            if(header.Contains("licenseplate")||header.Contains("platepicture")||header.Contains("platesecondary"))latest.PlateImage=data;
            else if(header.Contains("background")||header.Contains("scene")||header.Contains("panorama")||header.Contains("fullpicture"))latest.SceneImage=data;
            else if(header.Contains("vehicle")||header.Contains("nonmotor"))latest.VehicleImage=data;
            else if(header.Contains("detection")||header.Contains("composite"))latest.SceneImage??=data;
            else try{using var image=ErpRasterImage.Open(data);if(latest.PlateImage==null&&image.Width<=800&&image.Height<=400)latest.PlateImage=data;
            else if(latest.VehicleImage==null&&image.Width>=200&&image.Height>=200&&image.Width<=1600&&image.Height<=1200)latest.VehicleImage=data;
            else latest.SceneImage??=data;}catch(CardRuleException){}
        }
    }
    // The last capture has no following XML section to trigger it, so it is yielded when the
    // stream ends.
    if(latest!=null)yield return latest;}

    /// <summary>
    /// Fails with IOException if the response carries no multipart boundary; surrounding quotes are
    /// trimmed from the boundary value.
    /// </summary>
    internal async IAsyncEnumerable<PlateCapture> Listen([EnumeratorCancellation] CancellationToken ct)
    {using var request=new HttpRequestMessage(HttpMethod.Get,"ISAPI/Event/notification/alertStream");using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();var media=response.Content.Headers.ContentType;var boundary=media?.Parameters.FirstOrDefault(p=>p.Name.Equals("boundary",StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"');if(string.IsNullOrWhiteSpace(boundary))throw new IOException("Kamera multipart olay akışı döndürmedi.");await using var stream=await response.Content.ReadAsStreamAsync(ct);await using var parser=ParseMultipart(stream,boundary,ct).GetAsyncEnumerator();while(await parser.MoveNextAsync())yield return parser.Current;}

    /// <summary>
    /// Collects bytes from an FF D8 marker through FF D9 into one frame. The 0xFF is added by hand
    /// because it was read as the previous byte. Since previous carries across reads, markers split
    /// between two chunks are still found. A frame over 20 MiB is discarded, and a partial frame at
    /// end of stream is never yielded.
    /// </summary>
    internal static async IAsyncEnumerable<byte[]> JpegFrames(Stream stream,[EnumeratorCancellation] CancellationToken ct)
    {var buffer=new byte[8192];var frame=new List<byte>();var inFrame=false;byte previous=0;while(true){var count=await stream.ReadAsync(buffer,ct);if(count<=0)yield break;for(var i=0;i<count;i++){var value=buffer[i];if(!inFrame&&previous==0xFF&&value==0xD8){inFrame=true;frame.Add(0xFF);}if(inFrame)frame.Add(value);if(inFrame&&previous==0xFF&&value==0xD9){yield return frame.ToArray();frame.Clear();inFrame=false;}if(frame.Count>20*1024*1024){frame.Clear();inFrame=false;}previous=value;}}
    }

    /// <summary>
    /// Tries channel 102, then 101. The 10-second limit covers only getting the response headers;
    /// reading frames uses the caller's token alone.
    /// </summary>
    internal async IAsyncEnumerable<byte[]> Preview([EnumeratorCancellation] CancellationToken ct)
    {var emitted=false;foreach(var channel in new[]{102,101}){HttpResponseMessage? response=null;try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(10));response=await client.GetAsync($"ISAPI/Streaming/channels/{channel}/httpPreview",HttpCompletionOption.ResponseHeadersRead,timeout.Token);if(!response.IsSuccessStatusCode){response.Dispose();continue;}}
        catch(Exception ex) when(ex is HttpRequestException or OperationCanceledException){response?.Dispose();if(ct.IsCancellationRequested)throw;continue;}
        // If a channel connects but produces no frames, the loop moves on to the next channel.
        using(response){await using var stream=await response.Content.ReadAsStreamAsync(ct);await using var preview=JpegFrames(stream,ct).GetAsyncEnumerator();while(await preview.MoveNextAsync()){emitted=true;yield return preview.Current;}}
        if(emitted)yield break;}
        // Throws with status 503 only when neither channel gave a single frame.
        if(!emitted)throw new CardRuleException("Kameranın HTTP canlı görüntü akışına bağlanılamadı.",503);
    }

    internal async Task<bool> Test(CancellationToken ct)
    {
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        // Only the status code decides the result; connection failures and the 10-second timeout
        // surface as exceptions.
        using var response=await client.GetAsync("ISAPI/System/deviceInfo",HttpCompletionOption.ResponseHeadersRead,timeout.Token);return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// With preferPreview set, the first frame decoded is returned. Otherwise every endpoint is
    /// tried and the largest frame is kept: for example, 1920x1080 (area 2,073,600) wins over
    /// 640x360 (area 230,400). Frames are re-encoded as JPEG.
    /// </summary>
    internal async Task<byte[]> Snapshot(CancellationToken ct,bool preferPreview=true)
    {string[] endpoints=preferPreview?["ISAPI/Streaming/channels/102/httpPreview","ISAPI/Streaming/channels/101/httpPreview","ISAPI/Streaming/channels/101/picture","ISAPI/Streaming/channels/102/picture"]:["ISAPI/Streaming/channels/101/picture","ISAPI/Streaming/channels/102/picture","ISAPI/Streaming/channels/102/httpPreview","ISAPI/Streaming/channels/101/httpPreview"];byte[]? best=null;long bestArea=0;
        foreach(var endpoint in endpoints)
        {
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each endpoint gets 5 seconds, covering both the request and the frame read.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                using var response=await client.GetAsync(endpoint,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
                if(!response.IsSuccessStatusCode)continue;
                await using var raw=await response.Content.ReadAsStreamAsync(timeout.Token);
                // A picture endpoint returning a single JPEG body also yields exactly one frame
                // here.
                await using var frames=JpegFrames(raw,timeout.Token).GetAsyncEnumerator();
                if(await frames.MoveNextAsync())
                {
                    using var image=ErpRasterImage.Open(frames.Current);
                    var frame=image.ToByteArray(MagickFormat.Jpeg);
                    if(preferPreview)return frame;
                    var area=(long)image.Width*image.Height;if(area>bestArea){bestArea=area;best=frame;}
                }
            }
            catch(Exception ex) when(ex is HttpRequestException or IOException or OperationCanceledException or MagickException or CardRuleException)
            {if(ct.IsCancellationRequested)throw;}
        }
        // Per-endpoint failures are skipped unless the caller cancelled; with no frame from any
        // endpoint, this throws with status 503.
        return best??throw new CardRuleException("Kameradan önizleme karesi alınamadı.",503);
    }

    /// <summary>
    /// Tries the barrier-gate command first, then the output-trigger command. Returns true on the
    /// first success and false if both fail; caller cancellation is rethrown.
    /// </summary>
    internal async Task<bool> OpenBarrier(CancellationToken ct)
    {
        (string Path,string Body)[] commands={
            ("ISAPI/Parking/channels/1/barrierGate","<?xml version=\"1.0\" encoding=\"UTF-8\"?><BarrierGate><ctrlMode>open</ctrlMode></BarrierGate>"),
            ("ISAPI/System/IO/outputs/1/trigger","<?xml version=\"1.0\" encoding=\"UTF-8\"?><IOOutputPortTrigger version=\"2.0\" xmlns=\"http://www.hikvision.com/ver20/XMLSchema\"><outputState>high</outputState><durationTime>5000</durationTime></IOOutputPortTrigger>")
        };
        foreach(var command in commands)
        {
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                using var content=new StringContent(command.Body,System.Text.Encoding.UTF8,"application/xml");
                using var response=await client.PutAsync(command.Path,content,timeout.Token);
                if(response.IsSuccessStatusCode)return true;
            }
            catch(Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {if(ct.IsCancellationRequested)throw;}
        }
        return false;
    }
    /// <summary>
    /// Disposing the client also disposes the handler that the first constructor created for it.
    /// </summary>
    public void Dispose()=>client.Dispose();
}
