/*
 * Holds the plugin's KML document loaded from the engine's KmlPath, keeps a dictionary from
 * element id to element, and leaves reading coordinates, labels and styles to subclasses. The
 * constructor and Load both build that index through _Init, which takes its id list from
 * ContentIds, so a subclass override of that property decides which elements are indexed. The Find
 * overloads return all elements, the elements for a list of ids, the elements with a coordinate
 * inside a map rectangle, or one element by id, the last three through the index. Point converts
 * between local map and geographic coordinates through the engine.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using GrymCore;
using stdole;

#pragma warning disable 1591           // missing comments warning

namespace pipeline {

/// <summary>Реализация хранения информации о элементах карты плагина,
/// o загрузкой и записью xml, и системной настройки карты через PluginEngine</summary>
internal abstract class Data {

    /// <summary>
    /// Copy of the current culture's number format with '.' as decimal separator, so KML numbers
    /// such as "55.75" parse the same under a culture that uses a comma.
    /// </summary>
    public static readonly NumberFormatInfo NUMBER_FORMAT = _init_NUMBER_FORMAT();

    private static NumberFormatInfo _init_NUMBER_FORMAT()
    {
        var format = (NumberFormatInfo)NumberFormatInfo.CurrentInfo.Clone();
        format.NumberDecimalSeparator = ".";
        return format;
    }

    public struct Point {
        public IMapPoint Local;
        public double Latitude;
        public double Longitude;

        public static Point Create(PluginEngine engine, IMapPoint local)
        {
            var result = new Point();

            // X carries latitude and Y longitude here and in the other Create, which passes
            // latitude as X to CreateMapPoint.
            IMapPoint geoloc = engine.CoordinateTransformation.LocalToGeo(local);
            result.Local = local;
            // геопроекция
            result.Latitude = geoloc.X;
            result.Longitude = geoloc.Y;

            return result;
        }

        public static Point Create(PluginEngine engine, double latitude, double longitude)
        {
            IMapPoint local = engine.Factory.CreateMapPoint(latitude, longitude);

            return new Point() {
                Latitude = latitude, Longitude = longitude,
                Local = engine.CoordinateTransformation.GeoToLocal(local)
            };
        }

        /// <summary>
        /// Bounds are exclusive: with left 0 and right 10 a point at X 10 is outside; top is the
        /// smaller Y, as InRect(min, max) passes min.Y as top.
        /// </summary>
        public bool InRect(double left, double top, double right, double bottom)
        {
            // в карте используется плоская картезианская система координат
            return Local.X < right && Local.Y < bottom &&
                    Local.X > left && Local.Y > top;
        }

        public bool InRect(IMapPoint min, IMapPoint max)
        {
            return InRect(min.X, min.Y, max.X, max.Y);
        }

        public bool InRect(IMapRect rect)
        {
            return InRect(rect.Min, rect.Max);
        }
    }

    public struct Label {
        public string Text;
        public string ShapeInfo;

        public static Label Create(string text)
        {
            return new Label() { Text = text, ShapeInfo = null };
        }
    }

    public struct Style {
        /// <summary>Идентификатор</summary>
        public string Id;

        /// <summary>Цвет линии</summary>
        public int LineColor;

        /// <summary>Толщина линии</summary>
        public int LineWidth;

        /// <summary>Тип линии</summary>
        public Pen LinePen;

        /// <summary>Тип пера линии</summary>
        public enum Pen { Solid = 0, Dash = 1, Dot = 2, DashDot = 3, DashDotDot = 4 }

        public string IconPath;
        public bool LabelVisible;
        public int LabelColor;
        public IFont LabelFont;
        public int LabelStyle;

        /// <summary>
        /// Only the icon and pen are set; colours, width and label fields keep their defaults of 0,
        /// null and false.
        /// </summary>
        public static Style Create(string icon, Style.Pen pen)
        {
            return new Style() { IconPath = icon, LinePen = pen };
        }
    }

    private XDocument _xml;
    private PluginEngine _engine;
    private string[] _contentIds;
    private Dictionary<string, XElement> _content = new Dictionary<string, XElement>();

    public Data(PluginEngine engine)
    {
        _engine = engine;
        _xml = XDocument.Load(_engine.KmlPath);
        _Init();
    }

    public abstract Point[] GetCoordinates(XElement node);
    public abstract Label GetLabel(XElement node);
    public abstract Style GetStyle(XElement node);
    public abstract void SetStyle(XElement node, string style);

    /// <summary>Список идентификаторов того, что есть в kml</summary>
    public virtual string[] ContentIds {
        get {
            // кеширование идентификаторов
            if (null == _contentIds) {
                // Computed once per document and cached; Load clears it.
                _contentIds = Find()
                    .Where(x => null != GetId(x))
                    .Select(x => GetId(x).Value)
                    .ToArray();
            }

            return _contentIds;
        }
    }

    /// <summary>Приведение значения аттрибута к целому числу</summary>
    /// <param name="attr">Аттрибут</param>
    /// <returns>int или -1 в случае неудачи</returns>
    public static int GetIntValue(XAttribute attr)
    {
        // A parse failure and a parsed "-1" both give -1, e.g. "12a" returns -1.
        int result;
        if (false == int.TryParse(attr.Value, out result))
            return -1;
        return result;
    }

    public static int GetIntValue(XElement node)
    {
        int result;
        if (false == int.TryParse(node.Value, out result))
            return -1;
        return result;
    }

    public static XAttribute GetId(XElement node)
    {
        return node.Attribute(XName.Get("id"));
    }

    public PluginEngine Engine {
        get { return _engine; }
    }

    public XElement Root {
        get { return _xml.Root; }
    }

    public void Load(string xml)
    {
        xml = xml.Trim();
        // An empty or all-whitespace string reloads the file at KmlPath instead of parsing.
        _xml = (xml.Length == 0)? XDocument.Load(_engine.KmlPath) : XDocument.Parse(xml);
        // The ids and the index must be rebuilt before the map redraws, or Draw would read elements
        // from the previous document.
        _contentIds = null;
        _Init();
        _engine.Map.Invalidate(true);
    }

    public void Save()
    {
        // Overwrites the file at KmlPath, the same path the constructor and an empty Load read
        // from.
        _xml.Save(_engine.KmlPath);
    }

    /// <summary>Проверка наличия элемента с указанным идентификатором</summary>
    /// <param name="id">Идентификатор элемента</param>
    /// <returns>Есть ID или нет!</returns>
    public bool Exists(string id)
    {
        return null != Find(id);
    }

    public IEnumerable<XElement> Find()
    {
        return Root.DescendantNodes().OfType<XElement>();
    }

    public IEnumerable<XElement> Find(string[] ids)
    {
        // Arrays compare by reference, so the index values are returned only when the exact array
        // instance held in the ContentIds cache is passed in; any other array, even with equal
        // contents, goes through the per-id lookup below.
        if (ids.Equals(ContentIds))
            return _content.Values;

        var result = new List<XElement>(ids.Length);
        if (0 == ids.Length)
            return result;

        // Ids not in the index are skipped, so the result can be shorter than ids.
        foreach (string id in ids) {
            XElement elm = Find(id);
            if (null != elm) result.Add(elm);
        }
        return result;
    }

    public IEnumerable<XElement> Find(IMapRect area)
    {
        var result = new List<XElement>(ContentIds.Length);
        // An element is added once, on its first coordinate strictly inside the area; elements
        // with no coordinates are never added.
        foreach (var elm in Find(ContentIds)) {
            foreach (Point coord in GetCoordinates(elm)) {
                if (coord.InRect(area.MinX, area.MinY, area.MaxX, area.MaxY)) {
                    result.Add(elm);
                    break;
                }
            }
        }

        return result;
    }

    public XElement Find(string id)
    {
        // An id the index does not hold gives null rather than an exception.
        if (false == _content.ContainsKey(id))
            return null;

        return _content[id];
    }

    public Point MakeCoordinate(IMapPoint point)
    {
        return Point.Create(Engine, point);
    }

    private void _Init()
    {
        _content.Clear();
        // Builds an id-to-element index; of two elements that share an id from the list, the later
        // one is kept.
        if (0 == ContentIds.Length) return;

        XAttribute attr = null;
        var search = new HashSet<string>(ContentIds);
        // attr is set inside the Where filter and read in the loop body; this works because Where
        // runs lazily, testing each element just before yielding it, so attr still holds that
        // element's id.
        foreach (XElement element in Find().Where(x => null != (attr = GetId(x)) && search.Contains(attr.Value))) {
            _content[attr.Value] = element;
        }
    }
}
}
