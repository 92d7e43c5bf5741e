/*
 * Drives the app as its host would, from the test thread: a dispatcher loop runs on a background
 * thread and a local HttpListener answers every request with whatever the static Answer holds at
 * that moment. Each test sets Answer, opens the page with Show, then polls the recorded requests
 * and the timestamped Content changes. Requests and the registry folder accumulate across tests,
 * so each test uses its own device token to tell its fetches apart. The static constructor must
 * run before any launch, since the app reads its folders and server address from the environment.
 */
namespace ElviNo.Tests;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Xunit;

// One class, as Application.Current is one per process: a UiLoop runs on its own thread and
// XDG_DATA_HOME points the app-data folder and the registry stand-in at a temp folder, and
// ELVINO_SERVER_URL at an HttpListener whose answers each test sets.
public class PlayerTests
{
    private static readonly string DataHome = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The file the registry class writes for the Run value named ElviNo, given that
    /// LocalApplicationData resolves to DataHome.
    /// </summary>
    private static readonly string RunValue = Path.Combine(DataHome, "registry", "HKEY_CURRENT_USER",
        "SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Run", "ElviNo");
    private static readonly UiLoop Loop = new();
    private static readonly HttpListener Server = new();
    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which FreePort reads and then releases for the
    /// listener.
    /// </summary>
    private static readonly string ServerUrl = $"http://127.0.0.1:{FreePort()}";
    private static readonly ConcurrentQueue<(DateTime Time, string Path)> Requests = new();
    private static (int Status, string Body) Answer;

    static PlayerTests()
    {
        // Set before anything resolves LocalApplicationData, so the app-data folder and the
        // registry folder both land under DataHome.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        DispatcherProvider.SetCurrent(Loop);
        // The loop becomes the current dispatcher before its thread starts; as a background thread
        // it does not keep the test process alive.
        new Thread(Loop.Run) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("ELVINO_SERVER_URL", ServerUrl);
        Server.Prefixes.Add(ServerUrl + "/");
        Server.Start();
        // Serve never returns, so it answers requests for the whole run.
        Task.Run(Serve);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task Serve()
    {
        while (true)
        {
            var context = await Server.GetContextAsync();
            // The time is taken when the request arrives, so Fetches reports arrival times rather
            // than response times.
            Requests.Enqueue((DateTime.Now, context.Request.Url!.AbsolutePath));
            // Answer is read once per request, so changing it mid-request only affects the next
            // request.
            var (status, body) = Answer;
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        }
    }

    /// <summary>
    /// Matches on the exact path, so a token that is a prefix of another does not pick up that
    /// token's fetches.
    /// </summary>
    private static DateTime[] Fetches(string token) =>
        Requests.Where(r => r.Path == "/api/screens/token/" + token).Select(r => r.Time).ToArray();

    /// <summary>
    /// The triple dollar lets single braces stay literal while {{{ }}} interpolates, so Screen()
    /// gives status 200 with {"playlist":{"items":[]}}.
    /// </summary>
    private static (int, string) Screen(params string[] items) =>
        (200, $$$"""{"playlist":{"items":[{{{string.Join(",", items)}}}]}}""");

    /// <summary>
    /// Blocks the calling thread until func has run on the loop, and rethrows its exception there;
    /// calling it from the loop thread itself would wait forever.
    /// </summary>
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

    private static IApplication Launch() => MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();

    /// <summary>Writes the token file (none for null) and opens the page as the host does.</summary>
    private static (MainPage Page, ConcurrentQueue<(DateTime Time, string Url)> Shown) Show(string? token)
    {
        // Matches AppDataDirectory, which appends ElviNo to LocalApplicationData.
        var tokenFile = Path.Combine(DataHome, "ElviNo", "device_token.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(tokenFile)!);
        if (token == null) File.Delete(tokenFile);
        else File.WriteAllText(tokenFile, token + "\n");
        var shown = new ConcurrentQueue<(DateTime, string)>();
        var page = OnLoop(() =>
        {
            var page = (MainPage)((Window)Launch().CreateWindow(null!)).Page!;
            // Subscribed before SendAppearing so the first Content change is caught; the "web "
            // prefix tells web views apart from images.
            page.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(page.Content)) return;
                if (page.Content is Image { Source: UriImageSource source })
                    shown.Enqueue((DateTime.Now, source.Uri.OriginalString));
                else if (page.Content is WebView { Source: UrlWebViewSource web })
                    shown.Enqueue((DateTime.Now, "web " + web.Url));
            };
            page.SendAppearing();
            return page;
        });
        return (page, shown);
    }

    private static void WaitFor(Func<bool> done, int seconds)
    {
        // Returns quietly on timeout, so the assertions that follow report the failure.
        for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end;)
            Thread.Sleep(50);
    }

    [Fact]
    public void LaunchWritesTheRunValueOnlyWhenItIsAbsent()
    {
        if (File.Exists(RunValue)) File.Delete(RunValue);
        OnLoop(Launch);
        // With no value present, launching writes the quoted process path.
        Assert.Equal($"\"{Environment.ProcessPath}\"", File.ReadAllText(RunValue));

        // A value that is already present must survive the next launch unchanged.
        File.WriteAllText(RunValue, "\"C:\\other.exe\"");
        OnLoop(Launch);
        Assert.Equal("\"C:\\other.exe\"", File.ReadAllText(RunValue));
    }

    [Fact]
    public void DisableRemovesTheRunValueAndMayBeRepeated()
    {
        OnLoop(Launch);
        AutoStartHelper.Disable();
        Assert.False(File.Exists(RunValue));
        // A second Disable, with the value already gone, must not throw.
        AutoStartHelper.Disable();
    }

    [Fact]
    public void PlaylistPlaysInOrderForItsDurationsAndLoops()
    {
        var absolute = ServerUrl + "/elsewhere/b.png";
        Answer = Screen(
            """{"content":{"type":"image","url":"/media/a.png","duration":5},"duration":1}""",
            $$$"""{"content":{"type":"image","url":"{{{absolute}}}","duration":1}}""",
            """{"content":{"type":"video","url":"/media/c.png"},"duration":1}""");
        var (_, shown) = Show("order");
        // Example: the item-level duration of 1 overrides the content's 5, relative URLs get the
        // server and ?token=order, the absolute URL is kept as is, the video shows as a web view,
        // and the fourth entry repeats the first.
        WaitFor(() => shown.Count >= 4, 10);

        var first = $"{ServerUrl}/media/a.png?token=order";
        Assert.Equal([first, absolute, $"web {ServerUrl}/media/c.png?token=order", first], shown.Take(4).Select(s => s.Url));
        var times = shown.Take(4).Select(s => s.Time).ToArray();
        Assert.All(times.Skip(1).Zip(times), t => Assert.InRange((t.First - t.Second).TotalSeconds, 0.9, 2.5));
    }

    [Fact]
    public void NoTokenFileFetchesNothing()
    {
        var before = Requests.Count;
        Show(null);
        // There is no event to wait on here, so a fixed second has to be enough for any fetch to
        // show up.
        Thread.Sleep(1000);
        Assert.Equal(before, Requests.Count);
    }

    [Fact]
    public void EmptyPlaylistLeavesThePageAndIsNotFetchedAgain()
    {
        Answer = Screen();
        var (page, shown) = Show("empty");
        // Longer than the five-second retry gap, so a second fetch would be seen.
        Thread.Sleep(6000);
        Assert.Single(Fetches("empty"));
        Assert.Empty(shown);
        Assert.IsType<Grid>(OnLoop(() => page.Content));
    }

    [Fact]
    public void FailingFetchIsTriedAgainAfterFiveSecondsThenPlays()
    {
        Answer = (500, "");
        var (_, shown) = Show("retry");
        // Switching Answer only after the first failed fetch means the retry is the one that gets
        // the playlist.
        WaitFor(() => Fetches("retry").Length == 1, 4);
        Answer = Screen("""{"content":{"type":"image","url":"/media/a.png"},"duration":1}""");
        WaitFor(() => !shown.IsEmpty, 10);

        var fetches = Fetches("retry");
        Assert.Equal(2, fetches.Length);
        Assert.InRange((fetches[1] - fetches[0]).TotalSeconds, 4.9, 6);
        Assert.Equal($"{ServerUrl}/media/a.png?token=retry", Assert.Single(shown).Url);
    }

    [Fact]
    public void DisappearedPageStopsAdvancing()
    {
        var item = """{"content":{"type":"image","url":"/media/a.png"},"duration":1}""";
        Answer = Screen(item, item);
        var (page, shown) = Show("hide");
        WaitFor(() => !shown.IsEmpty, 5);
        // Sent on the loop thread, where the page's events are raised.
        OnLoop(() => { page.SendDisappearing(); return 0; });
        Thread.Sleep(2000);
        Assert.Single(shown);
    }

    [Fact]
    public void ItemWithNoDurationIsNotPassedOver()
    {
        var item = """{"content":{"type":"image","url":"/media/a.png"}}""";
        Answer = Screen(item, item);
        var (_, shown) = Show("untimed");
        WaitFor(() => !shown.IsEmpty, 5);
        // Longer than the one-second durations used elsewhere, so an item that did advance would
        // show a second entry.
        Thread.Sleep(1500);
        Assert.Single(shown);
    }
}
