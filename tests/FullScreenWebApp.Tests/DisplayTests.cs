using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace FullScreenWebApp.Tests;

/// <summary>
/// The jobs of the customer display, done as a user does them. One class, so the tests run one
/// after another on the one display.
/// </summary>
public class DisplayTests
{
    // .ci/run docks trayer at the display's top left, so the program's tray icon sits here, and
    // the tray menu opens at the cursor with its items at these heights.
    const int TrayIconX = 12, TrayIconY = 12, ShowHideY = 24, ExitY = 75;

    static int SavedScreenIndex(RunningApp app) =>
        JsonDocument.Parse(File.ReadAllText(app.SettingsPath)).RootElement.GetProperty("ScreenIndex").GetInt32();

    static void ChooseFromTrayMenu(int itemY)
    {
        // The top-most display covers the tray's panel.
        X.Run("search --class trayer windowraise %@");
        X.Click(TrayIconX, TrayIconY);
        RunningApp.Until(() => X.Shown().Any(w => w.EndsWith($"+{TrayIconX}+{TrayIconY}")), "the tray menu opens at the cursor");
        X.Click(TrayIconX + 60, itemY);
    }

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

    [Fact]
    public void ScreenMenuMovesTheDisplayToTheChosenMonitor()
    {
        using var app = new RunningApp(Page.Url);
        app.WaitForLine("Overlay окно создано");
        X.Click(500, 400);
        var menu = Regex.Match(app.WaitForLine("Меню показано в центре экрана:"), @"(\d+), (\d+)");
        // "Экран 2 (800×600)" is the menu's second item.
        X.Click(int.Parse(menu.Groups[1].Value) + 60, int.Parse(menu.Groups[2].Value) + 34);
        app.WaitForLine("Экран успешно изменен на 1");
        RunningApp.Until(() => X.Shown().Count(w => w == "800x600+0+0") == 2, "the display and its overlay cover the second monitor");
        Assert.Equal(1, SavedScreenIndex(app));
    }

    [Fact]
    public void TrayShowHideHidesAndShowsTheDisplayWithItsOverlay()
    {
        using var app = new RunningApp(Page.Url);
        app.WaitForLine("Overlay окно создано");
        RunningApp.Until(() => X.Shown().Count(w => w == "1024x768+0+0") == 2, "the display and its overlay are shown");
        ChooseFromTrayMenu(ShowHideY);
        RunningApp.Until(() => !X.Shown().Contains("1024x768+0+0"), "the display and its overlay are hidden");
        ChooseFromTrayMenu(ShowHideY);
        RunningApp.Until(() => X.Shown().Count(w => w == "1024x768+0+0") == 2, "the display and its overlay are shown again");
    }

    [Fact]
    public void TrayExitEndsTheProcess()
    {
        using var app = new RunningApp(Page.Url);
        app.WaitForLine("Overlay окно создано");
        ChooseFromTrayMenu(ExitY);
        Assert.True(app.Process.WaitForExit(30000), "the process ends");
    }
}
