/*
 * Declares the COM interop contracts for an embedded remote desktop control. IRemoteDesktopEvents
 * is an IDispatch event interface that the host implements to receive connection, login,
 * disconnect, fatal-error and resize notifications. The three IUnknown interfaces are obtained
 * from the control to set a password, send keystrokes, and read or write named properties. The
 * attributes fix the GUIDs, dispatch ids and marshaling, and these must match the control's own
 * definitions.
 */
using Remote.Link;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace Remote.App
{
    #region IRemoteDesktop
    [ComVisible(true)]
    [Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRemoteDesktopEvents
    {
        /// <summary>
        /// The control raises events by these dispatch ids, not by method names, so each id must
        /// stay paired with its handler.
        /// </summary>
        [DispId(2 /* DISPID_CONNECTED */)]
        void OnConnected();
        [DispId(3 /* DISPID_LOGINCOMPLETE */)]
        void OnLoginComplete();
        [DispId(4 /* DISPID_DISCONNECTED */)]
        void OnDisconnected(int reason);
        [DispId(10 /* DISPID_FATALERROR */)]
        void OnFatalError(int code);
        [DispId(12 /* DISPID_REMOTEDESKTOPSIZECHANGE */)]
        void OnRemoteDesktopSizeChange(int width, int height);
    }
    #endregion
    #region IRemoteDesktopPassword
    [ComImport]
    [Guid("C1E6743A-41C1-4A74-832A-0DD06C1C7A0E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IRemoteDesktopPassword
    {
        /// <summary>
        /// Write-only property; the string is marshaled as a BSTR.
        /// </summary>
        string ClearTextPassword { [param: MarshalAs(UnmanagedType.BStr)] set; }
    }
    #endregion
    #region IRemoteDesktopKeys
    [ComImport]
    [Guid("2F079C4C-87B2-4AFD-97AB-20CDB43038AE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IRemoteDesktopKeys
    {
        /// <summary>
        /// In an IUnknown interface the declaration order sets each method's vtable slot, so these
        /// entries place NotifyRedirectDeviceChange and SendKeys at their slots; reordering or
        /// removing any would misroute calls.
        /// </summary>
        void ClearTextPassword();
        void SetPortablePassword();
        void GetPortablePassword();
        void SetPortableSalt();
        void GetPortableSalt();
        void SetBinaryPassword();
        void GetBinaryPassword();
        void SetBinarySalt();
        void GetBinarySalt();
        void ResetPassword();
        void NotifyRedirectDeviceChange(
            [In] UIntPtr wParam,
            [In] IntPtr lParam);
        /// <summary>
        /// count is the number of entries taken from up and keys; up[i] marks keys[i] as released
        /// (true) or pressed, marshaled as VARIANT_BOOL.
        /// </summary>
        void SendKeys(
            [In] int count,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.VariantBool)] bool[] up,
            [In, MarshalAs(UnmanagedType.LPArray)] int[] keys);
    }
    #endregion
    #region IRemoteDesktopExtended
    [ComImport]
    [Guid("302D8188-0052-4807-806A-362B628F9AC5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IRemoteDesktopExtended
    {
        /// <summary>
        /// value goes by reference as a VARIANT, and Get returns a VARIANT converted to object.
        /// </summary>
        void Set(
            [In, MarshalAs(UnmanagedType.BStr)] string name,
            [In] ref object value);
        [return: MarshalAs(UnmanagedType.Struct)]
        object Get(
            [In, MarshalAs(UnmanagedType.BStr)] string name);
    }
    #endregion
}
