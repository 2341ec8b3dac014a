/*
 * An Avalonia user control whose constructor loads its paired XAML markup to build its content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Singular.Desktop.Views;

public sealed partial class TeamsView : UserControl
{
    public TeamsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The markup must be loaded before the control's XAML-defined children can be used.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
