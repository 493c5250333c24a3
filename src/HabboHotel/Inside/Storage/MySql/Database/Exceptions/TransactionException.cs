/*
 * Exception type with a message, for failures raised during MySQL database transactions.
 */
using System;

namespace DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Exceptions
{
    class TransactionException : Exception
    {
        internal TransactionException(string message)
            : base(message)
        {

        }
    }
}
