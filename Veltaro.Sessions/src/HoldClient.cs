namespace Veltaro.Sessions;
using System;
using System.Threading;

/// <summary>
/// hold 연결 하나에 대한 핸들. `isOpen`(연결 열림 판정)·`complete`(결정 한 건 전달) 를 받아
/// <see cref="IsOpen"/>/<see cref="Complete"/> 로만 노출한다.
/// <see cref="Complete"/> 는 한 번만 실제 전달하며, 그 뒤로 <see cref="IsOpen"/> 은 false 다.
/// </summary>
public sealed class HoldClient
{
    private readonly System.Func<bool> isOpen;
    private readonly System.Action<string> complete;
    int completed;

    public HoldClient(Func<bool> isOpen, Action<string> complete)
    {
        this.isOpen = isOpen;
        this.complete = complete;
    }

    /// <summary>
    /// Once Complete has run this stays false even if the connection still reports open.
    /// </summary>
    public bool IsOpen => Volatile.Read(ref completed) == 0 && isOpen();

    internal void Complete(string body)
    {
        // Exchange lets exactly one caller deliver a decision even under concurrent calls; later
        // calls are silently dropped.
        if (Interlocked.Exchange(ref completed, 1) == 0) {
            complete(body);
        }
    }
}
