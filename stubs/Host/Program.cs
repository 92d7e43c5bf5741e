// Stand-in for the Windows MAUI host: it starts the app on a UI loop, opens its window, and in
// place of a renderer prints each image or web view the page shows and how many bytes its URL
// answers.
using ElviNo;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

var loop = new UiLoop();
DispatcherProvider.SetCurrent(loop);
var http = new HttpClient();

loop.Dispatch(() =>
{
    var app = MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
    var page = (ContentPage)((Window)app.CreateWindow(null!)).Page!;
    page.PropertyChanged += async (_, e) =>
    {
        var uri = e.PropertyName != nameof(page.Content) ? null : page.Content switch
        {
            Image { Source: UriImageSource image } => image.Uri.OriginalString,
            WebView { Source: UrlWebViewSource web } => web.Url,
            _ => null,
        };
        if (uri == null)
            return;
        var time = DateTime.Now;
        var response = await http.GetAsync(uri);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        Console.WriteLine($"{time:HH:mm:ss} {page.Content.GetType().Name} {uri} {(int)response.StatusCode} {bytes.Length} bytes");
    };
    page.SendAppearing();
});
loop.Run();
