/*
 * Loads a bundled payment-code image and crops a fixed square chosen by asset name. It draws that
 * square centred on a white square with 10% padding per side and returns the result as a frozen
 * bitmap.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MemoLex;

internal static class PaymentCodeImages
{
    internal static BitmapSource Load(string asset)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole image during EndInit, so the bitmap can be frozen immediately.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri($"pack://application:,,,/MemoLex;component/Assets/{asset}");
        image.EndInit();
        image.Freeze();

        // Asset names other than these two throw ArgumentException.
        var bounds = asset switch
        {
            "sponsor-wechat.jpg" => new Int32Rect(354, 438, 568, 568),
            "sponsor-alipay.jpg" => new Int32Rect(216, 643, 742, 742),
            _ => throw new ArgumentException("未知的收款码资源。", nameof(asset))
        };

        var square = new CroppedBitmap(image, bounds);
        square.Freeze();
        // For width 568, padding is ceil(56.8)=57, so the side is 568+114=682.
        var padding = (int)Math.Ceiling(bounds.Width * 0.10);
        var side = bounds.Width + padding * 2;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, side, side));
            dc.DrawImage(square, new Rect(padding, padding, bounds.Width, bounds.Height));
        }
        var portable = new RenderTargetBitmap(side, side, 96, 96, PixelFormats.Pbgra32);
        portable.Render(visual);
        // Freezing lets the rendered bitmap be used from other threads.
        portable.Freeze();
        return portable;
    }
}
