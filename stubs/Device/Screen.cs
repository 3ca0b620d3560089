// The phone stand-in (the host) for DrariTro: the phone's screen and touch. Renders the shown page
// (title, toolbar, visible controls, list rows made from each CollectionView's ItemTemplate), the open
// popup and the open dialog as text, and collects what can be tapped or typed into.
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.CompilerServices;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace DeviceStandIn;

public sealed partial class Phone
{
    sealed record Target(string Text, bool Double, Action Act);
    sealed record Field(string[] Names, Action<string> Set, Action? Enter = null);

    sealed class Snap
    {
        public readonly List<string> Lines = new();
        public readonly List<Target> Taps = new();
        public readonly List<Field> Fields = new();
        public DrawingView? Pad;
        public string Text => string.Join("\n", Lines);
    }

    sealed class Rows
    {
        public object? Source;
        public bool Dirty;
        public readonly List<View> Views = new();
        public void Changed(object? s, NotifyCollectionChangedEventArgs e) => Dirty = true;
    }

    readonly ConditionalWeakTable<CollectionView, Rows> rows = new();
    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    Snap Render()
    {
        var s = new Snap();
        var page = ShownPage();
        var stack = (window?.Page as Shell)?.CurrentItem?.CurrentItem?.Stack.Count ?? page?.Navigation.NavigationStack.Count ?? 0;
        s.Lines.Add($"=== {(stack > 1 ? "< " : "")}{page?.Title} ===");
        if (page != null)
        {
            var items = page.ToolbarItems.OrderBy(t => t.Order == ToolbarItemOrder.Secondary).ThenBy(t => t.Priority).ToList();
            if (items.Count > 0)
                s.Lines.Add("toolbar: " + string.Join(" ", items.Select(t => (t.Order == ToolbarItemOrder.Secondary ? "⋮" : "") + $"[{t.Text}{Off(t.IsEnabled)}]")));
            foreach (var t in items)
                s.Taps.Add(new(t.Text, false, () => { Enabled(t.IsEnabled, t.Text); ((IMenuItemController)t).Activate(); }));
            Walk(page is ContentPage cp ? cp.Content : page, s, s.Lines);
        }
        if (Popup.Open.Count > 0)
        {
            var popup = new Snap();
            popup.Lines.Add("--- popup ---");
            Walk(Popup.Open[^1], popup, popup.Lines);
            s.Lines.AddRange(popup.Lines);
            s.Taps.Clear(); s.Taps.AddRange(popup.Taps);
            s.Fields.Clear(); s.Fields.AddRange(popup.Fields);
            s.Pad = popup.Pad;
        }
        Compact(s.Lines);
        lock (dialogs)
            if (dialogs.Count > 0)
                s.Lines.Add($"--- {dialogs[0].Text} {string.Concat(dialogs[0].Buttons.Select(b => $"[{b}]"))} (answer ...)");
        return s;
    }

    /// <summary>Puts buttons that follow one another on one line.</summary>
    static void Compact(List<string> lines)
    {
        static bool IsButton(string l) => l.StartsWith('(') && l.EndsWith(')');
        for (int i = lines.Count - 1; i > 0; i--)
            if (IsButton(lines[i]) && IsButton(lines[i - 1]) && lines[i - 1].Length + lines[i].Length < 100)
            {
                lines[i - 1] += " " + lines[i];
                lines.RemoveAt(i);
            }
    }

    static string Off(bool enabled) => enabled ? "" : " (disabled)";
    static void Enabled(bool enabled, string? what) { if (!enabled) throw new InvalidOperationException($"\"{what}\" is disabled."); }

    static IEnumerable<Element> Children(Element e)
    {
        var kids = e switch
        {
            SwipeView sw => sw.Content is { } c ? [c] : [],
            ContentView cv => cv.Content is { } c ? [c] : [],
            Border b => b.Content is { } c ? [c] : [],
            ScrollView sv => sv.Content is { } c ? [c] : [],
            _ => ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>(),
        };
        return e is Grid ? kids.OrderBy(k => Grid.GetRow(k)).ThenBy(k => Grid.GetColumn(k)) : kids;
    }

    /// <summary>The label beside a view: in the same grid row, or in the same horizontal stack.</summary>
    static Label? Beside(View v) => v.Parent switch
    {
        Grid g => g.Children.OfType<Label>().FirstOrDefault(l => l.IsVisible && Grid.GetRow(l) == Grid.GetRow(v)),
        HorizontalStackLayout or StackLayout { Orientation: StackOrientation.Horizontal } => ((Layout)v.Parent).Children.OfType<Label>().FirstOrDefault(l => l.IsVisible),
        _ => null,
    };

    static Label? Above(View v) => v.Parent is Layout l && l.Children.IndexOf(v) is > 0 and var i && l.Children[i - 1] is Label above ? above : null;

    /// <summary>A field's names: each given name or label text, also without a trailing colon.</summary>
    static string[] Names(params object?[] names) => names.Select(n => n is Label l ? Text(l) : n as string ?? "")
        .SelectMany(n => new[] { n, n.TrimEnd(':', ' ') }).Where(n => n != "").Distinct().ToArray();

    static string Text(Label l) => (l.FormattedText?.ToString() ?? l.Text ?? "").Trim();

    static string ImageName(ImageSource? src) => (src as FileImageSource)?.File ?? (src == null ? "" : "image");

    void Walk(Element? e, Snap s, List<string> lines)
    {
        if (e == null || e is VisualElement { IsVisible: false }) return;
        var taps = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() ?? [];
        void Tappable(string text, string shown)
        {
            foreach (var g in taps) s.Taps.Add(new(text, g.NumberOfTapsRequired == 2, () => SendTapped.Invoke(g, [e, null])));
            lines.Add(shown + (taps.Any(g => g.NumberOfTapsRequired == 2) ? " (double-tap)" : taps.Count > 0 ? " (tap)" : ""));
        }
        switch (e)
        {
            case Label l:
                if (Text(l) is { Length: > 0 } lt && !(l.Parent is Layout p && p.Children.Any(c => c is Switch or CheckBox && c is View v && Beside(v) == l)))
                    Tappable(lt, lt);
                return;
            case Button b:
                var bt = string.IsNullOrEmpty(b.Text) ? ImageName(b.ImageSource) : b.Text;
                lines.Add($"({bt}{Off(b.IsEnabled)})");
                s.Taps.Add(new(bt, false, () => { Enabled(b.IsEnabled, bt); b.SendClicked(); }));
                return;
            case Image i:
                if (taps.Count > 0) Tappable(ImageName(i.Source), $"<{ImageName(i.Source)}>");
                return;
            case InputView iv:
                var name = iv is Entry { Placeholder.Length: > 0 } en ? en.Placeholder : (iv as Editor)?.Placeholder is { Length: > 0 } ep ? ep : Beside(iv) is { } bl ? Text(bl) : "";
                var shownText = iv is Entry { IsPassword: true } && !string.IsNullOrEmpty(iv.Text) ? new string('•', iv.Text.Length) : iv.Text;
                lines.Add($"[{name}: {shownText}]{(iv.IsReadOnly ? " (read-only)" : "")}");
                s.Fields.Add(new(Names(name, Beside(iv), Above(iv)),
                    v => { if (iv.IsReadOnly || !iv.IsEnabled) throw new InvalidOperationException($"\"{name}\" is read-only."); iv.Text = v; }, () => (iv as Entry)?.SendCompleted()));
                return;
            case Switch sw:
                var swt = Beside(sw) is { } swl ? Text(swl) : "switch";
                lines.Add($"[{(sw.IsToggled ? "on" : "off")}] {swt}{Off(sw.IsEnabled)}");
                s.Taps.Add(new(swt, false, () => { Enabled(sw.IsEnabled, swt); sw.IsToggled = !sw.IsToggled; }));
                return;
            case CheckBox cb:
                var cbt = Beside(cb) is { } cbl ? Text(cbl) : "checkbox";
                lines.Add($"[{(cb.IsChecked ? "x" : " ")}] {cbt}{Off(cb.IsEnabled)}");
                s.Taps.Add(new(cbt, false, () => { Enabled(cb.IsEnabled, cbt); cb.IsChecked = !cb.IsChecked; }));
                return;
            case RadioButton rb:
                var rbt = rb.Content?.ToString() ?? "";
                lines.Add($"({(rb.IsChecked ? "o" : " ")}) {rbt}");
                s.Taps.Add(new(rbt, false, () => rb.IsChecked = true));
                return;
            case DatePicker dp:
                var dpn = Beside(dp) is { } dpl ? Text(dpl) : Above(dp) is { } dpa ? Text(dpa) : "date";
                lines.Add($"[{dpn}: {dp.Date:yyyy-MM-dd}]");
                s.Fields.Add(new(Names(dpn), v => dp.Date = DateTime.Parse(v, System.Globalization.CultureInfo.InvariantCulture)));
                return;
            case ActivityIndicator { IsRunning: true }:
                lines.Add("(busy...)");
                return;
            case DrawingView dv:
                lines.Add($"[signature pad: {dv.Lines.Count} strokes]");
                s.Pad ??= dv;
                return;
            case CollectionView cv:
                var views = Materialize(cv);
                if (views.Count == 0 && cv.EmptyView is string empty) lines.Add(empty);
                foreach (var v in views)
                {
                    if (!v.IsVisible) continue;
                    var row = new List<string>();
                    int before = s.Taps.Count;
                    Walk(v, s, row);
                    var text = string.Join(" | ", row).ReplaceLineEndings(" / ");
                    lines.Add("  - " + text);
                    if (s.Taps.Skip(before).Any(t => t.Text == text)) continue;
                    if (cv.SelectionMode != SelectionMode.None)
                        s.Taps.Add(new(text, false, () =>
                        {
                            if (cv.SelectionMode == SelectionMode.Single) cv.SelectedItem = v.BindingContext;
                            else cv.SelectedItems.Add(v.BindingContext);
                        }));
                }
                return;
        }
        var inner = new List<string>();
        foreach (var c in Children(e)) Walk(c, s, inner);
        if (e is SwipeView swv)
        {
            var items = new[] { swv.LeftItems, swv.RightItems, swv.TopItems, swv.BottomItems }.SelectMany(x => x).OfType<SwipeItem>().Where(x => x.IsVisible).ToList();
            if (items.Count > 0) inner.Add("swipe: " + string.Join(" ", items.Select(x => $"[{x.Text}]")));
            foreach (var x in items) s.Taps.Add(new(x.Text, false, () => ((IMenuItemController)x).Activate()));
        }
        lines.AddRange(inner);
        foreach (var g in taps) s.Taps.Add(new(string.Join(" | ", inner).ReplaceLineEndings(" / "), g.NumberOfTapsRequired == 2, () => SendTapped.Invoke(g, [e, null])));
    }

    /// <summary>The rows of a CollectionView: its ItemTemplate made for each item, as the platform
    /// would, each a logical child of the CollectionView with its item as BindingContext.</summary>
    List<View> Materialize(CollectionView cv)
    {
        var r = rows.GetOrCreateValue(cv);
        // Any collection change marks the rows dirty, and the next render rebuilds every row from
        // the template with fresh views. The platform CollectionView instead updates only the rows
        // a change notification names.
        if (ReferenceEquals(r.Source, cv.ItemsSource) && !r.Dirty) return r.Views;
        if (!ReferenceEquals(r.Source, cv.ItemsSource))
        {
            if (r.Source is INotifyCollectionChanged old) old.CollectionChanged -= r.Changed;
            if (cv.ItemsSource is INotifyCollectionChanged now) now.CollectionChanged += r.Changed;
        }
        foreach (var v in r.Views) cv.RemoveLogicalChild(v);
        r.Views.Clear();
        // Every item's row view is made up front, so every row of a long list is rendered and
        // tappable; the platform CollectionView makes row views only for rows scrolled into view.
        foreach (var item in cv.ItemsSource ?? Array.Empty<object>())
        {
            var template = cv.ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(item, cv) : cv.ItemTemplate;
            var view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
            view.BindingContext = item;
            cv.AddLogicalChild(view);
            r.Views.Add(view);
        }
        r.Source = cv.ItemsSource;
        r.Dirty = false;
        return r.Views;
    }

    Action Find(string text, int n, bool doubleTap)
    {
        lock (dialogs) if (dialogs.Count > 0) throw new InvalidOperationException("An alert is open: answer it first.");
        var s = Render();
        var all = s.Taps.Where(t => t.Double == doubleTap).ToList();
        var hits = all.Where(t => Same(t.Text, text)).ToList();
        if (hits.Count == 0) hits = all.Where(t => t.Text.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (hits.Count < n)
            throw new InvalidOperationException($"Nothing to {(doubleTap ? "double-tap" : "tap")} called \"{text}\"{(n > 1 ? " #" + n : "")} on the screen.\n{s.Text}");
        return hits[n - 1].Act;
    }
}
