// Stand-in for COM release (System.Runtime.InteropServices.Marshal's ReleaseComObject and
// FinalReleaseComObject): no COM runs here, so the host's objects are managed and Mono refuses them.
// In the global namespace this type wins over the add-in's `using System.Runtime.InteropServices`;
// real COM objects are passed on.
public static class Marshal
{
    public static int ReleaseComObject(object o) =>
        System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.ReleaseComObject(o) : 0;

    public static int FinalReleaseComObject(object o) =>
        System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o) : 0;
}
