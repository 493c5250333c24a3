/*
 * Exception type with a message, for failures raised by the MySQL database layer.
 */
using System;

namespace DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Exceptions
{
    class DatabaseException : Exception
    {
        internal DatabaseException(string message)
            : base(message)
        {

        }
    }
}
