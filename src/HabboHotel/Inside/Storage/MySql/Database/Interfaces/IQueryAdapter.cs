using System;
using System.Data;

namespace DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces
{
    /// <summary>
    /// One pooled connection's queries; disposing it hands the connection back.
    /// </summary>
    interface IQueryAdapter : IDisposable
    {
        void setQuery(string query);
        void addParameter(string name, object value);
        void runQuery();
        void runFastQuery(string query);
        DataTable getTable();
        DataRow getRow();
        string getString();
    }
}
