using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;

namespace DALLELIA.HN212;

/// <summary>
/// Vùng tạm MÃ HOÁ — thay thế tài liệu gốc "RAM/AES/XOR/Cloud".
///
/// Cơ chế:
///   1. Sinh một khoá RSA-2048 duy nhất cho MÁY (CNG, lưu trong TPM nếu có).
///   2. Mỗi giao dịch tạo một khoá AES-256-GCM ngẫu nhiên riêng.
///   3. Dữ liệu được AES-GCM mã hoá; khoá AES được bọc bằng RSA-OAEP(SHA-256).
///   4. Tệp tạm được ghi xuống đĩa ở dạng đã mã hoá và được ghi đè bằng dữ
///      liệu ngẫu nhiên trước khi xoá ("shred").
///   5. Khoá RSA cấp máy KHÔNG BAO GIỜ rời khỏi thiết bị → tệp tạm copy sang
///      máy khác là vô nghĩa.
/// </summary>
public sealed class SecureTemp : IDisposable
{
    public const string KeyName = "DALLELIA-BELRONIX-SecureTemp-RSA2048";
    private static readonly byte[] Magic = "DALLELIA1"u8.ToArray();

    private readonly RSA _rsa;
    private readonly string _dir;
    public string Provider { get; }
    private readonly Dictionary<string, (string File, object Data)> _ram = new();
    private readonly object _lock = new();

    public SecureTemp(string? dir = null, RSA? rsa = null)
    {
        _dir = dir ?? (OperatingSystem.IsWindows()
            ? @"C:\Kiosk-Temp\BELRONIX"
            : Path.Combine(Path.GetTempPath(), "Kiosk-Temp", "BELRONIX"));

        Directory.CreateDirectory(_dir);
        HardenDirectory(_dir);

        if (rsa is not null) { _rsa = rsa; Provider = "supplied"; return; }
        (_rsa, Provider) = OpenOrCreateMachineKey();
    }

    public string Put(string sessionId, object data)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(data);
        var f = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".dallelia");
        File.WriteAllBytes(f, Encrypt(plain));
        CryptographicOperations.ZeroMemory(plain);
        lock (_lock)
        {
            if (_ram.TryGetValue(sessionId, out var old)) Shred(old.File);
            _ram[sessionId] = (f, data);
        }
        return Path.GetFileName(f);
    }

    public object? Get(string sessionId)
    {
        lock (_lock) return _ram.TryGetValue(sessionId, out var v) ? v.Data : null;
    }

    public T? Recover<T>(string fileName)
    {
        var blob = File.ReadAllBytes(Path.Combine(_dir, Path.GetFileName(fileName)));
        var plain = Decrypt(blob);
        try { return JsonSerializer.Deserialize<T>(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>Xoá tài liệu của một phiên theo nguyên tắc phụ thuộc dữ liệu.</summary>
    public void WipeSession(string sessionId)
    {
        lock (_lock)
        {
            if (_ram.Remove(sessionId, out var v)) Shred(v.File);
        }
    }

    /// <summary>Dọn mọi tệp cũ hơn thời gian cho phép sau khi terminal bị đóng.</summary>
    public int SweepAll(TimeSpan? olderThan = null)
    {
        int n = 0;
        foreach (var f in Directory.EnumerateFiles(_dir, "*.dallelia"))
        {
            if (olderThan is not null && DateTime.UtcNow - File.GetLastWriteTimeUtc(f) <= olderThan)
                continue;
            Shred(f);
            n++;
        }
        return n;
    }

    // ── crypto ──
    public byte[] Encrypt(byte[] plain)
    {
        var aesKey = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var ct = new byte[plain.Length];
        using (var g = new AesGcm(aesKey, 16)) g.Encrypt(nonce, plain, ct, tag, Magic);
        var wrapped = _rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256);
        CryptographicOperations.ZeroMemory(aesKey);

        using var ms = new MemoryStream();
        ms.Write(Magic);
        ms.Write(BitConverter.GetBytes((ushort)wrapped.Length));
        ms.Write(wrapped); ms.Write(nonce); ms.Write(tag); ms.Write(ct);
        return ms.ToArray();
    }

    public byte[] Decrypt(byte[] blob)
    {
        if (blob.Length < 40 || !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("Không phải tệp tạm BELRONIX");
        int off = Magic.Length;
        ushort wl = BitConverter.ToUInt16(blob, off); off += 2;
        var wrapped = _rsa.Decrypt(blob.AsSpan(off, wl).ToArray(), RSAEncryptionPadding.OaepSHA256);
        off += wl;
        var nonce = blob.AsSpan(off, 12); off += 12;
        var tag = blob.AsSpan(off, 16); off += 16;
        var ct = blob.AsSpan(off);
        var plain = new byte[ct.Length];
        try { using var g = new AesGcm(wrapped, 16); g.Decrypt(nonce, ct, tag, plain, Magic); }
        finally { CryptographicOperations.ZeroMemory(wrapped); }
        return plain;
    }

    // ── helpers ──
    /// <summary>Ghi đè toàn bộ tệp bằng dữ liệu ngẫu nhiên (khối tối đa 1 MiB) rồi xoá.</summary>
    private static void Shred(string file)
    {
        try
        {
            if (!File.Exists(file)) return;
            var len = new FileInfo(file).Length;
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                var noise = RandomNumberGenerator.GetBytes((int)Math.Min(len, 1 << 20));
                for (long done = 0; done < len; done += noise.Length)
                    fs.Write(noise, 0, (int)Math.Min(noise.Length, len - done));
                fs.Flush(true);
            }
            File.Delete(file);
        }
        catch { /* best effort */ }
    }

    private static (RSA Rsa, string Provider) OpenOrCreateMachineKey()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Non-Windows (dev): ephemeral in-memory key.
            return (RSA.Create(2048), "memory-only (dev)");
        }
        CngProvider[] providers =
        {
            new("Microsoft Platform Crypto Provider"),   // TPM 2.0
            CngProvider.MicrosoftSoftwareKeyStorageProvider
        };
        foreach (var p in providers)
        {
            try
            {
                CngKey key;
                if (CngKey.Exists(KeyName, p, CngKeyOpenOptions.MachineKey))
                    key = CngKey.Open(KeyName, p, CngKeyOpenOptions.MachineKey);
                else
                {
                    var cp = new CngKeyCreationParameters
                    {
                        Provider = p,
                        KeyCreationOptions = CngKeyCreationOptions.MachineKey,
                        ExportPolicy = CngExportPolicies.None,
                        KeyUsage = CngKeyUsages.Decryption,
                    };
                    cp.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
                    key = CngKey.Create(CngAlgorithm.Rsa, KeyName, cp);
                }
                return (new RSACng(key), p.Provider);
            }
            catch (CryptographicException) { /* try next provider */ }
        }
        throw new CryptographicException("Không tạo được khoá RSA-2048 cấp máy");
    }

    private static void HardenDirectory(string dir)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var di = new DirectoryInfo(dir);
            var ds = new DirectorySecurity();
            ds.SetAccessRuleProtection(true, false); // strip inherited ACEs
            foreach (var sid in new[]
            {
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            })
            {
                ds.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            }
            di.SetAccessControl(ds);
        }
        catch { /* needs elevation to set */ }
    }

    public void Dispose()
    {
        lock (_lock) { foreach (var v in _ram.Values) Shred(v.File); _ram.Clear(); }
        _rsa.Dispose();
    }
}
