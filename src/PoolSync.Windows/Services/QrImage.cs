using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace PoolSync.Windows.Services;

/// <summary>
/// Gera o QR headless como bitmap monocromático, com quiet zone de 4 módulos.
/// </summary>
public static class QrImage
{
    /// <summary>
    /// A version-1 code is 21 modules, or 29 with the quiet zone. At 10 pixels per module that
    /// gives a 290×290 bitmap.
    /// </summary>
    private const int PixelsPerModule = 10;

    /// <summary>
    /// Renderiza o payload num bitmap em tons de cinzento, congelado para poder ser usado
    /// em qualquer thread (ECL M, quiet zone 4).
    /// </summary>
    public static BitmapSource Render(string payload)
    {
        using QRCodeGenerator gen = new();
        using QRCodeData data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        List<System.Collections.BitArray> modules = data.ModuleMatrix;
        int n = modules.Count; // já inclui a quiet zone (4)
        int px = n * PixelsPerModule;
        // Gray8 uses one byte per pixel, so the row stride equals the width px.
        byte[] pixels = new byte[px * px];
        Array.Fill(pixels, (byte)255); // fundo branco
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                if (!modules[y][x])
                {
                    continue;
                }
                for (int dy = 0; dy < PixelsPerModule; dy++)
                {
                    // Zero is black. This blanks one pixel row of the module's square, starting at
                    // (pixel row × px) + (module column × 10).
                    Array.Clear(pixels, ((y * PixelsPerModule) + dy) * px + x * PixelsPerModule, PixelsPerModule);
                }
            }
        }
        BitmapSource source = BitmapSource.Create(px, px, 96, 96, PixelFormats.Gray8, null, pixels, px);
        source.Freeze();
        return source;
    }
}
