// Does HDT's part and no more, for a try on Windows: loads the real Plugin, calls OnLoad, calls
// OnUpdate ten times a second from a dispatcher timer, opens the settings through OnButtonPress,
// and calls OnUnload when the window closes. It needs WPF, so it builds anywhere and runs on Windows.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

static class Program
{
    [STAThread]
    static void Main()
    {
        var plugin = new RankBridge.Plugin();
        plugin.OnLoad();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += delegate { plugin.OnUpdate(); };
        timer.Start();
        var settings = new Button { Content = plugin.ButtonText, Margin = new Thickness(24) };
        settings.Click += delegate { plugin.OnButtonPress(); };
        new Application().Run(new Window { Title = "HDT host example", Width = 320, Height = 140, Content = settings });
        timer.Stop();
        plugin.OnUnload();
    }
}
