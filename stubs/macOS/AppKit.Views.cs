// Stand-in for AppKit's views, controls, menus, status items and dialogs (Xamarin.Mac binding): plain objects,
// only the members the programs call; nothing is laid out or drawn. The main loop (MainLoop.cs) prints them.
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;

namespace AppKit;

/// <summary>
/// Mimics AppKit controls with plain objects: a click or menu choice raises Activated, then sends
/// the action through Responders, then performs any segue, and tables and collection views read
/// rows and items straight from their data sources.
/// </summary>
public class NSResponder : NSObject
{
    public NSResponder() { }
    protected NSResponder(IntPtr handle) : base(handle) { }
    public virtual bool BecomeFirstResponder() => true;
}

public class NSView : NSResponder
{
    internal readonly List<NSView> Children = new();
    internal NSWindow HostWindow;       // set on a window content controller's view
    internal List<Binding> Bindings;

    public bool Hidden { get; set; }
    public CGRect Frame { get; set; }
    /// <summary>
    /// This is simply the frame's size here, while AppKit computes fittingSize as the smallest size
    /// that satisfies the view's Auto Layout constraints.
    /// </summary>
    public CGSize FittingSize => Frame.Size;
    public bool WantsLayer { get; set; }
    public string Identifier { get; set; }
    public string AccessibilityIdentifier { get; set; }
    public string AccessibilityLabel { get; set; }
    public NSView Superview { get; private set; }
    public NSWindow Window => HostWindow ?? Superview?.Window;

    public void AddSubview(NSView view) { view.RemoveFromSuperview(); Children.Add(view); view.Superview = this; }
    public void RemoveFromSuperview() { Superview?.Children.Remove(this); Superview = null; }

    internal bool HiddenOrHasHiddenAncestor => Hidden || Superview?.HiddenOrHasHiddenAncestor == true;
}

public class NSCell : NSObject
{
    string text = "";
    public string StringValue { get => text; set => text = value ?? ""; }
    /// <summary>
    /// Title and StringValue share one string for every cell here, while an AppKit button cell
    /// keeps its title apart from its value.
    /// </summary>
    public string Title { get => text; set => text = value ?? ""; }
    public NSControl ControlView { get; internal set; }
}

public class NSTextFieldCell : NSCell { }
public class NSButtonCell : NSCell { }

public class NSControl : NSView
{
    NSCell cell;
    internal object Target;
    internal string Action;
    internal Segue Segue;

    public NSControl() => Cell = this is NSButton ? new NSButtonCell() : new NSTextFieldCell();
    public NSCell Cell { get => cell; set { cell = value; value.ControlView = this; } }
    public bool Enabled { get; set; } = true;
    public string StringValue { get => cell.StringValue; set => cell.StringValue = value; }
    public event EventHandler Activated;

    /// <summary>A click: the Activated event, then the connected action (or the target chain), then the segue.</summary>
    public void PerformClick(NSObject sender)
    {
        if (!Enabled) return;
        Activated?.Invoke(this, EventArgs.Empty);
        Responders.Send(Action, Target, this);
        Segue?.Perform(this);
    }
}

public class NSTextField : NSControl
{
    public NSColor TextColor { get; set; }
    public NSColor BackgroundColor { get; set; }
    public bool Bordered { get; set; }
    public bool Selectable { get; set; }
    public bool Editable { get; set; }
}

public class NSSecureTextField : NSTextField { }

public class NSButton : NSControl
{
    public string Title { get => Cell.Title; set => Cell.Title = value; }
    public NSImage Image { get; set; }
}

public class NSStatusBarButton : NSButton { }

public class NSBox : NSView
{
    public string Title { get; set; } = "";
}

public class NSScrollView : NSView { }

public class NSTextContainer : NSObject
{
    public CGSize ContainerSize { get; set; }
}

public class NSTextView : NSView
{
    string value = "";
    public string Value { get => value; set => this.value = value ?? ""; }
    public bool Editable { get; set; } = true;
    public NSTextContainer TextContainer { get; } = new();
    public CGSize MaxSize { get; set; }
}

public class NSProgressIndicator : NSView
{
    public double DoubleValue { get; set; }
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public bool Indeterminate { get; set; }
}

public class NSTableColumn : NSObject
{
    public string Title { get; set; } = "";
    public string Identifier { get; set; }
}

public class NSTableViewDataSource : NSObject
{
    public virtual nint GetRowCount(NSTableView tableView) => 0;
    public virtual NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row) => null;
}

public class NSTableViewDelegate : NSObject
{
    public virtual NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row) => null;
    public virtual void SelectionDidChange(NSNotification notification) { }
}

public class NSTableView : NSView
{
    internal readonly List<NSTableColumn> Columns = new();
    public NSTableViewDataSource DataSource { get; set; }
    public NSTableViewDelegate Delegate { get; set; }
    public nint SelectedRow { get; private set; } = -1;
    public nint SelectedRowCount => SelectedRow >= 0 ? 1 : 0;
    public event EventHandler SelectionDidChange;

    public NSTableColumn[] TableColumns() => Columns.ToArray();

    /// <summary>No views are kept for reuse, so the caller always makes a new one.</summary>
    public NSView MakeView(string identifier, NSObject owner) => null;

    /// <summary>Rows are read from the data source whenever shown; a selection past the end is dropped.</summary>
    public void ReloadData()
    {
        if (SelectedRow >= RowCount) SelectedRow = -1;
    }

    internal nint RowCount => DataSource?.GetRowCount(this) ?? 0;

    internal void Select(nint row)
    {
        SelectedRow = row;
        Delegate?.SelectionDidChange(new NSNotification("NSTableViewSelectionDidChangeNotification"));
        SelectionDidChange?.Invoke(this, EventArgs.Empty);
    }

    internal string CellText(NSTableColumn column, nint row) =>
        DataSource?.GetObjectValue(this, column, row)?.ToString() ??
        (Delegate?.GetViewForItem(this, column, row) as NSTextField)?.StringValue ?? "";
}

public struct NSEdgeInsets
{
    /// <summary>
    /// All four arguments are dropped here, while AppKit's NSEdgeInsets keeps them in its Top,
    /// Left, Bottom and Right fields.
    /// </summary>
    public NSEdgeInsets(NFloat top, NFloat left, NFloat bottom, NFloat right) { }
}

public class NSCollectionViewLayout : NSObject { }

public class NSCollectionViewFlowLayout : NSCollectionViewLayout
{
    public CGSize ItemSize { get; set; }
    public NSEdgeInsets SectionInset { get; set; }
    public NFloat MinimumInteritemSpacing { get; set; }
    public NFloat MinimumLineSpacing { get; set; }
}

public class NSCollectionViewItem : NSViewController
{
    public NSCollectionViewItem() { }
    protected NSCollectionViewItem(IntPtr handle) : base(handle) { }
}

public class NSCollectionViewDataSource : NSObject
{
    public virtual nint GetNumberOfSections(NSCollectionView collectionView) => 1;
    public virtual nint GetNumberofItems(NSCollectionView collectionView, nint section) => 0;
    public virtual NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath) => null;
}

public class NSCollectionView : NSView
{
    readonly Dictionary<string, Type> itemClasses = new();
    List<NSCollectionViewItem> items;

    public NSCollectionViewDataSource DataSource { get; set; }
    /// <summary>
    /// The layout is stored but never read here, while AppKit places items with it.
    /// </summary>
    public NSCollectionViewLayout CollectionViewLayout { get; set; }

    public void RegisterClassForItem(Type itemClass, string identifier) => itemClasses[identifier] = itemClass;

    /// <summary>A new item of the registered class, its nib (ClassName.xib in the bundle) loaded with the item as owner.</summary>
    public NSCollectionViewItem MakeItem(string identifier, NSIndexPath indexPath)
    {
        var type = itemClasses[identifier];
        var item = (NSCollectionViewItem)Nib.Construct(type);
        Nib.LoadXib(Nib.RegisteredName(type), item);
        return item;
    }

    public void ReloadData()
    {
        items?.ForEach(i => i.ViewIfLoaded?.RemoveFromSuperview());
        items = new();
        if (DataSource == null) return;
        // Every item of every section is requested at once here, while AppKit asks the data source
        // only for items it is about to show.
        for (nint s = 0; s < DataSource.GetNumberOfSections(this); s++)
            for (nint i = 0; i < DataSource.GetNumberofItems(this, s); i++)
                if (DataSource.GetItem(this, NSIndexPath.FromItemSection(i, s)) is { } item)
                {
                    items.Add(item);
                    if (item.View is { } v) AddSubview(v);
                }
    }

    internal List<NSCollectionViewItem> Items
    {
        get { if (items == null) ReloadData(); return items; }
    }
}

public class NSMenu : NSObject
{
    internal readonly List<NSMenuItem> Items = new();
    public NSMenu() { }
    protected NSMenu(IntPtr handle) : base(handle) { }
    public string Title { get; set; } = "";
    public bool AutoEnablesItems { get; set; } = true;

    public void AddItem(NSMenuItem newItem) { Items.Add(newItem); newItem.Menu = this; }
    public void RemoveAllItems() { Items.ForEach(i => i.Menu = null); Items.Clear(); }
}

public class NSMenuItem : NSObject
{
    internal object Target;
    internal string Action;
    internal Segue Segue;

    public NSMenuItem() { }
    public NSMenuItem(string title) => Title = title;
    public static NSMenuItem SeparatorItem => new() { IsSeparatorItem = true };

    public string Title { get; set; } = "";
    public NSAttributedString AttributedTitle { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Hidden { get; set; }
    public bool IsSeparatorItem { get; internal set; }
    public nint IndentationLevel { get; set; }
    public string AccessibilityIdentifier { get; set; }
    public NSMenu Menu { get; internal set; }
    public NSMenu Submenu { get; set; }
    public event EventHandler Activated;

    internal void Fire()
    {
        Activated?.Invoke(this, EventArgs.Empty);
        Responders.Send(Action, Target, this);
        Segue?.Perform(this);
    }
}

public enum NSStatusItemLength { Variable = -1, Square = -2 }

public class NSStatusBar : NSObject
{
    internal readonly List<NSStatusItem> Items = new();
    public static NSStatusBar SystemStatusBar { get; } = new();

    /// <summary>
    /// The length argument is ignored here, while AppKit gives the new status item that length.
    /// </summary>
    public NSStatusItem CreateStatusItem(NSStatusItemLength length) { var item = new NSStatusItem(); Items.Add(item); return item; }
}

public class NSStatusItem : NSObject
{
    public bool HighlightMode { get; set; }
    public string Title { get; set; } = "";
    public NSStatusBarButton Button { get; } = new();
    public NSMenu Menu { get; set; }
}

public class NSImage : NSObject
{
    /// <summary>
    /// The file is never read here, while AppKit loads the image from that file.
    /// </summary>
    public NSImage(string fileName) { }
}

public class NSColor : NSObject
{
    public static NSColor Red { get; } = new();
    public static NSColor Clear { get; } = new();
}

public class NSFont : NSObject
{
    public static NFloat SystemFontSize => 13;
    /// <summary>
    /// The size argument is ignored here, while AppKit returns the bold system font at that size.
    /// </summary>
    public static NSFont BoldSystemFontOfSize(NFloat fontSize) => new();
}

public static class NSStringAttributeKey
{
    public static NSString Font { get; } = new("NSFont");
}

public enum NSAlertStyle { Warning, Informational, Critical }

public class NSAlert : NSObject
{
    readonly List<NSButton> buttons = new();
    public NSAlertStyle AlertStyle { get; set; }
    public string MessageText { get; set; } = "";
    public string InformativeText { get; set; } = "";
    public NSWindow Window { get; } = new();
    public NSButton[] Buttons => buttons.ToArray();

    public NSButton AddButton(string title) { var button = new NSButton { Title = title }; buttons.Add(button); return button; }

    /// <summary>
    /// Prints the alert and reads the chosen button (its number, 1 = first, or its title) from stdin; returns
    /// 1000 for the first button, 1001 for the second... At the end of input the last button is chosen.
    /// </summary>
    public nint RunModal()
    {
        if (buttons.Count == 0) AddButton("OK");
        var titles = buttons.Select(b => b.Title).ToList();
        var text = "--- alert ---\n" + MessageText + (string.IsNullOrEmpty(InformativeText) ? "" : "\n" + InformativeText) +
            "\nbuttons: " + string.Join("  ", titles.Select((t, i) => $"{i + 1}={t}")) + "\nanswer with a button number:";
        var answer = MainLoop.Ask(text, a =>
            int.TryParse(a, out var n) && n >= 1 && n <= titles.Count || titles.Contains(a) ? null : $"answer 1 to {titles.Count}");
        var index = answer == null ? titles.Count - 1 : int.TryParse(answer, out var k) ? k - 1 : titles.IndexOf(answer);
        return 1000 + index;
    }
}

public class NSOpenPanel : NSObject
{
    public static NSOpenPanel OpenPanel => new();
    public string[] AllowedFileTypes { get; set; }
    public bool CanChooseFiles { get; set; } = true;
    public bool CanChooseDirectories { get; set; }
    public bool AllowsMultipleSelection { get; set; }
    public NSUrl[] Urls { get; private set; } = [];
    public NSUrl Url => Urls.FirstOrDefault();

    /// <summary>Prints the panel and reads a path from stdin: 1 (OK) with Url set, or 0 for an empty line or end of input.</summary>
    public nint RunModal()
    {
        var types = AllowedFileTypes?.Length > 0 ? string.Join(", ", AllowedFileTypes.Select(t => "." + t)) : "any file";
        var answer = MainLoop.Ask($"--- open panel ({types}) ---\ntype a path (empty line = cancel):", a => Check(a, types));
        if (string.IsNullOrEmpty(answer)) return 0;
        Urls = [new NSUrl(FullPath(answer))];
        return 1;
    }

    string Check(string answer, string types)
    {
        if (answer == "") return null;
        var path = FullPath(answer);
        if (Directory.Exists(path)) return CanChooseDirectories ? null : "that is a folder; choose a file";
        if (!File.Exists(path)) return "no such file: " + path;
        if (!CanChooseFiles) return "choose a folder";
        return AllowedFileTypes?.Length > 0 && !AllowedFileTypes.Any(t => path.EndsWith("." + t, StringComparison.OrdinalIgnoreCase))
            ? "not a " + types + " file" : null;
    }

    static string FullPath(string path) => Path.GetFullPath(path.StartsWith("~/")
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..]) : path);
}
