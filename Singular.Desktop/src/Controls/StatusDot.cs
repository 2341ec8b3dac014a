using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Singular.Contracts;

namespace Singular.Desktop.Controls;

/// <summary>A filled dot in the colour of an agent's status; no status (no live agent) reads muted.</summary>
public sealed class StatusDot : Control
{
    public static readonly StyledProperty<AgentStatus?> StatusProperty =
        AvaloniaProperty.Register<StatusDot, AgentStatus?>(nameof(Status));

    static StatusDot() => AffectsRender<StatusDot>(StatusProperty);

    public StatusDot() => ActualThemeVariantChanged += (_, _) => InvalidateVisual();

    public AgentStatus? Status
    {
        get => GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var key = Status switch
        {
            AgentStatus.Idle or AgentStatus.Running => "StatusSuccess",
            AgentStatus.Starting or AgentStatus.Waiting or AgentStatus.Stopping => "StatusWaiting",
            AgentStatus.Errored or AgentStatus.Crashed => "StatusError",
            _ => "TextMuted",
        };
        var brush = this.TryFindResource(key, ActualThemeVariant, out var found) && found is IBrush b ? b : Brushes.Gray;
        var r = Math.Min(Bounds.Width, Bounds.Height) / 2;
        context.DrawEllipse(brush, null, new Point(Bounds.Width / 2, Bounds.Height / 2), r, r);
    }
}
