/*
 * Starts the game from a path confined to the game folder and polls it every 100 ms until it shows
 * a main window or the timeout passes. An exit during that wait becomes an exception carrying the
 * exit code. On cancellation the process is killed if still running; on any failure it is disposed
 * before the exception is rethrown. On success the caller owns the returned Process and must
 * dispose it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Models;

namespace Launcher.Services
{
    public static class LauncherSession
    {
        // Starts the game and returns it once it shows its main window, or still runs when the timeout passes.
        public static async Task<Process> StartAsync(string gameDirectory, LauncherConfiguration config, CancellationToken token, int timeoutMilliseconds)
        {
            string executable = SafePath.Resolve(gameDirectory, config.GameExecutable);
            Process process = Process.Start(new ProcessStartInfo(executable, config.GameArguments ?? "") { UseShellExecute = false, WorkingDirectory = gameDirectory });
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                while (true)
                {
                    // Refresh drops cached process information so HasExited and MainWindowHandle
                    // are read fresh on each pass.
                    process.Refresh();
                    if (process.HasExited)
                        throw new InvalidOperationException("O jogo encerrou ao iniciar (código " + process.ExitCode + ").");
                    if (process.MainWindowHandle != IntPtr.Zero || clock.ElapsedMilliseconds >= timeoutMilliseconds)
                        return process;
                    await Task.Delay(100, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                if (!process.HasExited) process.Kill();
                process.Dispose();
                throw;
            }
            catch
            {
                process.Dispose();
                throw;
            }
        }
    }
}
