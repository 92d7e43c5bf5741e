/*
 * Reads a device token from app data, fetches that device's playlist from the server and shows the
 * items one after another in a loop. LoadScreen fills _playlist and starts PlayItem(0). Each
 * PlayItem call shows one item as a WebView or an Image and arms a dispatcher timer whose tick
 * plays the next index. _timer is shared: each item stops and replaces it, and leaving the page
 * stops it.
 */
namespace ElviNo;

using System.Text.Json;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// ELVINO_SERVER_URL overrides the built-in default; relative content URLs are joined onto this
    /// base.
    /// </summary>
    private string _serverUrl = Environment.GetEnvironmentVariable("ELVINO_SERVER_URL") ?? "http://192.168.1.152:3001";
    private string _deviceToken = string.Empty;
    private readonly HttpClient _http = new HttpClient();
    private List<ContentItem> _playlist = new();
    private int _currentIndex = 0;
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _timer;

    public MainPage()
    {
        InitializeComponent();
        LoadDeviceToken();
    }

    /// <summary>
    /// Without a token nothing is fetched. Each time the page reappears, the playlist is reloaded
    /// and restarts at item 0.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!string.IsNullOrEmpty(_deviceToken))
            await LoadScreen();
    }

    private void LoadDeviceToken()
    {
        // Token'ni fayldan olish
        try
        {
            // Any read failure is swallowed, so the token stays empty and OnAppearing skips
            // loading.
            var tokenPath = Path.Combine(FileSystem.AppDataDirectory, "device_token.txt");
            if (File.Exists(tokenPath))
                _deviceToken = File.ReadAllText(tokenPath).Trim();
        }
        catch { }
    }

    private async Task LoadScreen()
    {
        try
        {
            var response = await _http.GetStringAsync(
                $"{_serverUrl}/api/screens/token/{_deviceToken}");
            
            var screen = JsonSerializer.Deserialize<ScreenData>(response, 
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            
            // A missing or empty playlist leaves the current playlist and display as they are, and
            // the request is not retried.
            if (screen?.Playlist?.Items != null && screen.Playlist.Items.Count > 0)
            {
                _playlist = screen.Playlist.Items;
                MainThread.BeginInvokeOnMainThread(() => PlayItem(0));
            }
        }
        catch (Exception)
        {
            // Any failure, network or JSON, waits 5 s and calls LoadScreen again, so it keeps
            // retrying until a response parses.
            await Task.Delay(5000);
            MainThread.BeginInvokeOnMainThread(async () => await LoadScreen());
        }
    }

    private void PlayItem(int index)
    {
        if (_playlist.Count == 0) return;
        
        // Wraps past the end: with 3 items, index 3 plays item 0.
        _currentIndex = index % _playlist.Count;
        var item = _playlist[_currentIndex];

        string contentUrl = item.Content?.Url ?? "";
        // The check is case-sensitive and also matches https. Other values, such as /media/a.png,
        // become {server}/media/a.png?token={token}. A null Url gives the server root plus the
        // token query.
        if (!contentUrl.StartsWith("http"))
            contentUrl = $"{_serverUrl}{contentUrl}?token={_deviceToken}";

        if (item.Content?.Type == "video")
        {
            Content = new Microsoft.Maui.Controls.WebView
            {
                Source = contentUrl
            };
            // The item's Duration overrides the content's; 10 s applies when neither gives one.
            // For example, null and 15 gives 15 s.
            var duration = item.Duration ?? item.Content?.Duration ?? 10;
            // Stopping the old timer first keeps only one timer advancing the playlist.
            _timer?.Stop();
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(duration);
            _timer.Tick += (s, e) => {
                _timer.Stop();
                PlayItem(_currentIndex + 1);
            };
            _timer.Start();
            // The video branch starts its own timer and returns, so the shared Start at the end
            // only runs for images.
            return;
        }
        else
        {
            // Rasm ko'rsatish
            var img = new Microsoft.Maui.Controls.Image
            {
                Source = ImageSource.FromUri(new Uri(contentUrl)),
                Aspect = Aspect.AspectFit
            };
            
            // Once the WinUI handler exists, its native Image is given a BitmapImage built from
            // the same URL.
            img.HandlerChanged += (s, e) =>
            {
                var platformImage = img.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.Image;
                if (platformImage != null)
                {
                    platformImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(contentUrl));
                }
            };

            Content = img;
            // Duration
            var duration = item.Duration ?? item.Content?.Duration ?? 10;
            // Keyingi itemga o'tish
            _timer?.Stop();
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(duration);
            _timer.Tick += (s, e) =>
            {
                _timer.Stop();
                PlayItem(_currentIndex + 1);
            };
        }
        
        _timer.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops the pending advance so a hidden page does not keep switching content.
        _timer?.Stop();
    }
}

// ===== MODELS =====
public class ScreenData
{
    public string? Name { get; set; }
    public string? Status { get; set; }
    public PlaylistData? Playlist { get; set; }
}

public class PlaylistData
{
    public List<ContentItem> Items { get; set; } = new();
}

public class ContentItem
{
    public ContentData? Content { get; set; }
    public int? Duration { get; set; }
}

public class ContentData
{
    public string? Title { get; set; }
    public string? Type { get; set; }
    public string? Url { get; set; }
    public int? Duration { get; set; }
}
