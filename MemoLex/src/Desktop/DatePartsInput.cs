/*
 * Lets the user pick or type a year, month and day in three editable combo boxes laid out with
 * labels in a grid, and turns them into an optional DateTime. Edits to the year or month, and
 * opening the day list, call RefreshDays, which resizes the day list to the month's length while
 * keeping the typed day text. The shared _updating flag stops the text and list writes made by
 * SetDate and RefreshDays from re-entering RefreshDays. TryGetDate checks year, then month, then
 * day, and returns a null date when all three are blank.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MemoLex.Desktop;

internal sealed class DatePartsInput : Grid
{
    internal ComboBox Year { get; } = Part("年份");
    internal ComboBox Month { get; } = Part("月份");
    internal ComboBox Day { get; } = Part("日期");
    /// <summary>
    /// Set while code writes box text or replaces item lists, so the change events those writes
    /// raise return early from RefreshDays instead of recursing.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Length of the day list now shown; starts at 31 to match the initial Day items, so
    /// RefreshDays rebuilds only when the month length differs.
    /// </summary>
    private int _dayCount = 31;

    internal DatePartsInput(DateTime? date = null)
    {
        Margin = new Thickness(0, 4, 0, 4);
        MaxWidth = 480;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Six columns: year box (widest star share), label, month box, label, day box, label;
        // labels size to their text.
        foreach (var width in new[] { new GridLength(1.4, GridUnitType.Star), GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        Year.MinWidth = 100;
        Month.MinWidth = 72;
        Day.MinWidth = 72;
        // Offers the year before today's year plus the next 20 (22 in all), floored at 1, and adds
        // the given date's year if it falls outside; Distinct and Order keep the list unique and
        // ascending.
        Year.ItemsSource = Enumerable.Range(Math.Max(1, DateTime.Today.Year - 1), 22)
            .Concat(date.HasValue ? [date.Value.Year] : []).Distinct().Order().ToArray();
        Month.ItemsSource = Enumerable.Range(1, 12).ToArray();
        Day.ItemsSource = Enumerable.Range(1, 31).ToArray();
        var column = 0;
        foreach (var (part, label) in new[] { (Year, "年"), (Month, "月"), (Day, "日") })
        {
            SetColumn(part, column++);
            Children.Add(part);
            // The last label gets no trailing gap.
            var text = new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, label == "日" ? 0 : 12, 0) };
            SetColumn(text, column++);
            Children.Add(text);
        }
        foreach (var part in new[] { Year, Month })
        {
            part.SelectionChanged += (_, _) => RefreshDays();
            // Typing into an editable box changes its text without raising SelectionChanged, so
            // the TextChanged event bubbling up from the box's inner text box is caught as well.
            part.AddHandler(TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler((_, _) => RefreshDays()));
        }
        // Refreshing on open makes sure the list fits the current year and month before the user
        // picks.
        Day.DropDownOpened += (_, _) => RefreshDays();
        SetDate(date);
    }

    private static ComboBox Part(string name)
    {
        var box = new ComboBox { IsEditable = true, IsTextSearchEnabled = false, StaysOpenOnEdit = true, MinHeight = 36, MaxDropDownHeight = 260 };
        box.ToolTip = "选择或输入" + name;
        AutomationProperties.SetName(box, name);
        return box;
    }

    internal void SetDate(DateTime? date)
    {
        // Year and month are written with refreshing suppressed, then the day list is sized once,
        // and the day is written last; a null date blanks all three boxes.
        _updating = true;
        Year.Text = date?.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        Month.Text = date?.Month.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        _updating = false;
        RefreshDays();
        Day.Text = date?.Day.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign or separators; blank text fails.
    /// </summary>
    private static bool Number(ComboBox part, out int value) =>
        int.TryParse(part.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);

    private void RefreshDays()
    {
        if (_updating) return;
        // Falls back to 31 when the year or month is missing or out of range. Example: month 4
        // gives 30, month 2 of a leap year gives 29.
        var days = Number(Year, out var year) && year is >= 1 and <= 9999 &&
            Number(Month, out var month) && month is >= 1 and <= 12 ? DateTime.DaysInMonth(year, month) : 31;
        if (days == _dayCount) return;
        _updating = true;
        // Replacing ItemsSource can clear an editable box's text, so the typed day is saved and
        // put back.
        var text = Day.Text;
        Day.ItemsSource = Enumerable.Range(1, days).ToArray();
        Day.Text = text;
        _dayCount = days;
        _updating = false;
    }

    internal bool TryGetDate(out DateTime? date, out string? error)
    {
        date = null;
        error = null;
        RefreshDays();
        // All parts blank counts as success with no date.
        if (new[] { Year, Month, Day }.All(part => string.IsNullOrWhiteSpace(part.Text))) return true;
        if (!Number(Year, out var year) || year is < 1 or > 9999)
        {
            error = "请选择或输入有效年份（1–9999）。";
            return false;
        }
        if (!Number(Month, out var month) || month is < 1 or > 12)
        {
            error = "请选择或输入有效月份（1–12）。";
            return false;
        }
        // Example: month 2 of a non-leap year gives 28, so day 29 fails with a message naming the
        // range 1–28.
        var days = DateTime.DaysInMonth(year, month);
        if (!Number(Day, out var day) || day is < 1 || day > days)
        {
            error = $"{year}年{month}月的日期应为 1–{days}。";
            return false;
        }
        date = new DateTime(year, month, day);
        return true;
    }
}
