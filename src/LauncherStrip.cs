using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// The control CorelDRAW hosts on the add-on's command bar (AppUI.xslt, type "wpfhost"). CorelDRAW
    /// creates it and hands it its Application object. Built in code as PanelWindow is; each button
    /// opens the floating panel in its mode.
    /// </summary>
    public sealed class LauncherStrip : UserControl
    {
        private readonly IHostBridge _hostBridge;

        public LauncherStrip(object app)
        {
            // One bridge for the strip's lifetime; both modes share it.
            _hostBridge = HostBridgeFactory.Create(app);

            var strip = new StackPanel { Orientation = Orientation.Horizontal };
            strip.Children.Add(CreateButton("Designer", "designer", Color.FromRgb(0, 163, 255)));
            strip.Children.Add(CreateButton("Operator", "operator", Color.FromRgb(255, 128, 0)));
            Content = strip;
        }

        private Button CreateButton(string caption, string mode, Color accent)
        {
            var button = new Button
            {
                Content = caption,
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(8, 2, 8, 2)
            };
            button.Click += (_, __) => FloatingPanelManager.Show(mode, caption, accent, _hostBridge);
            return button;
        }
    }
}
