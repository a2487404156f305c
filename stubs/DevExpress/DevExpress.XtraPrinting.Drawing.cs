// Stand-in for DevExpress.XtraPrinting.Drawing (not served by any registry): only the types that the project's files call.
using System.Drawing;

namespace DevExpress.XtraPrinting.Drawing
{
    public class ImageSource
    {
        public ImageSource(Image image, bool cacheImage) { Image = image; }
        public Image Image { get; private set; }
    }
}
