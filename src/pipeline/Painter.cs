/*
 * Draws text, centered images and polylines onto a native device context for the map host. Hdc
 * must be set before any Draw call, because each call wraps the current handle in a fresh Graphics
 * object and disposes it afterward. All three Draw methods share one black brush and pen, and the
 * image draw is sized by Scale.
 */
using System;
using System.Drawing;
using GrymCore;

namespace pipeline
{
    internal class Painter
    {
        /// <summary>
        /// Write-only; the handle belongs to the caller and is never released here.
        /// </summary>
        public IntPtr Hdc { set { _hdc = value; } }


        public void Draw(IDevPoint point, string text, Font font = null)
        {
            if (font == null)
                font = _DEFAULT_FONT;

            using (var g = Graphics.FromHdc(_hdc))
                g.DrawString(text, font, _brush, new Point(point.X, point.Y));
        }

        public void Draw(IDevPoint point, Image image)
        {
            using (var g = Graphics.FromHdc(_hdc))
            {
                var unit = GraphicsUnit.Pixel;
                var bounds = image.GetBounds(ref unit);

                // Below 1.0 the image shrinks by the Scale fraction, so a 32x32 image at Scale
                // 0.25 becomes 24x24; at 1.0 or more it is drawn as a 2x2 square.
                if (Scale < 1.0)
                {
                    bounds.Width -= bounds.Width * _Double2Float(Scale);
                    bounds.Height -= bounds.Height * _Double2Float(Scale);
                }
                else
                {
                    bounds.Width = bounds.Height = 2.0f;
                }

                // Centers the rectangle on the point, e.g. a 24 px width at X=100 starts at 88.
                bounds.X = point.X - bounds.Width / 2.0f;
                bounds.Y = point.Y - bounds.Height / 2.0f;

                g.DrawImage(image, bounds);
            }
        }

        public void Draw(IDevPoint[] points)
        {
            // Copied into GDI+ Point values because DrawLines takes those, not the host's point
            // objects.
            var devPoints = new Point[points.Length];
            for (int i = 0; i < devPoints.Length; ++i)
            {
                devPoints[i].X = points[i].X;
                devPoints[i].Y = points[i].Y;
            }

            using (var g = Graphics.FromHdc(_hdc))
                g.DrawLines(_pen, devPoints);
        }

        public double Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }

        public Pen Pen
        {
            get { return _pen; }
        }

        /// <summary>
        /// Gives the offset that puts an image's center on its anchor; integer division rounds
        /// toward zero, so a 5x5 image gives (-2, -2).
        /// </summary>
        public static Point ImageOffset(Image image)
        {
            var result = Point.Empty;
            var size = image.Size;

            result.X = -size.Width / 2;
            result.Y = -size.Height / 2;

            return result;
        }

        private static float _Double2Float(double value)
        {
            // Clamps values too large for float to the float range instead of letting them become
            // infinity.
            var result = (float)value;
            if (float.IsPositiveInfinity(result))
                result = float.MaxValue;
            else if (float.IsNegativeInfinity(result))
                result = float.MinValue;
            return result;
        }

        private IntPtr _hdc;
        private double _scale = 1.0;
        private Brush _brush = _DEFAULT_BRUSH;
        private Pen _pen = new Pen(_DEFAULT_BRUSH);

        private static readonly Font _DEFAULT_FONT = new Font(FontFamily.GenericMonospace, 8.0f);
        private static readonly SolidBrush _DEFAULT_BRUSH = new SolidBrush(Color.Black);
    }
}
