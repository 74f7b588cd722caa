/*
 * Starts the program: initializes AppKit, then runs the Cocoa event loop.
 */
using AppKit;

namespace VELLAREN.OsxUninstaller
{
    static class MainClass
    {
        static void Main(string[] args)
        {
            NSApplication.Init();
            NSApplication.Main(args);
        }
    }
}
