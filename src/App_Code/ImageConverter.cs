using System.Drawing;
using System.Drawing.Imaging;

public class ImageConverter
{
    // Each page of the TIFF as an image of its own, ready to be saved as a JPEG.
    public static Image[] ConvertToJpeg(string tiffPath)
    {
        using (Image tiff = Image.FromFile(tiffPath))
        {
            Image[] pages = new Image[tiff.GetFrameCount(FrameDimension.Page)];
            for (int i = 0; i < pages.Length; i++)
            {
                tiff.SelectActiveFrame(FrameDimension.Page, i);
                pages[i] = new Bitmap(tiff);
            }
            return pages;
        }
    }
}
