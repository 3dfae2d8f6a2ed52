using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MultiCursor.Windows.Engine;

/// 설정(state.json)과 디자인 목록. WPF 없이 돈다.
public sealed class AppStore
{
    /// 설정·기록·에이전트 창구 파일이 놓이는 곳.
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MultiCursor");

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string path;

    public State State { get; }
    public List<Skin> Skins { get; }

    public AppStore(string? path = null)
    {
        this.path = path ?? Path.Combine(Folder, "state.json");
        var catalog = Path.Combine(AppContext.BaseDirectory, "Assets", "skins.json");
        Skins = File.Exists(catalog) ? JsonSerializer.Deserialize<List<Skin>>(File.ReadAllText(catalog), Json) ?? [] : [];
        State = Load() ?? new State
        {
            Cursors = [new() { Number = 1, SkinId = Skins.FirstOrDefault(s => s.Price == 0)?.Id ?? "classic", Size = 32 }]
        };
    }

    private State? Load()
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path), Json) : null; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// 써지면 null, 아니면 그 까닭. 던지지 않는다.
    public string? Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(State, Json));
            return null;
        }
        catch (Exception e) { return e.Message; }
    }
}

public sealed class State
{
    public List<CursorProfile> Cursors { get; set; } = [];
    public string AgentSkin { get; set; } = "classic";
    public string[] UnlockedSkins { get; set; } = [];
    public List<string> DemoUnlocked { get; set; } = [];
    public string? LicenseKey { get; set; }
    public string? BillingEmail { get; set; }
    public string? BillingName { get; set; }
    public string? BillingCountry { get; set; }
    public DateTime? PassExpires { get; set; }
    public string Page { get; set; } = "cursors";
    public List<AutoRole> AutoRoles { get; set; } = [];
    public string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko" ? "ko" : "en";
    public bool ReduceMotion { get; set; }
    public bool LaunchAtLoginPreference { get; set; }
    public bool OnboardingCompleted { get; set; }
    public string? StoreUrl { get; set; }
    public DateTime? TrialStart { get; set; }
    public List<string> Licenses { get; set; } = [];
    /// AI 허락: "ask", "allow", "block". 묻는 창은 AiSeconds 뒤 AiTimeoutAllows 대로 답한다.
    public string AiMode { get; set; } = "ask";
    public int AiSeconds { get; set; } = 15;
    public bool AiTimeoutAllows { get; set; }
}

public sealed class CursorProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public int Number { get; set; }
    /// null 이면 번호 붙은 기본 이름.
    public string? Name { get; set; }
    public string SkinId { get; set; } = "classic";
    public double Size { get; set; } = 32;
}

public sealed class AutoRole
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public string Name { get; set; } = "";
    /// "lead", "assist", "watch".
    public string Rank { get; set; } = "assist";
    public bool CanClick { get; set; } = true;
    public bool CanType { get; set; } = true;
    public bool CanScroll { get; set; } = true;
    public List<string> Apps { get; set; } = [];
    /// 모니터 장치 이름. null 이면 어느 모니터든.
    public string? Display { get; set; }
    public string SkinId { get; set; } = "classic";
}

public sealed class Skin
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Form { get; set; } = "";
    /// 0 이면 무료.
    public double Price { get; set; }
    public string NameKo { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string DescriptionKo { get; set; } = "";
    public string DescriptionEn { get; set; } = "";
}
