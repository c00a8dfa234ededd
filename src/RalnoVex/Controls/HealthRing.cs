/*
 * Draws a percentage as a ring. Setting Value clamps it to 0–100 and moves a private Shown
 * property toward it, either animated or at once. Every change of Shown redraws a track circle
 * with a colored arc over it that starts at the top and runs clockwise.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RalnoVex.Controls;

/// <summary>The dashboard's health score as a ring filled to <see cref="Value"/> percent.</summary>
public sealed class HealthRing : FrameworkElement
{
    /// <summary>Animate value changes (the Animations setting).</summary>
    public static bool AnimationsEnabled { get; set; } = true;

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double),
        typeof(HealthRing), new PropertyMetadata(0.0, (d, e) => ((HealthRing)d).Show((double)e.NewValue)));

    public static readonly DependencyProperty RingBrushProperty = DependencyProperty.Register(nameof(RingBrush), typeof(Brush),
        typeof(HealthRing), new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly DependencyProperty ShownProperty = DependencyProperty.Register("Shown", typeof(double),
        typeof(HealthRing), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public Brush RingBrush { get => (Brush)GetValue(RingBrushProperty); set => SetValue(RingBrushProperty, value); }
    public double Thickness { get; set; } = 14;

    private void Show(double value)
    {
        value = Math.Clamp(value, 0, 100);
        if (AnimationsEnabled)
            BeginAnimation(ShownProperty, new DoubleAnimation(value, TimeSpan.FromMilliseconds(700)) { EasingFunction = new CubicEase() });
        else
        {
            // The animation must be cleared first because an active animation would otherwise
            // override the local value just set.
            BeginAnimation(ShownProperty, null);
            SetValue(ShownProperty, value);
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        double size = Math.Min(ActualWidth, ActualHeight);
        if (size <= Thickness) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The radius leaves half the stroke inside the box: in 120 by 100 with Thickness 14, size
        // is 100, r is 43, and the outer edge reaches 50.
        double r = (size - Thickness) / 2;
        var track = TryFindResource("TrackBrush") as Brush ?? Brushes.LightGray;
        dc.DrawEllipse(null, new Pen(track, Thickness), center, r, r);

        double shown = (double)GetValue(ShownProperty);
        if (shown <= 0) return;
        var pen = new Pen(RingBrush, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // A full circle is drawn as an ellipse, since an arc from the top point back to itself
        // would draw nothing.
        if (shown >= 99.99) { dc.DrawEllipse(null, pen, center, r, r); return; }
        // For 25 percent the angle is π/2 and the arc ends at the three o'clock point; past 50
        // percent the large-arc flag is set.
        double angle = shown / 100 * 2 * Math.PI;
        var start = new Point(center.X, center.Y - r);
        var end = new Point(center.X + r * Math.Sin(angle), center.Y - r * Math.Cos(angle));
        var arc = new StreamGeometry();
        using (var g = arc.Open())
        {
            g.BeginFigure(start, false, false);
            g.ArcTo(end, new Size(r, r), 0, angle > Math.PI, SweepDirection.Clockwise, true, false);
        }
        arc.Freeze();
        dc.DrawGeometry(null, pen, arc);
    }
}
