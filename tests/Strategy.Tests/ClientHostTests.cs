using System.Diagnostics;
using Xunit;

namespace Strategy.Tests;

public class ClientHostTests
{
    [Fact]
    public void MenuStartsAnOfflineMatchAgainstBots()
    {
        string data = Path.Combine(Path.GetTempPath(), "strategy-host-" + Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ClientHost.dll")}\" --persistent-data={data}") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        using var host = Process.Start(start)!;
        host.StandardInput.Write("print\nclick Hra s boty\nclick Terraces\nclick Spustit hru s boty\nframes 10\nmouse 0 234 166\nframes 2\nmouse 1 270 58\nframes 900\nprint\nquit\n");
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(120000));
        Assert.Contains("button \"Hra s boty\"", output);
        Assert.Contains("label \"00:15\"", output);
        Assert.Contains("Rozkaz: Těžba", output);
        Assert.True(int.Parse(System.Text.RegularExpressions.Regex.Match(output, "\"M (\\d+) ").Groups[1].Value) > 250);
    }
}
