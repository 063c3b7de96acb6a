/*
 * Keeps a fixed-size GDI+ bitmap as a scrolling bar graph and republishes it as a frozen WPF
 * BitmapImage for binding. The constructor fills the canvas with the background brush (black by
 * default) and assigns it through MyBitmap. That setter disposes the bitmap it replaces, raises a
 * change notification and converts the new bitmap, and the MyBitmapImage setter raises its own
 * notification. Each Plot copies the current frame onto a new bitmap and adds a vertical line near
 * the right edge, so repeated calls scroll the graph leftward.
 */
using System.IO;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;

namespace Plong.Graph
{
    public class BitmapBarGraph : INotifyPropertyChanged
    {
        #region Local variables
        System.Drawing.SolidBrush _background;
        private readonly int _height;
        private System.Drawing.Bitmap _myBitmap;
        private BitmapImage _myBitmapImage;
        private readonly int _width;

        #endregion

        public BitmapBarGraph(int width, int height, System.Drawing.SolidBrush background = null)
        {
            _width = width;
            _height = height;

            if (background == null)
                background = new System.Drawing.SolidBrush(System.Drawing.Color.Black);

            _background = background;

            var bitmap = new System.Drawing.Bitmap(_width, _height);
            var gfx = System.Drawing.Graphics.FromImage(bitmap);
            var canvas = _background;

            try
            {
                gfx.FillRectangle(canvas, 0, 0, _width, _height);
            }
            catch (System.Exception)
            {
                ;
            }
            gfx.Dispose();
            // Trigger the property changed notification that will render our bitmap via the BitmapToImageSource procedure
            MyBitmap = bitmap;
        }

        #region Conversion routine, accessory methods and handlers
        BitmapImage BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            using (var memory = new MemoryStream())
            {
                // Saving as BMP and rewinding the stream lets BitmapImage decode from the start.
                // OnLoad makes it read the whole stream during EndInit, so the using block can
                // dispose the stream afterwards. Freeze makes the image usable from other threads.
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                memory.Position = 0;
                var bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();
                bitmapimage.Freeze();
                return bitmapimage;
            }

        }

        #endregion

        #region Accessors
        public System.Drawing.Bitmap MyBitmap
        {
            get { return _myBitmap; }
            set
            {
                // The bitmap replaced, as on each Plot, is disposed to free its GDI handle.
                if (_myBitmap != value) _myBitmap?.Dispose();
                _myBitmap = value;
                OnPropertyChanged();
                // The MyBitmap notification fires before MyBitmapImage is updated, so a listener
                // to MyBitmap still sees the previous image.
                MyBitmapImage = BitmapToImageSource(_myBitmap);
            }
        }

        public BitmapImage MyBitmapImage
        {
            get { return _myBitmapImage; }
            set
            {
                _myBitmapImage = value;
                OnPropertyChanged();
            }
        }


        #endregion

        #region Scrolling Graph

        public void Plot(System.Drawing.Color c)
        {
            var bitmap = new System.Drawing.Bitmap(_width, _height);
            using (var gfx = System.Drawing.Graphics.FromImage(bitmap))
            using (var pen = new System.Drawing.Pen(c))
            {
                pen.Width = 2;
                gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                // Drawing the previous frame at x = -1 drops its leftmost column and frees space
                // on the right for the new line. For a width of 100, the line is drawn at x = 98
                // over the full height.
                gfx.DrawImage(_myBitmap, -1, 0);
                gfx.DrawLine(pen, _width - 2, _height, _width - 2, 0);
                MyBitmap = bitmap;
            }
        }

        internal void Plot(System.Windows.Media.Color c)
        {
            // Converts the WPF colour channel by channel, alpha included.
            Plot(System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B));
        }
        #endregion
        // Establish notification interface - the app will handle the rest
        #region Property Change - standard implementation
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The CallerMemberName attribute supplies the calling setter's name, so MyBitmap and
            // MyBitmapImage raise notifications under their own names.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
