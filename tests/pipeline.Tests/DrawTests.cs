using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GrymCore;
using Xunit;

namespace pipeline.Tests {
    public class DrawTests {
        [Fact]
        public void TheLayerDrawsIconsClippedLinesAndLabelsAndNothingWhileHidden()
        {
            // Colours use KML's aabbggrr order, so ff0000ff is opaque red. The marker style takes
            // its icon from a ":/" resource and shows labels, and the file style names icon.png
            // beside the KML file.
            string kmlPath = HostedPlugin.WriteKml(
                "<Style id=\"marker\"><IconStyle><Icon><href>:/marker</href></Icon></IconStyle><LabelStyle><visible>1</visible></LabelStyle></Style>" +
                "<Style id=\"file\"><IconStyle><Icon><href>icon.png</href></Icon></IconStyle></Style>" +
                "<Style id=\"red\"><LineStyle><color>ff0000ff</color><width>3</width></LineStyle></Style>" +
                "<Placemark id=\"p1\"><name>Label</name><styleUrl>#marker</styleUrl><Point><coordinates>37.60,55.75</coordinates></Point></Placemark>" +
                "<Placemark id=\"p2\"><styleUrl>#file</styleUrl><Point><coordinates>37.64,55.75</coordinates></Point></Placemark>" +
                "<Placemark id=\"inside\"><styleUrl>#red</styleUrl><LineString><coordinates>37.55,55.74 37.58,55.74</coordinates></LineString></Placemark>" +
                "<Placemark id=\"outAndBack\"><styleUrl>#red</styleUrl><LineString><coordinates>37.70,55.76 37.75,55.83 37.67,55.785</coordinates></LineString></Placemark>");
            // A solid blue 16×16 icon is written where the file style points, so the pixel at p2
            // can be compared with exact blue.
            using (var icon = new Bitmap(16, 16)) {
                using (Graphics g = Graphics.FromImage(icon))
                    g.Clear(Color.Blue);
                icon.Save(Path.Combine(Path.GetDirectoryName(kmlPath), "icon.png"));
            }

            using (var host = new HostedPlugin(kmlPath)) {
                using (var client = new RpcClient(host.Port))
                    client.Call("Navigate", 55.75, 37.62, 100000);
                IMapRect visible = host.View.Map.GetMapVisibleRect();
                IDevPoint marker = Pixel(visible, HostedPlugin.Local(55.75, 37.60));
                IDevPoint fileIcon = Pixel(visible, HostedPlugin.Local(55.75, 37.64));
                // Longitude 37.565 lies midway along the "inside" line, which is wholly in view.
                IDevPoint line = Pixel(visible, HostedPlugin.Local(55.74, 37.565));
                // The out-and-back line leaves through the right edge and comes back through the top one.
                IMapPoint a = HostedPlugin.Local(55.76, 37.70), b = HostedPlugin.Local(55.83, 37.75), c = HostedPlugin.Local(55.785, 37.67);
                // t1 is the fraction of a→b at which it meets the right edge, and t2 the fraction
                // of b→c at which it meets the top edge. Roughly, t1 ≈ 0.3 with the exit near
                // latitude 55.78, and t2 ≈ 0.89 with the re-entry near longitude 37.68. Both are
                // computed in projected metres, where the segments stay straight.
                double t1 = (visible.MaxX - a.X) / (b.X - a.X), t2 = (visible.MaxY - b.Y) / (c.Y - b.Y);
                // This is the midpoint between the exit and re-entry points. A straight chord
                // between those points would cross here, so the pixel must stay white, which shows
                // the off-screen corner at b is not cut short.
                IDevPoint chord = Pixel(visible, new GrymHost.MapPoint {
                    X = (a.X + t1 * (b.X - a.X) + b.X + t2 * (c.X - b.X)) / 2,
                    Y = (a.Y + t1 * (b.Y - a.Y) + b.Y + t2 * (c.Y - b.Y)) / 2
                });
                // This point lies halfway from a to the exit point, still in view, so it must be
                // red: the visible part of a segment that leaves the view is still drawn.
                IDevPoint clipped = Pixel(visible, new GrymHost.MapPoint { X = a.X + t1 / 2 * (b.X - a.X), Y = a.Y + t1 / 2 * (b.Y - a.Y) });

                using (var image = new Bitmap(GrymHost.Map.ImageFile)) {
                    // Only a strongly red, low-green pixel is required of the resource icon, not
                    // an exact colour.
                    Assert.True(image.GetPixel(marker.X, marker.Y).R > 150 && image.GetPixel(marker.X, marker.Y).G < 100);
                    Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(fileIcon.X, fileIcon.Y).ToArgb());
                    // The line is 3 pixels wide, so the rounded pixel on its path is covered.
                    Assert.Equal(Color.Red.ToArgb(), image.GetPixel(line.X, line.Y).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), image.GetPixel(clipped.X, clipped.Y).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), image.GetPixel(chord.X, chord.Y).ToArgb());
                    // The name "Label" should appear because the marker style makes labels
                    // visible. Any non-white pixel within the 30×12 area starting 10 pixels right
                    // of the marker counts.
                    Assert.True(Dark(image, marker.X + 10, marker.Y, 30, 12), "no label");
                }

                // Show(false) clears every layer's visibility and redraws, and the host skips
                // layers whose CheckVisible is false, so the whole file must be white.
                host.View.Map.Show(false);
                using (var image = new Bitmap(GrymHost.Map.ImageFile))
                    Assert.False(Dark(image, 0, 0, image.Width, image.Height), "drawn while hidden");
            }
        }

        /// <summary>
        /// Reads the content through KmlData with a PluginEngine made over a bare BaseView, without
        /// Plugin.Initialize or the service.
        /// </summary>
        private static KmlData Load(string content)
        {
            var engine = new PluginEngine(new GrymHost.BaseView("Data_City.dat")) { KmlPath = HostedPlugin.WriteKml(content) };
            return new KmlData(engine);
        }

        [Fact]
        public void KmlCoordinatesAreLongitudeLatitudeTuplesSeparatedByAnyWhiteSpace()
        {
            // The cases are a tuple with altitude and surrounding spaces, the tuple 0,0,0, two
            // tuples split by one space, and three split by newlines and a tab.
            KmlData data = Load(
                "<Placemark id=\"point\"><Point><coordinates> 37.6,55.75,120 </coordinates></Point></Placemark>" +
                "<Placemark id=\"zero\"><Point><coordinates>0,0,0</coordinates></Point></Placemark>" +
                "<Placemark id=\"oneLine\"><LineString><coordinates>37.5,55.7 37.6,55.8</coordinates></LineString></Placemark>" +
                "<Placemark id=\"lines\"><LineString><coordinates>\n    37.5,55.7,0\n    37.6,55.8,0\n\t37.7,55.9,0\n  </coordinates></LineString></Placemark>");

            Data.Point[] point = data.GetCoordinates(data.Find("point"));
            Assert.Equal(55.75, point.Single().Latitude);
            Assert.Equal(37.6, point.Single().Longitude);
            // Each point also carries its Mercator position; here the local Y is matched to three
            // decimals.
            Assert.Equal(HostedPlugin.Local(55.75, 37.6).Y, point.Single().Local.Y, 3);
            // By this assertion, a 0,0 coordinate yields no point at all.
            Assert.Empty(data.GetCoordinates(data.Find("zero")));
            Assert.Equal(new[] { 55.7, 55.8 }, data.GetCoordinates(data.Find("oneLine")).Select(x => x.Latitude));
            Assert.Equal(new[] { 37.5, 37.6, 37.7 }, data.GetCoordinates(data.Find("lines")).Select(x => x.Longitude));
        }

        [Fact]
        public void KmlStylesGiveTheIdIconLineColourAndWidthAndLabelVisibility()
        {
            // A styleUrl with and without the hash must name the same style, and label visibility
            // is given as true, 1 and 0.
            KmlData data = Load(
                "<Style id=\"s\"><LineStyle><color>ff0000ff</color><width>3</width></LineStyle><LabelStyle><visible>true</visible></LabelStyle></Style>" +
                "<Style id=\"one\"><LabelStyle><visible>1</visible></LabelStyle></Style>" +
                "<Style id=\"zero\"><LabelStyle><visible>0</visible></LabelStyle></Style>" +
                "<Style id=\"short\"><IconStyle><Icon><href>a</href></Icon></IconStyle></Style>" +
                "<Style id=\"web\"><IconStyle><Icon><href>http://example.org/a.png</href></Icon></IconStyle></Style>" +
                "<Placemark id=\"hash\"><styleUrl>#s</styleUrl></Placemark>" +
                "<Placemark id=\"plain\"><styleUrl>s</styleUrl></Placemark>" +
                "<Placemark id=\"p1\"><styleUrl>#one</styleUrl></Placemark>" +
                "<Placemark id=\"p0\"><styleUrl>#zero</styleUrl></Placemark>" +
                "<Placemark id=\"toShort\"><styleUrl>#short</styleUrl></Placemark>" +
                "<Placemark id=\"toWeb\"><styleUrl>#web</styleUrl></Placemark>");

            Data.Style style = data.GetStyle(data.Find("hash"));
            Assert.Equal("s", style.Id);
            Assert.Equal("s", data.GetStyle(data.Find("plain")).Id);
            // 0xff0000ff exceeds int.MaxValue, so unchecked reinterprets its bits as -16776961;
            // LineColor must keep the raw aabbggrr value.
            Assert.Equal(unchecked((int)0xff0000ff), style.LineColor);
            Assert.Equal(3, style.LineWidth);
            Assert.True(style.LabelVisible);
            Assert.True(data.GetStyle(data.Find("p1")).LabelVisible);
            Assert.False(data.GetStyle(data.Find("p0")).LabelVisible);
            // An icon href is taken beside the KML file, unless it is a resource, a full path or a URL.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(data.Engine.KmlPath), "a"), data.GetStyle(data.Find("toShort")).IconPath);
            // A URL href is kept as written.
            Assert.Equal("http://example.org/a.png", data.GetStyle(data.Find("toWeb")).IconPath);
        }

        /// <summary>
        /// Device is used only for MapToDevice, with handle 0, so expected pixels are rounded the
        /// same way as drawn ones. The view's centre, for instance, maps to (400, 300).
        /// </summary>
        private static IDevPoint Pixel(IMapRect visible, IMapPoint local)
        {
            return new GrymHost.Device(0, visible).MapToDevice(local);
        }

        /// <summary>Whether the area holds any pixel that is not white.</summary>
        private static bool Dark(Bitmap image, int x, int y, int width, int height)
        {
            // Only the area asked for is locked, as 32-bit ARGB, and the rectangle must lie inside
            // the image.
            BitmapData bits = image.LockBits(new Rectangle(x, y, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try {
                var pixels = new int[width * height];
                // Rows are copied one at a time because Stride, the byte offset between rows, can
                // exceed width × 4.
                for (int row = 0; row < height; ++row)
                    Marshal.Copy(bits.Scan0 + row * bits.Stride, pixels, row * width, width);
                // Any pixel differing from opaque white counts, transparent ones included.
                return pixels.Any(pixel => pixel != Color.White.ToArgb());
            } finally {
                image.UnlockBits(bits);
            }
        }
    }
}
