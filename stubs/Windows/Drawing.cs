// Stand-in for System.Drawing's Image, Bitmap and ImageFormat (System.Drawing.Common), which need
// GDI+ and throw off Windows. An image is read from a JPEG stream (the format the program reads:
// the onboarding barcode) by the LibJpeg.NET decoder and kept as a Windows bitmap (BMP) file,
// 24 bits a pixel, or 8 with a grey palette for a greyscale JPEG; it is saved in that format.
// Data that is not a JPEG image throws ArgumentException, as GDI+ does.
using BitMiracle.LibJpeg;

namespace System.Drawing
{
    public class Image : IDisposable
    {
        private protected Image(byte[] bitmapFile)
        {
            BitmapFile = bitmapFile;
        }

        internal byte[] BitmapFile { get; }

        public static Image FromStream(IO.Stream stream)
        {
            try
            {
                using var jpeg = new JpegImage(stream);
                using var bitmap = new IO.MemoryStream();
                jpeg.WriteBitmap(bitmap);
                return new Image(bitmap.ToArray());
            }
            catch (Exception e) when (e is not ArgumentNullException)
            {
                throw new ArgumentException("Parameter is not valid.", nameof(stream), e);
            }
        }

        public void Save(IO.Stream stream, Imaging.ImageFormat format)
        {
            if (!Equals(format, Imaging.ImageFormat.Bmp))
            {
                throw new NotSupportedException($"Saving as {format} is not supported here.");
            }

            stream.Write(BitmapFile);
        }

        public void Dispose()
        {
        }
    }

    public sealed class Bitmap : Image
    {
        public Bitmap(Image original) : base(original.BitmapFile)
        {
        }
    }
}

namespace System.Drawing.Imaging
{
    public sealed class ImageFormat
    {
        private readonly string _name;

        private ImageFormat(string name)
        {
            _name = name;
        }

        public static ImageFormat Bmp { get; } = new("Bmp");

        public override string ToString() => _name;
    }
}
