using AppKit;

namespace VELLAREN.OSX.Utils
{
    public static class AccessibilityHelper
    {
        /// <summary>
        /// Sets the label VoiceOver reads for the view.
        /// </summary>
        public static void SetAccessibilityLabel(NSView view, string label)
        {
            view.AccessibilityLabel = label;
        }
    }
}
