/*
 * Exception carrying the query text alongside its error message.
 */
using System;

namespace DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Exceptions
{
    class QueryException : Exception
    {
        private string query;
        /// <summary>
        /// The message goes to the base Exception; getQuery returns the stored query.
        /// </summary>
        internal QueryException(string message, string query) : base(message)
        {
            this.query = query;
        }

        internal string getQuery()
        {
            return this.query;
        }
    }
}
