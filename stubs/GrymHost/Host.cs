// Stand-in for the Grym map host, which can't be had here: the objects it hands a plug-in (root,
// base view, factory, map with its layers, coordinate transformation, drawing device) doing the
// host's part and no more. The map is drawn into map.png in the working directory.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using GrymCore;

namespace GrymHost {
    public sealed class MapPoint : IMapPoint {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class DevPoint : IDevPoint {
        public int X { get; set; }
        public int Y { get; set; }
    }

    public sealed class MapRect : IMapRect {
        private readonly MapPoint _min, _max;

        public MapRect(double minX, double minY, double maxX, double maxY)
        {
            _min = new MapPoint { X = minX, Y = minY };
            _max = new MapPoint { X = maxX, Y = maxY };
        }

        public IMapPoint Min { get { return _min; } }
        public IMapPoint Max { get { return _max; } }
        public double MinX { get { return _min.X; } set { _min.X = value; } }
        public double MinY { get { return _min.Y; } set { _min.Y = value; } }
        public double MaxX { get { return _max.X; } set { _max.X = value; } }
        public double MaxY { get { return _max.Y; } set { _max.Y = value; } }
        public double Width { get { return MaxX - MinX; } }
        public double Height { get { return MaxY - MinY; } }
    }

    public sealed class Factory : IGrymObjectFactory3 {
        public IMapPoint CreateMapPoint(double nX, double nY)
        {
            return new MapPoint { X = nX, Y = nY };
        }

        public IRaster CreateRasterFromMemory(Array saVal)
        {
            // This stub always throws, whereas the host's factory builds a raster from the given
            // array.
            throw new NotImplementedException();
        }
    }

    /// <summary>Geo points hold latitude in X and longitude in Y; local ones are spherical
    /// Mercator metres, x east and y north.</summary>
    public sealed class Mercator : IMapCoordinateTransformationGeo {
        public const double Radius = 6378137;

        public IMapPoint GeoToLocal(IMapPoint geo)
        {
            return new MapPoint {
                X = Radius * geo.Y * Math.PI / 180,
                Y = Radius * Math.Log(Math.Tan(Math.PI / 4 + geo.X * Math.PI / 360))
            };
        }

        public IMapPoint LocalToGeo(IMapPoint local)
        {
            return new MapPoint {
                X = (2 * Math.Atan(Math.Exp(local.Y / Radius)) - Math.PI / 2) * 180 / Math.PI,
                Y = local.X / Radius * 180 / Math.PI
            };
        }
    }

    /// <summary>Draws on a bitmap through the handle that IMapDevice.SafeDC carries.</summary>
    public sealed class Device : IMapDevice {
        private readonly IMapRect _visible;
        private readonly double _metresPerPixel;

        public Device(int safeDC, IMapRect visible)
        {
            SafeDC = safeDC;
            _visible = visible;
            _metresPerPixel = visible.Width / Map.Width;
        }

        public DeviceType Type { get { return DeviceType.DeviceTypeWindow; } }
        public int SafeDC { get; private set; }

        public IDevPoint MapToDevice(IMapPoint point)
        {
            return new DevPoint {
                X = (int)Math.Round((point.X - _visible.MinX) / _metresPerPixel),
                Y = (int)Math.Round((_visible.MaxY - point.Y) / _metresPerPixel)
            };
        }
    }

    public sealed class Map : IMap2, ILayerCollection {
        public const int Width = 800, Height = 600;
        public const string ImageFile = "map.png";
        private readonly List<ILayer> _layers = new List<ILayer>();
        private readonly IMapPoint _centre = new MapPoint();
        private int _scale = 100000000;

        public IMapRect FullExtent {
            get { return new MapRect(-Math.PI * Mercator.Radius, -Math.PI * Mercator.Radius, Math.PI * Mercator.Radius, Math.PI * Mercator.Radius); }
        }

        public ILayerCollection Layers { get { return this; } }
        public object CoordinateTransformation { get { return new Mercator(); } }

        /// <summary>Metres of the map in one pixel of a 96 dpi screen at the current scale.</summary>
        private double _MetresPerPixel { get { return _scale * 0.0254 / 96; } }

        public IMapRect GetMapVisibleRect()
        {
            double halfWidth = Width / 2.0 * _MetresPerPixel, halfHeight = Height / 2.0 * _MetresPerPixel;
            return new MapRect(_centre.X - halfWidth, _centre.Y - halfHeight, _centre.X + halfWidth, _centre.Y + halfHeight);
        }

        public void ShowPos(IMapPoint pPtMap, int nScale, bool bFlash, bool bDisableFly = false)
        {
            lock (_layers) {
                _centre.X = pPtMap.X;
                _centre.Y = pPtMap.Y;
                _scale = nScale;
                Console.WriteLine("centre {0} {1}, scale {2}", _centre.X, _centre.Y, _scale);
                Invalidate();
            }
        }

        public void AddLayer(ILayer pVal)
        {
            lock (_layers) _layers.Add(pVal);
        }

        public void RemoveLayer(ILayer pVal)
        {
            lock (_layers) _layers.Remove(pVal);
        }

        public ILayer[] LayerList {
            get { lock (_layers) return _layers.ToArray(); }
        }

        /// <summary>Sets every layer's visibility and redraws.</summary>
        public void Show(bool visible)
        {
            foreach (ILayer layer in LayerList)
                layer.VisibleState = visible;
            Invalidate();
        }

        /// <summary>Redraws the visible layers on a white bitmap and saves it.</summary>
        public void Invalidate(bool bForceRedraw = false)
        {
            lock (_layers)
            using (var bitmap = new Bitmap(Width, Height))
            using (var graphics = Graphics.FromImage(bitmap)) {
                graphics.Clear(Color.White);
                IntPtr hdc = graphics.GetHdc();
                try {
                    var device = new Device(LowHdc.From(hdc), GetMapVisibleRect());
                    foreach (ILayer layer in _layers)
                        if (layer.CheckVisible(_scale, DeviceType.DeviceTypeWindow))
                            ((IPluginCustomDrawLayer)layer).Draw(device);
                } finally {
                    graphics.ReleaseHdc(hdc);
                }
                // Each redraw is saved to map.png in the working directory rather than shown in a
                // window.
                bitmap.Save(ImageFile);
                Console.WriteLine(ImageFile);
            }
        }
    }

    /// <summary>An int cannot carry libgdiplus's 64-bit HDC, so the HDC's first bytes are copied
    /// into a page mapped at a low address, whose address Graphics.FromHdc takes the same way.</summary>
    internal static class LowHdc {
        private const int _SIZE = 1024;
        private static IntPtr _page;

        [DllImport("libc")]
        private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

        public static int From(IntPtr hdc)
        {
            if (_page == IntPtr.Zero) {
                _page = mmap(new IntPtr(0x10000000), new UIntPtr(4096), 3, 0x100022, -1, IntPtr.Zero);
                if (_page != new IntPtr(0x10000000))
                    throw new InvalidOperationException("no low page for the device context");
            }
            var bytes = new byte[_SIZE];
            Marshal.Copy(hdc, bytes, 0, _SIZE);
            Marshal.Copy(bytes, 0, _page, _SIZE);
            return _page.ToInt32();
        }
    }

    public sealed class Frame : BaseViewFrame {
        private readonly Map _map = new Map();

        /// <summary>
        /// Always 0 here, as no window exists; in the host this is the frame's window handle.
        /// </summary>
        public int HWindow { get { return 0; } }
        public IMap Map { get { return _map; } }
    }

    public sealed class Reference : IBaseReference {
        public Reference(string fullPath)
        {
            FullPath = fullPath;
        }

        public string Name { get { return null; } }
        public string IssueDate { get { return null; } }
        public string FullName { get { return null; } }
        public string FullPath { get; private set; }
    }

    public sealed class BaseView : IBaseViewThread {
        private readonly Reference _reference;
        private readonly Factory _factory = new Factory();
        private readonly Frame _frame = new Frame();

        public BaseView(string cityFile)
        {
            _reference = new Reference(cityFile);
        }

        public IBaseReference BaseReference { get { return _reference; } }
        public IGrymObjectFactory Factory { get { return _factory; } }
        public BaseViewFrame Frame { get { return _frame; } }
        public Map Map { get { return (Map)_frame.Map; } }
    }

    public sealed class Root : Grym {
    }

    /// <summary>Hands a managed object as a COM object, as the host hands its objects: a native
    /// IUnknown in front of the object, whose other interfaces come from the object itself.</summary>
    public static class ComObject {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueryInterfaceCall(IntPtr self, ref Guid iid, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CountCall(IntPtr self);

        private static readonly Guid _IID_IUNKNOWN = new Guid("00000000-0000-0000-C000-000000000046");
        private static readonly QueryInterfaceCall _queryInterface = _QueryInterface;
        private static readonly CountCall _count = self => 1;
        private static IntPtr _vtable;

        public static T Wrap<T>(T obj)
        {
            if (_vtable == IntPtr.Zero) {
                _vtable = Marshal.AllocHGlobal(3 * IntPtr.Size);
                Marshal.WriteIntPtr(_vtable, 0, Marshal.GetFunctionPointerForDelegate(_queryInterface));
                Marshal.WriteIntPtr(_vtable, IntPtr.Size, Marshal.GetFunctionPointerForDelegate(_count));
                Marshal.WriteIntPtr(_vtable, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(_count));
            }
            IntPtr native = Marshal.AllocHGlobal(2 * IntPtr.Size);
            Marshal.WriteIntPtr(native, 0, _vtable);
            Marshal.WriteIntPtr(native, IntPtr.Size, Marshal.GetIUnknownForObject(obj));
            return (T)Marshal.GetObjectForIUnknown(native);
        }

        private static int _QueryInterface(IntPtr self, ref Guid iid, out IntPtr result)
        {
            if (iid == _IID_IUNKNOWN) {
                result = self;
                return 0;
            }
            return Marshal.QueryInterface(Marshal.ReadIntPtr(self, IntPtr.Size), ref iid, out result);
        }
    }
}
