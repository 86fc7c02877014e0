namespace DALLELIA.HN212;

/// <summary>
/// Dữ liệu QR CCCD nhiều mã: 12 ký tự | CMND cũ | Họ tên | ngày sinh DDMMYYYY |
/// giới tính | nơi thường trú | ngày cấp DDMMYYYY (cũng có loại đưa nơi thường trú
/// lên trước — luôn kiểm tra kỹ hoặc parse linh hoạt). KHÔNG cho QR thay thế xác
/// thực sinh trắc học; chỉ dùng làm thông tin phiếu. Giá trị không bao giờ ghi log.
/// </summary>
public static class CccdQr
{
    public static CitizenCard? Parse(string? s)
    {
        var p = (s ?? "").Trim().Split('|');
        if (p.Length < 6 || p[0].Length != 12 || !p[0].All(char.IsDigit)) return null;
        return new CitizenCard
        {
            SoCccd = p[0],
            SoCmndCu = string.IsNullOrWhiteSpace(p[1]) ? null : p[1],
            HoTen = p[2],
            NgaySinh = Dmy(p[3]),
            GioiTinh = p[4],
            NoiThuongTru = p[5],
            NgayCap = p.Length > 6 ? Dmy(p[6]) : null,
            QuocTich = "Việt Nam",
            Nguon = "qr",
        };
    }

    internal static string? Dmy(string? x) => x?.Length == 8 ? $"{x[..2]}/{x[2..4]}/{x[4..]}" : null;
}
