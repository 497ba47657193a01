using System.Text.Json;
using Xunit;

namespace FullScreenWebApp.Tests;

/// <summary>
/// The jobs of the customer display, done as a user does them. One class, so the tests run one
/// after another on the one display.
/// </summary>
public class DisplayTests
{
    static int SavedScreenIndex(RunningApp app) =>
        JsonDocument.Parse(File.ReadAllText(app.SettingsPath)).RootElement.GetProperty("ScreenIndex").GetInt32();

    [Fact]
    public void StartShowsThePageOnTheSavedMonitor()
    {
        using var app = new RunningApp(Page.Url, "{\"ScreenIndex\": 1, \"OffsetX\": 0, \"OffsetY\": 0}");
        Assert.Equal($"Загружено: {Page.Url} (Success: True)", app.WaitForLine("Загружено:"));
        RunningApp.Until(() => X.Shown().Contains("800x600+0+0"), "the display covers the second monitor");
    }

    [Fact]
    public void StartFallsBackToThePrimaryMonitorAndSavesIt()
    {
        using var app = new RunningApp(Page.Url, "{\"ScreenIndex\": 5, \"OffsetX\": 0, \"OffsetY\": 0}");
        app.WaitForLine("Загружено:");
        Assert.Equal(0, SavedScreenIndex(app));
        RunningApp.Until(() => X.Shown().Contains("1024x768+0+0"), "the display covers the primary monitor");
    }

    [Fact]
    public void StartWithGarbledSettingsUsesTheFirstMonitor()
    {
        using var app = new RunningApp(Page.Url, "{ garbled");
        app.WaitForLine("Загружено:");
        RunningApp.Until(() => X.Shown().Contains("1024x768+0+0"), "the display covers the first monitor");
    }
}
