/*
 * A trace listener that accepts Write and WriteLine calls and discards every message.
 */
using System.Diagnostics;

public class DebugTraceListener : TraceListener
{
    public override void Write(string message)
    {
        
    }

    public override void WriteLine(string message)
    {
        
    }
}
