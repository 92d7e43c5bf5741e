/*
 * Creates the app's one window around MainPage and, at startup, registers the program to run at
 * Windows sign-in if it is not already registered.
 */
namespace ElviNo;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        
        // Auto-start qo'shish
        if (!AutoStartHelper.IsEnabled())
        {
            AutoStartHelper.Enable();
        }
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new MainPage());
    }
}
