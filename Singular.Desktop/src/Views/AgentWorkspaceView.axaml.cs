/*
 * Avalonia user control whose content is defined in paired XAML markup.
 */
using Avalonia.Controls;

namespace Singular.Desktop.Views;

public sealed partial class AgentWorkspaceView : UserControl
{
    /// <summary>
    /// Builds the control's content from that markup.
    /// </summary>
    public AgentWorkspaceView() => InitializeComponent();
}
