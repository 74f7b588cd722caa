// Stand-in for AppKit's application, windows, controllers and storyboards (Xamarin.Mac binding). Windows are plain
// objects in the application's list; "showing" one makes it the key window that the main loop prints.
using System.Xml.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit;

/// <summary>
/// Models windows as entries in two application lists: one of windows not yet released, and one
/// on-screen order whose last entry is the key window. Storyboard scenes become controllers through
/// Nib, and window controllers put them on screen.
/// </summary>
public interface INSWindowDelegate { }

public class NSViewController : NSResponder
{
    NSView view;
    bool viewLoaded;
    internal readonly List<Segue> Segues = new();

    public NSViewController() { }
    protected NSViewController(IntPtr handle) : base(handle) { }

    /// <summary>The first read loads the view: ViewDidLoad runs then.</summary>
    public NSView View
    {
        get
        {
            if (!viewLoaded && view != null) { viewLoaded = true; ViewDidLoad(); }
            return view;
        }
        set => view = value;
    }

    internal NSView ViewIfLoaded => view;
    public string Title { get; set; }
    public NSObject RepresentedObject { get; set; }
    public CGSize PreferredContentSize { get; set; }
    public NSStoryboard Storyboard { get; internal set; }
    public NSViewController PresentingViewController { get; internal set; }

    public virtual void ViewDidLoad() { }
    public virtual void ViewWillAppear() { }
    public virtual void ViewDidAppear() { }
    public virtual void ViewWillDisappear() { }
    public virtual void ViewDidDisappear() { }
    public virtual void PrepareForSegue(NSStoryboardSegue segue, NSObject sender) { }

    public void PerformSegue(string identifier, NSObject sender) =>
        (Segues.FirstOrDefault(s => s.Identifier == identifier) ??
         throw new InvalidOperationException($"{GetType().Name} has no segue with identifier '{identifier}'")).Perform(sender);

    public void PresentViewControllerAsModalWindow(NSViewController viewController) => Present(viewController);
    /// <summary>
    /// A sheet opens as a separate key window here, while AppKit attaches the sheet to the
    /// presenting controller's window.
    /// </summary>
    public void PresentViewControllerAsSheet(NSViewController viewController) => Present(viewController);
    public void DismissViewController(NSViewController viewController) => viewController.view?.Window?.Close();

    void Present(NSViewController viewController)
    {
        viewController.PresentingViewController = this;
        new NSWindowController(NSWindow.GetWindowWithContentViewController(viewController)).ShowWindow(this);
    }
}

public class NSWindow : NSResponder
{
    NSViewController contentViewController;

    public string Title { get; set; } = "";
    public CGRect Frame { get; private set; }
    public bool IsVisible { get; private set; }
    public bool ReleasedWhenClosed { get; set; } = true;
    public string AccessibilityIdentifier { get; set; }
    public NSObject WeakDelegate { get; set; }
    public INSWindowDelegate Delegate { get => WeakDelegate as INSWindowDelegate; set => WeakDelegate = value as NSObject; }
    public NSWindowController WindowController { get; internal set; }

    /// <summary>Setting it loads the controller's view (ViewDidLoad) and puts the view in this window.</summary>
    public NSViewController ContentViewController
    {
        get => contentViewController;
        set { contentViewController = value; if (value?.View is { } v) v.HostWindow = this; }
    }

    public static NSWindow GetWindowWithContentViewController(NSViewController contentViewController) =>
        new() { Title = contentViewController.Title ?? "", ContentViewController = contentViewController };

    public void SetFrame(CGRect frameRect, bool display) => Frame = frameRect;

    /// <summary>Shows the window on top of the others (the key window); a window coming on screen gets
    /// ViewWillAppear/ViewDidAppear on its content controller.</summary>
    public void MakeKeyAndOrderFront(NSObject sender)
    {
        var app = NSApplication.SharedApplication;
        if (!app.Windows.Contains(this)) app.Windows.Add(this);
        var appearing = !IsVisible;
        if (appearing) ContentViewController?.ViewWillAppear();
        IsVisible = true;
        app.Order.Remove(this);
        app.Order.Add(this);
        if (appearing) ContentViewController?.ViewDidAppear();
    }

    /// <summary>The close button: asks the delegate's windowShouldClose: first.</summary>
    public void PerformClose(NSObject sender)
    {
        if (Responders.Call(WeakDelegate, "windowShouldClose:", this) is false) return;
        Close();
    }

    public void Close()
    {
        if (!IsVisible) return;
        var app = NSApplication.SharedApplication;
        Responders.Call(WeakDelegate, "windowWillClose:", new NSNotification("NSWindowWillCloseNotification"));
        ContentViewController?.ViewWillDisappear();
        IsVisible = false;
        app.Order.Remove(this);
        if (ReleasedWhenClosed) app.Windows.Remove(this);
        ContentViewController?.ViewDidDisappear();
        if (ContentViewController != null) ContentViewController.PresentingViewController = null;
    }
}

public class NSWindowController : NSResponder, INSWindowDelegate
{
    NSWindow window;
    internal NSViewController PendingContent;    // the storyboard's window content, set on the window when shown

    public NSWindowController() { }
    public NSWindowController(NSWindow window) => Window = window;

    public NSWindow Window { get => window; set { window = value; if (value != null) value.WindowController = this; } }

    public NSViewController ContentViewController => window?.ContentViewController ?? PendingContent;

    public virtual void PrepareForSegue(NSStoryboardSegue segue, NSObject sender) { }

    public void ShowWindow(NSObject sender)
    {
        // A controller with no window throws here, while AppKit's showWindow: first loads the
        // window and does nothing if there is none.
        if (window.ContentViewController == null && PendingContent != null) window.ContentViewController = PendingContent;
        window.MakeKeyAndOrderFront(sender);
    }

    public void Close() => window?.Close();
}

public class NSStoryboardSegue : NSObject
{
    public NSStoryboardSegue(string identifier, NSObject sourceController, NSObject destinationController) =>
        (Identifier, SourceController, DestinationController) = (identifier, sourceController, destinationController);
    public string Identifier { get; }
    public NSObject SourceController { get; }
    public NSObject DestinationController { get; }
}

/// <summary>A storyboard file (Name.storyboard in the bundle); each instantiation builds a scene's objects anew.</summary>
public class NSStoryboard : NSObject
{
    static readonly Dictionary<string, NSStoryboard> loaded = new();
    XDocument document;

    public static NSStoryboard FromName(string name, NSBundle storyboardBundleOrNil)
    {
        lock (loaded)
        {
            if (!loaded.TryGetValue(name, out var storyboard))
                loaded[name] = storyboard = new NSStoryboard
                {
                    document = XDocument.Load(Path.Combine(NSBundle.MainBundle.BundlePath, name + ".storyboard"))
                };
            return storyboard;
        }
    }

    public NSObject InstantiateInitialController() =>
        document.Root.Attribute("initialViewController") is { } id ? Instantiate(id.Value) : null;

    public NSObject InstantiateControllerWithIdentifier(string identifier)
    {
        var e = document.Descendants().FirstOrDefault(x => (string)x.Attribute("storyboardIdentifier") == identifier) ??
            throw new InvalidOperationException($"Storyboard doesn't contain a controller with identifier '{identifier}'");
        return Instantiate((string)e.Attribute("id"));
    }

    internal NSObject Instantiate(string id)
    {
        var e = document.Descendants().First(x => (string)x.Attribute("id") == id && x.Parent.Name == "objects");
        var nib = new Nib(this, null);
        nib.Load(e.Parent);
        var controller = (NSObject)nib.Objects[id];
        if (controller is NSViewController vc) vc.Storyboard = this;
        return controller;
    }

    /// <summary>The scene holding &lt;application&gt;: main menu and application delegate, built in document order.</summary>
    internal void LoadApplicationScene()
    {
        if (document.Descendants("application").FirstOrDefault() is { } app) new Nib(this, null).Load(app.Parent);
    }
}

public enum NSApplicationTerminateReply { Cancel, Now, Later }

public class NSApplicationDelegate : NSObject
{
    public virtual void DidFinishLaunching(NSNotification notification) { }
    public virtual void WillTerminate(NSNotification notification) { }
    public virtual bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows) => true;
    public virtual NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender) => NSApplicationTerminateReply.Now;
}

public class NSApplication : NSResponder
{
    internal readonly List<NSWindow> Windows = new();   // not released, in the order first shown
    internal readonly List<NSWindow> Order = new();     // on screen, back to front: the last is the key window

    public static NSApplication SharedApplication { get; } = new();
    public NSApplicationDelegate Delegate { get; set; }
    public NSMenu MainMenu { get; set; }
    public NSWindow KeyWindow => Order.LastOrDefault();
    public NSWindow[] DangerousWindows => Windows.ToArray();

    /// <summary>Makes the calling thread the main thread.</summary>
    public static void Init() => MainLoop.Init();

    /// <summary>
    /// Loads the storyboard Info.plist names (NSMainStoryboardFile), builds the application scene, calls
    /// DidFinishLaunching, shows the initial controller's window and runs the main loop (stdin commands).
    /// </summary>
    public static void Main(string[] args)
    {
        MainLoop.Init();
        var app = SharedApplication;
        var name = NSBundle.MainBundle.InfoDictionary[new NSString("NSMainStoryboardFile")]?.ToString();
        var storyboard = name == null ? null : NSStoryboard.FromName(name, null);
        storyboard?.LoadApplicationScene();
        app.Delegate?.DidFinishLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification"));
        switch (storyboard?.InstantiateInitialController())
        {
            case NSWindowController wc: wc.ShowWindow(app); break;
            case NSViewController vc: new NSWindowController(NSWindow.GetWindowWithContentViewController(vc)).ShowWindow(app); break;
        }
        MainLoop.Run();
    }

    /// <summary>
    /// Does nothing here, while AppKit brings the application to the front.
    /// </summary>
    public void ActivateIgnoringOtherApps(bool flag) { }

    /// <summary>Asks the delegate; Now ends the process, Later waits for ReplyToApplicationShouldTerminate.</summary>
    [Export("terminate:")]
    public void Terminate(NSObject sender)
    {
        if ((Delegate?.ApplicationShouldTerminate(this) ?? NSApplicationTerminateReply.Now) == NSApplicationTerminateReply.Now)
            Exit();
    }

    public void ReplyToApplicationShouldTerminate(bool shouldTerminate) { if (shouldTerminate) Exit(); }

    void Exit()
    {
        Delegate?.WillTerminate(new NSNotification("NSApplicationWillTerminateNotification"));
        Console.WriteLine("=== application terminated ===");
        Environment.Exit(0);
    }
}
