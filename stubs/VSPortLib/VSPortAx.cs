// Stand-in for the virtual-serial-port driver's ActiveX interop (COM class
// E0947E75-CDA3-445F-A577-14A3D40EFCAB), which is a device driver and is not here. It declares
// only the members that the program calls; on Windows the interop of the installed driver takes
// its place.
namespace VSPortLib
{
    public interface VSPortAx
    {
        event _IVSPortAxEvents_OnRxCharEventHandler OnRxChar;

        bool CreatePort(string name);
        bool Attach(string name);
        void SetStrictBaudrate(bool strict);
        void SetWiring(int line1, int line2, int line3, int line4);
        object ReadArray(int count);
        void WriteArray(byte[] data);
        bool Delete();
        bool ResetBus();
    }
}
