using System.Windows;

namespace ElraDor;

/// <summary>The setup window's application: its palette and control templates live in App.xaml.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new SetupWindow(SetupArgs.Parse(e.Args).Uninstall).Show();
    }
}
