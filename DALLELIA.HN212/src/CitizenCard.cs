using System.Text.Json.Serialization;

namespace DALLELIA.HN212;

/// <summary>Giấy tờ đọc từ đầu đọc: NFC (CCCD gắn chip), QR (chỉ gắn chip) hoặc CMND cũ.</summary>
public sealed record CitizenCard
{
    public string SoCccd { get; init; } = "";
    public string? SoCmndCu { get; init; }
    public string HoTen { get; init; } = "";
    public string? NgaySinh { get; init; }
    public string? GioiTinh { get; init; }
    public string? QuocTich { get; init; }
    public string? DanToc { get; init; }
    public string? TonGiao { get; init; }
    public string? QueQuan { get; init; }
    public string? NoiThuongTru { get; init; }
    public string? DacDiemNhanDang { get; init; }
    public string? NgayCap { get; init; }
    public string? NgayHetHan { get; init; }
    public string? HoTenCha { get; init; }
    public string? HoTenMe { get; init; }
    public string? HoTenVoChong { get; init; }
    public string Nguon { get; init; } = "chip";
    /// <summary>Ảnh trích từ chip (JPEG) nếu có.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public byte[]? AnhChip { get; init; }
    /// <summary>SOD xác thực chữ ký CSCA? null = chưa kiểm tra.</summary>
    public bool? SodHopLe { get; init; }
    /// <summary>Chip xác thực (AA) khớp? null = chưa kiểm tra.</summary>
    public bool? ChipXacThuc { get; init; }
    /// <summary>DG13 thô (tag → chuỗi) cho trường đặc biệt.</summary>
    public IReadOnlyDictionary<int, string> Dg13Raw { get; init; } =
        new Dictionary<int, string>();

    /// <summary>Bản ghi an toàn để ghi log: che số định danh, bỏ ảnh.</summary>
    public object LogSafe()
    {
        string Mask(string s) => s.Length < 4 ? "****" : "********" + s[^4..];
        return new
        {
            SoCccd = Mask(SoCccd),
            Nguon,
            SodHopLe,
            ChipXacThuc,
        };
    }
}
