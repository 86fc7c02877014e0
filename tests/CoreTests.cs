/*
 * Checks the parsing and policy types of the HN212 library directly, without a Bridge process.
 * Tlv, Utf8 and Field assemble tag-length-value bytes, and Dg13 uses them to build a chip data
 * group that BridgeVendorTests also writes to disk. The other tests cover image extraction from a
 * DG2 blob, QR text parsing, the pass thresholds of VerificationPolicy, the encrypted session
 * store and the masked log view of a card.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DALLELIA.HN212;

namespace DALLELIA.Tests;

/// <summary>Core SDK rules that the Bridge's jobs rest on.</summary>
public class CoreTests
{
    /// <summary>
    /// Lengths under 128 take one byte. From 128 the length is prefixed with 0x81 and one byte, and
    /// from 256 with 0x82 and two big-endian bytes. For example, 300 value bytes give the header
    /// [tag, 0x82, 0x01, 0x2C].
    /// </summary>
    static byte[] Tlv(int tag, params byte[][] parts)
    {
        var v = parts.SelectMany(x => x).ToArray();
        byte[] len = v.Length < 0x80 ? [(byte)v.Length]
            : v.Length < 0x100 ? [0x81, (byte)v.Length] : [0x82, (byte)(v.Length >> 8), (byte)v.Length];
        return [(byte)tag, .. len, .. v];
    }
    static byte[] Utf8(string s) => Tlv(0x0C, Encoding.UTF8.GetBytes(s));
    /// <summary>
    /// A field is a 0x30 block whose first element is the field number as a one-byte 0x02 element,
    /// followed by the field's values.
    /// </summary>
    static byte[] Field(int n, params byte[][] values) => Tlv(0x30, [Tlv(0x02, [(byte)n]), .. values]);

    internal static byte[] Dg13() => Tlv(0x6D, Tlv(0x30,
        Field(1, Utf8("001099012345")),
        Field(2, Tlv(0x1E, Encoding.BigEndianUnicode.GetBytes("NGUYỄN VĂN AN"))),
        Field(3, Utf8("01/02/1999")),
        Field(9, Utf8(new string('x', 150) + " Hà Nội")),
        Field(13, Tlv(0x30, Utf8("NGUYỄN VĂN BA")), Tlv(0x30, Utf8("LÊ THỊ MẸ"))),
        Field(15, Utf8("012345678"))));

    [Fact]
    public void Dg13ToCardReadsNestedAndLongFormFields()
    {
        var dg13 = Dg13();
        Assert.Equal(0x82, dg13[1]);
        var c = Dg13Parser.ToCard(dg13, [1, 2], sod: true);
        Assert.Equal("001099012345", c.SoCccd);
        Assert.Equal("NGUYỄN VĂN AN", c.HoTen);
        Assert.Equal("01/02/1999", c.NgaySinh);
        Assert.EndsWith(" Hà Nội", c.NoiThuongTru);
        Assert.Equal("NGUYỄN VĂN BA", c.HoTenCha);
        Assert.Equal("LÊ THỊ MẸ", c.HoTenMe);
        Assert.Equal("012345678", c.SoCmndCu);
        Assert.True(c.SodHopLe);
        Assert.Equal("chip", c.Nguon);
        // Parses every 7-byte-step prefix of the group; any exception on truncated input fails the
        // test.
        for (int n = 0; n < dg13.Length; n += 7)
            Dg13Parser.ToCard(dg13.AsSpan(0, n));
    }

    [Fact]
    public void Dg2ImageFindsJpegAndJpeg2000Starts()
    {
        byte[] pad = new byte[20];
        // Each case puts 20 zero bytes before a start pattern and expects the result to begin at
        // that pattern and run to the end.
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, Dg2Image.Extract([.. pad, 0xFF, 0xD8, 0xFF, 0xE0]));
        byte[] jp2 = [0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20, 9];
        Assert.Equal(jp2, Dg2Image.Extract([.. pad, .. jp2]));
        Assert.Equal(new byte[] { 0xFF, 0x4F, 0xFF, 0x51, 1 }, Dg2Image.Extract([.. pad, 0xFF, 0x4F, 0xFF, 0x51, 1]));
        Assert.Null(Dg2Image.Extract(Enumerable.Repeat((byte)7, 40).ToArray()));
        Assert.Null(Dg2Image.Extract([0xFF, 0xD8, 0xFF]));
    }

    [Fact]
    public void CccdQrParsesSevenAndSixFieldsAndRefusesBadNumbers()
    {
        var c = CccdQr.Parse("001099012345|012345678|NGUYỄN VĂN AN|01021999|Nam|Hà Nội|15062021")!;
        // Dates arrive as ddMMyyyy and come out as dd/MM/yyyy.
        Assert.Equal(("NGUYỄN VĂN AN", "01/02/1999", "15/06/2021", "qr"), (c.HoTen, c.NgaySinh, c.NgayCap, c.Nguon));
        var six = CccdQr.Parse("001099012345||AN|01021999|Nam|Hà Nội")!;
        Assert.Null(six.SoCmndCu);
        Assert.Null(six.NgayCap);
        // An 11-digit number and a 12-character number containing a letter are both rejected with
        // null.
        Assert.Null(CccdQr.Parse("00109901234|x|AN|01021999|Nam|Hà Nội"));
        Assert.Null(CccdQr.Parse("00109901234a|x|AN|01021999|Nam|Hà Nội"));
    }

    [Fact]
    public void PolicyFaceAndFingerBranches()
    {
        var p = new VerificationPolicy(80, 70);
        var f = new VerificationFlags();
        // With the face minimum at 80, a score of exactly 80 passes and 79.9 fails. A false second
        // argument fails even at 99.
        Assert.Equal(FlagState.Passed, p.WithFace(f, new FaceMatch(80, true)).F1a);
        Assert.Equal(FlagState.Failed, p.WithFace(f, new FaceMatch(79.9, true)).F1a);
        Assert.Equal(FlagState.Failed, p.WithFace(f, new FaceMatch(99, false)).F1a);
        Assert.Equal(FlagState.Skipped, p.WithFace(f, null).F1a);
        Assert.Equal(FlagState.Passed, p.WithFinger(f, new FingerResult(FingerStatus.Matched, 70)).F1b);
        Assert.Equal(FlagState.Failed, p.WithFinger(f, new FingerResult(FingerStatus.Matched, 69)).F1b);
        Assert.Equal(FlagState.Failed, p.WithFinger(f, new FingerResult(FingerStatus.NotMatched, 95)).F1b);
        // Canceled gives Skipped, capture-only gives NotSupported, and a timeout counts as Failed.
        Assert.Equal(FlagState.Skipped, p.WithFinger(f, new FingerResult(FingerStatus.Canceled)).F1b);
        Assert.Equal(FlagState.NotSupported, p.WithFinger(f, new FingerResult(FingerStatus.CaptureOnly)).F1b);
        Assert.Equal(FlagState.Failed, p.WithFinger(f, new FingerResult(FingerStatus.Timeout)).F1b);
        Assert.True(p.WithFace(f, new FaceMatch(50, true)).BiometricFailed);
    }

    [Fact]
    public void SecureTempRoundTripsWipesAndRefusesForeignBlobs()
    {
        var dir = Util.TempDir();
        using var st = new SecureTemp(dir);
        var card = new CitizenCard { SoCccd = "001099012345", HoTen = "AN" };
        var file = st.Put("s1", card);
        Assert.Equal(card.HoTen, st.Recover<CitizenCard>(file)!.HoTen);
        Assert.Same(card, st.Get("s1"));
        st.WipeSession("s1");
        Assert.False(File.Exists(Path.Combine(dir, file)));
        Assert.Null(st.Get("s1"));

        using var other = new SecureTemp(Util.TempDir());
        // A blob encrypted by another instance, or random bytes, must throw, so each SecureTemp
        // decrypts only what it encrypted itself.
        Assert.ThrowsAny<CryptographicException>(() => st.Decrypt(other.Encrypt(new byte[8])));
        Assert.ThrowsAny<CryptographicException>(() => st.Decrypt(RandomNumberGenerator.GetBytes(300)));
    }

    [Fact]
    public void LogSafeShowsOnlyTheLastFourDigits()
    {
        var json = JsonSerializer.Serialize(new CitizenCard { SoCccd = "001099012345", HoTen = "AN" }.LogSafe());
        Assert.Contains("********2345", json);
        Assert.DoesNotContain("0010990", json);
        Assert.DoesNotContain("AN\"", json);
    }
}
