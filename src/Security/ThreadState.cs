namespace DuckEmulator.Security
{
    /// <summary>
    /// Declared order gives Null 0 to Disposed 4.
    /// </summary>
    enum ThreadState
    {
        Null,
        Filled,
        Waiting,
        Running,
        Disposed
    }
}
