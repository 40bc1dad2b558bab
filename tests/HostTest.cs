using System;
using System.IO;
using PoopMod.Example;
using Xunit;

// The plugin, Harmony and the stand-ins hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PoopMod.Tests;

// Each test gets a new level from the example's host, with the console captured, and unloads it after.
public abstract class HostTest : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    protected readonly Host Host = new Host();

    protected HostTest() => Console.SetOut(log);

    protected string Log => log.ToString();

    public void Dispose()
    {
        Host.Dispose();
        Console.SetOut(console);
    }
}
