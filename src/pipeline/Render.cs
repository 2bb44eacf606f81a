/*
 * Paints a layer's XML items onto a map device. For each item it reads coordinates, style and
 * label from the layer's data, then does one of two things. A single point inside the window gets
 * an icon. A polyline is clipped to the window and its inside runs are drawn as lines. The label
 * follows. Draw first rebuilds the four window edges in _edges, which _GetDrawPoints reads while
 * clipping, so clipping is only valid inside a Draw call. Clipping yields map points in which null
 * separates runs. Icons are loaded once per path, and new points come from the engine factory
 * reached through _layer.
 */
using GrymCore;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;

namespace pipeline
{
    internal sealed class Render
    {
        #region Поля
        private Layer _layer;
        /// <summary>
        /// Icons keyed by the path string from the style. Entries are only ever added, so each
        /// image stays for the life of this Render.
        /// </summary>
        private Dictionary<string, Image> _images = new Dictionary<string, Image>();
        /// <summary>
        /// The window's four sides, indexed by Edge. They are overwritten at the start of every
        /// Draw.
        /// </summary>
        private Tuple<IMapPoint, IMapPoint>[] _edges = new Tuple<IMapPoint, IMapPoint>[4];
        #endregion

        #region Конструкторы
        public Render(Layer layer)
        {
            _layer = layer;
        }
        #endregion

        #region Методы
        public void Draw(IEnumerable<XElement> items, Painter painter, IMapDevice device, IMapRect window)
        {
            // The edges must be set before the item loop, because _GetDrawPoints tests every
            // segment against them.
            IMapPoint[] corners = _GetCorners(window);
            for (int i = 0; i < _edges.Length; i++) {
                _edges[i] = _GetEdgeSegment(
                    (Edge)i,
                    corners
                );
            }
            foreach (XElement item in items) {
                Data.Point[] coordinates = _layer.Data.GetCoordinates(item);
                // Items without coordinates are skipped entirely, label included.
                if (coordinates.Length == 0) continue;
                Data.Style style = _layer.Data.GetStyle(item);
                if (coordinates.Length == 1) {
                    if (!coordinates[0].InRect(window)) continue;
                    // The icon is drawn only when the style names a non-empty path.
                    if (style.IconPath != null && style.IconPath.Length != 0) {
                        Image image = _GetCachedImage(
                            style.IconPath
                        );
                        foreach (Data.Point point in coordinates) {
                            painter.Draw(
                                device.MapToDevice(point.Local),
                                image
                            );
                        }
                    }
                } else {
                    IMapPoint[] points = _GetDrawPoints(
                        coordinates, 
                        window
                    );
                    if (points.Length > 1) {
                        // KML writes a colour as aabbggrr.
                        Color color = Color.FromArgb(style.LineColor);
                        // Color.FromArgb(int) unpacks the value as aarrggbb, so to read it as
                        // aabbggrr its R and B channels are swapped.
                        painter.Pen.Color = Color.FromArgb(color.A, color.B, color.G, color.R);
                        painter.Pen.Width = style.LineWidth;
                        // LinePen is cast straight to DashStyle, so its integer values must follow
                        // that enum (0 Solid, 1 Dash, 2 Dot and so on).
                        painter.Pen.DashStyle = (System.Drawing.Drawing2D.DashStyle)style.LinePen;
                        // Starts as null. This depends on any non-empty array from _GetDrawPoints
                        // beginning with null, which opens the first run before any point is
                        // added.
                        List<IDevPoint> current = null;
                        List<List<IDevPoint>> lines = new List<List<IDevPoint>>(points.Length / 2);
                        // A null starts a new run unless the current run is still empty. For
                        // example, [null, A, X, null] gives runs [A, X] and [], and only the first
                        // is drawn.
                        foreach (IMapPoint point in points) {
                            if (point != null) {
                                current.Add(
                                    device.MapToDevice(point)
                                );
                            } else if (current == null || current.Count > 0) {
                                lines.Add(new List<IDevPoint>(points.Length));
                                current = lines[lines.Count - 1];
                            }
                        }
                        foreach (List<IDevPoint> line in lines) {
                            if (line.Count > 1) {
                                painter.Draw(
                                    line.ToArray()
                                );
                            }
                        }
                    }
                }
                Data.Label label = _layer.Data.GetLabel(item);
                if (
                    style.LabelVisible && 
                    label.Text != null && label.Text.Length != 0
                ) {
                    // For one coordinate, the anchor is that point. With an odd count the middle
                    // vertex is used: 5 points use index 2. With an even count the anchor is the
                    // midpoint of the two middle vertices: 4 points average indices 1 and 2.
                    Data.Point anchor = coordinates[0];
                    if (coordinates.Length > 1) {
                        if ((coordinates.Length % 2) == 1) {
                            anchor = coordinates[coordinates.Length / 2];
                        } else {
                            Data.Point p = coordinates[coordinates.Length / 2 - 1];
                            Data.Point p2 = coordinates[coordinates.Length / 2];
                            anchor.Local = _Factory.CreateMapPoint(
                                (p.Local.X + p2.Local.X) / 2,
                                 (p.Local.Y + p2.Local.Y) / 2
                            );
                        }
                    }
                    // Builds a GDI+ font from the style's font handle for each label. The using
                    // block disposes the managed Font afterwards.
                    using (Font font = Font.FromHfont((IntPtr)style.LabelFont.hFont)) {
                        painter.Draw(
                            device.MapToDevice(anchor.Local),
                            label.Text,
                            font
                        );
                    }
                }
            }
        }
        #endregion

        #region Вспомогательные методы
        private static void _Swap(ref double a, ref double b)
        {
            double temp = a;
            a = b; b = temp;
        }

        private static double _GetSegmentLength(Tuple<IMapPoint, IMapPoint> segment)
        {
            double dx = segment.Item2.X - segment.Item1.X;
            double dy = segment.Item2.Y - segment.Item1.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Twice the signed area of triangle abc. It is positive when c lies counterclockwise of
        /// a→b and zero when the three points are collinear. For example, a(0,0), b(1,0), c(0,1)
        /// gives 1.
        /// </summary>
        private static double _GetArea(IMapPoint a, IMapPoint b, IMapPoint c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>
        /// True when a lies in the closed range between b and c, in either order. For example, (5,
        /// 7, 3) swaps to 3..7 and gives true.
        /// </summary>
        private static bool _IsIntersects(double a, double b, double c)
        {
            if (b > c) _Swap(ref b, ref c);
            return a >= b && a <= c;
        }

        /// <summary>
        /// True when the closed intervals [a,b] and [c,d] overlap, so touching ends count: [0,2]
        /// and [2,5] give 2 &lt;= 2.
        /// </summary>
        private static bool _IsIntersects(double a, double b, double c, double d)
        {
            if (a > b) _Swap(ref a, ref b);
            if (c > d) _Swap(ref c, ref d);
            return Math.Max(a, c) <= Math.Min(b, d);
        }

        /// <summary>
        /// The bounding boxes must overlap on both axes, and neither segment may have both
        /// endpoints strictly on one side of the other's line. Touching and collinear cases count
        /// as intersecting.
        /// </summary>
        private static bool _IsIntersects(Tuple<IMapPoint, IMapPoint> a, Tuple<IMapPoint, IMapPoint> b)
        {
            return _IsIntersects(a.Item1.X, a.Item2.X, b.Item1.X, b.Item2.X)
                && _IsIntersects(a.Item1.Y, a.Item2.Y, b.Item1.Y, b.Item2.Y)
                && Math.Sign(_GetArea(a.Item1, a.Item2, b.Item1)) *
                Math.Sign(_GetArea(a.Item1, a.Item2, b.Item2)) <= 0
                && !(Math.Sign(_GetArea(b.Item1, b.Item2, a.Item1)) *
                Math.Sign(_GetArea(b.Item1, b.Item2, a.Item2)) > 0);
        }

        /// <summary>
        /// The area of (Item1, point, Item2) at or below double.Epsilon holds for points on the
        /// line or to its left, whatever their distance from the ends. For example, segment
        /// (0,0)-(1,0) with point (0,1) gives -1, so the result is true.
        /// </summary>
        private static bool _IsIntersects(Tuple<IMapPoint, IMapPoint> segment, IMapPoint point)
        {
            return _GetArea(
                segment.Item1, point, segment.Item2
            ) <= double.Epsilon;
        }

        /// <summary>
        /// Uses integer halves: Min (10,20) with size 7×4 gives (13,22).
        /// </summary>
        private static IDevPoint _GetCenter(IDevRect rectangle)
        {
            IDevPoint point = rectangle.Min;
            point.X += rectangle.Width / 2;
            point.Y += rectangle.Height / 2;
            return point;
        }

        private static Tuple<IMapPoint, IMapPoint> _GetEdgeSegment(
            Edge edge, IMapPoint[] corners
        )
        {
            // Joins each corner to the next, and Bottom wraps back to corner 0. Left spans
            // (minX,minY)-(minX,maxY), Top spans to (maxX,maxY), Right to (maxX,minY), and Bottom
            // back to Min.
            return Tuple.Create(
                corners[(int)edge],
                corners[((edge == Edge.Bottom) ? 0 : (int)edge + 1)]
            );
        }

        /// <summary>
        /// The values double as indices into the corners and _edges, so their order must match
        /// _GetCorners.
        /// </summary>
        private enum Edge
        {
            Left,
            Top,
            Right,
            Bottom
        }

        /// <summary>
        /// An empty path falls back to ":/marker". A ":/" prefix loads the named object from the
        /// embedded resources; any other path is read from disk. The result is cached under the
        /// path as given.
        /// </summary>
        private Image _GetCachedImage(string path)
        {
            if (path == null || path.Length == 0)  path = ":/marker";
            if (!_images.ContainsKey(path)) {
                Image image = path.StartsWith(":/") ? (
                    Properties.Resources.ResourceManager.GetObject(
                        path.Substring(2), Properties.Resources.Culture
                    ) as Bitmap
                ) : Image.FromFile(path);
                _images.Add(path, image);
            }
            return _images[path];
        }

        private IMapPoint[] _GetCorners(IMapRect rectangle)
        {
            return new IMapPoint[] {
                rectangle.Min,
                _Factory.CreateMapPoint(rectangle.Min.X, rectangle.Max.Y),
                rectangle.Max,
                _Factory.CreateMapPoint(rectangle.Max.X, rectangle.Min.Y)
            };
        }

        private void _SetSegmentLength(ref Tuple<IMapPoint, IMapPoint> segment, double value)
        {
            // Keeps Item1 and moves the end along the same direction to the given length. For
            // example, (0,0)-(3,4) has length 5; for value 10 the ratio is -1 and the new end is
            // (6,8).
            double ratio = 1 - value / _GetSegmentLength(segment);
            double dx = segment.Item2.X - segment.Item1.X;
            double vX = segment.Item2.X - ratio * dx;
            double dy = segment.Item2.Y - segment.Item1.Y;
            double vY = segment.Item2.Y - ratio * dy;
            segment = Tuple.Create(segment.Item1, _Factory.CreateMapPoint(vX, vY));
        }

        private IMapPoint _GetCrossPoint(Tuple<IMapPoint, IMapPoint> a, Tuple<IMapPoint, IMapPoint> b)
        {
            // Intersects the two infinite lines using slope and intercept, with a separate branch
            // when either segment is vertical. For example, edge (0,0)-(0,10) against (-2,1)-(2,5)
            // gives k1=1, b1=3, so the result is (0,3).
            double resultX = 0, resultY = 0;
            double dx = b.Item2.X - b.Item1.X;
            double dx1 = a.Item2.X - a.Item1.X;
            if (Math.Abs(dx) < double.Epsilon) {
                double k1 = (a.Item2.Y - a.Item1.Y) / dx1;
                double b1 = a.Item1.Y - k1 * a.Item1.X;
                resultX = b.Item1.X;
                resultY = k1 * resultX + b1;
            } else {
                double k = (b.Item2.Y - b.Item1.Y) / (b.Item2.X - b.Item1.X);
                double b2 = b.Item1.Y - k * b.Item1.X;
                if (Math.Abs(dx1) < double.Epsilon) {
                    resultX = a.Item1.X;
                    resultY = k * resultX + b2;
                } else {
                    double k1 = (a.Item2.Y - a.Item1.Y) / dx1;
                    double b1 = a.Item1.Y - k1 * a.Item1.X;
                    resultX = (b2 - b1) / (k1 - k);
                    resultY = k1 * resultX + b1;
                }
            }
            return _Factory.CreateMapPoint(resultX, resultY);
        }

        private IMapPoint[] _GetDrawPoints(Data.Point[] coordinates, IMapRect rectangle)
        {
            // Each entry is tagged 0 for a vertex inside the window or ±1 for an edge crossing. A
            // -1 later marks where a run break goes.
            List<Tuple<IMapPoint, int>> tagged = new List<Tuple<IMapPoint, int>>(coordinates.Length);
            for (int i = 0; i < coordinates.Length; i++) {
                Data.Point point = coordinates[i];
                bool inWindow = point.InRect(rectangle);
                if (i == 0) {
                    if (inWindow) {
                        tagged.Add(Tuple.Create<IMapPoint, int>(
                            point.Local, 0
                        ));
                    }
                } else {
                    Tuple<IMapPoint, IMapPoint> segment = Tuple.Create(
                        coordinates[i - 1].Local,
                        point.Local
                    );
                    // Holds the first edge index, the second edge index and the last recorded
                    // distance. A value of -1 means no edge yet.
                    Tuple<int, int, double> crossing = Tuple.Create(-1, -1, double.MaxValue);
                    for (int k = 0; k < _edges.Length; k++) {
                        if (_IsIntersects(_edges[k], segment)) {
                            double chordLength = _GetSegmentLength(Tuple.Create(
                                _edges[k].Item1, segment.Item1
                            ));
                            double chordLength2 = _GetSegmentLength(Tuple.Create(
                                _edges[k].Item2, segment.Item1
                            ));
                            // The average distance from the segment start to the edge's two ends
                            // ranks how near that edge is.
                            double middle = (chordLength + chordLength2) / 2;
                            // A nearer edge becomes first and the previous first becomes second.
                            // Otherwise the edge is stored as second, or as first if none exists
                            // yet.
                            if (middle < crossing.Item3) {
                                crossing = Tuple.Create(
                                    k, crossing.Item1 == -1 ? -1 : crossing.Item1, middle
                                );
                            } else {
                                crossing = Tuple.Create(
                                    crossing.Item1 == -1 ? k : crossing.Item1, k, middle
                                );
                            }
                        }
                    }
                    if (crossing.Item1 != -1) {
                        // A crossing right after an inside vertex is tagged -1, meaning a break
                        // after it. With nothing before it, the tag is -1 if the segment ends
                        // inside, which puts a break before it.
                        int sign = tagged.Count > 0 ? 
                            (tagged[tagged.Count - 1].Item2 == 0 ? -1 : 1) : 
                            (inWindow ? -1 : 1);
                        tagged.Add(Tuple.Create<IMapPoint, int>(
                            _GetCrossPoint(_edges[crossing.Item1], segment),
                            sign
                        ));
                    }
                    if (inWindow) {
                        tagged.Add(Tuple.Create<IMapPoint, int>(
                            point.Local, 0
                        ));
                    } else if (crossing.Item2 != -1) {
                        tagged.Add(Tuple.Create<IMapPoint, int>(
                            _GetCrossPoint(_edges[crossing.Item2], segment), 
                            -1 * tagged[tagged.Count - 1].Item2
                        ));
                    }
                }
            }
            // Trace with A inside and B outside: tagged is [(A,0),(X,-1)]. A null is inserted
            // after X, then a leading null, giving [null, A, X, null].
            List<IMapPoint> result = tagged.Select(x => x.Item1).ToList();
            int skip = 0;
            for (int j = 0; j < tagged.Count; j++) {
                if (tagged[j].Item2 == -1) {
                    // skip counts nulls already inserted, so the index stays aligned with tagged.
                    // At index 0 the null goes before the entry, elsewhere after it.
                    result.Insert(j + skip + (j == 0 ? 0 : 1), null);
                    skip++;
                }
            }
            // Any non-empty result is made to start with null, which Draw relies on to open its
            // first run.
            if (result.Count > 0 && result[0] != null) {
                result.Insert(0, null);
            }
            return result.ToArray();
        }
        #endregion

        #region Свойства
        private IGrymObjectFactory _Factory
        {
            // Read through the layer's data engine on every access.
            get { return _layer.Data.Engine.Factory; }
        }
        #endregion
    }
}
