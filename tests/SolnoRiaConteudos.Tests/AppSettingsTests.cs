/*
 * Checks AppSettings scheduling and loading: IsDue and NextScheduled are tested against a daily
 * 06:30 slot on a fixed local day, and Load is tested falling back to defaults when the JSON is
 * cut short.
 */
using SolnoRia.Conteudos.Core;

namespace SolnoRia.Conteudos.Tests;

public sealed class AppSettingsTests
{
    private static readonly DateTime Today = new(2026, 12, 14);

    /// <summary>
    /// Fills user, password, category and destination, so only the last sync time changes between
    /// cases; the local time passed in is stored converted to UTC.
    /// </summary>
    private static AppSettings Ready(DateTime? lastSyncLocal) => new()
    {
        User = "radio", PasswordProtected = "protegida", Categories = { "Cat" }, DestinationFolder = "/destino",
        ScheduleTime = "06:30", LastSyncUtc = lastSyncLocal?.ToUniversalTime(),
    };

    [Fact]
    public void IsDue_FollowsTheDailySlot()
    {
        // O primeiro sincronismo nunca é automático.
        Assert.False(Ready(null).IsDue(Today.AddHours(9)));

        // Last sync was yesterday at 10:00. At 06:00 today the 06:30 slot has not come yet, so it
        // is not due; at 09:00 the slot has passed with no sync since, so it is due.
        var yesterday = Ready(Today.AddDays(-1).AddHours(10));
        Assert.False(yesterday.IsDue(Today.AddHours(6)));
        Assert.True(yesterday.IsDue(Today.AddHours(9)));   // a missed slot still fires later the same day

        // A sync at 07:00 today already follows today's slot, so 09:00 is not due.
        Assert.False(Ready(Today.AddHours(7)).IsDue(Today.AddHours(9)));
    }

    [Fact]
    public void NextScheduled_IsTodaysSlotUntilItPasses()
    {
        var settings = Ready(null);
        Assert.Equal(Today.AddHours(6.5), settings.NextScheduled(Today.AddHours(5)));
        // At exactly 06:30 today's slot counts as passed, so the next one is tomorrow at 06:30.
        Assert.Equal(Today.AddDays(1).AddHours(6.5), settings.NextScheduled(Today.AddHours(6.5)));
        settings.ScheduleEnabled = false;
        Assert.Null(settings.NextScheduled(Today));
    }

    [Fact]
    public void Load_OfACorruptedFile_GivesDefaults()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        // The JSON stops right after a property name, so it cannot be parsed.
        File.WriteAllText(file, "{ \"User\": ");

        var settings = AppSettings.Load(file);

        Assert.Equal((AppSettings.DefaultServer, "", "06:30"), (settings.Server, settings.User, settings.ScheduleTime));
    }
}
