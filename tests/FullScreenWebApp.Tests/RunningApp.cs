/*
 * Runs the built program as a separate process and watches it from outside, for the display tests.
 * RunningApp copies the app into a new temp folder, points its Url setting at the local page, can
 * write a settings file, starts it under mono and queues each line it prints for WaitForLine. X
 * drives xdotool to click and to list visible top-level windows, turning a window at 0,0 sized
 * 1024x768 into "1024x768+0+0". Page starts its server once, on first use of Url. Dispose kills
 * the process and removes the folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace FullScreenWebApp.Tests;

/// <summary>
/// The built FullScreenWebApp.exe, copied into a folder of its own with its own app config and
/// screen_settings.json, and started under mono on the X display in DISPLAY.
/// </summary>
sealed class RunningApp : IDisposable
{
    /// <summary>
    /// Single throws unless exactly one "AppDir" metadata attribute is on the test assembly.
    /// </summary>
    static readonly string AppDir = typeof(RunningApp).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AppDir").Value!;
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Filled from the output event and emptied by WaitForLine, so a line skipped while waiting for
    /// one prefix is gone for later waits.
    /// </summary>
    readonly BlockingCollection<string> lines = new();
    public Process Process { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory("fullscreenwebapp-").FullName;
    public string SettingsPath => Path.Combine(Folder, "screen_settings.json");

    public RunningApp(string url, string? settingsJson = null)
    {
        foreach (var file in Directory.GetFiles(AppDir))
            File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        var configPath = Path.Combine(Folder, "FullScreenWebApp.exe.config");
        var config = XDocument.Load(configPath);
        // The config must hold exactly one add element keyed "Url", or Single throws.
        config.Descendants("add").Single(e => (string?)e.Attribute("key") == "Url").SetAttributeValue("value", url);
        config.Save(configPath);
        // With no JSON, no settings file exists and the app starts from its defaults.
        if (settingsJson != null)
            File.WriteAllText(SettingsPath, settingsJson);

        Process = new Process { StartInfo = new ProcessStartInfo("mono", "FullScreenWebApp.exe") { WorkingDirectory = Folder, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 } };
        // A null Data marks the end of the output stream and is not queued.
        Process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
        Process.Start();
        Process.BeginOutputReadLine();
    }

    /// <summary>Waits for the next printed line that starts with prefix, and returns it.</summary>
    public string WaitForLine(string prefix)
    {
        var deadline = DateTime.UtcNow + Wait;
        // The timeout is recomputed each pass so all waits together stay within 30 s; once the
        // deadline has passed, Math.Max gives 0 and TryTake only takes a line already queued.
        while (lines.TryTake(out var line, (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds)))
            if (line.StartsWith(prefix))
                return line;
        throw new TimeoutException($"no line starting with '{prefix}' within {Wait.TotalSeconds} s");
    }

    public static void Until(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (!condition())
        {
            // The condition is checked before each sleep, so a true condition returns at once.
            Assert.True(DateTime.UtcNow < deadline, $"not within {Wait.TotalSeconds} s: {what}");
            Thread.Sleep(200);
        }
    }

    public void Dispose()
    {
        // The process may already have ended, as after the tray's exit item; waiting for exit
        // comes before deleting the folder it ran in.
        if (!Process.HasExited)
            Process.Kill();
        Process.WaitForExit();
        Directory.Delete(Folder, true);
    }
}

/// <summary>The X display, read and clicked with xdotool.</summary>
static class X
{
    public static string Run(string args)
    {
        using var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
        var output = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return output;
    }

    public static void Click(int x, int y) => Run($"mousemove {x} {y} click 1");

    /// <summary>
    /// The root window's id, which Shown drops from its list.
    /// </summary>
    static readonly string Root = Run("search --maxdepth 0 --name \"\"").Trim();

    /// <summary>The top-level windows now shown, each as "WxH+X+Y".</summary>
    public static string[] Shown() =>
        Regex.Matches(Run("search --onlyvisible --maxdepth 1 --name \"\" getwindowgeometry %@"), @"Window (\d+)\s*Position: (-?\d+),(-?\d+).*\n\s*Geometry: (\S+)")
            .Where(m => m.Groups[1].Value != Root)
            .Select(m => $"{m.Groups[4].Value}+{m.Groups[2].Value}+{m.Groups[3].Value}").ToArray();
}

/// <summary>The shop server's page, served on 127.0.0.1 for all tests.</summary>
static class Page
{
    public static readonly string Url = Start();

    static string Start()
    {
        // Port 0 lets the system choose a free port; the probe is stopped so HttpListener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers every request with the same page, whatever its path, and loops as long as the
        // test process lives.
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("<html><body><h1>Чек №1</h1></body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return $"http://127.0.0.1:{port}/cd/receipt?adv=1&receipt=1";
    }
}
