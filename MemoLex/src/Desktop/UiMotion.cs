using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MemoLex.Desktop;

/// <summary>
/// The short animations of the window and dialogs. Each one ends in the element's resting state,
/// and with animation turned off (Enabled false) every call jumps straight to that state.
/// </summary>
internal static class UiMotion
{
    /// <summary>
    /// Off when Windows turns client-area animation off or rendering is software only, so remote
    /// sessions and "show animations" off get no motion.
    /// </summary>
    internal static bool Enabled =>
        SystemParameters.ClientAreaAnimation && (RenderCapability.Tier >> 16) > 0;

    private static readonly IEasingFunction EaseOut = Freeze(new CubicEase { EasingMode = EasingMode.EaseOut });
    private static readonly IEasingFunction EaseIn = Freeze(new CubicEase { EasingMode = EasingMode.EaseIn });

    /// <summary>Fades the element in while it rises by offset pixels into place.</summary>
    internal static void Reveal(UIElement element, double offset = 4)
    {
        if (!Enabled)
        {
            Settle(element);
            return;
        }
        var shift = new TranslateTransform(0, offset);
        element.RenderTransform = shift;
        element.BeginAnimation(UIElement.OpacityProperty, Animate(0, 1, 200, EaseOut));
        shift.BeginAnimation(TranslateTransform.YProperty, Animate(offset, 0, 240, EaseOut));
    }

    /// <summary>Grows the element to scale and back, centred, over ms milliseconds.</summary>
    internal static void Pop(UIElement element, double scale, int ms)
    {
        if (!Enabled) return;
        var size = new ScaleTransform(1, 1);
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        element.RenderTransform = size;
        var pulse = Animate(1, scale, ms / 2, EaseOut);
        pulse.AutoReverse = true;
        size.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
        size.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
    }

    /// <summary>
    /// Moves the element's width from its current width to width; the animation holds the end
    /// value, so a later call starts from wherever the bar stands.
    /// </summary>
    internal static void AnimateWidth(FrameworkElement element, double width, int ms)
    {
        width = Math.Max(0, width);
        if (!Enabled)
        {
            element.BeginAnimation(FrameworkElement.WidthProperty, null);
            element.Width = width;
            return;
        }
        element.BeginAnimation(FrameworkElement.WidthProperty, Animate(element.ActualWidth, width, ms, EaseOut));
    }

    /// <summary>
    /// Shows with a fade, or fades out and then collapses. A fade-out interrupted by a new show
    /// leaves the element visible.
    /// </summary>
    internal static void SetVisible(UIElement element, bool visible)
    {
        if (visible)
        {
            element.Visibility = Visibility.Visible;
            if (Enabled) element.BeginAnimation(UIElement.OpacityProperty, Animate(element.Opacity, 1, 150, EaseOut));
            else Settle(element);
            return;
        }
        if (element.Visibility != Visibility.Visible) return;
        if (!Enabled)
        {
            element.Visibility = Visibility.Collapsed;
            return;
        }
        var fade = Animate(element.Opacity, 0, 150, EaseIn);
        fade.Completed += (_, _) =>
        {
            // A show started during the fade has already replaced this animation.
            if (element.Opacity > 0) return;
            element.Visibility = Visibility.Collapsed;
            Settle(element);
        };
        element.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Turns the element edge-on over outMs, runs midpoint (which swaps the face), turns it back
    /// over inMs and then runs completed.
    /// </summary>
    internal static void Flip(UIElement element, Action midpoint, Action completed, int outMs, int inMs)
    {
        if (!Enabled)
        {
            midpoint();
            completed();
            return;
        }
        var turn = new ScaleTransform(1, 1);
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        element.RenderTransform = turn;
        var close = Animate(1, 0, outMs, EaseIn);
        close.Completed += (_, _) =>
        {
            midpoint();
            var open = Animate(0, 1, inMs, EaseOut);
            open.Completed += (_, _) =>
            {
                Settle(element);
                completed();
            };
            turn.BeginAnimation(ScaleTransform.ScaleXProperty, open);
        };
        turn.BeginAnimation(ScaleTransform.ScaleXProperty, close);
    }

    /// <summary>
    /// Slides the element distance pixels sideways while it tilts by tilt degrees and fades, then
    /// puts it back in place and runs completed.
    /// </summary>
    internal static void SwipeOut(UIElement element, double distance, double tilt, int ms, Action completed)
    {
        if (!Enabled)
        {
            completed();
            return;
        }
        var shift = new TranslateTransform();
        var turn = new RotateTransform();
        var group = new TransformGroup();
        group.Children.Add(turn);
        group.Children.Add(shift);
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        element.RenderTransform = group;
        var fade = Animate(1, 0, ms, EaseIn);
        fade.Completed += (_, _) =>
        {
            Settle(element);
            completed();
        };
        shift.BeginAnimation(TranslateTransform.XProperty, Animate(0, distance, ms, EaseIn));
        turn.BeginAnimation(RotateTransform.AngleProperty, Animate(0, tilt, ms, EaseIn));
        element.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>Fades the element in while it slides horizontally from fromX to toX.</summary>
    internal static void SlideFade(UIElement element, double fromX, double toX, int ms)
    {
        if (!Enabled)
        {
            Settle(element);
            return;
        }
        var shift = new TranslateTransform(fromX, 0);
        element.RenderTransform = shift;
        element.BeginAnimation(UIElement.OpacityProperty, Animate(0, 1, ms, EaseOut));
        shift.BeginAnimation(TranslateTransform.XProperty, Animate(fromX, toX, ms, EaseOut));
    }

    // Drops any running animation and leaves the element opaque and untransformed.
    private static void Settle(UIElement element)
    {
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = 1;
        element.RenderTransform = Transform.Identity;
    }

    private static DoubleAnimation Animate(double from, double to, int ms, IEasingFunction easing) =>
        new(from, to, TimeSpan.FromMilliseconds(Math.Max(1, ms))) { EasingFunction = easing };

    private static IEasingFunction Freeze(EasingFunctionBase easing)
    {
        easing.Freeze();
        return easing;
    }
}
