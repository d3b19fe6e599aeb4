/*
 * Adapts Win32 and the shell to the host's window and URL ports. TopLevel lists the visible
 * top-level windows that look like app or console windows. FocusWindow restores and raises a
 * handle and reports whether it really became the foreground window. ShellUrlOpener hands a URL to
 * the shell's default handler.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Veltaro.Device;

namespace Veltaro.Host;

public sealed class Win32WindowOps:IWindowOps{
 public const string ConsoleWindowClass="ConsoleWindowClass";
 static class Native{
  public delegate bool EnumWindowsProc(nint hwnd,nint lparam);
  [DllImport("user32.dll")]public static extern bool EnumWindows(EnumWindowsProc proc,nint lparam);
  [DllImport("user32.dll")]public static extern bool IsWindowVisible(nint hwnd);
  [DllImport("user32.dll")]public static extern uint GetWindowThreadProcessId(nint hwnd,out uint processId);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)]public static extern int GetClassName(nint hwnd,StringBuilder className,int maxCount);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)]public static extern int GetWindowText(nint hwnd,StringBuilder text,int maxCount);
  [DllImport("user32.dll")]public static extern nint GetWindowLong(nint hwnd,int index);
  [DllImport("user32.dll")]public static extern bool IsIconic(nint hwnd);
  [DllImport("user32.dll")]public static extern bool ShowWindow(nint hwnd,int command);
  [DllImport("user32.dll")]public static extern nint GetForegroundWindow();
  [DllImport("kernel32.dll")]public static extern uint GetCurrentThreadId();
  [DllImport("user32.dll")]public static extern bool AllowSetForegroundWindow(uint processId);
  [DllImport("user32.dll")]public static extern bool AttachThreadInput(uint idAttach,uint idAttachTo,bool attach);
  [DllImport("user32.dll")]public static extern bool BringWindowToTop(nint hwnd);
  [DllImport("user32.dll")]public static extern bool SetForegroundWindow(nint hwnd);
  [DllImport("user32.dll")]public static extern nint SetFocus(nint hwnd);
 }
 /// <summary>
 /// The EnumWindows callback returns true in every case, so enumeration never stops early, and
 /// matching windows are collected in enumeration order.
 /// </summary>
 public IReadOnlyList<WindowInfo>TopLevel(){var results=new List<WindowInfo>();Native.EnumWindows((hwnd,_)=>{
  if(!Native.IsWindowVisible(hwnd))return true;
  Native.GetWindowThreadProcessId(hwnd,out var processID);
  var className=new StringBuilder(256);Native.GetClassName(hwnd,className,className.Capacity);
  var title=new StringBuilder(512);Native.GetWindowText(hwnd,title,title.Capacity);
  // The style read at index -16 is tested for the caption bits, and the value at index -20 is
  // tested for the tool-window bit.
  var style=Native.GetWindowLong(hwnd,-16);const nint captionStyle=0x00C00000;
  var toolWindow=((nuint)Native.GetWindowLong(hwnd,-20)&0x0000_0080)!=0;
  var captioned=((nuint)(style&captionStyle))!=0;
  // A window is kept only if it is not a tool window, has a caption or the console class, and
  // reports a nonzero process id, so a captionless console window still counts.
  if(!toolWindow&&(captioned||className.ToString()==ConsoleWindowClass)&&processID>0)results.Add(new(hwnd,(int)processID,className.ToString(),title.ToString()));
  return true;},0);return results;
 }
 public nint Foreground()=>Native.GetForegroundWindow();
 public bool FocusWindow(nint hwnd){
  // A minimized window gets show command 9 first; a window that is already in the foreground
  // returns true with no thread attach.
  if(Native.IsIconic(hwnd))Native.ShowWindow(hwnd,9);
  if(Native.GetForegroundWindow()==hwnd)return true;
  // Windows deliberately constrains SetForegroundWindow so unrelated apps
  // do not steal focus. Briefly attaching to the current foreground thread
  // makes the switch reliable.
  var targetThread=Native.GetCurrentThreadId();
  var foreground=Native.GetForegroundWindow();
  uint foregroundProcess=0;
  var foregroundThread=foreground==0?0:Native.GetWindowThreadProcessId(foreground,out foregroundProcess);
  if(foregroundProcess!=0)Native.AllowSetForegroundWindow(foregroundProcess);
  // Attaching is skipped when there is no foreground thread or it is this thread, and attached
  // records whether a detach is owed.
  var attached=foregroundThread!=0&&foregroundThread!=targetThread&&Native.AttachThreadInput(targetThread,foregroundThread,true);
  try{
   Native.BringWindowToTop(hwnd);
   Native.SetForegroundWindow(hwnd);
   Native.SetFocus(hwnd);
  }finally{if(attached)Native.AttachThreadInput(targetThread,foregroundThread,false);}
  // The raise calls' own results are ignored, so success is judged by reading the foreground
  // window again.
  return Native.GetForegroundWindow()==hwnd;
 }
}

public sealed class ShellUrlOpener:IUrlOpener{
 /// <summary>
 /// Any exception from the shell launch becomes false, so callers see only success or failure.
 /// </summary>
 public bool Open(Uri url){try{Process.Start(new ProcessStartInfo{FileName=url.AbsoluteUri,UseShellExecute=true});return true;}catch{return false;}}
}
