// Stand-in for what MAUI's Essentials give on Windows: the main thread and the app-data folder.
namespace Microsoft.Maui.ApplicationModel
{
    public static class MainThread
    {
        /// <summary>Runs the action at once on the UI thread, else queues it there.</summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            var dispatcher = Dispatcher.GetForCurrentThread()!;
            if (dispatcher.IsDispatchRequired) dispatcher.Dispatch(action);
            else action();
        }
    }
}

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        public static string AppDataDirectory => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ElviNo");
    }
}
