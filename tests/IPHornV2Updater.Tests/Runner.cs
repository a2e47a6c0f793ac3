/*
 * Runs every test in this assembly through xUnit's AssemblyRunner, with no separate AppDomain.
 * Callbacks count passes and failures and print each result. Main blocks until execution completes
 * and the runner is idle, then prints the totals and turns them into the exit code.
 */
using System;
using System.Threading;
using Xunit.Runners;

namespace IPHornV2Updater.Tests
{
    /// <summary>Runs this assembly's tests in its own process, one at a time.</summary>
    static class Runner
    {
        static int Main(string[] args)
        {
            int passed = 0, failed = 0;
            var done = new ManualResetEvent(false);
            using (var runner = AssemblyRunner.WithoutAppDomain(typeof(Runner).Assembly.Location))
            {
                runner.OnTestPassed = info =>
                {
                    passed++;
                    Console.WriteLine($"passed {info.TestDisplayName} ({info.ExecutionTime:0.0} s)");
                };
                runner.OnTestFailed = info =>
                {
                    failed++;
                    Console.WriteLine($"FAILED {info.TestDisplayName}\n{info.ExceptionMessage}\n{info.ExceptionStackTrace}");
                };
                runner.OnExecutionComplete = info => done.Set();
                // The first argument, if any, goes to Start as the one test type to run; without
                // it, null is passed and the whole assembly runs.
                runner.Start(args.Length > 0 ? args[0] : null);
                done.WaitOne();
                // OnExecutionComplete can fire before the runner reports Idle, so this loop waits
                // for Idle before the using block disposes it.
                while (runner.Status != AssemblyRunnerStatus.Idle)
                {
                    Thread.Sleep(100);
                }
            }
            Console.WriteLine($"{passed} passed, {failed} failed");
            // Zero passes also exits with 1, so a type name that matches no tests counts as a
            // failure.
            return failed == 0 && passed > 0 ? 0 : 1;
        }
    }
}
