namespace ElviNo.Tests;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Xunit;

// One class, as Application.Current is one per process: a UiLoop runs on its own thread and
// XDG_DATA_HOME points the app-data folder and the registry stand-in at a temp folder.
public class PlayerTests
{
    private static readonly string DataHome = Directory.CreateTempSubdirectory().FullName;
    private static readonly string RunValue = Path.Combine(DataHome, "registry", "HKEY_CURRENT_USER",
        "SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Run", "ElviNo");
    private static readonly UiLoop Loop = new();

    static PlayerTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        DispatcherProvider.SetCurrent(Loop);
        new Thread(Loop.Run) { IsBackground = true }.Start();
    }

    private static T OnLoop<T>(Func<T> func)
    {
        var result = new TaskCompletionSource<T>();
        Loop.Dispatch(() =>
        {
            try { result.SetResult(func()); }
            catch (Exception e) { result.SetException(e); }
        });
        return result.Task.GetAwaiter().GetResult();
    }

    private static IApplication Launch() =>
        OnLoop(() => MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>());

    [Fact]
    public void LaunchWritesTheRunValueOnlyWhenItIsAbsent()
    {
        if (File.Exists(RunValue)) File.Delete(RunValue);
        Launch();
        Assert.Equal($"\"{Environment.ProcessPath}\"", File.ReadAllText(RunValue));

        File.WriteAllText(RunValue, "\"C:\\other.exe\"");
        Launch();
        Assert.Equal("\"C:\\other.exe\"", File.ReadAllText(RunValue));
    }

    [Fact]
    public void DisableRemovesTheRunValueAndMayBeRepeated()
    {
        Launch();
        AutoStartHelper.Disable();
        Assert.False(File.Exists(RunValue));
        AutoStartHelper.Disable();
    }
}
