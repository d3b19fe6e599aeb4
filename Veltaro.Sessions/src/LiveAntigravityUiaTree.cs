/*
 * Wraps a UI Automation client so a caller can walk one process's windows in a fixed three-level
 * shape. Roots yields top-level windows as Window nodes, Children of a Window finds descendant
 * documents, Children of a Document finds descendant hyperlinks, and every other node is a leaf.
 * Info turns a node into its control kind, a URL read from value properties and, for hyperlinks,
 * whether it sits in a sidebar row; Invoke activates a node through the invoke pattern. The
 * constructor builds the client, both tree walkers and the two control-type conditions once, and
 * later calls reuse them. Walking calls take a remaining-time callback and return partial, empty
 * or null results once it reaches zero or a COM or cast exception is caught.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Veltaro.Sessions;

// Live adapter over IUIAutomation.
internal sealed class LiveAntigravityUiaTree : IAntigravityUiaTree<LiveAntigravityUiaTree.Node>, IDisposable
{
    /// <summary>
    /// UIA tree scope that matches all descendants rather than only direct children; FindAll in
    /// DescribeDescendants and Children relies on it to reach deeply nested elements.
    /// </summary>
    private const int TreeScopeDescendants = 4;
    private const int P_CONTROL_TYPE = 30003;
    private const int P_NAME = 30005;
    private const int P_CLASS_NAME = 30012;
    private const int P_VALUE = 30045;
    private const int LIST_ITEM = 50007;
    private const int UIA_InvokePatternId = 10000;
    private const string SidebarClass = "agy-sidebar-row";

    /// <summary>
    /// Pairs an automation element with the control kind assigned when it was found; Children and
    /// Info switch on this stored kind and do not re-read the element's control type.
    /// </summary>
    public sealed class Node
    {
        public Node(IUIAutomationElement element, AntigravityUiaControl control)
        {
            Element = element;
            Control = control;
        }

        public IUIAutomationElement Element { get; }

        public AntigravityUiaControl Control { get; }
    }

    private readonly IUIAutomation? automation;
    /// <summary>
    /// Dispose calls CoUninitialize only when this is 0; it stays int.MinValue when Create threw
    /// before CoInitializeEx returned.
    /// </summary>
    private readonly int initResult;
    /// <summary>
    /// Zero when the condition could not be built or construction threw; Available and Children
    /// read 0 as no condition.
    /// </summary>
    private readonly nint documentCondition;
    private readonly nint hyperlinkCondition;
    private readonly IUIAutomationTreeWalker? walker;
    private readonly IUIAutomationTreeWalker? rawWalker;

    public LiveAntigravityUiaTree()
    {
        // COM is initialized for the constructing thread, and the CoUninitialize in Dispose
        // applies to whichever thread calls it, so the pairing holds when both happen on the same
        // thread.
        automation = UiaNative.Create(out initResult);
        if (automation is not null)
        {
            // A throw part-way leaves the remaining fields at their defaults, null walkers or 0
            // conditions, which the other methods check before use.
            try
            {
                automation.GetControlViewWalker(out walker);
                automation.GetRawViewWalker(out rawWalker);
                documentCondition = ControlTypeCondition(automation, 50030);
                hyperlinkCondition = ControlTypeCondition(automation, 50005);
            }
            catch (Exception e) when (e is COMException or InvalidCastException) { }
        }
    }

    /// <summary>
    /// Needs the document condition because the walk from a Window cannot start without it; the
    /// hyperlink condition is not checked here.
    /// </summary>
    public bool Available => automation is not null && documentCondition != 0;

    internal IUIAutomation? Client => automation;

    /// <summary>
    /// Hands back the raw HRESULT for diagnostics and discards the element; int.MinValue marks a
    /// missing client, apart from the 0 success code.
    /// </summary>
    public int ElementFromHandleStatus(nint hwnd)
    {
        if (automation is null) return int.MinValue;
        return automation.ElementFromHandle(hwnd, out _);
    }

    // Read-only: inventory of what this window's subtree actually exposes.
    public List<string> DescribeDescendants(Node node, int max)
    {
        var result = new List<string>();
        if (automation is null || automation.CreateTrueCondition(out var condition) != 0) return result;
        if (node.Element.FindAll(TreeScopeDescendants, condition, out var all) != 0 || all is null) return result;
        if (all.GetLength(out var n) != 0) return result;
        // Formats at most max entries, skipping elements that fail to load; a larger set gets a
        // trailer with the full count, e.g. 300 descendants with max 50 give 50 lines plus "...
        // 300 descendants".
        for (var i = 0; i < n && result.Count < max; i++)
        {
            if (all.GetElement(i, out var element) != 0 || element is null) continue;
            result.Add($"{Property(element, P_CONTROL_TYPE)} {Property(element, P_NAME)} [{Property(element, P_CLASS_NAME)}]");
        }
        if (n > max) result.Add($"... {n} descendants");
        return result;
    }

    private static string Property(IUIAutomationElement element, int property)
    {
        if (element.GetCurrentPropertyValue(property, out var v) != 0) return "?";
        // A failed read renders as "?"; a VT_I4 value becomes its number and anything else is
        // taken as a string, empty when it is not one.
        return v.Vt == 3 ? (UiaNative.TakeInt(ref v)?.ToString() ?? "") : (UiaNative.TakeString(ref v) ?? "");
    }

    // Read-only diagnostic: the raw-view parent chain above a control, with
    // each ancestor's class name.
    public List<string> DescribeRawAncestors(Node node, int hops)
    {
        var hops_ = new List<string>();
        if (rawWalker is null) return hops_;
        var current = node.Element;
        for (var i = 0; i < hops; i++)
        {
            // Stops at the first failed or null parent, so the list can be shorter than hops;
            // class names here are not trimmed.
            if (rawWalker.GetParentElement(current, out var parent) != 0 || parent is null) break;
            var className = Property(parent, P_CLASS_NAME);
            hops_.Add(Property(parent, P_CONTROL_TYPE) + " " + className);
            current = parent;
        }
        return hops_;
    }

    // Read-only diagnostic: where a hyperlink sits in the control view and
    // which class each ancestor carries.
    public List<string> DescribeAncestors(Node node, int hops)
    {
        var lines = new List<string>();
        if (walker is null) return lines;
        var current = node.Element;
        for (var i = 0; i < hops; i++)
        {
            if (walker.GetParentElement(current, out var parent) != 0 || parent is null) break;
            var name = Property(parent, P_CLASS_NAME);
            // Class names longer than 120 characters are cut to their first 120 so each line stays
            // bounded.
            lines.Add(Property(parent, P_CONTROL_TYPE) + " " + (name.Length > 120 ? name[..120] : name));
            current = parent;
        }
        return lines;
    }

    private static nint ControlTypeCondition(IUIAutomation automation, int controlType)
    {
        // Builds a VT_I4 variant holding the control type; a non-zero HRESULT yields 0, which
        // callers read as no condition.
        var variant = new UiaVariant { Vt = 3, IntValue = controlType };
        return automation.CreatePropertyCondition(P_CONTROL_TYPE, variant, out var condition) == 0
            ? condition : 0;
    }

    public void Dispose()
    {
        if (initResult == 0) UiaNative.CoUninitialize();
    }

    public IReadOnlyList<Node> Roots(int pid, Func<TimeSpan> remaining)
    {
        var roots = new List<Node>();
        if (automation is null) return roots;
        // Windows already filters to the process's visible, non-helper, large enough windows; the
        // deadline is checked before each lookup, and a window whose element fails is skipped
        // without ending the scan.
        foreach (var hwnd in UiaNative.Windows(pid))
        {
            if (remaining() <= TimeSpan.Zero) break;
            try
            {
                if (automation.ElementFromHandle(hwnd, out var element) == 0 && element is not null)
                    roots.Add(new Node(element, AntigravityUiaControl.Window));
            }
            catch (Exception e) when (e is COMException or InvalidCastException) { }
        }
        return roots;
    }

    public AntigravityUiaInfo? Info(Node node, Func<TimeSpan> remaining)
    {
        if (remaining() <= TimeSpan.Zero) return null;
        try
        {
            // Window and ListItem carry no URL; Document and Hyperlink read one, and only
            // Hyperlink pays for the ancestor walk in InRow.
            return node.Control switch
            {
                AntigravityUiaControl.Window => new AntigravityUiaInfo(AntigravityUiaControl.Window, null, false),
                AntigravityUiaControl.Document => new AntigravityUiaInfo(AntigravityUiaControl.Document, Url(node.Element), false),
                AntigravityUiaControl.Hyperlink => new AntigravityUiaInfo(AntigravityUiaControl.Hyperlink, Url(node.Element), InRow(node.Element)),
                AntigravityUiaControl.ListItem => new AntigravityUiaInfo(AntigravityUiaControl.ListItem, null, true),
                _ => new AntigravityUiaInfo(AntigravityUiaControl.Other, null, false),
            };
        }
        catch (Exception e) when (e is COMException or InvalidCastException) { return null; }
    }

    public IReadOnlyList<Node>? Children(Node node, int maxCount, Func<TimeSpan> remaining)
    {
        // Null means the search could not run or failed, while an empty array means the node has
        // no matching children.
        if (automation is null || remaining() <= TimeSpan.Zero) return null;
        nint condition;
        AntigravityUiaControl childControl;
        // A window's descendants are searched for documents and a document's for hyperlinks; every
        // other kind is a leaf.
        switch (node.Control)
        {
            case AntigravityUiaControl.Window:
                condition = documentCondition;
                childControl = AntigravityUiaControl.Document;
                break;
            case AntigravityUiaControl.Document:
                condition = hyperlinkCondition;
                childControl = AntigravityUiaControl.Hyperlink;
                break;
            default:
                return Array.Empty<Node>();
        }
        if (condition == 0) return null;
        try
        {
            if (node.Element.FindAll(TreeScopeDescendants, condition, out var all) != 0 || all is null) return null;
            // A failed length read is treated as no children rather than as failure.
            if (all.GetLength(out var length) != 0 || length <= 0) return Array.Empty<Node>();
            var children = new List<Node>();
            // Stops at maxCount or when time runs out and returns the partial list, e.g. maxCount
            // 20 over 35 matches gives the first 20 in FindAll order.
            for (var i = 0; i < length && children.Count < maxCount; i++)
            {
                if (remaining() <= TimeSpan.Zero) break;
                if (all.GetElement(i, out var element) == 0 && element is not null)
                    children.Add(new Node(element, childControl));
            }
            return children;
        }
        catch (Exception e) when (e is COMException or InvalidCastException) { return null; }
    }

    // The actual DOM anchor behind an accessibility element. Electron exposes it
    // as a UIA value; a second property is tried when the value is empty.
    private string? Url(IUIAutomationElement element)
    {
        // A failed read or a value without non-empty text moves on to the next property; null
        // means neither held text.
        foreach (var property in new[] { P_VALUE, UiaIds.LegacyIAccessibleValueProperty })
        {
            if (element.GetCurrentPropertyValue(property, out var value) != 0) continue;
            var text = UiaNative.TakeString(ref value);
            if (!string.IsNullOrEmpty(text)) return text;
        }
        return null;
    }

    // True when the control sits inside a sidebar row: either a raw-view
    // ancestor carries the row's class name, or a control-view ancestor is a
    // list item. Each walk climbs at most eight parents.
    private bool InRow(IUIAutomationElement element)
    {
        // The raw view is climbed first, checking class names, then the control view, checking
        // control type; a null walker skips only its own pass.
        foreach (var (walkV, controlType) in new[] { (rawWalker, false), (walker, true) })
        {
            if (walkV is null) continue;
            var current = element;
            for (var i = 0; i < 8; i++)
            {
                // A failed parent or property read ends only the current pass, so the control-view
                // pass still runs after a raw-view failure.
                if (walkV.GetParentElement(current, out var parent) != 0 || parent is null) break;
                if (controlType)
                {
                    if (parent.GetCurrentPropertyValue(P_CONTROL_TYPE, out var value) != 0) break;
                    if (UiaNative.TakeInt(ref value) == LIST_ITEM) return true;
                }
                else
                {
                    if (parent.GetCurrentPropertyValue(P_CLASS_NAME, out var value) != 0) break;
                    var className = UiaNative.TakeString(ref value);
                    // The class attribute is split on spaces so the sidebar class must match a
                    // whole token, e.g. "x agy-sidebar-row active" matches but "agy-sidebar-rows"
                    // does not.
                    if (className is not null && className.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(SidebarClass)) return true;
                }
                current = parent;
            }
        }
        return false;
    }

    public bool Invoke(Node node, Func<TimeSpan> remaining)
    {
        if (automation is null || remaining() <= TimeSpan.Zero) return false;
        try
        {
            // An element without the pattern, or whose pattern object is not the invoke interface,
            // gives false; true also needs Invoke itself to return 0.
            if (node.Element.GetCurrentPattern(UIA_InvokePatternId, out var pattern) != 0 || pattern is null) return false;
            return pattern is IUIAutomationInvokePattern invoke && invoke.Invoke() == 0;
        }
        catch (Exception e) when (e is COMException or InvalidCastException) { return false; }
    }
}
