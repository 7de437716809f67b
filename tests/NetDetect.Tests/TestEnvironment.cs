using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using NetDetect.Services;
using NetDetect.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetDetect.Tests;

/// <summary>
/// Seeds the settings shipped in config/, whose PingTarget is 127.0.0.1, into the throwaway
/// settings folder that test.runsettings gives the test host.
/// </summary>
internal static class TestEnvironment
{
    public static string SettingsPath => AppSettings.FilePath;

    public static void SeedSettings()
    {
        Assert.StartsWith("/tmp/netdetect-test-home/", SettingsPath);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "settings.loopback.json"), SettingsPath, true);
    }

    /// <summary>
    /// A shown MainForm on the calling thread, started from the seeded settings. It is never
    /// closed: its FormClosing ends the process.
    /// </summary>
    public static MainForm NewMainForm()
    {
        var form = new MainForm();
        form.Show();
        return form;
    }

    /// <summary>
    /// Runs the message loop of this thread until the condition holds, or fails after the timeout.
    /// </summary>
    public static void PumpUntil(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < deadline, "condition not reached in time");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    public static void Call(object owner, string name, params object?[] args) =>
        owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, args);

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
