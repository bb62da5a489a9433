using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolnoRia.Conteudos.Core;

/// <summary>Configuração persistida em disco.</summary>
public sealed class AppSettings
{
    public const string DefaultServer = "https://media-cloud.example";
    public const string FlatFolderName = "Programação automática";

    public bool DeleteRemoved { get; set; }

    public string Server { get; set; } = DefaultServer;
    public string User { get; set; } = "";

    /// <summary>Senha protegida pelo DPAPI do usuário do Windows e gravada em Base64. A senha em texto puro não existe em disco.</summary>
    public string PasswordProtected { get; set; } = "";

    [JsonIgnore]
    public string Password
    {
        get
        {
            if (string.IsNullOrEmpty(PasswordProtected))
            {
                return "";
            }

            try
            {
                // Decryption only works for the same Windows user. Another account, or bad Base64,
                // yields an empty password instead of an exception.
                var cleartext = ProtectedData.Unprotect(Convert.FromBase64String(PasswordProtected), null,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(cleartext);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                return "";
            }
        }
        // An empty value clears the stored secret rather than encrypting an empty string.
        set => PasswordProtected = string.IsNullOrEmpty(value)
            ? ""
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null,
                DataProtectionScope.CurrentUser));
    }

    public string DestinationFolder { get; set; } = "";

    /// <summary>Todo o conteúdo de uma categoria (Audio, Video...). Recebe tudo que o servidor publica, inclusive o que for novo.</summary>
    public List<string> Categories { get; set; } = new();

    /// <summary>Programas escolhidos individualmente. Cada chave é nome de uma categoria. Recebem só o que o programa publica.</summary>
    public Dictionary<string, List<string>> PartialPrograms { get; set; } = new();

    [JsonIgnore]
    public bool HasSelection => Categories.Count > 0 || PartialPrograms.Values.Any(p => p.Count > 0);

    /// <summary>Forma "Categoria/Programa", que é como o servidor chama a pasta.</summary>
    public List<string> ProgramFolders() =>
        PartialPrograms.SelectMany(kv => kv.Value.Select(p => kv.Key + "/" + p)).ToList();

    [JsonIgnore]
    public bool HasLogin => User.Length > 0 && PasswordProtected.Length > 0;

    public bool ScheduleEnabled { get; set; } = true;
    public string ScheduleTime { get; set; } = "06:30";

    [JsonIgnore]
    public TimeSpan ScheduleTimeOfDay => TimeSpan.TryParse(ScheduleTime, out var t) ? t : new TimeSpan(6, 30, 0);

    public bool StartWithWindows { get; set; } = true;
    public bool KeepInBackground { get; set; } = true;
    public bool FlatFolder { get; set; } = true;
    public int Parallel { get; set; } = 2;

    public DateTime? LastSyncUtc { get; set; }
    public string LastSyncSummary { get; set; } = "";

    /// <summary>Pasta do AppData do usuário do Windows.</summary>
    public static string DataDirectory { get; }

    static AppSettings()
    {
        // Pasta editável por variável de ambiente.
        var overridePath = Environment.GetEnvironmentVariable("SOLNORIA_CONTEUDOS_DATA");
        // The environment variable is read once per process, when the type is first used.
        DataDirectory = !string.IsNullOrEmpty(overridePath)
            ? overridePath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolnoRiaConteudos");
    }

    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    public static string IndexPath => Path.Combine(DataDirectory, "baixados.txt");

    public static AppSettings Load(string? path = null)
    {
        try
        {
            var file = path ?? SettingsPath;
            if (File.Exists(file))
            {
                // A missing file, an I/O or JSON error, or a JSON null all give defaults. Other
                // exceptions, such as access denied, propagate.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file)) ?? new AppSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Configuração corrompida: começa do zero.
        }

        return new AppSettings();
    }

    public void Save(string? path = null)
    {
        var file = path ?? SettingsPath;
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public DateTime? NextScheduled(DateTime now)
    {
        if (!ScheduleEnabled)
        {
            return null;
        }

        var today = now.Date + ScheduleTimeOfDay;
        // The slot counts only when it is strictly later. At 06:30 with a 06:30 schedule, the next
        // run is tomorrow.
        return today > now ? today : today.AddDays(1);
    }

    public bool IsDue(DateTime now)
    {
        if (!ScheduleEnabled || !HasLogin || !HasSelection || DestinationFolder.Length == 0)
        {
            return false;
        }

        // O primeiro sincronismo nunca é automático: o cliente escolhe sabendo o que está baixando.
        if (LastSyncUtc == null)
        {
            return false;
        }

        // Slot and now are local time, so LastSyncUtc is converted to local before comparing.
        var slot = now.Date + ScheduleTimeOfDay;
        // A missed slot still fires later the same day. With a 06:30 slot and a last sync
        // yesterday, 09:00 is due. After a sync today past 06:30, nothing is due until tomorrow.
        return now >= slot && LastSyncUtc.Value.ToLocalTime() < slot;
    }
}
