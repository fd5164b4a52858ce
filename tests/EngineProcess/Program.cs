// The installer's engine started on a staged medium as App starts it, in a process of its own, then one
// full collection with finalizers: what a finalizer throws ends this process as it would end the
// installer, where the test host's policy keeps it from ending the tests' own process.
// Usage: mono EngineProcess.exe <stage>; prints "alive" when the engine outlived the collection.
using System;
using System.Threading;
using MediaInstaller.Engine.Scenario;
using SU3.Data;

internal static class Program
{
    private static int Main(string[] args)
    {
        ConfigManager.Instance.UseMediaDir(args[0]);
        ConfigManager.Instance.MediaMode = true;
        EngineScenario.Instance.StartAsync();
        Thread.Sleep(1000);
        var collect = new Thread(() => { GC.Collect(); GC.WaitForPendingFinalizers(); });
        collect.Start();
        collect.Join();
        Console.WriteLine("alive");
        return 0;
    }
}
