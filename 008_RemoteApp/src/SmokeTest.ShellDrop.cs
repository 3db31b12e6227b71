/*
 * Declares two COM interfaces for the smoke test. Each is bound by its IID as IUnknown-based, so
 * each declared method maps to a vtable slot in declaration order after the three IUnknown slots.
 */
#nullable enable

using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Remote.App;

internal static partial class SmokeTest
{
    [ComImport]
    [Guid("00000122-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellDropTarget
    {
        /// <summary>
        /// The methods must stay in this order because calls go by slot, not by name; effect is
        /// passed by ref so the callee can write back a changed value.
        /// </summary>
        void DragEnter(System.Runtime.InteropServices.ComTypes.IDataObject data, uint keys, long point, ref uint effect);
        void DragOver(uint keys, long point, ref uint effect);
        void DragLeave();
        void Drop(System.Runtime.InteropServices.ComTypes.IDataObject data, uint keys, long point, ref uint effect);
    }

    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        /// <summary>
        /// Only this first method is declared, so it is the only slot this interface can reach; the
        /// result comes back as a wrapper object the caller casts to the interface named by iid.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        object BindToHandler(nint context, in Guid handler, in Guid iid);
    }
}
