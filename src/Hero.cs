using System;
using System.Windows;
using System.Windows.Media;

namespace MirrorDesk;

// Animated hero illustration: a sender tile streaming into a slanted monitor pane.
// Vector, so it stays crisp at any size.
public sealed class Hero : FrameworkElement {
    static readonly Color Cyan = Color.FromRgb(0x22, 0xD3, 0xEE);
    static readonly Color Blue = Color.FromRgb(0x3B, 0x82, 0xF6);
    static readonly Color Indigo = Color.FromRgb(0x5B, 0x6C, 0xF5);
    static readonly Color Violet = Color.FromRgb(0x8B, 0x5C, 0xF6);

    double _t;
    TimeSpan _last;

    public Hero() {
        // Animate only while loaded; unhook on unload so an unloaded element
        // doesn't keep paying the per-frame rebuild.
        Loaded += (_, _) => CompositionTarget.Rendering += Tick;
        Unloaded += (_, _) => CompositionTarget.Rendering -= Tick;
    }

    void Tick(object? s, EventArgs e) {
        var t = ((RenderingEventArgs)e).RenderingTime;
        if (t == _last) return; // identical timestamp fires twice per frame; don't double-step
        // The first tick only records the timestamp, so _t starts at 0 rather than at rendering
        // uptime.
        if (_last != TimeSpan.Zero) _t += (t - _last).TotalSeconds;
        _last = t;
        InvalidateVisual();
    }

    // Rounded pane with slanted top and bottom edges.
    static Geometry Pane(double x0, double x1, double yT0, double yT1, double yB0, double yB1, double r) {
        // These are the slopes of the top and bottom edges. Stepping r along x moves m*r in y,
        // which keeps each corner on its slanted edge. For the back pane, m = (14-42)/204 ≈
        // -0.137. x1 must differ from x0.
        double m = (yT1 - yT0) / (x1 - x0), d = (yB1 - yB0) / (x1 - x0);
        var g = new StreamGeometry();
        using (var c = g.Open()) {
            c.BeginFigure(new Point(x0, yT0 + r), true, true);
            c.QuadraticBezierTo(new Point(x0, yT0), new Point(x0 + r, yT0 + m * r), true, true);
            c.LineTo(new Point(x1 - r, yT1 - m * r), true, true);
            c.QuadraticBezierTo(new Point(x1, yT1), new Point(x1, yT1 + r), true, true);
            c.LineTo(new Point(x1, yB1 - r), true, true);
            c.QuadraticBezierTo(new Point(x1, yB1), new Point(x1 - r, yB1 - d * r), true, true);
            c.LineTo(new Point(x0 + r, yB0 + d * r), true, true);
            c.QuadraticBezierTo(new Point(x0, yB0), new Point(x0, yB0 - r), true, true);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// This is a smoothstep clamped to [0,1]: Ease(0.5) = 0.5, and inputs outside the range hold at
    /// 0 or 1.
    /// </summary>
    static double Ease(double x) { x = Math.Clamp(x, 0, 1); return x * x * (3 - 2 * x); }

    protected override void OnRender(DrawingContext dc) {
        double w = ActualWidth, h = ActualHeight;
        if (w < 10 || h < 10) return;
        // Fits the 320×200 design box uniformly and centres it. For a 640×300 element, s = min(2,
        // 1.5) = 1.5, offset x = (640-480)/2 = 80 and y = 0.
        double s = Math.Min(w / 320.0, h / 200.0);
        dc.PushTransform(new TranslateTransform((w - 320 * s) / 2, (h - 200 * s) / 2));
        dc.PushTransform(new ScaleTransform(s, s));

        // Motion over a 4s loop: accept ramps up 0.4–1.3s and fades out 3.3–3.9s.
        double at = _t % 4;
        double fly = Ease((at - 0.4) / 0.9);
        double vanish = 1 - Ease((at - 3.3) / 0.6);
        double accept = fly * vanish;
        // The bob is ±2 units with a period of 2π/1.3 ≈ 4.8s, so it is not locked to the 4s loop.
        double f = Math.Sin(_t * 1.3) * 2;

        // Monitor: shadow pane, then the gradient front pane.
        var back = Pane(100, 304, 42, 14, 172, 144, 18);
        var backShadow = new SolidColorBrush(Color.FromArgb(0x22, 0x3B, 0x4F, 0xD8));
        dc.PushTransform(new TranslateTransform(0, 10));
        dc.DrawGeometry(backShadow, null, Pane(104, 300, 46, 18, 172, 144, 18));
        dc.Pop();
        var fill = new GradientStopCollection {
            new GradientStop(Blue, 0), new GradientStop(Indigo, .55), new GradientStop(Violet, 1)
        };
        var frameFill = new LinearGradientBrush(fill, new Point(0, 1), new Point(1, 0));
        dc.DrawGeometry(frameFill, new Pen(new SolidColorBrush(Color.FromArgb(0x6E, 255, 255, 255)), 1.4), back);

        // Deposited mark inside the frame (appears on accept).
        var mark = Pane(178, 226, 46, 39, 148, 141, 10);
        // Mark opacity runs from .25 to 1; the grid's opacity below multiplies with it until the
        // Pop after the loop.
        dc.PushOpacity(.25 + .75 * accept);
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(0xEB, 255, 255, 255)), null, mark);
        var grid = new SolidColorBrush(Color.FromRgb(0xC7, 0xD2, 0xFE));
        for (int i = 0; i < 4; i++) {
            // Each tile is delayed .18s and fades in over .4s, so the last one finishes at 0.8 +
            // 0.54 + 0.4 = 1.74s.
            double itIn = Ease((at - .8 - i * .18) / .4) * vanish;
            int cx = i % 2, cy = i / 2;
            // 2×2 grid starting at x=189, y=74, following the mark's slanted top.
            double gx = 189 + cx * 15, gy = 74 - (gx - 178) * 0.146 + cy * 17;
            dc.PushOpacity(itIn);
            dc.DrawRoundedRectangle(grid, null, new Rect(gx, gy, 11, 11), 3, 3);
            dc.Pop();
        }
        dc.Pop();

        // Trail: soft glow from the sender tile to the mark, with particles along it.
        var trail = new StreamGeometry();
        using (var c = trail.Open()) {
            // The left end bobs with f while the right end stays on the mark's left edge at x=178.
            c.BeginFigure(new Point(96, 70 + f), true, true);
            c.LineTo(new Point(178, 48), true, false);
            c.LineTo(new Point(178, 146), true, false);
            c.LineTo(new Point(96, 176 + f), true, false);
        }
        trail.Freeze();
        var tg = new LinearGradientBrush(
            Color.FromArgb(0x0A, 255, 255, 255), Color.FromArgb((byte)(60 + 80 * accept), 255, 255, 255), 0);
        dc.DrawGeometry(tg, null, trail);
        for (int i = 0; i < 3; i++) {
            // The three particles are spaced a third apart, and each repeats every 1/0.7 ≈ 1.43s.
            double u = (_t * .7 + i / 3.0) % 1; // travel along the path
            double px = 100 + u * 76, py = 120 + f * (1 - u) - u * 22 + (i - 1) * 18 * (1 - u * .4);
            // sin(u·π) fades each particle in and out at the path ends; alpha peaks at 200.
            byte a = (byte)(200 * Math.Sin(u * Math.PI) * (.4 + .6 * accept));
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(a, 255, 255, 255)), null, new Point(px, py), 2.6, 2.6);
        }

        // Sender tile: shadow, gradient body, top bar and 2×2 icon grid, bobbing with f.
        dc.PushTransform(new TranslateTransform(0, f));
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0x28, 0x3B, 0x4F, 0xD8)), null,
            new Rect(26, 66, 74, 132), 16, 16);
        var tileGrad = new LinearGradientBrush(Cyan, Color.FromRgb(0x2F, 0x7B, 0xF5), new Point(0, 0), new Point(.6, 1));
        dc.DrawRoundedRectangle(tileGrad, new Pen(new SolidColorBrush(Color.FromArgb(0x78, 255, 255, 255)), 1.4),
            new Rect(22, 56, 74, 130), 16, 16);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0xBE, 255, 255, 255)), null, new Rect(49, 64, 20, 5), 2.5, 2.5);
        for (int i = 0; i < 4; i++) {
            int cx = i % 2, cy = i / 2;
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0x96, 255, 255, 255)), null,
                new Rect(38 + cx * 24, 92 + cy * 26, 16, 16), 4, 4);
        }
        dc.Pop();

        // Pops the scale and centring transforms; pushes and pops must stay balanced.
        dc.Pop(); dc.Pop();
    }
}
