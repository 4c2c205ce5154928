/*
 * Turns Ctrl+C, and SIGTERM outside Windows, into cancellation of the given token source instead
 * of immediate termination; disposing the result removes only the SIGTERM registration.
 */
using System.Runtime.InteropServices;

namespace Calsatix.Nori.Cli.Utils;

public static class ShutdownSignal
{
    public static IDisposable Wire(CancellationTokenSource cts)
    {
        ArgumentNullException.ThrowIfNull(cts);

        Console.CancelKeyPress += (_, e) =>
        {
            // Setting `Cancel` keeps the process running so work can unwind through the token.
            e.Cancel = true;
            cts.Cancel();
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return NoopDisposable.Instance;
        }

        return PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
        {
            ctx.Cancel = true;
            cts.Cancel();
        });
    }

    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();

        public void Dispose()
        {
        }
    }
}
