/*
 * Creates the dashboard control and builds its contents from the XAML markup that goes with this
 * class.
 */
using Avalonia.Controls;

namespace Singular.Desktop.Views;

public sealed partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
