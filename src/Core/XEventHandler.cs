using System;

namespace TestDrive.Core
{
    /// <summary>
    /// Tells the main window when a scan starts or ends, so it can disable its toolbar.
    /// </summary>
    public static class XEventHandler
    {
        public static event Action<bool> ScanningChanged;

        public static void ShouldRefresh(bool scanning)
        {
            Action<bool> handler = ScanningChanged;
            if (handler != null)
            {
                handler(scanning);
            }
        }
    }
}
