/*
 * Declares the COM interfaces a plugin uses to work with its host map application: plugin entry
 * points, the base view with its frame, map, layers and object factory, map and device geometry,
 * and coordinate transformation. Each interface is ComImport with a fixed GUID and an
 * IUnknown-based layout, so the order of its members fixes the vtable slot each call goes to.
 * Reordering, inserting or removing a member sends calls to the wrong host method. BaseViewFrame
 * and Grym carry the same GUIDs as IBaseViewFrame and IGrym and represent the coclasses. A plugin
 * receives the root and an IBaseViewThread in IGrymPlugin.Initialize, and reaches the frame, map
 * and factory from there.
 */
using System;
using System.Runtime.InteropServices;

namespace GrymCore {
    /// <summary>
    /// GrymCore.BaseViewFrame: the coclass, imported as its default interface.
    /// </summary>
    [ComImport, Guid("4C9EF3B1-E281-44B3-9454-868E37E92680")]
    public interface BaseViewFrame : IBaseViewFrame {
    }

    /// <summary>
    /// GrymCore.DeviceType
    /// </summary>
    [Guid("248AED24-4877-4601-91D6-625CACC3AABD")]
    public enum DeviceType {
        /// <summary>
        /// dtWindow
        /// </summary>
        DeviceTypeWindow,
        /// <summary>
        /// dtOverview
        /// </summary>
        DeviceTypeOverview,
        /// <summary>
        /// dtPrinter
        /// </summary>
        DeviceTypePrinter
    }

    /// <summary>
    /// GrymCore.Grym: the coclass, imported as its default interface.
    /// </summary>
    [ComImport, Guid("060EA9BC-5E81-49F0-AD1E-4CE9CB5022BF")]
    public interface Grym : IGrym {
    }

    /// <summary>
    /// GrymCore.IBaseReference
    /// </summary>
    [ComImport, Guid("EE719DD4-5C27-4441-AE57-B3DE040312F2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseReference {
        /// <summary>
        /// Each BStr getter returns a host-allocated BSTR, which the interop marshaller copies into
        /// a managed string and then frees.
        /// </summary>
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }
        string IssueDate { [return: MarshalAs(UnmanagedType.BStr)] get; }
        string FullName { [return: MarshalAs(UnmanagedType.BStr)] get; }
        string FullPath { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    /// <summary>
    /// GrymCore.IBaseViewFrame
    /// </summary>
    [ComImport, Guid("4C9EF3B1-E281-44B3-9454-868E37E92680"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseViewFrame {
        /// <summary>
        /// The window handle comes back as a 32-bit int, not an IntPtr.
        /// </summary>
        int HWindow { get; }
        /// <summary>
        /// Typed as IMap, which declares no members. Callers cast the result to IMap2 to reach the
        /// extent, layers and drawing calls, and that cast queries the host object for the IMap2
        /// GUID.
        /// </summary>
        IMap Map { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// GrymCore.IBaseViewThread
    /// </summary>
    [ComImport, Guid("506A3A5E-825D-4353-8E35-0DDD1C11DCD2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseViewThread {
        IBaseReference BaseReference { [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Declared as IGrymObjectFactory, so calling CreateRasterFromMemory needs a cast to
        /// IGrymObjectFactory3.
        /// </summary>
        IGrymObjectFactory Factory { [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Returned as the coclass interface BaseViewFrame, which inherits HWindow and Map from
        /// IBaseViewFrame.
        /// </summary>
        BaseViewFrame Frame { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// GrymCore.IChildControl
    /// </summary>
    [ComImport, Guid("5EE60AD6-BB89-4780-9848-ADE9B8CED065"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IChildControl {
        /// <summary>
        /// Marshalled as a bare IUnknown, so the managed side receives an untyped object and must
        /// cast it to the interface it needs.
        /// </summary>
        object ParentControl { [return: MarshalAs(UnmanagedType.IUnknown)] get; }
    }

    /// <summary>
    /// GrymCore.IControlAppearance
    /// </summary>
    [ComImport, Guid("4F46696D-9CCF-4953-B936-31E5B8763044"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IControlAppearance {
        string Tag { [return: MarshalAs(UnmanagedType.BStr)] get; }
        string Caption { [return: MarshalAs(UnmanagedType.BStr)] get; }
        string Description { [return: MarshalAs(UnmanagedType.BStr)] get; }
        /// <summary>
        /// Uses the same untyped IUnknown marshalling as ParentControl. The icon's own interface is
        /// not declared here.
        /// </summary>
        object Icon { [return: MarshalAs(UnmanagedType.IUnknown)] get; }
    }

    /// <summary>
    /// GrymCore.IControlPlacement
    /// </summary>
    [ComImport, Guid("2017A77A-043B-48A0-B3EA-F0504EC6CB2B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IControlPlacement {
        string PlacementCode { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    /// <summary>
    /// GrymCore.IDevPoint
    /// </summary>
    [ComImport, Guid("B0E2A21F-815A-4E87-B720-2D11E53976FC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDevPoint {
        /// <summary>
        /// Integer device coordinates. Render's _GetCenter writes through these setters.
        /// </summary>
        int X { get; [param: In] set; }
        int Y { get; [param: In] set; }
    }

    /// <summary>
    /// GrymCore.IDevRect
    /// </summary>
    [ComImport, Guid("8479A4BF-8AE4-4668-BA49-C564BBB28EDD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDevRect {
        /// <summary>
        /// Min returns a point object. Render's _GetCenter adds to that object's X and Y and
        /// returns the same reference.
        /// </summary>
        IDevPoint Min { [return: MarshalAs(UnmanagedType.Interface)] get; }
        int Width { get; }
        int Height { get; }
    }

    /// <summary>
    /// GrymCore.IGrym
    /// </summary>
    [ComImport, Guid("060EA9BC-5E81-49F0-AD1E-4CE9CB5022BF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGrym {
    }

    /// <summary>
    /// GrymCore.IGrymObjectFactory
    /// </summary>
    [ComImport, Guid("9FEEC37F-5EB0-421B-B36A-8719A0F4C9CC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGrymObjectFactory {
        /// <summary>
        /// Creates a host point in map coordinates. Render uses it for window corners, clipped
        /// crossing points and label midpoints.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        IMapPoint CreateMapPoint([In] double nX, [In] double nY);
    }

    /// <summary>
    /// GrymCore.IGrymObjectFactory2
    /// </summary>
    [ComImport, Guid("39099042-45D5-47AB-ADA5-6803865F5FBD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGrymObjectFactory2 {
    }

    /// <summary>
    /// GrymCore.IGrymObjectFactory3
    /// </summary>
    [ComImport, Guid("9E94CDF8-65DE-4F70-BD46-65E8E73E73F9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGrymObjectFactory3 : IGrymObjectFactory2, IGrymObjectFactory {
        /// <summary>
        /// Redeclared with new because a ComImport interface's vtable holds only the members it
        /// declares itself, in order. The base member is repeated first so that
        /// CreateRasterFromMemory lands in the following slot.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        new IMapPoint CreateMapPoint([In] double nX, [In] double nY);
        [return: MarshalAs(UnmanagedType.Interface)]
        IRaster CreateRasterFromMemory([In] Array saVal);
    }

    /// <summary>
    /// GrymCore.IGrymPlugin
    /// </summary>
    [ComImport, Guid("1FA777FF-10EF-434B-A735-99C6BFEB06D1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGrymPlugin {
        /// <summary>
        /// Takes the root object and the base view, and is paired with Terminate.
        /// </summary>
        void Initialize([In, MarshalAs(UnmanagedType.Interface)] Grym pRoot, [In, MarshalAs(UnmanagedType.Interface)] IBaseViewThread pBaseView);
        void Terminate();
    }

    /// <summary>
    /// GrymCore.IGrymPluginInfo
    /// </summary>
    [ComImport, Guid("ABFDF706-F8B1-4145-BC75-528F232321B3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGrymPluginInfo {
        string XMLInfo { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    /// <summary>
    /// GrymCore.IGrymPluginOptions
    /// </summary>
    [ComImport, Guid("A8098FA0-A4BD-433E-93A6-BD05A1C6F288"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGrymPluginOptions {
        /// <summary>
        /// Without MarshalAs, a bool on a COM interface member marshals as a 16-bit VARIANT_BOOL.
        /// The same applies to VisibleState and CheckVisible.
        /// </summary>
        bool OptionDialog();
    }

    /// <summary>
    /// GrymCore.ILayer
    /// </summary>
    [ComImport, Guid("8F09FECA-F4EB-47EE-9EC1-23092F13025C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILayer {
        bool VisibleState { get; [param: In] set; }
        /// <summary>
        /// Takes a map scale and a device kind (window, overview or printer) and answers with a
        /// bool.
        /// </summary>
        bool CheckVisible([In] int nScale, [In] DeviceType nType);
    }

    /// <summary>
    /// GrymCore.ILayerCollection
    /// </summary>
    [ComImport, Guid("0F3D6150-F7AF-4738-9841-72898462E96E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILayerCollection {
        void AddLayer([In, MarshalAs(UnmanagedType.Interface)] ILayer pVal);
        void RemoveLayer([In, MarshalAs(UnmanagedType.Interface)] ILayer pVal);
    }

    /// <summary>
    /// GrymCore.IMap
    /// </summary>
    [ComImport, Guid("4B99828C-3CB0-4BA4-8DCA-49929B497661"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMap {
    }

    /// <summary>
    /// GrymCore.IMap2
    /// </summary>
    [ComImport, Guid("E782F45E-98E2-47DB-8D61-3E9578E78AD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMap2 : IMap {
        IMapRect FullExtent { [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// These defaults are C# optional-parameter values filled in at each call site, so the host
        /// always receives an explicit value.
        /// </summary>
        void Invalidate([In] bool bForceRedraw = false);
        void ShowPos([In, MarshalAs(UnmanagedType.Interface)] IMapPoint pPtMap, [In] int nScale, [In] bool bFlash, [In] bool bDisableFly = false);
        [return: MarshalAs(UnmanagedType.Interface)]
        IMapRect GetMapVisibleRect();
        ILayerCollection Layers { [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Untyped IUnknown. To use LocalToGeo or GeoToLocal, a caller casts it to
        /// IMapCoordinateTransformationGeo; the cast throws InvalidCastException if the object
        /// lacks that interface.
        /// </summary>
        object CoordinateTransformation { [return: MarshalAs(UnmanagedType.IUnknown)] get; }
    }

    /// <summary>
    /// GrymCore.IMapCoordinateTransformationGeo
    /// </summary>
    [ComImport, Guid("E83B7E24-40C7-4845-AF23-52CB4D423C49"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMapCoordinateTransformationGeo {
        /// <summary>
        /// Converts one point between local map coordinates and geographic coordinates, returning
        /// the result as an IMapPoint.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        IMapPoint LocalToGeo([In, MarshalAs(UnmanagedType.Interface)] IMapPoint pSrcLocal);
        [return: MarshalAs(UnmanagedType.Interface)]
        IMapPoint GeoToLocal([In, MarshalAs(UnmanagedType.Interface)] IMapPoint pSrcGeo);
    }

    /// <summary>
    /// GrymCore.IMapDevice
    /// </summary>
    [ComImport, Guid("D41FA637-C0E3-48D0-A3CC-96B68DB76502"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMapDevice {
        /// <summary>
        /// Matches the DeviceType order: window 0, overview 1, printer 2.
        /// </summary>
        DeviceType Type { get; }
        int SafeDC { get; }
        /// <summary>
        /// Render converts every map point it paints through this call, including icon positions,
        /// polyline vertices and label anchors.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        IDevPoint MapToDevice([In, MarshalAs(UnmanagedType.Interface)] IMapPoint pPtMap);
    }

    /// <summary>
    /// GrymCore.IMapPoint
    /// </summary>
    [ComImport, Guid("ED1C8860-8165-4DEA-B2F5-A22A1A047ECD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMapPoint {
        double X { get; [param: In] set; }
        double Y { get; [param: In] set; }
    }

    /// <summary>
    /// GrymCore.IMapRect
    /// </summary>
    [ComImport, Guid("043C6213-9958-4E96-A796-4A64959821C2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMapRect {
        /// <summary>
        /// Min and Max return corner points as objects. Render's _GetCorners builds the other two
        /// corners from their X and Y.
        /// </summary>
        IMapPoint Min { [return: MarshalAs(UnmanagedType.Interface)] get; }
        IMapPoint Max { [return: MarshalAs(UnmanagedType.Interface)] get; }
        double MinX { get; [param: In] set; }
        double MinY { get; [param: In] set; }
        double MaxX { get; [param: In] set; }
        double MaxY { get; [param: In] set; }
        double Width { get; }
        double Height { get; }
    }

    /// <summary>
    /// GrymCore.IPluginCustomDrawLayer
    /// </summary>
    [ComImport, Guid("6D66C802-6D2F-4249-B752-1BDB5D15D82C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPluginCustomDrawLayer {
        /// <summary>
        /// Receives the device to paint on. Render.Draw takes the same IMapDevice and maps each
        /// point through it.
        /// </summary>
        void Draw([In, MarshalAs(UnmanagedType.Interface)] IMapDevice device);
    }

    /// <summary>
    /// GrymCore.IRaster
    /// </summary>
    [ComImport, Guid("FA9E10DC-A09F-42CB-BEA9-D5B2CE5F1333"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRaster {
    }
}
