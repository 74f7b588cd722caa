/*
 * Registers an app delegate under the Objective-C name AppDelegate whose launch and quit handlers
 * do nothing.
 */
using AppKit;
using Foundation;

namespace VELLAREN.OsxUninstaller;

[Register ("AppDelegate")]
public class AppDelegate : NSApplicationDelegate
{
	public AppDelegate ()
	{
	}

	public override void DidFinishLaunching (NSNotification notification)
	{
	}

	public override void WillTerminate (NSNotification notification)
	{
	}
}
