using Avalonia.Controls;

namespace Singular.Desktop.Views;

/// <summary>Approvals page — the hub's join and tool requests and Central's hub-join requests, each approved or rejected.</summary>
public sealed partial class ApprovalsView : UserControl
{
    public ApprovalsView() => InitializeComponent();
}
