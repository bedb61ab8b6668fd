using System;
using System.Drawing;
using System.IO;

namespace Stratus.WindowsClient.Utility;

/// <summary>
///     Provides image-format conversion helpers.
/// </summary>
internal static class Graphics
{
    /// <summary>
    ///     Converts a base-64 encoded JPEG image into a base-64
    ///     encoded bitmap.
    /// </summary>
    /// <param name="jpeg">Base-64 encoded JPEG image.</param>
    /// <returns>Base-64 encoded bitmap.</returns>
    public static string ConvertToBitmap(string jpeg)
    {
        Bitmap bitmap;
        // The decoded JPEG stream and image are disposed once the pixels have been copied into a
        // new Bitmap, so the result no longer depends on them.
        using (MemoryStream jpegStream = new(Convert.FromBase64String(jpeg)))
        using (Image image = Image.FromStream(jpegStream))
        {
            bitmap = new Bitmap(image);
        }

        MemoryStream bitmapStream = new();
        // The output is the BMP encoding; bad base-64 throws FormatException and bad image data
        // throws ArgumentException.
        bitmap.Save(bitmapStream, System.Drawing.Imaging.ImageFormat.Bmp);
        bitmap.Dispose();
        return Convert.ToBase64String(bitmapStream.ToArray());
    }
}
