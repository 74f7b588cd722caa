// Stand-in for AppKit's Interface Builder loading (storyboards and xibs in Xcode's XML format): builds the objects
// of a scene by element in document order (customClass found through [Register]), then connects outlets, actions,
// segues and bindings, then calls AwakeFromNib. Also the target/action chain and key-value coding helpers.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit;

/// <summary>
/// Loading a scene takes three passes. First, Walk creates the objects and records each connections
/// element together with its owner. Once every id exists, all connections are made. Then
/// AwakeFromNib and the first binding values run, and finally each window controller's content
/// scene is instantiated. Ids -1, -2 and -3 are preset to the first responder, the owner and the
/// application so that connections can name them. The first view or window controller built becomes
/// the source of the scene's segues.
/// </summary>
internal sealed class Nib
{
    internal static readonly object FirstResponder = new();
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly Dictionary<string, Type> classes = new();

    internal readonly Dictionary<string, object> Objects = new();
    readonly List<(object Owner, XElement Connections)> connections = new();
    readonly List<NSObject> created = new();
    readonly List<Binding> bindings = new();
    readonly NSStoryboard storyboard;
    NSObject controller;    // the scene's controller: source of its segues

    internal Nib(NSStoryboard storyboard, NSObject owner)
    {
        this.storyboard = storyboard;
        Objects["-1"] = FirstResponder;
        Objects["-3"] = NSApplication.SharedApplication;
        if (owner != null) { Objects["-2"] = owner; created.Add(owner); }
    }

    internal static void LoadXib(string name, NSObject owner)
    {
        var path = Path.Combine(NSBundle.MainBundle.BundlePath, name + ".xib");
        if (File.Exists(path)) new Nib(null, owner).Load(XDocument.Load(path).Root.Element("objects"));
    }

    internal void Load(XElement objects)
    {
        foreach (var e in objects.Elements()) Walk(e, null);
        var contents = new List<(NSWindowController, string)>();
        foreach (var (owner, list) in connections)
            foreach (var c in list.Elements()) Connect(owner, c, contents);
        foreach (var o in created) o.AwakeFromNib();
        foreach (var b in bindings) b.Apply();
        foreach (var (wc, id) in contents) wc.PendingContent = (NSViewController)storyboard.Instantiate(id);
    }

    void Walk(XElement e, object parent)
    {
        if (e.Name == "connections") { connections.Add((parent, e)); return; }
        if (Create(e) is { } o)
        {
            if (parent != null && o is NSObject child) Attach(parent, child, e);
            if ((string)e.Attribute("id") is { } id) Objects[id] = o;
            parent = o;
        }
        foreach (var c in e.Elements()) Walk(c, parent);
    }

    object Create(XElement e)
    {
        if ((string)e.Attribute("id") is { } id && Objects.TryGetValue(id, out var placeholder)) return placeholder;
        if ((string)e.Attribute("sceneMemberID") == "firstResponder") return FirstResponder;
        var tag = e.Name.LocalName;
        if (tag == "application") return NSApplication.SharedApplication;
        var type = tag switch
        {
            "window" => typeof(NSWindow),
            "view" or "customView" or "clipView" or "stackView" => typeof(NSView),
            "textField" => typeof(NSTextField),
            "secureTextField" => typeof(NSSecureTextField),
            "button" => typeof(NSButton),
            "box" => typeof(NSBox),
            "scrollView" => typeof(NSScrollView),
            "textView" => typeof(NSTextView),
            "tableView" or "outlineView" => typeof(NSTableView),
            "tableColumn" => typeof(NSTableColumn),
            "collectionView" => typeof(NSCollectionView),
            "progressIndicator" => typeof(NSProgressIndicator),
            "menu" => typeof(NSMenu),
            "menuItem" => typeof(NSMenuItem),
            "customObject" => typeof(NSObject),
            "viewController" => typeof(NSViewController),
            "windowController" => typeof(NSWindowController),
            "collectionViewItem" => typeof(NSCollectionViewItem),
            "textFieldCell" or "secureTextFieldCell" => typeof(NSTextFieldCell),
            "buttonCell" => typeof(NSButtonCell),
            _ => null
        };
        // An element whose tag is not mapped creates nothing, and its children attach to the
        // enclosing object, unlike AppKit nib loading, which builds every object in the file. A
        // cell is built only when its key is cell.
        if (type == null || type.IsSubclassOf(typeof(NSCell)) && (string)e.Attribute("key") != "cell") return null;
        var o = Construct(FindClass((string)e.Attribute("customClass")) ?? type);
        Configure(o, e);
        created.Add(o);
        if (controller == null && o is NSViewController or NSWindowController) controller = o;
        return o;
    }

    /// <summary>
    /// Only the attributes read here take effect. Fonts, colours, constraints and every other
    /// attribute in the file are ignored, unlike AppKit, which applies them.
    /// </summary>
    static void Configure(NSObject o, XElement e)
    {
        string A(string name) => (string)e.Attribute(name);
        var rect = e.Elements("rect").FirstOrDefault(r => (string)r.Attribute("key") is "frame" or "contentRect");
        var frame = rect == null ? default : new CGRect(D(rect, "x"), D(rect, "y"), D(rect, "width"), D(rect, "height"));
        switch (o)
        {
            case NSWindow w:
                w.Title = A("title") ?? "";
                w.ReleasedWhenClosed = A("releasedWhenClosed") != "NO";
                w.SetFrame(frame, false);
                break;
            case NSView v:
                v.Hidden = A("hidden") == "YES";
                v.Frame = frame;
                v.Identifier = A("identifier");
                if (v is NSBox box) box.Title = A("title") ?? "";
                if (v is NSTextView tv)
                {
                    tv.Editable = A("editable") != "NO";
                    if (e.Elements("size").FirstOrDefault(s => (string)s.Attribute("key") == "maxSize") is { } max)
                        tv.MaxSize = new CGSize(D(max, "width"), D(max, "height"));
                }
                if (v is NSProgressIndicator p)
                {
                    p.MinValue = D(e, "minValue");
                    p.MaxValue = A("maxValue") == null ? 100 : D(e, "maxValue");
                    p.DoubleValue = D(e, "doubleValue");
                    p.Indeterminate = A("indeterminate") == "YES";
                }
                break;
            case NSCell c: c.StringValue = A("title"); break;
            case NSTableColumn col:
                col.Identifier = A("identifier");
                col.Title = (string)e.Element("tableHeaderCell")?.Attribute("title") ?? "";
                break;
            case NSMenu m: m.Title = A("title") ?? ""; break;
            case NSMenuItem i:
                i.Title = A("title") ?? "";
                i.IsSeparatorItem = A("isSeparatorItem") == "YES";
                i.Enabled = A("enabled") != "NO";
                i.Hidden = A("hidden") == "YES";
                break;
        }
    }

    static double D(XElement e, string name) =>
        double.TryParse((string)e.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    static void Attach(object parent, NSObject child, XElement e)
    {
        switch (parent, child)
        {
            case (NSViewController vc, NSView v) when (string)e.Attribute("key") == "view": vc.View = v; break;
            case (NSWindowController wc, NSWindow w): wc.Window = w; break;
            case (NSApplication app, NSMenu m): app.MainMenu = m; break;
            case (NSMenuItem item, NSMenu m): item.Submenu = m; break;
            case (NSMenu m, NSMenuItem item): m.AddItem(item); break;
            case (NSControl c, NSCell cell):
                c.Cell = cell;
                c.Enabled = (string)e.Attribute("enabled") != "NO";
                break;
            case (NSTableView t, NSTableColumn col): t.Columns.Add(col); break;
            case (NSTableColumn, _): break;
            case (NSView superview, NSView v): superview.AddSubview(v); break;
        }
    }

    void Connect(object owner, XElement c, List<(NSWindowController, string)> contents)
    {
        string A(string name) => (string)c.Attribute(name);
        switch (c.Name.LocalName)
        {
            case "outlet":
                SetOutlet(owner, A("property"), Resolve(A("destination")));
                break;
            case "action":
                if (owner is NSControl control) { control.Target = Resolve(A("target")); control.Action = A("selector"); }
                if (owner is NSMenuItem item) { item.Target = Resolve(A("target")); item.Action = A("selector"); }
                break;
            case "segue" when A("kind") == "relationship":
                if (owner is NSWindowController wc && A("relationship")?.Contains("ContentViewController", StringComparison.OrdinalIgnoreCase) == true)
                    contents.Add((wc, A("destination")));
                break;
            case "segue":
                var segue = new Segue(storyboard, A("destination"), A("identifier"), controller);
                if (owner is NSControl trigger) trigger.Segue = segue;
                if (owner is NSMenuItem menuItem) menuItem.Segue = segue;
                (controller as NSViewController)?.Segues.Add(segue);
                break;
            case "binding" when owner is NSView view:
                var binding = new Binding(view, A("name"), (NSObject)Resolve(A("destination")), A("keyPath"));
                (view.Bindings ??= new()).Add(binding);
                (binding.Source.Observers ??= new()).Add(binding);
                bindings.Add(binding);
                break;
        }
    }

    object Resolve(string id) =>
        Objects.TryGetValue(id, out var o) ? o : throw new InvalidOperationException($"Interface Builder file: no object with id '{id}'");

    static void SetOutlet(object owner, string name, object value)
    {
        var p = Kvc.Property(owner.GetType(), name);
        if (p?.CanWrite == true) p.SetValue(owner, value);
        else if (owner.GetType().Assembly != typeof(Nib).Assembly)     // AppKit outlets not modelled here are skipped
            throw new InvalidOperationException($"{owner.GetType().Name} has no outlet '{name}'");
    }

    /// <summary>The class registered under name ([Register]) in any loaded assembly that uses this one.</summary>
    internal static Type FindClass(string name)
    {
        if (name == null) return null;
        lock (classes)
        {
            if (classes.TryGetValue(name, out var known)) return known;
            var me = typeof(Nib).Assembly;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm != me && asm.GetReferencedAssemblies().All(r => r.Name != me.GetName().Name)) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    if (t.GetCustomAttribute<RegisterAttribute>(false)?.Name == name) return classes[name] = t;
            }
            return null;
        }
    }

    internal static string RegisteredName(Type t) => t.GetCustomAttribute<RegisterAttribute>(false)?.Name ?? t.Name;

    /// <summary>Like the runtime: the (IntPtr handle) constructor when the class has one, else the default one.</summary>
    internal static NSObject Construct(Type t)
    {
        var withHandle = t.GetConstructor(Members & ~BindingFlags.DeclaredOnly, [typeof(IntPtr)]);
        var ctor = withHandle ?? t.GetConstructor(Members & ~BindingFlags.DeclaredOnly, Type.EmptyTypes) ??
            throw new InvalidOperationException($"{t.Name} has no constructor the storyboard can call");
        // The handle constructor receives IntPtr.Zero, whereas the Xamarin runtime passes the
        // handle of the native object it has created.
        return (NSObject)ctor.Invoke(BindingFlags.DoNotWrapExceptions, null, withHandle != null ? [IntPtr.Zero] : [], null);
    }

    internal static IEnumerable<PropertyInfo> Outlets(Type t) =>
        (t.BaseType == null ? [] : Outlets(t.BaseType)).Concat(t.GetProperties(Members).Where(p => p.IsDefined(typeof(OutletAttribute))));
}

internal sealed class Segue(NSStoryboard storyboard, string destination, string identifier, NSObject source)
{
    internal string Identifier => identifier;

    /// <summary>Instantiates the destination scene, lets the source prepare, and opens it in a window.</summary>
    internal void Perform(NSObject sender)
    {
        var destinationController = storyboard.Instantiate(destination);
        var segue = new NSStoryboardSegue(identifier, source, destinationController);
        (source as NSViewController)?.PrepareForSegue(segue, sender);
        (source as NSWindowController)?.PrepareForSegue(segue, sender);
        switch (destinationController)
        {
            case NSWindowController wc: wc.ShowWindow(sender); break;
            case NSViewController vc when source is NSViewController presenter: presenter.PresentViewControllerAsModalWindow(vc); break;
            case NSViewController vc: new NSWindowController(NSWindow.GetWindowWithContentViewController(vc)).ShowWindow(sender); break;
        }
    }
}

/// <summary>A view property (value, title, enabled, hidden) kept equal to a key path of another object.</summary>
internal sealed class Binding(NSView view, string name, NSObject source, string keyPath)
{
    internal NSObject Source => source;
    internal string KeyPath => keyPath;

    /// <summary>
    /// Binding names other than the ones in this switch are ignored, unlike Cocoa bindings, which
    /// support many more.
    /// </summary>
    internal void Apply()
    {
        var value = Kvc.Get(source, keyPath);
        switch (name)
        {
            case "value" when view is NSTextField field: field.StringValue = value?.ToString(); break;
            case "value" when view is NSTextView text: text.Value = value?.ToString(); break;
            case "value" when view is NSProgressIndicator progress: progress.DoubleValue = Convert.ToDouble(value ?? 0); break;
            case "title" when view is NSButton button: button.Title = value?.ToString(); break;
            case "enabled" when view is NSControl control: control.Enabled = value is true; break;
            case "hidden": view.Hidden = value is true; break;
        }
    }
}

internal static class Kvc
{
    /// <summary>The property exported as key, else the one named key (ignoring case), in the class or a base class.</summary>
    internal static PropertyInfo Property(Type t, string key)
    {
        PropertyInfo byName = null;
        for (; t != null; t = t.BaseType)
            foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (p.GetCustomAttribute<ExportAttribute>()?.Selector == key) return p;
                if (byName == null && string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)) byName = p;
            }
        return byName;
    }

    internal static object Get(object o, string keyPath)
    {
        foreach (var key in keyPath.Split('.'))
            if (key != "self" && o != null)
                o = (Property(o.GetType(), key) ??
                     throw new InvalidOperationException($"{o.GetType().Name} is not key value coding-compliant for the key {key}")).GetValue(o);
        return o;
    }
}

internal static class Responders
{
    /// <summary>Sends an action: to its target, or for the First Responder along the key window's controllers, the
    /// application, its delegate and the main menu.</summary>
    internal static void Send(string selector, object target, NSObject sender)
    {
        if (selector == null) return;
        var app = NSApplication.SharedApplication;
        var key = app.KeyWindow;
        var chain = target != null && target != Nib.FirstResponder ? [target]
            : new object[] { key?.ContentViewController, key?.WindowController, key?.WeakDelegate, app, app.Delegate, app.MainMenu };
        var receiver = chain.FirstOrDefault(o => o != null && Method(o.GetType(), selector) != null);
        if (receiver == null) Console.WriteLine($"! nothing here responds to {selector}");
        else Call(receiver, selector, sender);
    }

    internal static MethodInfo Method(Type t, string selector)
    {
        for (; t != null; t = t.BaseType)
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (m.GetCustomAttribute<ExportAttribute>()?.Selector == selector) return m;
        return null;
    }

    /// <summary>Calls the method exported as selector (with arg when it takes one); null when there is none.
    /// Exceptions are not caught.</summary>
    internal static object Call(object target, string selector, object arg)
    {
        var m = target == null ? null : Method(target.GetType(), selector);
        return m?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 0 ? [] : [arg], null);
    }
}
