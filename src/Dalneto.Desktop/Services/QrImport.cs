using Dalneto.Core;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Reads a subscription QR code from an image file on this device; nothing is sent anywhere.
/// </summary>
public static class QrImport
{
    public static string Decode(byte[] image)
    {
        // The image is decoded straight into BGRA with unpremultiplied alpha, the layout the
        // luminance source reads; transparent pixels then count as white, as a viewer shows them.
        var bounds = SKBitmap.DecodeBounds(image);
        using var bitmap = bounds.Width > 0 && bounds.Height > 0
            ? SKBitmap.Decode(image, new SKImageInfo(bounds.Width, bounds.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul))
            : null;
        if (bitmap == null)
            throw new ProfileException(L10n.Text("Не удалось открыть изображение. Выберите файл PNG, JPEG или WebP."));
        var source = new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        var reader = new BarcodeReaderGeneric
        {
            Options = new DecodingOptions { TryHarder = true, PossibleFormats = [BarcodeFormat.QR_CODE] }
        };
        return reader.Decode(source)?.Text
            ?? throw new ProfileException(L10n.Text("На изображении не найден QR-код."));
    }
}
