/*
 * Runs queries over one already open connection through a single reused command: setQuery resets
 * the text and parameters, addParameter fills them, and a run or get method executes. Each
 * execution goes through Run, which turns a MySqlException into a QueryException carrying the
 * failing SQL.
 */
using System;
using System.Data;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Exceptions;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using MySql.Data.MySqlClient;

namespace DuckEmulator.HabboHotel.Inside.Storage.MySql.Database
{
    class QueryAdapter : IQueryAdapter
    {
        private MySqlConnection Connection;
        private MySqlCommand Command;

        internal QueryAdapter(MySqlConnection Connection)
        {
            this.Connection = Connection;
            this.Command = Connection.CreateCommand();
        }

        public void setQuery(string query)
        {
            // Clearing here keeps a previous query's parameters out of the next one.
            Command.Parameters.Clear();
            Command.CommandText = query;
        }

        public void addParameter(string name, object value)
        {
            // The '@' is added here, so callers pass bare names that match '@name' in the query
            // text.
            Command.Parameters.AddWithValue("@" + name, value);
        }

        public void runQuery()
        {
            Run(() => Command.ExecuteNonQuery());
        }

        public void runFastQuery(string query)
        {
            setQuery(query);
            runQuery();
        }

        public DataTable getTable()
        {
            DataTable Table = new DataTable();
            Run(() => new MySqlDataAdapter(Command).Fill(Table));
            return Table;
        }

        public DataRow getRow()
        {
            DataTable Table = getTable();
            return Table.Rows.Count > 0 ? Table.Rows[0] : null;
        }

        public string getString()
        {
            object Value = null;
            Run(() => Value = Command.ExecuteScalar());
            // ExecuteScalar gives null for no rows and DBNull for a NULL value; both come back as
            // an empty string.
            return Value == null || Value is DBNull ? "" : Value.ToString();
        }

        private void Run(Action Query)
        {
            try
            {
                Query();
            }
            catch (MySqlException e)
            {
                throw new QueryException(e.Message, Command.CommandText);
            }
        }

        public void Dispose()
        {
            // Connection is set to null after closing, so a second Dispose does nothing.
            if (Connection != null)
            {
                Command.Dispose();
                Connection.Close();
                Connection = null;
            }
        }
    }
}
