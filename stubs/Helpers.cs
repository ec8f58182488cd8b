// Stand-in for the DesktopBridge.Helpers package, which no registry here serves. The program only
// creates it; no member is called.
namespace DesktopBridge
{
    public class Helpers
    {
    }
}
