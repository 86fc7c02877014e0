/*
 * Starts the Bridge as its own process through BridgeProc and drives its HTTP API as a kiosk
 * would. The tests cover the token checks, the card, face and finger flow with temp-file cleanup,
 * and the folder the token comes from. They also cover the Basic edition with QR reads, skips,
 * policy clamping and the event stream. The asserted scores, numbers and hints are what MockReader
 * produces.
 */
using System.Net;

namespace DALLELIA.Tests;

/// <summary>The Bridge on MockReader, through its HTTP API as a kiosk calls it.</summary>
public class BridgeMockTests
{
    [Fact]
    public void KioskFlowOnTheMockReader()
    {
        var temp = Util.TempDir();
        using var b = new BridgeProc("--mock", "--temp", temp);
        using (var anon = new HttpClient { BaseAddress = b.Http.BaseAddress })
        {
            // Without the token header, /v1/info answers 401, while /v1/health stays open.
            Assert.Equal(HttpStatusCode.Unauthorized, anon.GetAsync("v1/info").Result.StatusCode);
            Assert.Equal("mock", b.Get("v1/health").Json!["mode"]!.ToString());
        }
        var info = b.Get("v1/info").Json!;
        Assert.Equal("HN212_PLUS", info["device"]!["edition"]!.ToString());

        var id = b.Session();
        var card = b.Post($"v1/session/{id}/card").Json!;
        Assert.Equal("Passed", card["flags"]!["f1"]!.ToString());
        Assert.Equal("chip", card["flags"]!["f1_source"]!.ToString());
        Assert.Equal("087192000123", card["card"]!["so_cccd"]!.ToString());
        // Reading the card leaves exactly one .dallelia file in the temp folder, and ending the
        // session must remove it.
        Assert.Single(Directory.GetFiles(temp, "*.dallelia"));
        var photo = b.Http.GetAsync($"v1/session/{id}/photo").Result;
        Assert.Equal("image/jpeg", photo.Content.Headers.ContentType!.MediaType);

        // The first mock capture returns no frame, with problem too_close. The reply carries that
        // problem's hints and leaves f1a unset, so the second call reaches the comparison.
        var retry = b.Post($"v1/session/{id}/face").Json!;
        Assert.Equal("too_close", retry["message"]!.ToString());
        Assert.Equal("Anh chị lùi lại một chút giúp tôi.", retry["hint"]!.ToString());
        Assert.Equal("Please step back a little.", retry["hint_en"]!.ToString());
        var face = b.Post($"v1/session/{id}/face").Json!;
        Assert.Equal("Passed", face["flags"]!["f1a"]!.ToString());
        Assert.Equal(91.4, face["flags"]!["f1a_percent"]!.GetValue<double>());

        var finger = b.Post($"v1/session/{id}/finger").Json!;
        Assert.Equal("Passed", finger["session"]!["flags"]!["f1b"]!.ToString());
        Assert.Equal(88, finger["finger"]!["percent"]!.GetValue<double>());

        Assert.True(b.Post($"v1/session/{id}/end").Json!["wiped"]!.GetValue<bool>());
        // The session end must have wiped the card's temp file.
        Assert.Empty(Directory.GetFiles(temp, "*.dallelia"));
    }

    [Fact]
    public void WithoutDataTheTokenIsNotTakenFromTheSharedTempFolder()
    {
        // A token planted at TMPDIR/dallelia-hn212 must not be used. Without --data, the Bridge's
        // folder follows XDG_DATA_HOME, gets a new token and is created owner-only.
        var tmp = Directory.CreateDirectory(Path.Combine(Util.TempDir(), "dallelia-hn212")).Parent!.FullName;
        File.WriteAllText(Path.Combine(tmp, "dallelia-hn212", "bridge.token"), "KNOWN");
        using var b = new BridgeProc(new Dictionary<string, string> { ["TMPDIR"] = tmp, ["XDG_DATA_HOME"] = Path.Combine(Util.TempDir(), "new") }, "--mock");
        Assert.NotEqual("KNOWN", b.Token);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(b.Data));
    }

    [Fact]
    public void BasicEditionQrSkipsPolicyAndEvents()
    {
        using var b = new BridgeProc("--mock", "--basic", "--temp", Util.TempDir());
        using var events = new HttpClient { BaseAddress = b.Http.BaseAddress };
        // The event stream passes the token as query t, and its first line is the CONNECTED event.
        var sse = new StreamReader(events.GetStreamAsync($"v1/events?t={b.Token}").Result);
        Assert.Contains("CONNECTED", sse.ReadLine());

        var id = b.Session();
        // A fresh session with no card gets 409 and step need_chip from the face route.
        var (code, need) = b.Post($"v1/session/{id}/face");
        Assert.Equal(HttpStatusCode.Conflict, code);
        Assert.Equal("need_chip", need!["step"]!.ToString());

        var qr = b.Post($"v1/session/{id}/qr").Json!;
        Assert.Equal("qr", qr["flags"]!["f1_source"]!.ToString());
        Assert.Equal("371234567", qr["card"]!["so_cmnd_cu"]!.ToString());
        Assert.Equal("Skipped", b.Post($"v1/session/{id}/face", "{\"skip\":true}").Json!["flags"]!["f1a"]!.ToString());
        var finger = b.Post($"v1/session/{id}/finger").Json!;
        // The Basic mock has no finger module, so both the result and the flag read NotSupported;
        // a skip still turns the flag to Skipped.
        Assert.Equal("NotSupported", finger["finger"]!["status"]!.ToString());
        Assert.Equal("NotSupported", finger["session"]!["flags"]!["f1b"]!.ToString());
        Assert.Equal("Skipped", b.Post($"v1/session/{id}/finger", "{\"skip\":true}").Json!["session"]!["flags"]!["f1b"]!.ToString());

        // 120 and 10 are clamped to 99 and 50, and the new policy shows in /v1/info.
        b.Post("v1/policy", "{\"face_min_percent\":120,\"finger_min_percent\":10,\"face_retries\":1}");
        var policy = b.Get("v1/info").Json!["policy"]!;
        Assert.Equal(99, policy["face_min_percent"]!.GetValue<double>());
        Assert.Equal(50, policy["finger_min_percent"]!.GetValue<double>());

        b.Post($"v1/session/{b.Session()}/card");
        string? line;
        // Skips stream lines until the first Read event, which for a card read carries the
        // CONNECT_CARD step.
        while ((line = sse.ReadLine()) != null && !line.Contains("\"Read\"")) { }
        Assert.Contains("CONNECT_CARD", line);
    }
}
