/*
 * Wraps the host's map view thread and gives access to its map, window handle, object factory and
 * geographic transformation, along with the current KML path and a city name. Bitmaps, whether
 * from embedded resources or passed in, become host rasters by being encoded as PNG in memory.
 * Dispose releases the view, after which the view-based properties cannot be used.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using GrymCore;

namespace pipeline
{
    internal sealed class PluginEngine : IDisposable
    {
        public PluginEngine(IBaseViewThread baseView)
        {
            _baseView = baseView;

            var path = new FileInfo(baseView.BaseReference.FullPath);
            // Removes "Data_" and the extension from the data file name, so "Data_Sample.bin"
            // gives "Sample".
            _cityName = path.Name.Replace("Data_", string.Empty).Replace(path.Extension, string.Empty);
            Trace.WriteLine("PluginEngine created");
        }
        public IMap2 Map { get { return _baseView.Frame.Map as IMap2; } }
        public IntPtr Handle { get { return new IntPtr(_baseView.Frame.HWindow); } }
        public string KmlPath
        {
            get { return _kmlPath; }
            set { _kmlPath = value; }
        }

        /// <summary>
        /// Returns null when the named resource is missing or is not a bitmap, because the overload
        /// below passes null through.
        /// </summary>
        public IRaster LoadRaster(string resourceName)
        {
            var bitmap = Properties.Resources.ResourceManager.GetObject(resourceName, Properties.Resources.Culture) as Bitmap;
            return LoadRaster(bitmap);
        }

        public IRaster LoadRaster(Bitmap bmp)
        {
            if (bmp == null)
                return null;

            using (var stream = new MemoryStream())
            {
                bmp.Save(stream, ImageFormat.Png);
                // The host receives the raw PNG bytes, and the stream is disposed once the raster
                // is created.
                return Factory.CreateRasterFromMemory(stream.ToArray());
            }
        }
        public string CityName { get { return _cityName; } }
        public IBaseViewThread BaseView { get { return _baseView; } }
        public IMapCoordinateTransformationGeo CoordinateTransformation
        {
            get { return Map.CoordinateTransformation as IMapCoordinateTransformationGeo; }
        }
        public IGrymObjectFactory3 Factory { get { return _baseView.Factory as IGrymObjectFactory3; } }

        public void Dispose()
        {
            // Releases the wrapper completely rather than decrementing its count, so no other
            // holder of this view wrapper can use it afterward.
            if (_baseView != null)
                Marshal.FinalReleaseComObject(_baseView);
            _baseView = null;
        }

        private string _cityName;
        private string _kmlPath;
        private IBaseViewThread _baseView;
    }
}
