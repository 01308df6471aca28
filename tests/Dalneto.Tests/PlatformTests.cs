using System.Text;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using SkiaSharp;
using Xunit;
using ZXing;
using ZXing.Common;

namespace Dalneto.Tests;

public class PlatformTests
{
    const string Subscription = "https://sub.example.com/s/abc?token=1&lang=ru";

    /// <summary>A PNG of the given pixels (BGRA, unpremultiplied), as a file on disk would hold it.</summary>
    static byte[] Png(byte[] pixels, int width, int height)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        // Copies the raw bytes into the bitmap, so the array must hold exactly width × height × 4
        // bytes in BGRA order.
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    internal static byte[] QrPng(string text, bool transparent)
    {
        // A 240 by 240 pixel code with a two-module margin. With transparent set, every pixel
        // whose first (blue) byte is 255, the white ones in a black and white code, becomes all
        // zeros before encoding.
        var code = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new EncodingOptions { Width = 240, Height = 240, Margin = 2 }
        }.Write(text);
        // Exported codes often have a transparent background whose pixels are transparent black.
        if (transparent)
            for (int i = 0; i < code.Pixels.Length; i += 4)
                if (code.Pixels[i] == 255) code.Pixels[i] = code.Pixels[i + 1] = code.Pixels[i + 2] = code.Pixels[i + 3] = 0;
        return Png(code.Pixels, code.Width, code.Height);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void QrImageDecodesToItsSubscriptionLink(bool transparent)
    {
        // Both the opaque and the transparent image must decode to the original link.
        Assert.Equal(Subscription, QrImport.Decode(QrPng(Subscription, transparent)));
    }

    [Theory]
    [InlineData("blank", "На изображении не найден QR-код.")]
    [InlineData("text", "Не удалось открыть изображение. Выберите файл PNG, JPEG или WebP.")]
    public void ImagesWithoutACodeAreRefused(string kind, string message)
    {
        // "blank" is a valid 64 by 64 PNG with every byte 255, opaque white with no code, while
        // "text" is not an image at all; each must give its own message.
        byte[] image = kind switch
        {
            "blank" => Png(Enumerable.Repeat((byte)255, 64 * 64 * 4).ToArray(), 64, 64),
            _ => Encoding.UTF8.GetBytes("not an image, just a subscription note")
        };
        var error = Assert.Throws<ProfileException>(() => QrImport.Decode(image));
        // Comparing against L10n.Text keeps the check right in whatever language is configured.
        Assert.Equal(L10n.Text(message), error.Message);
    }

    [Theory]
    [InlineData("happ://add/https%3A%2F%2Fsub.example.com%2Fs%2Fabc%3Ftoken%3D1%26lang%3Dru")]
    [InlineData(" HAPP://add/https%3A%2F%2Fsub.example.com%2Fs%2Fabc%3Ftoken%3D1%26lang%3Dru\n")]
    [InlineData(Subscription)]
    public void BrowserLinksGiveTheSubscriptionAddress(string link)
    {
        // The percent-encoded address inside the happ link decodes to the same subscription as the
        // plain https link.
        Assert.Equal(Subscription, BrowserImport.Parse(link));
    }

    [Theory]
    [InlineData("http://sub.example.com/s/abc")]
    [InlineData("happ://add/http%3A%2F%2Fsub.example.com%2Fs%2Fabc")]
    public void OtherBrowserLinksAreRefused(string link)
    {
        // Both forms carry an http address and must be refused with the same message.
        var error = Assert.Throws<ProfileException>(() => BrowserImport.Parse(link));
        Assert.Equal(L10n.Text("Для подписки нужна защищённая HTTPS-ссылка."), error.Message);
    }
}
