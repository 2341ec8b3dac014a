using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Singular.Desktop.Controls;

/// <summary>
/// The "many become one" mark: a ring of dots with lines running in toward a centre disc. Sizes are
/// in a 200 x 200 box scaled to the control; lines stop <see cref="LineInset"/> from the centre.
/// </summary>
public sealed class ConvergenceMark : Control
{
    public static readonly StyledProperty<IBrush?> ForegroundProperty = TextElement.ForegroundProperty.AddOwner<ConvergenceMark>();
    public static readonly StyledProperty<int> DotCountProperty = AvaloniaProperty.Register<ConvergenceMark, int>(nameof(DotCount), 8);
    public static readonly StyledProperty<double> RingRadiusProperty = AvaloniaProperty.Register<ConvergenceMark, double>(nameof(RingRadius), 70);
    public static readonly StyledProperty<double> DotRadiusProperty = AvaloniaProperty.Register<ConvergenceMark, double>(nameof(DotRadius), 6.5);
    public static readonly StyledProperty<double> CenterRadiusProperty = AvaloniaProperty.Register<ConvergenceMark, double>(nameof(CenterRadius), 24);
    public static readonly StyledProperty<double> LineOpacityProperty = AvaloniaProperty.Register<ConvergenceMark, double>(nameof(LineOpacity), 0.42);
    public static readonly StyledProperty<double> LineInsetProperty = AvaloniaProperty.Register<ConvergenceMark, double>(nameof(LineInset), 30);
    public static readonly StyledProperty<bool> ShowLinesProperty = AvaloniaProperty.Register<ConvergenceMark, bool>(nameof(ShowLines), true);

    static ConvergenceMark() => AffectsRender<ConvergenceMark>(ForegroundProperty, DotCountProperty, RingRadiusProperty,
        DotRadiusProperty, CenterRadiusProperty, LineOpacityProperty, LineInsetProperty, ShowLinesProperty);

    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public int DotCount { get => GetValue(DotCountProperty); set => SetValue(DotCountProperty, value); }
    public double RingRadius { get => GetValue(RingRadiusProperty); set => SetValue(RingRadiusProperty, value); }
    public double DotRadius { get => GetValue(DotRadiusProperty); set => SetValue(DotRadiusProperty, value); }
    public double CenterRadius { get => GetValue(CenterRadiusProperty); set => SetValue(CenterRadiusProperty, value); }
    public double LineOpacity { get => GetValue(LineOpacityProperty); set => SetValue(LineOpacityProperty, value); }
    public double LineInset { get => GetValue(LineInsetProperty); set => SetValue(LineInsetProperty, value); }
    public bool ShowLines { get => GetValue(ShowLinesProperty); set => SetValue(ShowLinesProperty, value); }

    public override void Render(DrawingContext context)
    {
        var brush = Foreground ?? Brushes.Gray;
        var scale = Math.Min(Bounds.Width, Bounds.Height) / 200;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var pen = new Pen(brush, 1.5 * scale);
        for (var i = 0; i < DotCount; i++)
        {
            var angle = 2 * Math.PI * i / DotCount - Math.PI / 2;
            var dir = new Vector(Math.Cos(angle), Math.Sin(angle));
            if (ShowLines)
            {
                using (context.PushOpacity(LineOpacity))
                    context.DrawLine(pen, center + dir * ((RingRadius - DotRadius) * scale), center + dir * (LineInset * scale));
            }
            context.DrawEllipse(brush, null, center + dir * (RingRadius * scale), DotRadius * scale, DotRadius * scale);
        }
        context.DrawEllipse(brush, null, center, CenterRadius * scale, CenterRadius * scale);
    }
}
