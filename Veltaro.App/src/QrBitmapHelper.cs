/*
 * Turns a square boolean matrix into an opaque black-and-white bitmap. True cells become black
 * 4×4-pixel blocks, and a white border four cells wide surrounds them.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Veltaro.App;

internal static class QrBitmapHelper
{
    internal static WriteableBitmap Create(bool[,] matrix)
    {
        int size = matrix.GetLength(0);
        const int margin = 4, scale = 4;
        // A 21-cell matrix gives (21 + 8) × 4 = 116 pixels per side.
        int dim = (size + margin * 2) * scale;
        var bmp = new WriteableBitmap(dim, dim);
        var buf = new byte[dim * dim * 4];
        for (int y = 0; y < dim; y++)
        {
            for (int x = 0; x < dim; x++)
            {
                int mx = x / scale - margin, my = y / scale - margin;
                byte v = (mx < 0 || my < 0 || mx >= size || my >= size || !matrix[my, mx]) ? (byte)0xFF : (byte)0x00;
                int i = (y * dim + x) * 4;
                buf[i] = v; buf[i+1] = v; buf[i+2] = v; buf[i+3] = 0xFF;
            }
        }
        using (var stream = bmp.PixelBuffer.AsStream())
            stream.Write(buf, 0, buf.Length);
        // Invalidate makes the newly written pixels show.
        bmp.Invalidate();
        return bmp;
    }
}
