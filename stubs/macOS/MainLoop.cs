// Stand-in for the AppKit main run loop: one main-thread queue fed by InvokeOnMainThread/BeginInvokeOnMainThread
// (from any thread) and by the lines typed on stdin, which are commands for the key window. After each line the
// key window is printed. Alerts and open panels read their answer from the next line.
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace AppKit;

/// <summary>
/// Work from other threads and the lines read from stdin share one blocking queue, so the main
/// thread runs one item at a time, and a typed line waits behind any work queued before it. The
/// reader thread reads a line only after the loop signals that it wants one. This keeps lines meant
/// for a later alert or panel from being read too early. An arriving line is held in early until
/// ReadLine takes it, and Settle and wait stop running queued work as soon as a line is pending.
/// Print runs again whenever a queued item changes the key window.
/// </summary>
internal static class MainLoop
{
    sealed record Line(string Text);    // Text null: end of input
    sealed record Work(Action Action, ManualResetEventSlim Done);

    const string Help = "commands: windows, focus N, menu [title | A > B | status > title], set <outlet> <text>, " +
        "click <outlet>, click <collection>[i].<outlet>, select <table> <row>, close, quit, wait <seconds>";
    static readonly BlockingCollection<object> queue = new();
    static readonly SemaphoreSlim lineWanted = new(0);
    static Thread mainThread, reader;
    static bool lineRequested, endOfInput, terminating;
    static Line early;
    static NSWindow printedKeyWindow;

    static NSApplication App => NSApplication.SharedApplication;
    internal static bool IsMain => mainThread == null || Thread.CurrentThread == mainThread;

    internal static void Init()
    {
        if (mainThread != null) return;
        mainThread = Thread.CurrentThread;
        SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
    }

    /// <summary>Queued for the main thread (run at once while there is no main thread, e.g. in tests).</summary>
    internal static void Post(Action action)
    {
        if (mainThread == null) action();
        else queue.Add(action);
    }

    /// <summary>Runs on the main thread and waits for it; inline when already there.</summary>
    internal static void Invoke(Action action)
    {
        if (IsMain) { action(); return; }
        var work = new Work(action, new ManualResetEventSlim());
        queue.Add(work);
        work.Done.Wait();
    }

    static void Run(object item)
    {
        switch (item)
        {
            case Line line: early = line; return;
            case Action action: action(); break;
            case Work work:
                try { work.Action(); } finally { work.Done.Set(); }
                break;
        }
        if (App.KeyWindow != printedKeyWindow) Print();     // a window opened or closed by background work
    }

    /// <summary>Runs the work already queued (e.g. a refresh posted by the last command) before printing.</summary>
    static void Settle()
    {
        while (early == null && queue.TryTake(out var item)) Run(item);
    }

    /// <summary>The next stdin line, running the queued work while waiting; null at the end of input.</summary>
    static string ReadLine()
    {
        while (early == null)
        {
            if (endOfInput) return null;
            if (!lineRequested)     // again after a dialog run by queued work took the line asked for
            {
                lineRequested = true;
                reader ??= StartReader();
                lineWanted.Release();
            }
            Run(queue.Take());
        }
        var text = early.Text;
        early = null;
        lineRequested = false;
        endOfInput = text == null;
        if (text != null && Console.IsInputRedirected) Console.WriteLine("> " + text);
        return text;
    }

    static Thread StartReader()
    {
        var thread = new Thread(() =>
        {
            string text;
            do
            {
                lineWanted.Wait();
                text = Console.In.ReadLine();
                queue.Add(new Line(text));
            } while (text != null);
        }) { IsBackground = true, Name = "stdin" };
        thread.Start();
        return thread;
    }

    /// <summary>A modal question: prints the prompt, reads lines until check accepts one (check returns null) or
    /// input ends (null).</summary>
    internal static string Ask(string prompt, Func<string, string> check)
    {
        if (!IsMain) { string answer = null; Invoke(() => answer = Ask(prompt, check)); return answer; }
        Console.WriteLine(prompt);
        while (ReadLine() is { } line)
        {
            var error = check(line.Trim());
            if (error == null) return line.Trim();
            Console.WriteLine("! " + error);
        }
        return null;
    }

    /// <summary>The application's loop: a command per line, then the key window. At the end of input the
    /// application is terminated (through its delegate) and queued work still runs until it exits.</summary>
    internal static void Run()
    {
        Settle();
        Print();
        while (true)
        {
            if (ReadLine() is { } line)
            {
                Execute(line.Trim());
                Settle();
                Print();
            }
            else if (!terminating)
            {
                terminating = true;
                App.Terminate(App);
            }
            else Run(queue.Take());
        }
    }

    static void Execute(string line)
    {
        var (command, rest) = Split(line);
        var key = App.KeyWindow;
        switch (command)
        {
            case "": break;
            case "windows":
                var shown = Shown();
                Console.WriteLine("windows:" + string.Concat(shown.Select((w, i) => $"\n  {i + 1}{(w == key ? "*" : " ")} {w.Title}")));
                break;
            case "focus":
                if (int.TryParse(rest, out var n) && n >= 1 && n <= Shown().Count) Shown()[n - 1].MakeKeyAndOrderFront(App);
                else Error("focus takes a window number that 'windows' lists");
                break;
            case "menu" when rest == "": PrintMenus(); break;
            case "menu":
                var item = FindMenuItem(rest);
                if (item == null) Error($"no menu item '{rest}' (type 'menu' to list them)");
                else if (!item.Enabled || item.Hidden) Error($"menu item '{rest}' is disabled");
                else item.Fire();
                break;
            case "set":
                var (name, text) = Split(rest);
                switch (FindOutlet(name))
                {
                    case NSView { HiddenOrHasHiddenAncestor: true }: Error($"{name} is hidden"); break;
                    case NSTextField field: field.StringValue = text; break;
                    case NSTextView view: view.Value = text; break;
                    case NSCell cell: cell.StringValue = text; break;
                    case null: Error($"no outlet '{name}' in this window"); break;
                    default: Error($"{name} is not a text field"); break;
                }
                break;
            case "click":
                var target = FindOutlet(rest);
                var button = target as NSButton ?? (target as NSButtonCell)?.ControlView as NSButton;
                if (button == null) Error(target == null ? $"no outlet '{rest}' in this window" : $"{rest} is not a button");
                else if (button.HiddenOrHasHiddenAncestor) Error($"{rest} is hidden");
                else if (!button.Enabled) Error($"{rest} is disabled");
                else button.PerformClick(button);
                break;
            case "select":
                var (tableName, rowText) = Split(rest);
                if (FindOutlet(tableName) is not NSTableView table) Error($"no table '{tableName}' in this window");
                else if (!int.TryParse(rowText, out var row) || row < -1 || row >= table.RowCount) Error($"no row '{rowText}' (rows 0 to {table.RowCount - 1}, -1 = none)");
                else table.Select(row);
                break;
            case "close" when key == null: Error("no window"); break;
            case "close": key.PerformClose(App); break;
            case "quit": App.Terminate(App); break;
            case "wait":
                if (!double.TryParse(rest, System.Globalization.CultureInfo.InvariantCulture, out var seconds)) { Error("wait takes a number of seconds"); break; }
                var until = DateTime.UtcNow.AddSeconds(seconds);
                for (TimeSpan left; (left = until - DateTime.UtcNow) > TimeSpan.Zero && early == null;)
                    if (queue.TryTake(out var work, left)) Run(work);
                break;
            default: Error($"unknown command '{command}'; {Help}"); break;
        }
    }

    static (string, string) Split(string s) => s.IndexOf(' ') is var i and >= 0 ? (s[..i], s[(i + 1)..].Trim()) : (s, "");

    static void Error(string message) => Console.WriteLine("! " + message);

    static List<NSWindow> Shown() => App.Windows.Where(w => w.IsVisible).ToList();

    static object Outlet(object owner, string name)
    {
        var outlets = Nib.Outlets(owner.GetType()).ToList();
        var p = outlets.FirstOrDefault(o => o.Name == name) ?? outlets.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return p?.GetValue(owner);
    }

    /// <summary>An outlet of the key window's content controller, or "collection[i].outlet" of a collection item.</summary>
    static object FindOutlet(string path)
    {
        if (App.KeyWindow?.ContentViewController is not { } controller) return null;
        var m = Regex.Match(path, @"^(\w+)\[(\d+)\]\.(\w+)$");
        if (!m.Success) return Outlet(controller, path);
        var items = (Outlet(controller, m.Groups[1].Value) as NSCollectionView)?.Items;
        var i = int.Parse(m.Groups[2].Value);
        return items != null && i < items.Count ? Outlet(items[i], m.Groups[3].Value) : null;
    }

    static IEnumerable<NSMenuItem> AllItems(NSMenu menu) =>
        menu.Items.SelectMany(i => i.Submenu == null ? [i] : new[] { i }.Concat(AllItems(i.Submenu)));

    static IEnumerable<NSMenu> StatusMenus => NSStatusBar.SystemStatusBar.Items.Select(s => s.Menu).Where(m => m != null);

    /// <summary>By title in the main menu, then in the status items' menus; or by a path of titles ("A > B", a first
    /// part "status" for the status items' menus).</summary>
    static NSMenuItem FindMenuItem(string spec)
    {
        var path = spec.Split('>', StringSplitOptions.TrimEntries);
        var mainMenu = App.MainMenu == null ? [] : new[] { App.MainMenu };
        if (path.Length == 1)
            return mainMenu.Concat(StatusMenus).SelectMany(AllItems).FirstOrDefault(i => !i.IsSeparatorItem && i.Title == spec);
        IEnumerable<NSMenu> menus = path[0] == "status" ? StatusMenus : mainMenu;
        NSMenuItem item = null;
        foreach (var title in path[0] == "status" ? path[1..] : path)
        {
            item = menus.SelectMany(m => m.Items).FirstOrDefault(i => i.Title == title || i.Submenu?.Title == title);
            if (item == null) return null;
            menus = item.Submenu == null ? [] : [item.Submenu];
        }
        return item;
    }

    static void PrintMenus()
    {
        var sb = new StringBuilder();
        void Items(NSMenu menu, string indent)
        {
            foreach (var i in menu.Items.Where(i => !i.Hidden))
            {
                var title = i.IsSeparatorItem ? "----" : string.IsNullOrEmpty(i.Submenu?.Title) ? i.Title : i.Submenu.Title;
                sb.AppendLine(indent + new string(' ', 2 * (int)i.IndentationLevel) + title + (i.Enabled ? "" : " (disabled)"));
                if (i.Submenu != null) Items(i.Submenu, indent + "  ");
            }
        }
        if (App.MainMenu != null) { sb.AppendLine("main menu:"); Items(App.MainMenu, "  "); }
        foreach (var s in NSStatusBar.SystemStatusBar.Items.Where(s => s.Menu != null))
        {
            sb.AppendLine($"status item \"{s.Title}\":");
            Items(s.Menu, "  ");
        }
        Console.Write(sb);
    }

    /// <summary>Prints the key window: its title, then each outlet of its content controller.</summary>
    internal static void Print()
    {
        var window = printedKeyWindow = App.KeyWindow;
        if (window == null) { Console.WriteLine("=== no window ==="); return; }
        var sb = new StringBuilder();
        var shown = Shown();
        sb.AppendLine($"=== {window.Title} (window {shown.IndexOf(window) + 1} of {shown.Count}) ===");
        if (window.ContentViewController is { ViewIfLoaded: { } root } controller)
        {
            Refresh(root);
            var seen = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
            foreach (var p in Nib.Outlets(controller.GetType()))
            {
                if (p.GetValue(controller) is not { } value) continue;
                if (seen.TryGetValue(value, out var first)) { sb.AppendLine($"  {p.Name}: same as {first}"); continue; }
                seen[value] = p.Name;
                if (Describe(value, "    ") is { } text) sb.AppendLine($"  {p.Name}: {text}");
            }
        }
        Console.Write(sb);
    }

    static void Refresh(NSView view)
    {
        view.Bindings?.ForEach(b => b.Apply());
        foreach (var child in view.Children.ToList()) Refresh(child);
    }

    /// <summary>One line (or a block) telling what a control shows; null when it is not in a window.</summary>
    static string Describe(object o, string indent)
    {
        if (o is NSCell { ControlView: var control } cell) return control != null ? Describe(control, indent) : Quote(cell.StringValue);
        if (o is not NSView view || view.Window == null) return null;
        var (head, body) = view switch
        {
            NSSecureTextField f => (Quote(new string('•', f.StringValue.Length)), ""),
            NSTextField f => (Quote(f.StringValue), ""),
            NSButton b => ($"[{b.Title}]", ""),
            NSProgressIndicator p => (p.Indeterminate ? "progress (indeterminate)" : $"progress {p.DoubleValue:0.#} of {p.MinValue:0.#}-{p.MaxValue:0.#}", ""),
            NSTextView t => ("text", Text(t.Value.Split('\n'), indent)),
            NSTableView t => ($"table, {t.RowCount} rows", Table(t, indent)),
            NSCollectionView c => ($"{c.Items.Count} items", Items(c, indent)),
            NSBox b => ("box" + (b.Title == "" ? "" : " " + Quote(b.Title)), ""),
            NSScrollView => ("scroll view", ""),
            _ => ("view", "")
        };
        if (view is NSControl { Enabled: false }) head += " (disabled)";
        if (view.HiddenOrHasHiddenAncestor) head += " (hidden)";
        return head + body;
    }

    /// <summary>The first 20 lines of a text view.</summary>
    static string Text(string[] lines, string indent) => string.Concat(lines.Take(20).Select(l => "\n" + indent + l)) +
        (lines.Length > 20 ? $"\n{indent}({lines.Length - 20} more lines)" : "");

    static string Quote(string s) => "\"" + s.Replace("\n", "\\n") + "\"";

    static string Table(NSTableView t, string indent)
    {
        var sb = new StringBuilder($"\n{indent}   | {string.Join(" | ", t.Columns.Select(c => c.Title))}");
        for (nint r = 0; r < t.RowCount; r++)
            sb.Append($"\n{indent}{(r == t.SelectedRow ? "*" : " ")}{r,-2}| {string.Join(" | ", t.Columns.Select(c => t.CellText(c, r)))}");
        return sb.ToString();
    }

    /// <summary>Each item: the controls of its view in order, named by the item's outlet where there is one.</summary>
    static string Items(NSCollectionView c, string indent)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < c.Items.Count; i++)
        {
            var item = c.Items[i];
            var names = Nib.Outlets(item.GetType()).Where(p => p.GetValue(item) != null)
                .ToDictionary(p => p.GetValue(item)!, p => p.Name, ReferenceEqualityComparer.Instance);
            var root = item.ViewIfLoaded;
            var parts = root == null ? [] : Controls(root).Select(v => (names.TryGetValue(v, out var n) ? n + ": " : "") + Describe(v, indent));
            sb.Append($"\n{indent}[{i}] {string.Join("; ", parts)}");
        }
        return sb.ToString();
    }

    static IEnumerable<NSView> Controls(NSView v) =>
        v.Children.SelectMany(x => x is NSControl or NSProgressIndicator ? [x] : Controls(x));

    sealed class MainThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => MainLoop.Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }
}
