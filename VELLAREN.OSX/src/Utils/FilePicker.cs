using AppKit;
using Foundation;

namespace VELLAREN.OSX.Utils
{
    public static class FilePicker
    {
        /// <summary>
        /// Asks for one .ovpn file with an open panel; null when the user cancels.
        /// </summary>
        public static NSUrl? GetOvpnConfigFile()
        {
            var panel = NSOpenPanel.OpenPanel;
            panel.AllowedFileTypes = new[] { "ovpn" };
            // NSModalResponseOK is 1.
            return panel.RunModal() == 1 ? panel.Url : null;
        }
    }
}
