using System.Runtime.InteropServices;

namespace VSPortLib
{
    /// <summary>
    /// Signature for OnRxChar - event handler for the received VAR events.
    /// </summary>
    /// <param name="Count"></param>
    public delegate void _IVSPortAxEvents_OnRxCharEventHandler([In] int Count);
}
