/*
 * Map layer control whose caption and placement come from the embedded layerXml resource. The
 * constructor creates KmlData from the engine and a Render bound to this layer, then registers the
 * layer with the map, and Dispose removes it again. Draw hands the indexed elements, a Painter and
 * the visible area to Render, and Update changes one element's style and invalidates the map so it
 * is drawn again.
 */
using System;
using System.Xml.Linq;
using GrymCore;

namespace pipeline {
/// <summary>Реализация контрола плагина, отображаемого на карте</summary>
internal sealed class Layer : Control, IPluginCustomDrawLayer, ILayer, IChildControl {
    private Data _data;
    private Render _render;
    private bool _isVisible = true;
    private Painter _painter = new Painter();

    public Layer(PluginEngine engine)
    : base(XDocument.Parse(Properties.Resources.layerXml).Root)
    {
        _data = new KmlData(engine);
        _render = new Render(this);
        engine.Map.Layers.AddLayer(this);
    }

    /// <summary>Загружает и хранит только информацию об элементах kml</summary>
    public Data Data {
        get { return _data; }
    }

#region Обработка из Core


    public void Update(string id, string style)
    {
        // An empty id or style, or an id not in the index, throws before anything is changed.
        if (0 == id.Length || 0 == style.Length)
            throw new Exception(string.Format("Invalid argument: id = {0}, style = {1}", id, style));

        XElement elm = Data.Find(id);
        if (null == elm) throw new Exception("Unknown element " + id);

        Data.SetStyle(elm, style);
        Data.Engine.Map.Invalidate(true);
    }


    public override void Dispose()
    {
        base.Dispose();
        Data.Engine.Map.Layers.RemoveLayer(this);
    }


    public void Draw(IMapDevice device)
    {
        // всегда выводить только на экран, иначе выходить
        if (device.Type != DeviceType.DeviceTypeWindow)
            return;

        IMapRect visible_area = Data.Engine.Map.GetMapVisibleRect();
        IMapRect whole_earth = Data.Engine.Map.FullExtent;
        // Scale is the visible area as a fraction of the full extent, e.g. a 100×50 view of a
        // 1000×500 extent gives 0.01.
        _painter.Scale = visible_area.Width * visible_area.Height / (whole_earth.Width * whole_earth.Height);
        _painter.Hdc = (IntPtr)device.SafeDC;
        var target = Data.Find(Data.ContentIds);
        _render.Draw(target, _painter, device, visible_area);
    }

#endregion

#region Обработка слоя карты

    public bool VisibleState {
        get { return _isVisible; }
        set { _isVisible = value; }
    }

    /// <summary>
    /// deviceType does not affect the result; the layer shows whenever VisibleState is set and
    /// scale is not negative.
    /// </summary>
    public bool CheckVisible(int scale, DeviceType deviceType)
    {
        // вывесли отображать слой на карте?
        return (VisibleState && scale >= 0);
    }

    public object ParentControl {
        get { return null; }
    }

    object IChildControl.ParentControl => ParentControl;

#endregion

}
}
