/*
 * Exposes the plugin's data to JSON-RPC clients: each method marked JsonRpcMethod forwards to the
 * Data object passed to the constructor, so loading, saving, listing ids, style changes and map
 * navigation all act on the same document.
 */
using System;

using AustinHarris.JsonRpc;

#pragma warning disable 1591           // missing comments warning

namespace pipeline {

/// <summary>Адаптер вызова методов API в работающем плагине</summary>
internal sealed class ApiAdapter : JsonRpcService {

    private Data _data;
    private PluginEngine _engine;

    public ApiAdapter(Data data)
    {
        _data = data;
    }

    [JsonRpcMethod]
    public string GetVersion()
    {
        return Plugin.Version.ToString();
    }

    [JsonRpcMethod]
    public void LoadData(string xml)
    {
        _data.Load(xml);
    }

    [JsonRpcMethod]
    public void SaveData()
    {
        _data.Save();
    }

    [JsonRpcMethod]
    public string[] GetElements()
    {
        return _data.ContentIds;
    }

    [JsonRpcMethod]
    public string GetStyle(string element)
    {
        return _data.GetStyle(_data.Find(element)).Id;
    }

    [JsonRpcMethod]
    public void SetStyle(string element, string style)
    {
        _data.SetStyle(_data.Find(element), style);
    }

    [JsonRpcMethod]
    public void Navigate(double latitude, double longitude, int scale)
    {
        // Geographic input is turned into the map's local coordinates, since ShowPos takes the
        // local point.
        var point = Data.Point.Create(_data.Engine, latitude, longitude);
        _data.Engine.Map.ShowPos(point.Local, scale, false, false);
    }
}
}
