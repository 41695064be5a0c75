/*
 * Runs a step-by-step guided tour over WPF windows. Each step's Open callback supplies a window
 * and a target element, and the tour adds a SpotlightOverlay to that window's root panel. The
 * overlay dims everything except the target and shows a card with navigation controls. Start must
 * be called to show the first step. Each ShowStep removes the previous overlay, key hook and size
 * handler before attaching new ones. The tour ends once, through Skip or a failing step, and both
 * of those paths invoke the completed callback. While a step is shown, keys are intercepted
 * through the window's PreviewKeyDown and routed to HandleKey.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace MemoLex;

internal sealed record TourSpot(Window Window, FrameworkElement Target);
internal sealed record TourStep(string Title, string Description, Func<TourSpot> Open);

/// <summary>
/// When showWindows is false, the tour skips Show, Activate and Keyboard.Focus, and ShowStep lays
/// out hidden windows by hand so the highlight still gets coordinates.
/// </summary>
internal sealed class OnboardingTour(IReadOnlyList<TourStep> steps, Action completed, bool showWindows = true) : IDisposable
{
    /// <summary>
    /// True only while ShowStep runs; the finally block resets it even when the step throws.
    /// </summary>
    internal bool ChangingStep { get; private set; }
    internal int Index { get; private set; }
    internal Window? CurrentWindow { get; private set; }
    internal FrameworkElement? Target { get; private set; }
    internal SpotlightOverlay? Overlay { get; private set; }
    void PreviewKey(object sender, KeyEventArgs e) => HandleKey(e);
    /// <summary>
    /// Titles are captured once at construction; each overlay uses them as combo box items and as
    /// the total in its progress text.
    /// </summary>
    private readonly string[] _topics = steps.Select(step => step.Title).ToArray();

    private Panel? _root;
    private bool _finished;

    internal void Start() => ShowStep(0);

    internal void Next()
    {
        // On the last step, Next ends the tour through Skip, so completed runs. For example, with
        // 3 steps, Next at Index 2 calls Skip.
        if (Index == steps.Count - 1) Skip();
        else ShowStep(Index + 1);
    }

    internal void Previous()
    {
        // On the first step this does nothing.
        if (Index > 0) ShowStep(Index - 1);
    }

    internal void Skip()
    {
        // The guard lets completed run at most once, because Dispose sets _finished before
        // completed is called.
        if (_finished) return;
        Dispose();
        completed();
    }

    /// <summary>
    /// Returns false only after the tour has finished; otherwise it returns true, meaning the tour
    /// owns the key.
    /// </summary>
    internal bool HandleKey(KeyEventArgs e)
    {
        if (_finished) return false;
        // When WPF reports Key.System, as with keys pressed together with Alt, the actual key is
        // in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Every key belongs to the guide while it is shown.
        if (Overlay?.Topics.IsKeyboardFocusWithin == true)
        {
            // An Escape pressed while the dropdown is open is left to the combo box so it can
            // close the list. Other keys stay unhandled so the combo box can use them for
            // navigation.
            if (key == Key.Escape && !Overlay.Topics.IsDropDownOpen)
            {
                e.Handled = true;
                Skip();
            }
            return true;
        }

        // Keys without an action are still marked handled so the window behind the guide never
        // receives them.
        e.Handled = true;
        if (key == Key.Escape) Skip();
        else if (key is Key.Enter or Key.Right) Next();
        else if (key == Key.Left) Previous();
        return true;
    }

    private void ShowStep(int index)
    {
        if (_finished) return;
        ChangingStep = true;
        try
        {
            // Detach runs before Index changes so the previous window's key hook, size handler and
            // overlay are removed, even when the new step reuses the same window.
            Detach();
            Index = index;
            var step = steps[index];
            var spot = step.Open();
            CurrentWindow = spot.Window;
            Target = spot.Target;
            if (showWindows && !CurrentWindow.IsVisible) CurrentWindow.Show();
            if (showWindows) CurrentWindow.Activate();

            // The root must be a Panel, either the window's content itself or the child of a
            // Border content; the overlay is added to this panel.
            _root = CurrentWindow.Content is Border { Child: Panel panel } ? panel : CurrentWindow.Content as Panel;
            if (_root is null) throw new InvalidOperationException("当前页面无法显示引导。");
            // A hidden window or a root that has never been laid out has no sizes yet. Measuring
            // and arranging at the window's Width and Height gives the target coordinates for the
            // highlight.
            if (!CurrentWindow.IsVisible || _root.ActualWidth < 1)
            {
                _root.Measure(new Size(CurrentWindow.Width, CurrentWindow.Height));
                _root.Arrange(new Rect(0, 0, CurrentWindow.Width, CurrentWindow.Height));
            }
            _root.UpdateLayout();
            EnsureTargetVisible();
            _root.SizeChanged += RootSizeChanged;
            Overlay = new SpotlightOverlay(Target, step.Description, index, _topics,
                Previous, Next, Skip, ShowStep);
            // In a Grid root, the overlay spans every row and column so it covers the whole panel.
            // Max(1, …) covers a Grid with no definitions, whose counts are 0.
            Grid.SetRowSpan(Overlay, Math.Max(1, (_root as Grid)?.RowDefinitions.Count ?? 1));
            Grid.SetColumnSpan(Overlay, Math.Max(1, (_root as Grid)?.ColumnDefinitions.Count ?? 1));
            // The high ZIndex draws the overlay above its sibling elements.
            Panel.SetZIndex(Overlay, 10000);
            _root.Children.Add(Overlay);
            // PreviewKeyDown tunnels, so the tour sees each key before the focused control does.
            CurrentWindow.PreviewKeyDown += PreviewKey;
            FocusManager.SetFocusedElement(CurrentWindow, Target);
            if (showWindows) Keyboard.Focus(Target);
            // The first pass lays out the new overlay. Refresh then computes FocusBounds and
            // invalidates measure if they changed, and the last pass places the card for the new
            // bounds.
            _root.UpdateLayout();
            Overlay.Refresh();
            _root.UpdateLayout();
        }
        catch
        {
            // A failure in Open or in layout ends the tour: everything is detached, completed is
            // invoked, and the exception is rethrown to the caller.
            Dispose();
            completed();
            throw;
        }
        finally
        {
            ChangingStep = false;
        }
    }

    private void Detach()
    {
        // Unsubscribing before the fields are cleared keeps an old window or root from calling
        // back into a later step.
        if (CurrentWindow is not null) CurrentWindow.PreviewKeyDown -= PreviewKey;
        if (_root is not null) _root.SizeChanged -= RootSizeChanged;
        if (Overlay is not null)
        {
            // Disposing closes the topic dropdown and drops the LayoutUpdated handler before the
            // overlay leaves the panel.
            Overlay.Dispose();
            _root?.Children.Remove(Overlay);
        }
        Overlay = null;
        _root = null;
        CurrentWindow = null;
        Target = null;
    }

    private void RootSizeChanged(object? sender, System.Windows.SizeChangedEventArgs e)
    {
        // The root and target are snapshotted for the deferred work. The Loaded-priority callback
        // runs after pending layout and is skipped if the tour has finished or the step has
        // changed in between.
        var root = _root;
        var target = Target;
        root?.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (_finished || _root != root || Target != target) return;
            EnsureTargetVisible();
        });
    }

    private void EnsureTargetVisible()
    {
        if (_root is null || Target is null) return;
        // BringIntoView handles general scrolling. The loop then adjusts each vertical
        // ScrollViewer ancestor so the target sits at least 6 pixels inside its viewport.
        Target.BringIntoView();
        _root.UpdateLayout();
        for (DependencyObject? parent = VisualTreeHelper.GetParent(Target);
            parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is not ScrollViewer scroll || scroll.ActualHeight < 1) continue;
            // Bounds are taken relative to the template's content presenter when there is one, and
            // otherwise relative to the ScrollViewer itself.
            var viewport = scroll.Template?.FindName("PART_ScrollContentPresenter", scroll) as FrameworkElement ?? scroll;
            var bounds = Target.TransformToAncestor(viewport).TransformBounds(new Rect(Target.RenderSize));
            const double margin = 6;
            // If bounds.Top is 2 at offset 100, the new offset is 100+2-6=96. If bounds.Bottom is
            // 310 in a 300-high viewport at offset 50, the new offset is 50+310-300+6=66.
            if (bounds.Top < margin)
                scroll.ScrollToVerticalOffset(Math.Max(0, scroll.VerticalOffset + bounds.Top - margin));
            else if (bounds.Bottom > viewport.ActualHeight - margin)
                scroll.ScrollToVerticalOffset(scroll.VerticalOffset + bounds.Bottom - viewport.ActualHeight + margin);
            // Layout is updated at each level so outer scroll viewers measure positions that
            // already include inner offsets.
            _root.UpdateLayout();
        }
        // Scroll offsets change the highlight’s target-relative coordinate.
        Overlay?.Refresh();
    }

    public void Dispose()
    {
        // Dispose can be called repeatedly. It never invokes completed itself; only Skip and the
        // failure path in ShowStep do.
        if (_finished) return;
        _finished = true;
        Detach();
    }
}

/// <summary>
/// A Canvas that covers its parent panel, paints a dimmed mask with a rounded hole around its
/// targets, and positions the guide card in ArrangeOverride.
/// </summary>
internal sealed class SpotlightOverlay : Canvas, IDisposable
{
    private readonly IReadOnlyList<FrameworkElement> _targets;
    private readonly SpotlightPlacement _placement;
    private readonly Border _card;
    private readonly TextBlock _description;
    private readonly TextBlock _progress;

    internal Button Next { get; }
    internal Button Previous { get; }
    internal Button Skip { get; }
    internal ComboBox Topics { get; }
    internal Rect FocusBounds { get; private set; }
    internal Rect CardBounds { get; private set; }

    /// <summary>
    /// The single-target form uses Right as the placement.
    /// </summary>
    internal SpotlightOverlay(FrameworkElement target, string description, int index,
        IReadOnlyList<string> topics, Action previous, Action next, Action skip, Action<int> jump)
        : this([target], SpotlightPlacement.Right, description, index, topics, previous, next, skip, jump)
    {
    }

    /// <summary>The hole spans every target; placement is the side of it the card prefers.</summary>
    internal SpotlightOverlay(IReadOnlyList<FrameworkElement> targets, SpotlightPlacement placement, string description, int index,
        IReadOnlyList<string> topics, Action previous, Action next, Action skip, Action<int> jump)
    {
        _targets = targets;
        _placement = placement;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        ClipToBounds = true;
        Focusable = false;
        // Makes the overlay receive mouse input where it lies over a WindowChrome caption area.
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(this, true);

        var stack = new StackPanel();
        var topBar = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topBar.ColumnDefinitions.Add(new ColumnDefinition());
        stack.Children.Add(topBar);

        // The progress count is one-based; for example, index 0 of 5 topics shows "1 / 5".
        _progress = new TextBlock
        {
            Text = $"{index + 1} / {topics.Count}",
            Foreground = new SolidColorBrush(Color.FromRgb(0x14, 0x8E, 0xBE)),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        topBar.Children.Add(_progress);

        Topics = new ComboBox
        {
            ItemsSource = topics,
            SelectedIndex = index,
            MinHeight = 32,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            ToolTip = "选择要了解的功能"
        };
        Grid.SetColumn(Topics, 1);
        topBar.Children.Add(Topics);
        Topics.SelectionChanged += (_, e) =>
        {
            // Ignores a cleared selection (-1) and a reselection of the current step, such as the
            // SelectedIndex set during construction.
            if (Topics.SelectedIndex < 0 || Topics.SelectedIndex == index) return;
            var selected = Topics.SelectedIndex;
            // Close the dropdown before the step-changing rebuild disposes the old overlay.
            Topics.IsDropDownOpen = false;
            e.Handled = true;
            jump(selected);
        };

        _description = new TextBlock
        {
            Text = description,
            FontSize = 13,
            LineHeight = 23,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0x51, 0x6F, 0x87))
        };
        stack.Children.Add(_description);

        var actions = new WrapPanel
        {
            Margin = new Thickness(0, 18, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        stack.Children.Add(actions);
        Skip = new Button { Content = "跳过", Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 7, 0) };
        Previous = new Button { Content = "上一步", IsEnabled = index > 0, Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(0, 0, 7, 0) };
        // The style comes from the application's resources under AccentButton; FindResource throws
        // if that key is absent.
        Next = new Button { Content = index == topics.Count - 1 ? "完成" : "下一步", Padding = new Thickness(11, 6, 11, 6), Style = (Style)Application.Current.FindResource("AccentButton") };
        actions.Children.Add(Skip); actions.Children.Add(Previous); actions.Children.Add(Next);
        Previous.Click += (_, _) => previous();
        Next.Click += (_, _) => next();
        Skip.Click += (_, _) => skip();

        _card = new Border
        {
            Child = stack,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x71, 0xCD, 0xF9)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Opacity = 0.22, Color = Color.FromRgb(0x10, 0x2A, 0x3E) }
        };
        Children.Add(_card);
        // LayoutUpdated fires after any layout pass, so the hole follows targets that move.
        // UpdateSpot invalidates only when the bounds change, which stops it from re-triggering
        // itself endlessly.
        LayoutUpdated += UpdateSpot;
        SizeChanged += (_, _) => UpdateSpot(this, EventArgs.Empty);
    }

    private void UpdateSpot(object? sender, EventArgs e)
    {
        // Nothing is computed until the overlay sits in a parent FrameworkElement with a nonzero
        // size.
        if (Parent is not FrameworkElement root || root.ActualWidth < 1 || root.ActualHeight < 1) return;
        try
        {
            // The hole is the union of all target rectangles in parent coordinates, grown 5 pixels
            // per side and clipped to the parent. For example, a target at (100,50,80,30) yields
            // (95,45,90,40).
            var bounds = Rect.Empty;
            foreach (var target in _targets)
                bounds.Union(target.TransformToVisual(root).TransformBounds(new Rect(target.RenderSize)));
            bounds.Inflate(5, 5);
            bounds.Intersect(new Rect(0, 0, root.ActualWidth, root.ActualHeight));
            if (bounds != FocusBounds)
            {
                FocusBounds = bounds;
                InvalidateMeasure();
                InvalidateVisual(); // the mask depends on the hole, not on layout.
            }
        }
        catch (InvalidOperationException)
        {
            // The target is detached during a step transition; ShowStep attaches it
            // immediately and LayoutUpdated then triggers the next exact measurement.
        }
    }

    internal void Refresh() => UpdateSpot(this, EventArgs.Empty);

    protected override Size MeasureOverride(Size constraint)
    {
        // An infinite constraint falls back to 760×520. The room on each side is measured from the
        // hole with a 28-pixel gap.
        var size = new Size(double.IsFinite(constraint.Width) ? constraint.Width : 760, double.IsFinite(constraint.Height) ? constraint.Height : 520);
        var right = size.Width - (FocusBounds.Right + 28);
        var left = FocusBounds.Left - 28;
        // The card prefers a side of the hole that has 240 pixels of room, the placement's side
        // first, then the right; otherwise it takes almost the full width, and it is never wider
        // than 340.
        var preferred = _placement == SpotlightPlacement.Left && left >= 240 ? left
            : right >= 240 ? right : left >= 240 ? left : size.Width - 32;
        // For example, with width 1000 and FocusBounds.Right 600, the right-hand room is 372, so
        // the card is measured 340 wide. Its height is at least 150.
        _card.Measure(new Size(Math.Min(340, preferred), Math.Max(150, size.Height - 32)));
        return size;
    }

    protected override Size ArrangeOverride(Size size)
    {
        var width = Math.Min(_card.DesiredSize.Width, size.Width - 32);
        var height = Math.Min(_card.DesiredSize.Height, size.Height - 32);
        // fitsLeft means the card plus a 14-pixel gap leaves at least a 16-pixel margin at the
        // window's left edge.
        var fitsLeft = FocusBounds.Left - width - 14 >= 16;
        // Order of choice: left of the hole when placement is Left and it fits; then right of the
        // hole when the card plus 28 pixels fits; then left if it fits; otherwise flush right with
        // a 16-pixel margin.
        var left = _placement == SpotlightPlacement.Left && fitsLeft ? FocusBounds.Left - width - 14
            : FocusBounds.Right + width + 28 <= size.Width ? FocusBounds.Right + 14
            : fitsLeft ? FocusBounds.Left - width - 14 : size.Width - width - 16;
        // Top aligns with the hole's top, clamped between 16-pixel margins.
        var top = Math.Clamp(FocusBounds.Top, 16, Math.Max(16, size.Height - height - 16));
        // If the card still overlaps the hole horizontally, it moves below the hole when there is
        // room, otherwise above; if neither fits, the clamped top stays.
        if (left < FocusBounds.Right && left + width > FocusBounds.Left)
        {
            if (FocusBounds.Bottom + height + 28 <= size.Height) top = FocusBounds.Bottom + 14;
            else if (FocusBounds.Top - height - 14 >= 16) top = FocusBounds.Top - height - 14;
        }
        CardBounds = new Rect(Math.Max(16, left), top, width, height);
        _card.Arrange(CardBounds);
        return size;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Dimmed mask around the focused control.
        var dim = new RectangleGeometry(new Rect(RenderSize));
        // Excluding the hole from the full-size rectangle leaves the focused area undimmed; the
        // outline is then drawn on the hole's edge.
        var hole = new RectangleGeometry(FocusBounds, 8, 8);
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(150, 15, 34, 51)), null,
            new CombinedGeometry(GeometryCombineMode.Exclude, dim, hole));
        dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(0x2E, 0xB8, 0xF4)), 2.5), FocusBounds, 8, 8);
    }

    /// <summary>
    /// Children such as the card are hit-tested first. Any other point, including inside the hole,
    /// hits the overlay itself, so the overlay receives that mouse input rather than the controls
    /// behind it.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters p) => new PointHitTestResult(this, p.HitPoint);
    public void Dispose()
    {
        Topics.IsDropDownOpen = false;
        LayoutUpdated -= UpdateSpot;
    }
}
