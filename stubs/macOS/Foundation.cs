// Stand-in for Apple's Foundation framework (Xamarin.Mac binding): plain managed objects, only the members the
// programs call. Key-value coding and bindings go through the [Export] names by reflection.
using System.Collections;
using System.Xml.Linq;
using AppKit;

namespace Foundation;

/// <summary>
/// Supplies Foundation objects as managed classes whose handles come from a counter. Key-value
/// coding is looked up through Kvc, and DidChangeValue refreshes the bindings.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute : Attribute
{
    public RegisterAttribute() { }
    public RegisterAttribute(string name) => Name = name;
    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public class ExportAttribute : Attribute
{
    public ExportAttribute(string selector) => Selector = selector;
    public string Selector { get; }
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class ActionAttribute : ExportAttribute
{
    public ActionAttribute(string selector) : base(selector) { }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class OutletAttribute : Attribute { }

public class NSObject : IDisposable
{
    static long lastHandle;
    internal List<Binding> Observers;   // bindings whose source this object is

    public NSObject() : this(IntPtr.Zero) { }
    protected NSObject(IntPtr handle) =>
        Handle = handle != IntPtr.Zero ? handle : new IntPtr(Interlocked.Increment(ref lastHandle));

    public IntPtr Handle { get; private set; }
    /// <summary>
    /// Only the handle is cleared here, while the binding releases the native object.
    /// </summary>
    public void Dispose() => Handle = IntPtr.Zero;
    public virtual void AwakeFromNib() { }

    /// <summary>Key-value coding: sets the property exported (or named) as key.</summary>
    public void SetValueForKey(NSObject value, NSString key)
    {
        var p = Kvc.Property(GetType(), key.ToString()) ??
            throw new InvalidOperationException($"{GetType().Name} is not key value coding-compliant for the key {key}");
        p.SetValue(this, p.PropertyType == typeof(string) ? value?.ToString() : value);
    }

    public void WillChangeValue(string key) { }

    /// <summary>Refreshes the bindings that read key from this object.</summary>
    public void DidChangeValue(string key)
    {
        foreach (var b in Observers?.ToArray() ?? [])
            if (b.KeyPath.Split('.').Contains(key)) b.Apply();
    }

    public void InvokeOnMainThread(Action action) => MainLoop.Invoke(action);
    public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);
}

public class NSString : NSObject
{
    readonly string value;
    public NSString(string str) => value = str ?? "";
    public override string ToString() => value;
    public override bool Equals(object obj) => obj is NSString s && s.value == value;
    public override int GetHashCode() => value.GetHashCode();
}

public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
{
    protected readonly Dictionary<NSObject, NSObject> Items = new();
    public NSObject this[NSObject key] => Items.GetValueOrDefault(key);
    public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class NSMutableDictionary : NSDictionary
{
    public void Add(NSObject key, NSObject value) => Items[key] = value;
}

public class NSAttributedString : NSObject
{
    /// <summary>
    /// The attributes are dropped here, while AppKit keeps them with the string.
    /// </summary>
    public NSAttributedString(string str, NSDictionary attributes) => Value = str;
    public string Value { get; }
}

public class NSNotification : NSObject
{
    public NSNotification(string name) => Name = name;
    public string Name { get; }
}

public class NSIndexPath : NSObject
{
    public nint Item { get; private set; }
    public nint Section { get; private set; }
    public static NSIndexPath FromItemSection(nint item, nint section) => new() { Item = item, Section = section };
}

public class NSUrl : NSObject
{
    public NSUrl(string path) => Path = path;
    public string Path { get; }
}

/// <summary>The app bundle is the program's output folder; Info.plist is read from there.</summary>
public class NSBundle : NSObject
{
    NSDictionary info;
    public static NSBundle MainBundle { get; } = new();
    public string BundlePath => AppContext.BaseDirectory;

    public NSDictionary InfoDictionary => info ??= ReadPlist(Path.Combine(BundlePath, "Info.plist"));

    public string PathForResource(string name, string ofType)
    {
        var path = Path.Combine(BundlePath, string.IsNullOrEmpty(ofType) ? name : name + "." + ofType);
        return File.Exists(path) ? path : null;
    }

    static NSDictionary ReadPlist(string path)
    {
        var dict = new NSMutableDictionary();
        if (!File.Exists(path)) return dict;
        var entries = XDocument.Load(path).Root.Element("dict").Elements().ToList();
        for (int i = 0; i + 1 < entries.Count; i += 2)
        {
            var v = entries[i + 1];
            // Every value becomes an NSString here, while a real property list gives numbers and
            // booleans as NSNumber and nests arrays and dictionaries.
            dict.Add(new NSString(entries[i].Value), new NSString(v.Name.LocalName is "true" or "false" ? v.Name.LocalName : v.Value));
        }
        return dict;
    }
}
