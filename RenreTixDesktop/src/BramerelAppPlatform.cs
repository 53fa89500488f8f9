/*
 * Where the desktop program keeps its files. Everything the user produces lives in one data folder,
 * RenreTix under the user's local application data: the JSON stores, the licence token, the SQLite
 * database and the local-AI model. What ships with the program (the solar-term CSV and the local-AI
 * server) is read from beside the executable. The platform also holds the values the program is
 * started with: the default practitioner branding and the backup format.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Data.Sqlite;
using FortuneKit.LocalAi;
using FortuneKit.Security;

namespace RenreTix.Desktop;

public static class BramerelAppPlatform
{
    /// <summary>The data folder, e.g. C:\Users\x\AppData\Local\RenreTix.</summary>
    public static string LocalAppDataRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenreTix");

    /// <summary>The user-defined rule set (RulesetProfileStore).</summary>
    public static string UserRulesetPath => Path.Combine(LocalAppDataRoot, "user-ruleset.json");
    public static string ReportLayoutPath => Path.Combine(LocalAppDataRoot, "report-layout.json");
    public static string CockpitNoteStorePath => Path.Combine(LocalAppDataRoot, "cockpit-notes.json");
    public static string ReadingSnapshotStorePath => Path.Combine(LocalAppDataRoot, "reading-snapshots.json");
    public static string MailTemplatesPath => Path.Combine(LocalAppDataRoot, "mail-templates.json");
    public static string PractitionerProfilePath => Path.Combine(LocalAppDataRoot, "practitioner-profile.json");
    public static string AppStatePath => Path.Combine(LocalAppDataRoot, "app-state.json");
    public static string LicenseTokenPath => Path.Combine(LocalAppDataRoot, "license-token.txt");

    /// <summary>
    /// The 24 solar terms shipped beside the program (the core project copies the CSV to the
    /// output folder), the same place BramerelPdfSamples looks first.
    /// </summary>
    public static string SolarTerm24CsvPath =>
        Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv");

    /// <summary>
    /// The local AI: llama-server shipped beside the program, the model in the data folder, served
    /// on this PC.
    /// </summary>
    public static LocalAiSettings LocalAi { get; } = new(
        ServerPath: Path.Combine(AppContext.BaseDirectory, "resources", "ai", "llama-server.exe"),
        ModelPath: Path.Combine(LocalAppDataRoot, "models", "renretix-assistant.gguf"),
        Port: 8089);

    /// <summary>The branding used until the practitioner saves their own.</summary>
    public static PractitionerProfile DefaultProfile => RenreTix.Pdf.BramerelToolPdf.DefaultProfile;

    public static BackupFormat BackupFormat { get; } = new("BRAMEREL_BACKUP_V1");

    /// <summary>The customer and practice database in the data folder.</summary>
    public static SqliteDataOptions CreateDataOptions() => new(Path.Combine(LocalAppDataRoot, "renretix.db"));
}
