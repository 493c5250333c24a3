/*
 * Lets a ReaderWriterLockSlim be held for the span of a using block: ReadLock or WriteLock enters
 * the lock inside the struct's constructor, and the struct's Dispose exits it.
 */
using System;
using System.Threading;

namespace DuckEmulator.Security
{
    static class RWLSExtension
    {
        public static ReadLockExt ReadLock(
            this ReaderWriterLockSlim readerWriterLock)
        {
            return new ReadLockExt(readerWriterLock);
        }

        public static WriteLockExt WriteLock(
            this ReaderWriterLockSlim readerWriterLock)
        {
            return new WriteLockExt(readerWriterLock);
        }

        public struct ReadLockExt : IDisposable
        {
            private readonly ReaderWriterLockSlim readerWriterLock;

            public ReadLockExt(
                ReaderWriterLockSlim readerWriterLock)
            {
                // The lock is entered before the field is set; if entering throws, as
                // ReaderWriterLockSlim does on a recursive entry under its default policy, no
                // struct exists and nothing is exited.
                readerWriterLock.EnterReadLock();
                this.readerWriterLock = readerWriterLock;
            }

            public void Dispose()
            {
                readerWriterLock.ExitReadLock();
                GC.SuppressFinalize(this);
            }
        }

        public struct WriteLockExt : IDisposable
        {
            private readonly ReaderWriterLockSlim readerWriterLock;

            public WriteLockExt(
                ReaderWriterLockSlim readerWriterLock)
            {
                // This is the same pairing for exclusive access, held from the WriteLock call
                // until the using block ends.
                readerWriterLock.EnterWriteLock();
                this.readerWriterLock = readerWriterLock;
            }

            public void Dispose()
            {
                readerWriterLock.ExitWriteLock();
                GC.SuppressFinalize(this);
            }
        }
    }
}
