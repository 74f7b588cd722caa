/*
 * Shows an uninstall confirmation screen. On Continue it runs the helper-based uninstall, deletes
 * the per-user config folder and reports the outcome in a modal alert. Cancel, or OK on that
 * alert, quits the application.
 */
using VELLAREN.Core;
using VELLAREN.OsxUninstaller.Utils;
using AppKit;
using Foundation;

namespace VELLAREN.OsxUninstaller;

[Register ("UninstallViewController")]
public class UninstallViewController : NSViewController
{
	public UninstallViewController (IntPtr handle) : base (handle)
	{
	}

	[Outlet]
	NSButton CancelButton { get; set; }

	[Outlet]
	NSTextField ConfirmationLabel { get; set; }

	[Outlet]
	NSButton ContinueButton { get; set; }

	public override void ViewDidAppear ()
	{
		base.ViewDidAppear ();
		// Captions come from the Strings table each time the view appears, replacing any designer
		// text.
		View.Window.Title = Strings.UninstallBellatiaVpnClient;
		CancelButton.Title = Strings.Cancel;
		ContinueButton.Title = Strings.Continue;
		ConfirmationLabel.StringValue = Strings.UninstallConfirmationLabel;
	}

	async Task Uninstall()
	{

		// The result is the helper's standard output, or "uninstall failed" if the helper cannot
		// start.
		var result = await UninstallUtils.UninstallApp ();

		//Delete config folder
		try
		{
			// This resolves to ~/.config/BELLATIA VPN Client and is deleted whatever the uninstall
			// result was, with any error swallowed.
			string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "BELLATIA VPN Client");
			if (Directory.Exists(folderPath))
			{
				Directory.Delete(folderPath, true);
			}
		}
		catch (Exception)
		{
		}

		var message = Strings.UninstallGenericAlertMessage;
        // The match is exact, so output with a trailing newline gets the generic message.
        if (result == "uninstall success")
        {
            message = Strings.UninstallSuccessMessage;
        }
		else if (result == "uninstall failed")
		{
			message = Strings.UninstallFailureMessage;
        }

        var alert = new NSAlert()
        {
            AlertStyle = NSAlertStyle.Informational,
            MessageText = message
        };
        alert.AddButton(Strings.OK);
		// 1000 is the return code of the first added button, so OK quits the app.
		if (alert.RunModal() == 1000)
			CloseApp();
	}

	void CloseApp()
	{
		NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
	}

	[Action ("CancelButtonClicked:")]
	void CancelButtonClicked (NSObject sender)
	{
		CloseApp();
	}

	[Action ("ContinueButtonClicked:")]
	void ContinueButtonClicked (NSObject sender)
	{
		// The task is not awaited, so this handler returns at once.
		Uninstall();
    }

	void ReleaseDesignerOutlets ()
	{
		if (ConfirmationLabel != null) {
			ConfirmationLabel.Dispose ();
			ConfirmationLabel = null;
		}

		if (CancelButton != null) {
			CancelButton.Dispose ();
			CancelButton = null;
		}

		if (ContinueButton != null) {
			ContinueButton.Dispose ();
			ContinueButton = null;
		}
	}
}
