/*
 * Keeps the system awake for a bounded time on request. Acquire starts or restarts a timeout timer
 * and turns the awake state on only when going from inactive to active. Release, the timer or
 * Dispose turn it off again. By default every change is queued to one background thread that calls
 * SetThreadExecutionState.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Veltaro.PhonePad.Relay;

namespace Veltaro.Host;

/// Windows implementation of the runtime-neutral away sleep port.
/// ES_CONTINUOUS|ES_SYSTEM_REQUIRED keeps the system awake while still
/// allowing the display to turn off.
public sealed class WindowsSleepAssertion:IAwaySleepAsserting,IDisposable{
 [Flags]private enum ExecutionState:uint{SystemRequired=0x00000001u,Continuous=0x80000000u}
 [DllImport("kernel32.dll",SetLastError=true)]
 private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);
 private readonly object gate=new();
 private readonly Action<bool>applyState;
 private readonly BlockingCollection<bool>?stateQueue;
 private Timer?maxTimer;
 private bool active,disposed;
 public bool IsActive{get{lock(gate)return active;}}
 public WindowsSleepAssertion(Action<bool>?applyState=null){
  if(applyState==null){
   // The OS tracks execution state per thread, so one owner thread applies every change.
   var queue=new BlockingCollection<bool>();
   // Exceptions are swallowed so the owner thread keeps draining the queue, and the loop ends once
   // adding completes.
   var owner=new Thread(()=>{foreach(var p in queue.GetConsumingEnumerable()){try{DefaultApply(p);}catch{}}}){IsBackground=true};
   owner.Start();
   stateQueue=queue;
   applyState=queue.Add;
  }
  this.applyState=applyState??DefaultApply;
 }
 private static void DefaultApply(bool preventSleep){
  if(!OperatingSystem.IsWindows())return;
  // Passing Continuous without SystemRequired clears the earlier keep-awake request.
  var flags=ExecutionState.Continuous|(preventSleep?ExecutionState.SystemRequired:0);
  SetThreadExecutionState(flags);
 }
 public void Acquire(string reason,double maxDurationSeconds){
  // The duration is clamped to 1 to 600 seconds, so 0 gives 1 second and 3600 gives 10 minutes.
  var max=TimeSpan.FromSeconds(Math.Clamp(maxDurationSeconds,1,600));
  lock(gate){
   if(disposed)return;
   maxTimer?.Dispose();
   maxTimer=new Timer(_=>Release(),null,max,Timeout.InfiniteTimeSpan);
   if(!active){active=true;try{applyState(true);}catch{}}
  }
 }
 public void Release(){
  lock(gate){
   maxTimer?.Dispose();
   maxTimer=null;
   if(!active)return;
   active=false;
   try{applyState(false);}catch{}
  }
 }
 public void Dispose(){
  lock(gate){
   disposed=true;
   maxTimer?.Dispose();
   maxTimer=null;
   if(active){active=false;try{applyState(false);}catch{}}
   // The release is queued before adding completes, so the owner thread still applies it before it
   // exits.
   stateQueue?.CompleteAdding();
  }
 }
}
