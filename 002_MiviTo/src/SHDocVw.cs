using System.Runtime.InteropServices;

namespace SHDocVw
{
    // The members of the "Microsoft Internet Controls" type library (ieframe.dll) that the zoom in
    // MainWindow calls; no package gives its interop assembly. IWebBrowser2 is a dual interface, so
    // ExecWB is reached through IDispatch by its DISPID.

    internal enum OLECMDID
    {
        OLECMDID_OPTICAL_ZOOM = 63,
    }

    internal enum OLECMDEXECOPT
    {
        OLECMDEXECOPT_DONTPROMPTUSER = 2,
    }

    [ComImport]
    [Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IWebBrowser2
    {
        [DispId(502)]
        void ExecWB(OLECMDID cmdID, OLECMDEXECOPT cmdexecopt, ref object pvaIn, ref object pvaOut);
    }

    [ComImport]
    [Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface InternetExplorer : IWebBrowser2
    {
    }
}
