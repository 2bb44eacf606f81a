/*
 * Declares the standard OLE font as a dispatch interface, exposing its name and size by dispatch
 * id.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace stdole {
    /// <summary>
    /// stdole.Font
    /// </summary>
    [ComImport, DefaultMember("Name"), TypeIdentifier, Guid("BEF6E003-A874-101A-8BBA-00AA00300CAB"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Font {
        [DispId(0)]
        string Name { get; set; }
        [DispId(2)]
        decimal Size { get; set; }
    }
}
