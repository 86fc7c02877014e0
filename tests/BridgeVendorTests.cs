/*
 * Runs the Bridge with --vendor pointed at a folder built by Vendor. That folder holds the reader
 * DLL copied from the repository, a runtime config and, unless card is false, chip data group
 * files. Each test then places files in that folder, such as a camera list, QR text, a face image
 * or fingerprint bytes, and checks what the Bridge reports over HTTP. The photo and fingerprint
 * bytes are random on each run, so a match can only come from the Bridge comparing them with what
 * it read from the card files.
 */
using System.Net;
using System.Security.Cryptography;

namespace DALLELIA.Tests;

/// <summary>The Bridge on VellalioAdapter with the Plus plug-in, over the vendor SDK stand-in in a folder made here.</summary>
public class BridgeVendorTests
{
    /// <summary>
    /// Fixed bytes surround 300 random ones. The same array is written into dg2.bin and later
    /// compared with the photo endpoint's output.
    /// </summary>
    static readonly byte[] Photo = [0xFF, 0xD8, 0xFF, 0xE0, .. RandomNumberGenerator.GetBytes(300), 0xFF, 0xD9];
    static readonly byte[] Dg3 = RandomNumberGenerator.GetBytes(400);

    static string Vendor(bool card = true)
    {
        var v = Util.TempDir();
        File.Copy(Path.Combine(Util.Root, "stubs", "RAR.IdCard.Sdk.Reader", "vendor", "RAR.IdCard.Sdk.Reader.dll"),
            Path.Combine(v, "RAR.IdCard.Sdk.Reader.dll"));
        File.WriteAllText(Path.Combine(v, "hn212runtime.json"),
            "{\"parameters\":[{\"name\":\"saveocrerrorimage\",\"value\":\"yes\",\"apply\":\"normal\"}]}");
        if (card)
        {
            Directory.CreateDirectory(Path.Combine(v, "card"));
            File.WriteAllBytes(Path.Combine(v, "card", "dg13.bin"), CoreTests.Dg13());
            // The photo sits after 24 zero bytes, so getting Photo back exactly from the photo
            // endpoint shows that the prefix is cut off.
            File.WriteAllBytes(Path.Combine(v, "card", "dg2.bin"), [.. new byte[24], .. Photo]);
            File.WriteAllBytes(Path.Combine(v, "card", "dg3.bin"), Dg3);
        }
        return v;
    }

    static string ReadCard(BridgeProc b)
    {
        var id = b.Session();
        Assert.Equal(HttpStatusCode.OK, b.Post($"v1/session/{id}/card").Code);
        return id;
    }

    [Fact]
    public void InfoShowsThePlusEditionAndTheVendorSdk()
    {
        var v = Vendor();
        using var b = new BridgeProc("--vendor", v);
        var info = b.Get("v1/info").Json!;
        Assert.Equal("vellalio", info["mode"]!.ToString());
        Assert.Equal("HN212_PLUS", info["device"]!["edition"]!.ToString());
        Assert.True(info["capabilities"]!["finger_capture"]!.GetValue<bool>());
        Assert.True(info["capabilities"]!["finger_match_chip"]!.GetValue<bool>());
        Assert.StartsWith("1.0.0-standin", info["device"]!["vendor_sdk"]!.ToString());
        // The STARTED line can appear after the first HTTP answers, so the captured output is
        // polled rather than checked once.
        Util.WaitFor(() => { lock (b.Out) return b.Out.ToString().Contains("STARTED"); });
    }

    [Fact]
    public void FaceCameraIsTheFirstWithoutVid058fOrTheHintedOne()
    {
        var v = Vendor(card: false);
        File.Copy(Path.Combine(Util.Root, "stubs", "RAR.IdCard.Sdk.Reader", "vendor", "DirectShowLib.dll"), Path.Combine(v, "DirectShowLib.dll"));
        // The first entry's device path contains vid_058f, so the default pick is the second
        // entry. The hint "c920" then selects the third by its name "Logitech C920", which shows
        // the name match ignores case.
        string[] cams = [@"USB2.0 PC CAMERA|\\?\usb#vid_058f&pid_3822#5&1", @"Integrated Webcam|\\?\usb#vid_0c45&pid_6a10#6&2", @"Logitech C920|\\?\usb#vid_046d&pid_082d#7&3"];
        File.WriteAllLines(Path.Combine(v, "cameras.txt"), cams);
        using (var b = new BridgeProc("--vendor", v))
        {
            var info = b.Get("v1/info").Json!;
            Assert.Equal(@"\\?\usb#vid_0c45&pid_6a10#6&2", info["face_camera"]!.ToString());
            Assert.Equal(3, info["cameras"]!.AsArray().Count);
        }
        using var hinted = new BridgeProc("--vendor", v, "--face-cam", "c920");
        Assert.Equal(@"\\?\usb#vid_046d&pid_082d#7&3", hinted.Get("v1/info").Json!["face_camera"]!.ToString());
    }

    [Fact]
    public void EnforcePrivacyTurnsOffErrorImagesAndKeepsOneBackup()
    {
        var v = Vendor(card: false);
        var cfg = Path.Combine(v, "hn212runtime.json");
        var original = File.ReadAllText(cfg);
        // The Bridge is started twice on the same folder. The config must then read "no" with
        // apply "force", and the backup must still equal the original text, so the second start
        // neither rewrites the backup nor adds another one.
        new BridgeProc("--vendor", v).Dispose();
        new BridgeProc("--vendor", v).Dispose();
        var now = File.ReadAllText(cfg);
        Assert.Contains("\"value\": \"no\"", now);
        Assert.Contains("\"apply\": \"force\"", now);
        Assert.Equal(original, File.ReadAllText(cfg + ".dallelia-bak"));
        Assert.Single(Directory.GetFiles(v, "*.dallelia-bak"));
    }

    [Fact]
    public void CardReadMapsDg13AndPhotoAndTimesOutWithoutACard()
    {
        var v = Vendor();
        using var b = new BridgeProc("--vendor", v);
        var id = ReadCard(b);
        var card = b.Get($"v1/session/{id}").Json!;
        Assert.Equal("001099012345", card["card"]!["so_cccd"]!.ToString());
        Assert.Equal("LÊ THỊ MẸ", card["card"]!["ho_ten_me"]!.ToString());
        Assert.Equal(Photo, b.Http.GetByteArrayAsync($"v1/session/{id}/photo").Result);

        // With dg13.bin gone, a new session's card read finds no card. After the 10 second timeout
        // it asks for, it returns 408 with the no-card message.
        File.Delete(Path.Combine(v, "card", "dg13.bin"));
        var (code, r) = b.Post($"v1/session/{b.Session()}/card", "{\"timeout_sec\":10}");
        Assert.Equal(HttpStatusCode.RequestTimeout, code);
        Assert.StartsWith("Không thấy thẻ", r!["message"]!.ToString());
    }

    [Fact]
    public void QrWrittenDuringTheScanIsRead()
    {
        var v = Vendor(card: false);
        using var b = new BridgeProc("--vendor", v);
        var id = b.Session();
        // The scan is started first and the QR file is written a second later, so the Bridge must
        // keep looking while the request is open.
        var scan = Task.Run(() => b.Post($"v1/session/{id}/qr"));
        Thread.Sleep(1000);
        File.WriteAllText(Path.Combine(v, "qr.txt"), "001099012345|012345678|NGUYỄN VĂN AN|01021999|Nam|Hà Nội|15062021");
        var r = scan.Result.Json!;
        Assert.Equal("qr", r["flags"]!["f1_source"]!.ToString());
        Assert.Equal("NGUYỄN VĂN AN", r["card"]!["ho_ten"]!.ToString());
    }

    [Fact]
    public void FacePassesOnTheChipPhotoAndFailsOnAnother()
    {
        var v = Vendor();
        using var b = new BridgeProc("--vendor", v);
        var id = ReadCard(b);
        // A face.jpg equal to the chip photo passes f1a. A different random image with the same
        // leading bytes fails it.
        File.WriteAllBytes(Path.Combine(v, "face.jpg"), Photo);
        Assert.Equal("Passed", b.Post($"v1/session/{id}/face").Json!["flags"]!["f1a"]!.ToString());
        File.WriteAllBytes(Path.Combine(v, "face.jpg"), [0xFF, 0xD8, 0xFF, 0xE0, .. RandomNumberGenerator.GetBytes(300)]);
        Assert.Equal("Failed", b.Post($"v1/session/{id}/face").Json!["flags"]!["f1a"]!.ToString());
    }

    [Fact]
    public void FingerMatchesTheChipFingerprintThroughThePlugIn()
    {
        var v = Vendor();
        using var b = new BridgeProc("--vendor", v);
        var id = ReadCard(b);
        // A finger.bin equal to dg3.bin is reported Matched and sets f1b to Passed. 400 fresh
        // random bytes give NotMatched and Failed.
        File.WriteAllBytes(Path.Combine(v, "finger.bin"), Dg3);
        var ok = b.Post($"v1/session/{id}/finger").Json!;
        Assert.Equal("Matched", ok["finger"]!["status"]!.ToString());
        Assert.Equal("Passed", ok["session"]!["flags"]!["f1b"]!.ToString());
        File.WriteAllBytes(Path.Combine(v, "finger.bin"), RandomNumberGenerator.GetBytes(400));
        var bad = b.Post($"v1/session/{id}/finger").Json!;
        Assert.Equal("NotMatched", bad["finger"]!["status"]!.ToString());
        Assert.Equal("Failed", bad["session"]!["flags"]!["f1b"]!.ToString());
    }
}
