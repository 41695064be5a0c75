using System.Windows;
using System.Windows.Controls;

namespace MemoLex;

// The role badge of a word part, used by the notes, the mnemonic editor and the flashcards.
public partial class MainWindow : Window
{
    internal static Border BuildMorphemeRoleBadge(string role, double fontSize = 9.5)
    {
        var dark = MemoLex.Desktop.ThemeManager.IsDark;
        // Cases are tried in order and the first match wins. For example, "形/副" contains "/副", so
        // it gets the adverb colors, not the adjective ones.
        var (background, border, foreground) = role switch
        {
            "前缀" or "后缀" or "词缀" =>
                dark ? ("#133140", "#245369", "#67C6E3") : ("#E6F4F9", "#C5E4F0", "#0F6E8C"),
            _ when role.Contains("动词") || role.Contains("动/") || role.Contains("/动") =>
                dark ? ("#0D3829", "#1C6B4E", "#34D399") : ("#DCFCE7", "#A7F3D0", "#0E7C55"),
            _ when role.Contains("副词") || role.Contains("副/") || role.Contains("/副") =>
                dark ? ("#2E1A47", "#5B338A", "#D8B4FE") : ("#F3E8FF", "#E9D5FF", "#7E22CE"),
            _ when role.Contains("形容词") || role.Contains("形/") || role.Contains("/形") =>
                dark ? ("#3B2810", "#754F1A", "#FBBF5C") : ("#FEF3C7", "#FDE68A", "#B45309"),
            _ when role.Contains("名词") || role.Contains("名/") || role.Contains("/名") =>
                dark ? ("#0C334D", "#1E5A80", "#7DD3FC") : ("#E0F2FE", "#BAE6FD", "#0369A1"),
            _ when role.Contains("否定") =>
                dark ? ("#3D1520", "#7C283B", "#FDA4AF") : ("#FFE4E6", "#FECDD3", "#BE123C"),
            _ when role.Contains("数词") =>
                dark ? ("#103736", "#1D6460", "#5EEAD4") : ("#CCFBF1", "#99F6E4", "#0F766E"),
            _ => dark ? ("#1E2D3B", "#32485C", "#9AB2C5") : ("#EEF3F7", "#D7E3EC", "#526C80")
        };

        return new Border
        {
            Background = MemoLex.Desktop.ThemeManager.Hex(background),
            BorderBrush = MemoLex.Desktop.ThemeManager.Hex(border),
            BorderThickness = new Thickness(0.8),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = role,
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = MemoLex.Desktop.ThemeManager.Hex(foreground)
            }
        };
    }
}
