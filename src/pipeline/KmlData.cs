/*
 * Reads and writes placemarks of a KML document on top of Data. ContentIds lists the id of every
 * Placemark that has a non-empty one and, unlike the base property, rebuilds the array on each
 * call. GetCoordinates parses a Placemark's Point or LineString coordinates into map points,
 * GetLabel reads its name and description, and GetStyle follows its styleUrl to the Style element
 * with that id to read icon, line and label settings, while SetStyle only rewrites the styleUrl
 * text. Child elements are looked up through _FindElement in the parent's own namespace.
 */
using System;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using GrymCore;
using stdole;
#pragma warning disable 1591           // missing comments warning

namespace pipeline {
/// <summary>Хранит элементы карты плагина в стандарте kml</summary>
internal sealed class KmlData : Data {

    private XElement _FindElement(string name, XElement node = null)
    {
        // With no parent given, lookup starts at the Document element under the root; only direct
        // children are searched and the first match by name is returned.
        if (null == node)
            node = Root.Element(XName.Get("Document", Root.Name.NamespaceName));

        return node.Element(XName.Get(name, node.Name.NamespaceName));
    }

    private XElement _FindStyle(string id)
    {
        // найдем стиль с нужным id
        XAttribute attr;
        // Scans the whole document and returns the first Style element whose id matches, or null.
        return Root.DescendantNodes().OfType<XElement>().Where(elm => {
            if ("Style" != elm.Name.LocalName) return false;
            if (null == (attr = GetId(elm)) ) return false;
            return attr.Value == id;
        }).FirstOrDefault();
    }

    private Point _GetLocation(string text)
    {
        // Expects a KML tuple "longitude,latitude[,altitude]"; the altitude is ignored.
        string[] coords = text.Split(',');
        // KML puts longitude first: "37.62,55.75,0" gives latitude 55.75 and longitude 37.62; a
        // tuple without a comma makes coords[1] throw, and a malformed number makes Double.Parse
        // throw.
        double lat = Double.Parse(coords[1], NUMBER_FORMAT);
        double lon = Double.Parse(coords[0], NUMBER_FORMAT);
        return Point.Create(Engine, lat, lon);
    }
    private Point[] _GetPoints(string text)
    {
        // Tuples are separated by any white space, often over several lines.
        string[] locations = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // The null separator array splits on white space, so "1,2,0 3,4,0\n5,6,0" yields three
        // points.
        Point[] result = new Point[locations.Length];
        for (int n = 0; n < result.Length; ++n) {
            result[n] = _GetLocation(locations[n]);
        }
        return result;
    }


    public KmlData(PluginEngine engine) : base(engine) { }


    public override string[] ContentIds {
        get {
            // строит список идентификаторов элементов подобно:
            // Placemark<name/> + Placemark<id="v6"/>
            // Placemark<name/> + Placemark<id="v7"/>
            return Root.DescendantNodes().OfType<XElement>()
                .Where(elm => {
                    if ("Placemark"!= elm.Name.LocalName) return false;
                    XAttribute attr;
                    if ( null == (attr = GetId(elm))) return false;
                    return 0 != attr.Value.Length;
                })
                .Select(elm => GetId(elm).Value)
                .ToArray();
        }
    }

    public override Point[] GetCoordinates(XElement node)
    {
        string id = GetId(node).Value;

        // определим и обработаем что именно за элемент Kml
        switch (node.Name.LocalName) {
          case "Placemark":
            // попробуем получить точку:
            XElement point = _FindElement("Point", node);
            // A Point takes precedence: when present, any LineString in the same Placemark is not
            // read.
            if (null != point) {
                // здесь всегда возвращать при первом вхождении
                XElement coords = _FindElement("coordinates", point);
                if (null != coords) {
                    Point location = _GetLocation(coords.Value);
                    // A point at exactly 0,0 is treated as having no location and yields an empty
                    // array.
                    if (0 != location.Latitude || 0 != location.Longitude)
                        return new Point[] { location };
                    else return new Point[0];
                }
                else return new Point[0];
            }
            // линия: здесь в пути композиция из множества линий
            else {
                // Only a LineString that is a direct child of the Placemark is read.
                XElement lineString = _FindElement("LineString", node);
                if (null != lineString) {
                    XElement coords = _FindElement("coordinates", lineString);
                    if (null != coords) {
                        Point[] points = _GetPoints(coords.Value);
                        if (0 != points.Length) return points;
                    }
                }
            }
            break;
        }

        // Non-Placemark elements and placemarks without usable geometry get an empty array rather
        // than null.
        return new Point[0];
    }
    public override Label GetLabel(XElement node)
    {
        var result = new Label();
        // <name>v11</name>
        XElement name = _FindElement("name", node);
        if (null != name) result.Text = name.Value;
        // <description>exit</description>
        XElement description = _FindElement("description", node);
        result.ShapeInfo = null != description ? description.Value : null;
        return result;
    }
    public override Style GetStyle(XElement node)
    {
        var result = new Style();

        // <styleUrl>#red_line</styleUrl>
        XElement styleUrl = _FindElement("styleUrl", node);
        if (null == styleUrl) return result;
        // A leading '#' is dropped, so "#red_line" becomes "red_line"; with no styleUrl the result
        // is all defaults, and with no matching Style element only Id is set.
        result.Id = styleUrl.Value.Trim();
        if (result.Id.StartsWith("#"))
            result.Id = result.Id.Substring(1);

        // в примерах от «Google Earth Pro» выглядят как: «#m_ylw-blank»
        XElement addition = _FindStyle(result.Id);
        if (null == addition) return result;

        XElement iconStyle = _FindElement("IconStyle", addition);
        if (null != iconStyle) {
            XElement icon = _FindElement("Icon", iconStyle);
            if (null != icon) {
                XElement href = _FindElement("href", icon);
                if (null != href) {
                    // The path is kept when it starts with ":/", has ":\" at index 1 as a drive
                    // path does, or contains "://"; otherwise it is joined to the folder of
                    // KmlPath, e.g. "D:\maps\a.kml" and "icons/p.png" give "D:\maps\icons\p.png".
                    result.IconPath = href.Value.Trim();

                    // Относительный путь? то относим его к главному файлу
                    if (0 != result.IconPath.Length)
                        if (false == (result.IconPath.StartsWith(":/") || 1 == result.IconPath.IndexOf(":\\") || result.IconPath.Contains("://")))
                            result.IconPath = Engine.KmlPath.Substring(0, Engine.KmlPath.LastIndexOf(Path.DirectorySeparatorChar)+1)
                                + result.IconPath.Replace('/', Path.DirectorySeparatorChar);
                }
            }
        }

        XElement lineStyle = _FindElement("LineStyle", addition);
        if (null != lineStyle) {
            XElement color = _FindElement("color", lineStyle);
            if (null != color) {
                // The colour is read as hexadecimal text; when parsing fails TryParse writes 0
                // into the field.
                int.TryParse(color.Value, NumberStyles.HexNumber, NUMBER_FORMAT, out result.LineColor);
            }
            XElement width = _FindElement("width", lineStyle);
            if (null != width) {
                int.TryParse(width.Value, NumberStyles.Integer, NUMBER_FORMAT, out result.LineWidth);
            }
        }

        XElement label = _FindElement("LabelStyle", addition);
        if (null != label) {
            XElement scale = _FindElement("scale", label);
            XElement face = _FindElement("face", label);
            // Size is 8 times the KML scale, e.g. scale 1.5 gives 12; without face or scale the
            // font is Arial 8, and a non-numeric scale makes decimal.Parse throw.
            StdFont font = new StdFont() {
                Name = null == face ? "Arial" : face.Value,
                Size = null == scale ? 8 : 8 * decimal.Parse(scale.Value, NUMBER_FORMAT)
            };
            result.LabelFont = font as IFont;

            XElement color = _FindElement("color", label);
            if (null != color) {
                int.TryParse(color.Value, NumberStyles.HexNumber, NUMBER_FORMAT, out result.LabelColor);
            }

            XElement visibility = _FindElement("visible", label);
            if (null != visibility) {
                // Accepts "true" or "false" first, then "1" as true and other integers as false;
                // text that is neither throws in int.Parse.
                if (false == bool.TryParse(visibility.Value, out result.LabelVisible))
                    result.LabelVisible = int.Parse(visibility.Value) == 1;
            }

            XElement style = _FindElement("style", label);
            if (null != style) {
                int.TryParse(style.Value, out result.LabelStyle);
            }
        }

        return result;
    }

    public override void SetStyle(XElement node, string style)
    {
        XElement styleUrl = _FindElement("styleUrl", node);
        // в случае пропуска или отсутствия, то добавим
        if (null == styleUrl) {
            // A missing styleUrl is appended as the node's last child in the node's namespace.
            styleUrl = new XElement(XName.Get("styleUrl", node.Name.NamespaceName));
            node.Add(styleUrl);
        }
        // The text is stored as given; GetStyle reads back both "red_line" and "#red_line" as the
        // id "red_line".
        styleUrl.Value = style;
    }
}
}
