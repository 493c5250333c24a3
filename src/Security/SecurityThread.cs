using System;
using System.Threading.Tasks;

namespace DuckEmulator.Security
{
    /// <summary>
    /// Holds one Task that is created cold, so nothing runs until Release is called.
    /// </summary>
    class SecurityThread
    {
        protected Task fTask;
        protected ThreadState fState = ThreadState.Null;

        /// <summary>
        /// Decides whether this SecurityThread is alive - true/false.
        /// </summary>
        internal bool Alive
        {
            get
            {
                // Alive only shows whether a task object is held, not whether it has finished.
                // Only Dispose makes it false.
                return ((this.fTask != null) ? true : false);
            }
        }

        internal SecurityThread()
        {
            this.fTask                  = null;
        }

        internal SecurityThread(Action Action)
        {
            this.Fill(Action, TaskCreationOptions.None);
        }

        internal SecurityThread(Action Action, TaskCreationOptions Options)
        {
            this.Fill(Action, Options);
        }

        internal void Fill(Action Action, TaskCreationOptions Opt)
        {
            this.fState                 = ThreadState.Filled;
            // The task is built but not started, so Release decides whether to start it or run it
            // inline.
            this.fTask                  = new Task(Action, System.Threading.CancellationToken.None, Opt);
        }
        /// <summary>
        /// Releases this SecurityThread.
        /// </summary>
        internal void Release()
        {
            // After Dispose the task is null, so returning here keeps GetTask() from being
            // dereferenced.
            if (this.GetState() == ThreadState.Disposed)
                return;

            if (this.GetTask().Status == TaskStatus.Running)
            {
                this.Synchronize();
                return;
            }

            try
            {
                this.GetTask().Start();
            }
            catch (Exception E)
            {
                // Starting a task that was already started throws in the library. That error is
                // rethrown as a SecurityException that keeps only its message.
                throw new SecurityException("SecurityTask could not be started. Errorcode: " + E.Message);
            }
        }

        /// <summary>
        /// Synchronizes this SecurityThread.
        /// </summary>
        internal void Synchronize()
        {
            // A task that has already started is left to run; only a cold one runs here, on this thread.
            if (!this.Alive || this.GetTask().Status != TaskStatus.Created)
                return;

            this.GetTask().RunSynchronously();
        }

        /// <summary>
        /// Sleeps this SecurityThread.
        /// </summary>
        internal void Sleep(int Milisec)
        {
            if (!this.Alive)
                return;

            // Any negative timeout, including -1 which Task.Wait reads as infinite, becomes 10 ms.
            if (Milisec < 0)
                Milisec = 10;

            this.fState = ThreadState.Waiting;

            // Waits up to the timeout for the task to finish and does not pause the task. The
            // state reads Waiting only while the caller is blocked.
            this.GetTask().Wait(Milisec, System.Threading.CancellationToken.None);

            this.fState = ThreadState.Running;
        }

        /// <summary>
        /// WaitForDispose.
        /// </summary>
        internal void WaitForDispose()
        {
            if (!this.Alive)
                return;

            this.fState = ThreadState.Waiting;
            // Blocks with no timeout until the task ends, then drops it through Dispose.
            this.GetTask().Wait(System.Threading.CancellationToken.None);
            this.Dispose();
        }

        internal void KeepAlive()
        {
            GC.KeepAlive(this.GetTask());
        }

        /// <summary>
        /// Optimizes the SecurityThread.
        /// </summary>
        internal void Optimize()
        {
            GC.Collect(GetGeneration(), GCCollectionMode.Optimized);
        }

        /// <summary>
        /// Restores the SecurityThread.
        /// </summary>
        internal void Restore()
        {
            GC.Collect(GetGeneration(), GCCollectionMode.Default);
        }

        /// <summary>
        /// Forces the SecurityThread.
        /// </summary>
        internal void Force()
        {
            GC.Collect(GetGeneration(), GCCollectionMode.Forced);
        }

        /// <summary>
        /// Returns the GC generation of the held task, used as the highest generation to collect.
        /// For example, generation 1 collects generations 0 and 1.
        /// </summary>
        private int GetGeneration()
        {
            return GC.GetGeneration(this.fTask);
        }

        /// <summary>
        /// Finailizes the SecurityThread.
        /// </summary>
        internal void Finialize()
        {
            if (!this.Alive)
                return;

            GC.SuppressFinalize(this.GetTask());
        }

        /// <summary>
        /// Gets the inner-SecurityThread
        /// </summary>
        internal Task GetTask()
        {
            return this.fTask;
        }

        /// <summary>
        /// Gets the current state
        /// </summary>
        internal ThreadState GetState()
        {
            return this.fState;
        }

        /// <summary>
        /// Disposes the Task and nullifies it.
        /// </summary>
        internal void Dispose()
        {
            this.fTask                  = null;
            this.fState                 = ThreadState.Disposed;
        }
    }
}
