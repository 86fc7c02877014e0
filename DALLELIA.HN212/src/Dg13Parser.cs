/*
 * Turns chip DG13 bytes into a CitizenCard by walking BER TLV data, and cuts a face image out of
 * DG2/DG5 bytes by searching for image signatures. ParseRaw skips an outer 0x6D header. Walk
 * treats a SEQUENCE or SET that opens with an INTEGER as a numbered field and passes the rest to
 * CollectStrings; other containers are walked one level deeper. ToCard maps field numbers to card
 * properties. ReadHeader is shared by every reader and stops parsing on malformed input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DALLELIA.HN212;

/// <summary>Phân tích DG13 (CCCD gắn chip) — **TLV BER tổng quát**, không regex.</summary>
public static class Dg13Parser
{
    /// <summary>
    /// Maps field number to property name. Entry 13 stands for a pair of strings, father then
    /// mother, as read by ToCard's G(13, 0) and G(13, 1). ToCard does not read this table.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> Map = new Dictionary<int, string>
    {
        [1] = nameof(CitizenCard.SoCccd),
        [2] = nameof(CitizenCard.HoTen),
        [3] = nameof(CitizenCard.NgaySinh),
        [4] = nameof(CitizenCard.GioiTinh),
        [5] = nameof(CitizenCard.QuocTich),
        [6] = nameof(CitizenCard.DanToc),
        [7] = nameof(CitizenCard.TonGiao),
        [8] = nameof(CitizenCard.QueQuan),
        [9] = nameof(CitizenCard.NoiThuongTru),
        [10] = nameof(CitizenCard.DacDiemNhanDang),
        [11] = nameof(CitizenCard.NgayCap),
        [12] = nameof(CitizenCard.NgayHetHan),
        [13] = "ChaMe",
        [14] = nameof(CitizenCard.HoTenVoChong),
        [15] = nameof(CitizenCard.SoCmndCu),
    };

    /// <summary>DG13 → (tag → danh sách chuỗi), xử lý lồng nhau và header 6D ngoài.</summary>
    public static Dictionary<int, List<string>> ParseRaw(ReadOnlySpan<byte> dg13)
    {
        var res = new Dictionary<int, List<string>>();
        int pos = 0;
        // The outer header is read only to move pos forward. Its length is ignored, so the walk
        // runs to the end of the span.
        if (dg13.Length > 2 && dg13[0] == 0x6D) ReadHeader(dg13, ref pos, out _, out _);
        Walk(dg13, pos, dg13.Length, res, 0);
        return res;
    }

    static void Walk(ReadOnlySpan<byte> b, int start, int end, Dictionary<int, List<string>> res, int depth)
    {
        int pos = start;
        while (pos < end && depth < 8)
        {
            int beg = pos;
            // A truncated header, or a length that runs past end, abandons the rest of this level
            // and not just this element.
            if (!ReadHeader(b, ref pos, out int tag, out int len) || pos + len > end) return;

            if (tag == 0x30 || tag == 0x31)
            {
                var s = b.Slice(pos, len);
                int p = 0;
                // A field is recognised when the container opens with an INTEGER (tag 0x02) of 1
                // to 4 bytes, e.g. content 02 01 0D gives num 13. Fields that yield no strings are
                // not stored, and a later field with the same number replaces the earlier one.
                if (ReadHeader(s, ref p, out int kt, out int kl) && kt == 0x02 && kl > 0 && kl <= 4
                    && p + kl <= s.Length)
                {
                    int num = 0;
                    foreach (byte x in s.Slice(p, kl)) num = (num << 8) | x;
                    p += kl;
                    var strs = new List<string>();
                    CollectStrings(s, p, s.Length, strs, depth + 1);
                    if (strs.Count > 0) res[num] = strs;
                }
                else Walk(b, pos, pos + len, res, depth + 1);
            }
            pos += len;
            if (pos <= beg) return;
        }
    }

    static void CollectStrings(ReadOnlySpan<byte> b, int start, int end, List<string> outv, int depth)
    {
        int pos = start;
        while (pos < end && depth < 8)
        {
            if (!ReadHeader(b, ref pos, out int tag, out int len) || pos + len > end) return;
            var content = b.Slice(pos, len);
            // Text types are decoded and nested SEQUENCE/SET are flattened in document order. Any
            // other tag is skipped by its length.
            switch (tag)
            {
                case 0x04: // OCTET STRING (UTF-8)
                case 0x0C: // UTF8String
                case 0x13: // PrintableString
                case 0x16: // IA5String
                case 0x1A: // VisibleString
                    outv.Add(Encoding.UTF8.GetString(content));
                    break;
                case 0x1E: // BMPString — mã hóa UTF-16BE
                    outv.Add(Encoding.BigEndianUnicode.GetString(content));
                    break;
                case 0x30:
                case 0x31:
                    CollectStrings(b, pos, pos + len, outv, depth + 1);
                    break;
            }
            pos += len;
        }
    }

    /// <summary>Đọc header TLV BER (tag 1–2 byte, độ dài dạng ngắn hoặc dài tối đa 4 byte).</summary>
    public static bool ReadHeader(ReadOnlySpan<byte> b, ref int pos, out int tag, out int len)
    {
        tag = 0;
        len = 0;
        if (pos >= b.Length) return false;
        tag = b[pos++];
        // When the low five bits are all set, the tag has more bytes. Only one extra byte is read,
        // so 5F 1F becomes 0x5F1F.
        if ((tag & 0x1F) == 0x1F)
        {
            if (pos >= b.Length) return false;
            tag = (tag << 8) | b[pos++];
        }
        if (pos >= b.Length) return false;
        int first = b[pos++];
        // In short form, 0x05 means 5 bytes. In long form, 0x82 01 00 means the next 2 bytes hold
        // the length, 256.
        if (first < 0x80) { len = first; return true; }
        int n = first & 0x7F;
        // Indefinite length (0x80) and more than 4 length bytes are rejected.
        if (n is > 4 or 0 || pos + n > b.Length) return false;
        for (int i = 0; i < n; i++) len = (len << 8) | b[pos++];
        return len >= 0;
    }

    public static CitizenCard ToCard(ReadOnlySpan<byte> dg13, byte[]? photo = null,
        bool? sod = null, bool? chip = null)
    {
        var raw = ParseRaw(dg13);
        // Returns the k-th string of field i with NUL characters removed and whitespace trimmed,
        // or null when the field or index is missing.
        string? G(int i, int k = 0) => raw.TryGetValue(i, out var v) && v.Count > k ? Clean(v[k]) : null;
        // Dg13Raw keeps every parsed field, including numbers no property uses, with multiple
        // strings joined by " | ".
        return new CitizenCard
        {
            SoCccd = G(1) ?? "",
            HoTen = G(2) ?? "",
            NgaySinh = G(3),
            GioiTinh = G(4),
            QuocTich = G(5),
            DanToc = G(6),
            TonGiao = G(7),
            QueQuan = G(8),
            NoiThuongTru = G(9),
            DacDiemNhanDang = G(10),
            NgayCap = G(11),
            NgayHetHan = G(12),
            HoTenCha = G(13, 0),
            HoTenMe = G(13, 1),
            HoTenVoChong = G(14),
            SoCmndCu = G(15),
            Nguon = "chip",
            AnhChip = photo,
            SodHopLe = sod,
            ChipXacThuc = chip,
            Dg13Raw = raw.ToDictionary(k => k.Key, v => string.Join(" | ", v.Value)),
        };
    }

    static string Clean(string s) => s.Replace("\0", "").Trim();
}

/// <summary>Tách ảnh khuôn mặt từ DG2/DG5 — JPEG/JPEG2000.</summary>
public static class Dg2Image
{
    /// <summary>
    /// Returns the bytes from the first signature found to the end of the buffer. Signatures are
    /// tried in the order JPEG, JP2, codestream, so a JPEG marker anywhere wins even if a JP2 box
    /// comes earlier. Inputs under 16 bytes give null.
    /// </summary>
    public static byte[]? Extract(byte[]? dg2)
    {
        if (dg2 == null || dg2.Length < 16) return null;
        ReadOnlySpan<byte> b = dg2;
        int i;
        // JPEG
        if ((i = b.IndexOf(new byte[] { 0xFF, 0xD8, 0xFF })) >= 0) return b[i..].ToArray();
        // JPEG2000 JP2
        if ((i = b.IndexOf(new byte[] { 0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20 })) >= 0) return b[i..].ToArray();
        // JPEG2000 codestream
        if ((i = b.IndexOf(new byte[] { 0xFF, 0x4F, 0xFF, 0x51 })) >= 0) return b[i..].ToArray();
        return null;
    }
}
