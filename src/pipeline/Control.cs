using System;
using System.Xml.Linq;
using GrymCore;
#pragma warning disable 1591           // missing comments warning

namespace pipeline {

/// <summary>Контрол плагина, на карте или в меню настроек</summary>
internal abstract class Control : IControlAppearance, IControlPlacement, IDisposable {
    private object _icon;
    private string _caption = string.Empty;
    private string _description = string.Empty;
    private string _placementCode = string.Empty;
    private string _tag = string.Empty;

    protected Control(XElement elm)
    {
        // Builds the dotted tag by prepending each ancestor name, so a control at
        // root/layers/layer gets "root.layers.layer".
        _tag = elm.Name.LocalName;
        for (XElement node = elm.Parent; node != null; node = node.Parent)
            _tag = node.Name.LocalName + "." + _tag;

        // Both caption and description attributes are required; a missing one makes Value throw on
        // a null attribute.
        _caption = elm.Attribute("caption").Value.Trim();
        _description = elm.Attribute("description").Value.Trim();

        // Without a child placement element the placement attribute is used; otherwise the code
        // comes from a control_pos child, and it stays empty if that child is absent.
        if (null == elm.Element("placement"))
            _placementCode = elm.Attribute("placement").Value;
        else {
            elm = elm.Element("control_pos");
            if (null != elm) _placementCode = elm.Value;
        }
    }

    /// <summary>Текст иконки на карте или в дереве опций</summary>
    public string Caption {
        get { return _caption; }
        set { _caption = value; }
    }

    /// <summary>Текст подсказки на карте или в дереве опций</summary>
    public string Description {
        get { return _description; }
        set { _description = value; }
    }

    /// <summary>Иконка на карте или в дереве опций</summary>
    public object Icon {
        get { return _icon; }
        set { _icon = value; }
    }

    public string PlacementCode {
        get { return _placementCode; }
        set { _placementCode = value; }
    }

    /// <summary>Тег: путь из имён xml-элементов от корня до описания контрола,
    /// разделённых точками</summary>
    public string Tag {
        get { return _tag; }
        set { _tag = value; }
    }

    public virtual void Dispose()
    {
        _icon = null;
    }

    object IControlAppearance.Icon => Icon;
}
}
