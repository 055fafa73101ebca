// Stand-in for the Stimulsoft WPF viewer window (Stimulsoft.Report.Viewer.StiWpfViewerWindow): shows the rendered
// report as text, with a button that prints it on the default printer.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Stimulsoft.Report.Viewer
{
    public class StiWpfViewerWindow : Window
    {
        public StiWpfViewerWindow(StiReport report)
        {
            if (report.RenderedLines.Count == 0)
            {
                report.Render(false);
            }

            Title = "Report Viewer";
            Width = 480;
            Height = 640;
            var print = new Button { Content = "Print", Margin = new Thickness(4) };
            print.Click += (_, _) => report.Print(false);
            var panel = new DockPanel();
            DockPanel.SetDock(print, Dock.Top);
            panel.Children.Add(print);
            panel.Children.Add(new TextBox
            {
                Text = string.Join("\n", report.RenderedLines),
                IsReadOnly = true,
                FontFamily = new FontFamily("Tahoma"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            Content = panel;
        }
    }
}
