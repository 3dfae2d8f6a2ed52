using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MultiCursor.Windows.Engine;

/// 매장이 서명한 다짐판(라이선스): base64url(본문 JSON) "." base64url(서명).
/// 서명은 매장 공개키의 ECDSA(P-256, SHA-256) 로만 맞춘다.
public static class License
{
    /// 매장의 공개키(SubjectPublicKeyInfo, base64). 만든 곳의 것이라 이 프로젝트에는 없다 —
    /// 비어 있으면 어떤 다짐판도, 어떤 업데이트도 통과하지 않는다.
    public const string StoreKey = "";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public sealed record Body(string Item, string OrderId, string Email, string? Until)
    {
        /// 이 본문이 실려 온 다짐판 자체.
        public string ActivationKey { get; init; } = "";
        public string Type => Item.Split(':')[0];
        public string? SkinId => Item.StartsWith("skin:") ? Item[5..] : null;
        public string? Category => Item.StartsWith("collection:") ? Item[11..] : null;
        public DateTime? PassExpires => DateTime.TryParse(Until, null, DateTimeStyles.AdjustToUniversal, out var u) ? u : null;
    }

    /// 서명이 맞으면 본문, 아니면 null.
    public static Body? Verify(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 2 || !Signed(Decode(parts[0]), parts[1], StoreKey)) return null;
        try
        {
            var body = JsonSerializer.Deserialize<Body>(Decode(parts[0]), Json);
            return body?.Item == null ? null : body with { ActivationKey = token };
        }
        catch (JsonException) { return null; }
    }

    /// data 가 key(SubjectPublicKeyInfo, base64)로 한 서명 sig(base64url)와 맞는가. 빈 키·깨진 값은 false.
    internal static bool Signed(byte[] data, string sig, string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            return ec.VerifyData(data, Decode(sig), HashAlgorithmName.SHA256);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }

    internal static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        try { return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')); }
        catch (FormatException) { return []; }
    }
}

/// 이용권 상태: "open", "trial", "active", "expired".
public sealed record PassInfo(string State, int DaysLeft, DateTime? Until);
