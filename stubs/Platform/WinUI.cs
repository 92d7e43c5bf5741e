// Stand-in for WinUI: only so that MainPage's WinUI lines compile. No view has a Windows handler
// here, so these are never reached.
namespace Microsoft.UI.Xaml.Controls
{
    public class Image
    {
        public object? Source { get; set; }
    }
}

namespace Microsoft.UI.Xaml.Media.Imaging
{
    public class BitmapImage(Uri uriSource)
    {
        public Uri UriSource { get; } = uriSource;
    }
}
