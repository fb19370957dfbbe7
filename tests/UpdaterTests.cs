/*
 * Runs the built updater under mono against a local HTTP stub, types a game folder on its input,
 * and checks both its printed messages and what is left in the folder's mods directory. Run serves
 * the given paths on a free loopback port and points the exe at that port through an environment
 * variable. GameFolder makes a fresh temp folder for each test, optionally with one old mod, and
 * Mods reads back the sorted file names afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace MCUpdate.Tests;

// One class: every run writes latest.zip beside the same exe, so the runs must not overlap.
public class UpdaterTests
{
    /// <summary>
    /// Four levels up from the test output directory; Exe and Archive are resolved against it.
    /// </summary>
    static readonly string Root = Path.Combine(AppContext.BaseDirectory, "../../../..");
    static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/MCUpdate.exe");
    /// <summary>
    /// Read once when the class loads, then served as latest.zip by the tests that expect a
    /// download to succeed.
    /// </summary>
    static readonly byte[] Archive = File.ReadAllBytes(Path.Combine(Root, "stubs/update-server/mc/latest.zip"));

    static int FreePort()
    {
        // Port 0 lets the OS pick an unused port; the probe is stopped so Run can bind that port
        // itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Runs the exe as a user would: types the folder, then closes input so the final ReadLine ends it.
    // The server answers each path from `files`, and 404 for the rest; with no files nothing listens.
    static string Run(string folder, Dictionary<string, byte[]> files)
    {
        int port = FreePort();
        using var listener = new HttpListener();
        // With null files nothing binds the port, so the exe's requests are refused, which
        // UnreachableServerIsFatal relies on.
        if (files != null)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                // The loop runs until the listener is disposed at the end of Run, when the pending
                // GetContextAsync fails and the task ends.
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    if (files.TryGetValue(context.Request.Url.AbsolutePath, out var body))
                        context.Response.OutputStream.Write(body);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }
        var start = new ProcessStartInfo("mono", Exe)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // The "/mc" suffix makes the exe's requests arrive as the "/mc/..." keys the tests put in
        // files.
        start.Environment["MCUPDATE_SERVER"] = $"http://127.0.0.1:{port}/mc";
        start.Environment["LANG"] = "C.UTF-8";
        using var process = Process.Start(start);
        process.StandardInput.WriteLine(folder);
        process.StandardInput.Close();
        // Output is drained while the exe runs, so a full pipe cannot stall it before WaitForExit.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000), "the updater did not end");
        return output.Result;
    }

    static string GameFolder(bool withMods)
    {
        var folder = Directory.CreateTempSubdirectory("game").FullName;
        if (withMods)
            File.WriteAllText(Directory.CreateDirectory(Path.Combine(folder, "mods")).FullName + "/old.jar", "old");
        return folder;
    }

    static IEnumerable<string> Mods(string folder) =>
        Directory.GetFiles(Path.Combine(folder, "mods")).Select(Path.GetFileName).Order();

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UpdateReplacesModsWithTheArchive(bool withMods)
    {
        var folder = GameFolder(withMods);
        var output = Run(folder, new() { ["/mc/ping"] = "pong"u8.ToArray(), ["/mc/latest.zip"] = Archive });
        Assert.Contains("[+] Mise a jour terminée!", output);
        Assert.Equal(new[] { "example-mod-a.jar", "example-mod-b.jar" }, Mods(folder));
    }

    [Fact]
    public void OfflineWhenPingIsNotExactlyPong()
    {
        var folder = GameFolder(true);
        // The trailing newline is enough to fail the ping check, so the old mod must survive.
        var output = Run(folder, new() { ["/mc/ping"] = "pong\n"u8.ToArray(), ["/mc/latest.zip"] = Archive });
        Assert.Contains("[-] Serveur hors ligne!", output);
        Assert.Contains("[FATAL] SERVEUR HORS LIGNE, MISE A JOUR IMPOSSIBLE", output);
        Assert.Equal(new[] { "old.jar" }, Mods(folder));
    }

    [Fact]
    public void UnreachableServerIsFatal()
    {
        var output = Run(GameFolder(true), null);
        Assert.Contains("[FATAL] SERVEUR HORS LIGNE, MISE A JOUR IMPOSSIBLE", output);
        Assert.Contains("WebException", output);
    }

    [Fact]
    public void FailedDownloadIsFatalAndLeavesModsAlone()
    {
        var folder = GameFolder(true);
        // With no latest.zip entry the download gets a 404, and the old mod is left in place.
        var output = Run(folder, new() { ["/mc/ping"] = "pong"u8.ToArray() });
        Assert.Contains("[FATAL] ERREUR!", output);
        Assert.Contains("404", output);
        Assert.Equal(new[] { "old.jar" }, Mods(folder));
    }
}
