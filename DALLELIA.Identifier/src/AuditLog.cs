using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DALLELIA.Identifier;

/// <summary>
/// Nhật ký tác nghiệp cho nhân viên: mỗi lần xác thực là một sự kiện ở đây.
///
/// Hai lớp bảo vệ một dòng nhật ký:
///   · Băm chuỗi: mỗi bản ghi mang (prev) = băm của bản ghi trước và (hash)
///     = băm chính nó. Sửa/xoá một dòng phá chuỗi ⇒ Verify phát hiện được.
///     Đây là dấu vết "ai thẩm định công dân nào, lúc nào, bằng mức nào,
///     kết luận gì".
///   · content_sha256: băm của nội dung ĐẦY ĐỦ mà nhân viên gửi vào.
///
/// Bản ghi KHÔNG giữ: ảnh, mẫu FMD, số CCCD đầy đủ. Chỉ 4 số cuối + mã
/// thủ tục + dấu thời gian + kết luận.
///
/// Ghi kiểu nhật ký: AppendAllText = mở-ghi-đóng, mất điện giữa chừng tối đa
/// mất dòng đang ghi.
/// </summary>
public sealed class AuditLog
{
    private readonly string _file;
    private readonly object _l = new();

    public AuditLog(Paths p) { _file = p.Audit; }

    public static string Sha(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>JSON tối giản có thứ tự khoá cố định để băm ổn định.</summary>
    public static string Canon(JsonNode? n)
    {
        switch (n)
        {
            case null: return "null";
            case JsonObject o:
                return "{" + string.Join(",", o.OrderBy(k => k.Key, StringComparer.Ordinal)
                    .Select(k => JsonSerializer.Serialize(k.Key) + ":" + Canon(k.Value))) + "}";
            case JsonArray a: return "[" + string.Join(",", a.Select(Canon)) + "]";
            default:
                return n.ToJsonString(new JsonSerializerOptions {
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
    }

    private string LastHash()
    {
        if (!File.Exists(_file)) return new string('0', 64);
        string? last = null;
        foreach (var l in File.ReadLines(_file))
            if (l.Length > 2) last = l;
        if (last is null) return new string('0', 64);
        return JsonNode.Parse(last)?["hash"]?.GetValue<string>() ?? new string('0', 64);
    }

    public JsonObject Append(JsonObject body)
    {
        lock (_l)
        {
            var now = DateTimeOffset.Now;
            var id = $"PID-{now:yyMMdd-HHmmss}-" +
                     Convert.ToHexString(RandomNumberGenerator.GetBytes(2));

            var canonBody = Canon(body);                 // trước khi thêm id
            var rec = new JsonObject {
                ["id"] = id,
                ["at"] = now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                ["don_vi"] = Str(body, "don_vi"),
                ["can_bo"] = Str(body, "can_bo"),
                ["thu_tuc"] = Str(body, "thu_tuc"),          // mã thủ tục (ma_ttdvc)
                ["muc"] = Str(body, "muc"),
                ["cccd4"] = Str(body, "cccd4"),              // 4 số cuối – không lộ/định danh
                ["ket_luan"] = Str(body, "ket_luan"),
                ["co"] = Str(body, "co"),
                ["mo_phong"] = body["mo_phong"]?.GetValue<bool>() ?? false,
                ["content_sha256"] = Sha(canonBody),
                ["prev"] = LastHash(),
            };
            rec["hash"] = Sha(Canon(rec));
            File.AppendAllText(_file, rec.ToJsonString() + "\n");
            return rec;
        }
    }

    private static string Str(JsonObject o, string k)
        => o[k]?.ToString() is { } s && s.Length > 200 ? s[..200] : o[k]?.ToString() ?? "";

    public List<JsonObject> Recent(int n = 200)
    {
        lock (_l)
        {
            if (!File.Exists(_file)) return new();
            return File.ReadLines(_file).Where(l => l.Length > 2).TakeLast(n)
                .Select(l => (JsonObject)JsonNode.Parse(l)!).Reverse().ToList();
        }
    }

    /// <summary>Kiểm tra chuỗi băm. Trả về (số dòng ổn, id dòng lỗi đầu tiên hoặc null).</summary>
    public (int ok, string? badId) Verify()
    {
        lock (_l)
        {
            if (!File.Exists(_file)) return (0, null);
            var prev = new string('0', 64);
            int ok = 0;
            foreach (var l in File.ReadLines(_file).Where(x => x.Length > 2))
            {
                var rec = (JsonObject)JsonNode.Parse(l)!;
                var hash = rec["hash"]?.GetValue<string>();
                rec.Remove("hash");
                if (rec["prev"]?.GetValue<string>() != prev || Sha(Canon(rec)) != hash)
                    return (ok, rec["id"]?.GetValue<string>() ?? "?");
                prev = hash!;
                ok++;
            }
            return (ok, null);
        }
    }

    public JsonObject? Find(string id)
    {
        lock (_l)
        {
            if (!File.Exists(_file)) return null;
            foreach (var l in File.ReadLines(_file))
            {
                if (!l.Contains("\"" + id + "\"")) continue;
                var rec = (JsonObject)JsonNode.Parse(l)!;
                if (rec["id"]?.GetValue<string>() == id) return rec;
            }
            return null;
        }
    }
}
