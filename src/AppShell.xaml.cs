/*
 * Shell subclass that only loads its XAML layout.
 */
namespace ElviNo;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
