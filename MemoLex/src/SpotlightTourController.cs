using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MemoLex;

/// <summary>
/// One stop of the main window's tour. Targets is read when the step is shown, so it may name
/// elements that appear later; the spotlight spans all of them. OnPrevious runs when the user
/// goes back from this step.
/// </summary>
internal sealed class OnboardingStep(
    string title, string text, Func<FrameworkElement[]> targets, SpotlightPlacement placement, Action? onPrevious = null)
{
    internal string Title { get; } = title;
    internal string Text { get; } = text;
    internal Func<FrameworkElement[]> Targets { get; } = targets;
    internal SpotlightPlacement Placement { get; } = placement;
    internal Action? OnPrevious { get; } = onPrevious;
}

/// <summary>
/// The main window's tour: one SpotlightOverlay at a time in host, a panel over the whole window.
/// Skipping or finishing the last step calls done once; Stop ends the tour without it.
/// </summary>
internal sealed class SpotlightTourController(Panel host, IReadOnlyList<OnboardingStep> steps, Action done)
{
    private readonly string[] _titles = steps.Select(step => step.Title).ToArray();
    private SpotlightOverlay? _overlay;
    private Visibility _hostVisibility;
    private int _index;

    internal bool IsActive { get; private set; }

    internal void Start()
    {
        if (IsActive || steps.Count == 0) return;
        IsActive = true;
        _hostVisibility = host.Visibility;
        host.Visibility = Visibility.Visible;
        ShowStep(0);
    }

    /// <summary>Removes the tour without calling done.</summary>
    internal void Stop()
    {
        if (!IsActive) return;
        IsActive = false;
        Detach();
        host.Visibility = _hostVisibility;
    }

    /// <summary>
    /// While the tour is shown every key belongs to it, so the page underneath never reacts:
    /// Escape skips, Enter and Right/Down go on, Left/Up go back.
    /// </summary>
    internal bool HandleKey(Key key)
    {
        if (!IsActive) return false;
        if (key == Key.Escape) Finish();
        else if (key is Key.Enter or Key.Right or Key.Down) Next();
        else if (key is Key.Left or Key.Up) Jump(_index - 1);
        return true;
    }

    private void Next()
    {
        if (_index == steps.Count - 1) Finish();
        else ShowStep(_index + 1);
    }

    private void Finish()
    {
        if (!IsActive) return;
        Stop();
        done();
    }

    // Going back runs the OnPrevious of every step left behind, nearest first.
    private void Jump(int index)
    {
        if (!IsActive || index < 0 || index == _index) return;
        for (var step = _index; step > index; step--) steps[step].OnPrevious?.Invoke();
        ShowStep(index);
    }

    private void ShowStep(int index)
    {
        Detach();
        _index = index;
        var step = steps[index];
        var targets = step.Targets();
        if (targets.Length > 0)
        {
            // A target inside a scrolled page is brought into view before its bounds are read.
            targets[0].BringIntoView();
            host.UpdateLayout();
        }
        _overlay = new SpotlightOverlay(targets, step.Placement, step.Text, index, _titles,
            () => Jump(_index - 1), Next, Finish, Jump);
        // Spanning every row and column lets the overlay cover the whole host when it is a Grid.
        Grid.SetRowSpan(_overlay, Math.Max(1, (host as Grid)?.RowDefinitions.Count ?? 1));
        Grid.SetColumnSpan(_overlay, Math.Max(1, (host as Grid)?.ColumnDefinitions.Count ?? 1));
        Panel.SetZIndex(_overlay, 10000);
        host.Children.Add(_overlay);
        host.UpdateLayout();
        _overlay.Refresh();
        Keyboard.Focus(_overlay.Next);
    }

    private void Detach()
    {
        if (_overlay is null) return;
        _overlay.Dispose();
        host.Children.Remove(_overlay);
        _overlay = null;
    }
}
