using System;
using System.Threading;
using System.Threading.Tasks;

namespace DuckEmulator.Security
{
    /// <summary>
    /// A SecurityThread that runs its action once every interval, from Release until Dispose.
    /// </summary>
    class SecurityTimer : SecurityThread
    {
        internal SecurityTimer(int Milliseconds, Action Action)
        {
            // LongRunning hints at a dedicated thread, since the loop sleeps for whole intervals.
            this.Fill(() =>
            {
                while (this.GetState() != ThreadState.Disposed)
                {
                    // Sleeping before acting puts the first run one interval after Release.
                    Thread.Sleep(Milliseconds);

                    // Checked again after the sleep, so a Dispose during the wait skips the run.
                    if (this.GetState() == ThreadState.Disposed)
                        break;

                    try
                    {
                        Action();
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and the loop goes on, so one failed run never
                        // stops the timer.
                        DuckEnvironment.WriteLine(e.ToString(), ConsoleColor.Red);
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }
    }
}
