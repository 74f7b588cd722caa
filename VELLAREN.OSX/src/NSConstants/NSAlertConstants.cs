/*
 * Names the NSAlert RunModal return codes for the first three buttons, 1000 to 1002.
 */
namespace VELLAREN.OSX.NSConstants
{
    public static class NSAlertConstants
    {
        public static readonly int NSFirstButtonReturn = 1000;
        public static readonly int NSSecondButtonReturn = 1001;
        public static readonly int NSThirdButtonReturn = 1002;
    }
}
