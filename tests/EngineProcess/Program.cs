// The installer's engine started on a staged medium as App starts it, in a process of its own, then one
// full collection with finalizers: what a finalizer throws ends this process as it would end the
// installer, where the test host's policy keeps it from ending the tests' own process.
// Usage: mono EngineProcess.exe <stage>; prints "alive" when the engine outlived the collection.
// mono EngineProcess.exe logger <file> logs one record and returns without disposing the logger: the
// process must still end.
using System;
using System.Threading;
using MediaInstaller.Engine.Scenario;
using Quavilor.Support.IO.Log;
using SU3.Data;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args[0] == "logger")
        {
            new Logger(args[1]).Info("left open");
            return 0;
        }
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
