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
        host.StandardInput.Write("print\nclick Hra s boty\nclick Terraces\nclick Spustit hru s boty\nframes 200\nprint\nquit\n");
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(120000));
        Assert.Contains("button \"Hra s boty\"", output);
        Assert.Contains("Lokální lockstep · botové", output);
        Assert.Contains("label \"00:03\"", output);
        Assert.Contains("M 250", output);
    }
}
