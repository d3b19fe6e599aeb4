/*
 * Declares the node-tree contract the Antigravity selector walks, alongside raw COM bindings for
 * Windows UI Automation. The generic interface yields root nodes for a process id, per-node info,
 * capped child lists and invocation, and every call receives a callback reporting the time left.
 * Below it, the COM interfaces expose elements, element arrays, tree walkers and the invoke
 * pattern, while UiaIds and the two structs supply the numeric ids, points and VARIANT values
 * those calls exchange.
 */
using System.Runtime.InteropServices;

namespace Veltaro.Sessions;

/// <summary>UI Automation transport used by the Antigravity selector.</summary>
public interface IAntigravityUiaTree<TNode>
{
    /// <summary>
    /// Each member takes remaining so an implementation can consult one shared deadline across a
    /// whole walk.
    /// </summary>
    IReadOnlyList<TNode> Roots(int pid, Func<TimeSpan> remaining);
    AntigravityUiaInfo Info(TNode node, Func<TimeSpan> remaining);
    /// <summary>
    /// maxCount bounds how many children one call returns, limiting work on very wide subtrees.
    /// </summary>
    IReadOnlyList<TNode> Children(TNode node, int maxCount, Func<TimeSpan> remaining);
    bool Invoke(TNode node, Func<TimeSpan> remaining);
}

/// <summary>
/// With InterfaceIsIUnknown each method binds to the next vtable slot in declaration order, so
/// these members must keep the platform's order and none between the first and last may be removed,
/// even if unused; PreserveSig hands back the HRESULT as an int instead of throwing, so callers
/// test it themselves.
/// </summary>
[ComImport]
[Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElement
{
    [PreserveSig] int SetFocus();
    [PreserveSig] int GetRuntimeId(out nint runtimeId);
    [PreserveSig] int FindFirst(int scope, nint condition, out IUIAutomationElement element);
    [PreserveSig] int FindAll(int scope, nint condition, out IUIAutomationElementArray found);
    [PreserveSig] int FindFirstBuildCache(int scope, nint condition, nint cacheRequest, out IUIAutomationElement element);
    [PreserveSig] int FindAllBuildCache(int scope, nint condition, nint cacheRequest, out IUIAutomationElementArray found);
    [PreserveSig] int BuildUpdatedCache(nint cacheRequest, out IUIAutomationElement updated);
    [PreserveSig] int GetCurrentPropertyValue(int propertyId, out UiaVariant value);
    [PreserveSig] int GetCurrentPropertyValueEx(int propertyId, int ignoreDefaultValue, out UiaVariant value);
    [PreserveSig] int GetCachedPropertyValue(int propertyId, out UiaVariant value);
    [PreserveSig] int GetCachedPropertyValueEx(int propertyId, int ignoreDefaultValue, out UiaVariant value);
    [PreserveSig] int GetCurrentPatternAs(int patternId, ref Guid iid, out nint pattern);
    [PreserveSig] int GetCachedPatternAs(int patternId, ref Guid iid, out nint pattern);
    [PreserveSig]
    int GetCurrentPattern(int patternId, [MarshalAs(UnmanagedType.IUnknown)] out object pattern);
}

/// <summary>
/// Returned by FindAll; GetLength gives the count and GetElement reads indices 0 to length minus
/// one.
/// </summary>
[ComImport]
[Guid("14314595-b4bc-4055-95f2-58f2e42c9855")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElementArray
{
    [PreserveSig] int GetLength(out int length);
    [PreserveSig] int GetElement(int index, out IUIAutomationElement element);
}

/// <summary>
/// The object GetCurrentPattern returns for UiaIds.InvokePattern can be cast to this interface;
/// Invoke performs the element's default action.
/// </summary>
[ComImport]
[Guid("fb377fbe-8ea6-46d5-9c73-6499642d3059")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationInvokePattern
{
    [PreserveSig] int Invoke();
}

[ComImport]
[Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomation
{
    [PreserveSig] int CompareElements([MarshalAs(UnmanagedType.Interface)] IUIAutomationElement first,
        [MarshalAs(UnmanagedType.Interface)] IUIAutomationElement second, out int same);
    [PreserveSig] int CompareRuntimeIds(nint first, nint second, out int same);
    [PreserveSig] int GetRootElement(out IUIAutomationElement root);
    [PreserveSig] int ElementFromHandle(nint hwnd, out IUIAutomationElement element);
    [PreserveSig] int ElementFromPoint(UiaPoint pt, out IUIAutomationElement element);
    [PreserveSig] int GetFocusedElement(out IUIAutomationElement element);
    [PreserveSig] int GetRootElementBuildCache(nint cacheRequest, out IUIAutomationElement root);
    [PreserveSig] int ElementFromHandleBuildCache(nint hwnd, nint cacheRequest, out IUIAutomationElement element);
    [PreserveSig] int ElementFromPointBuildCache(UiaPoint pt, nint cacheRequest, out IUIAutomationElement element);
    [PreserveSig] int GetFocusedElementBuildCache(nint cacheRequest, out IUIAutomationElement element);
    [PreserveSig] int CreateTreeWalker(nint condition, out IUIAutomationTreeWalker walker);
    [PreserveSig] int GetControlViewWalker(out IUIAutomationTreeWalker walker);
    [PreserveSig] int GetContentViewWalker(out IUIAutomationTreeWalker walker);
    [PreserveSig] int GetRawViewWalker(out IUIAutomationTreeWalker walker);
    [PreserveSig] int GetRawViewCondition(out nint condition);
    [PreserveSig] int GetControlViewCondition(out nint condition);
    [PreserveSig] int GetContentViewCondition(out nint condition);
    [PreserveSig] int CreateCacheRequest(out nint cacheRequest);
    [PreserveSig] int CreateTrueCondition(out nint condition);
    [PreserveSig] int CreateFalseCondition(out nint condition);
    [PreserveSig] int CreatePropertyCondition(int propertyId, UiaVariant value, out nint condition);
}

/// <summary>
/// Only the first two walker slots are declared; that suffices for parent and first-child moves
/// because trailing vtable slots may be omitted.
/// </summary>
[ComImport]
[Guid("4042c624-389c-4afc-a630-9df854a541fc")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTreeWalker
{
    [PreserveSig] int GetParentElement([MarshalAs(UnmanagedType.Interface)] IUIAutomationElement element,
        out IUIAutomationElement parent);
    [PreserveSig] int GetFirstChildElement([MarshalAs(UnmanagedType.Interface)] IUIAutomationElement element,
        out IUIAutomationElement child);
}

/// <summary>
/// These values must equal the platform's UI Automation property, control-type and pattern ids; the
/// Vt constants are VARIANT type tags for UiaVariant.Vt.
/// </summary>
internal static class UiaIds
{
    public const int ControlTypeProperty = 30003;
    public const int NameProperty = 30005;
    public const int AutomationIdProperty = 30011;
    public const int ClassNameProperty = 30012;
    public const int HelpTextProperty = 30013;
    public const int ValueValueProperty = 30045;
    public const int LegacyIAccessibleValueProperty = 30093;
    public const int AriaPropertiesProperty = 30102;
    public const int DocumentControlType = 50030;
    public const int HyperlinkControlType = 50005;
    public const int ListItemControlType = 50007;
    public const int InvokePattern = 10000;
    public const int TreeScopeChildren = 2;
    public const int TreeScopeDescendants = 4;
    public const ushort VtEmpty = 0;
    public const ushort VtNull = 1;
    public const ushort VtI4 = 3;
    public const ushort VtBstr = 8;
}

[StructLayout(LayoutKind.Sequential)]
internal struct UiaPoint
{
    public int X;
    public int Y;
}

/// <summary>
/// Explicit layout reproduces a 24-byte 64-bit VARIANT: the type tag at offset 0 and the payload at
/// offset 8.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct UiaVariant
{
    [FieldOffset(0)] public ushort Vt;
    /// <summary>
    /// Pointer and IntValue share offset 8, so read IntValue when Vt is VtI4 and Pointer when it is
    /// VtBstr.
    /// </summary>
    [FieldOffset(8)] public nint Pointer;
    [FieldOffset(8)] public int IntValue;
    [FieldOffset(16)] public long Padding;
}
