/*
 * Drives the built client host as a child process. Each test pipes a line-based script of clicks,
 * keys, mouse moves, waits and frame counts into the host's standard input, then asserts on the
 * text the host prints. Run gives every launch its own temporary persistent-data directory, so
 * saved settings never carry from one test to another. Match is the shared script prefix that
 * clicks through the menu into a bot match.
 */
using System.Diagnostics;
using Xunit;

namespace Strategy.Tests;

public class ClientHostTests
{
    static string Run(string script, string arguments = "")
    {
        string data = Path.Combine(Path.GetTempPath(), "strategy-host-" + Guid.NewGuid().ToString("N"));
        // The host DLL is loaded from beside the test assembly. Both streams are redirected so the
        // script can be written in and the printed state read back.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ClientHost.dll")}\" --persistent-data={data} {arguments}") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        using var host = Process.Start(start)!;
        host.StandardInput.Write(script);
        // Closing stdin marks the end of the script, so ReadToEnd can return once the host
        // finishes.
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        // If the host is still running two minutes after its output closes, the test fails instead
        // of hanging.
        Assert.True(host.WaitForExit(120000));
        return output;
    }
    const string Match = "click Hra s boty\nclick Terraces\nclick Spustit hru s boty\nframes 10\n";

    [Fact]
    public void MenuStartsAnOfflineMatchAgainstBots()
    {
        string output = Run("print\n" + Match + "mouse 0 234 166\nframes 2\nmouse 1 270 58\nframes 900\nprint\nquit\n");
        Assert.Contains("button \"Hra s boty\"", output);
        Assert.Contains("label \"00:15\"", output);
        Assert.Contains("Rozkaz: Těžba", output);
        // Takes the number after a quoted "M " in the printed state and expects it to be above 250
        // after the 900 frames.
        Assert.True(int.Parse(System.Text.RegularExpressions.Regex.Match(output, "\"M (\\d+) ").Groups[1].Value) > 250);
    }

    [Fact]
    public void HeldKeysWheelAndDragReachTheMatch()
    {
        string output = Run(Match + "mouse 0 234 166\nframes 2\nkey LeftControl+Alpha1\nmouse 0 700 400\nframes 2\nkey Alpha1\nframes 2\nprint\n"
            + "where Dělník #3\nkey LeftShift+F5\ndrag 2 900 500\nwhere Dělník #3\nkey F5\nwhere Dělník #3\nmove 640 400\nwheel -3\nwhere Dělník #3\n"
            + "key Escape\nclick Vzdát se\nclick Vzdát se\nframes 30\nprint\nquit\n");
        Assert.Contains("Skupina 1 · 1 objektů", output);
        // The four positions are printed after the group recall, after Shift+F5 and a drag, after
        // F5, and after the wheel. So F5 brings back the first value.
        string[] at = output.Split('\n').Where(l => l.StartsWith("Dělník #3 at")).ToArray();
        Assert.Equal(4, at.Length);
        Assert.NotEqual(at[0], at[1]);
        Assert.Equal(at[0], at[2]);
        Assert.NotEqual(at[2], at[3]);
        Assert.Contains("Zápas skončil", output);
    }

    [Fact]
    public void EditorSidebarScrollsToItsLowerButtons()
    {
        // The wheel at -30 scrolls the sidebar so its lower buttons can be clicked. Wheel 30
        // scrolls it back before the print.
        string output = Run("click Editor map\nframes 2\nmove 150 400\nwheel -30\nclick Nová prázdná mapa\nclick Pokračovat\nclick Pokračovat v editoru\n"
            + "key LeftControl+Z\nkey LeftControl+Z\nkey LeftControl+Y\nwheel 30\nprint\nquit\n");
        // With no paint stroke under the click, one undo step holds the old map and redo brings the new one back.
        Assert.Contains("textfield \"Nová mapa\" at 116,41", output);
    }

    [Fact]
    public void RelayRefusalShowsItsReason()
    {
        using var relay = new RelayProcess();
        // The relay's http address is turned into a websocket URL. Room code ZZZZZZ was never
        // created on this fresh relay, so the join is refused and its reason is shown as a label.
        Assert.Contains("label \"Room not found. Create a room first.\"", Run($"click Multiplayer\ntype 0 {relay.Http.Replace("http", "ws")}/ws\ntype 2 ZZZZZZ\nclick Připojit\nwait 2\nprint\nquit\n"));
    }

    [Fact]
    public void SmokeScreenshotWritesTheImage()
    {
        string path = Path.Combine(Path.GetTempPath(), "strategy-shot-" + Guid.NewGuid().ToString("N") + ".png");
        // With --smoke the empty script is enough; the host prints the preview marker and writes
        // the screenshot file.
        Assert.Contains("STRATEGY_WORLD_PREVIEW", Run("", "--smoke --screenshot " + path));
        Assert.True(File.Exists(path));
    }
}
