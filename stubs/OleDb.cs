// Stand-in for the OLE DB provider of Windows Search (System.Data.OleDb): Mono's own OleDb
// throws "not implemented", so SearchLocal is built without System.Data and runs its SQL here,
// against the Windows Search stand-in's index (WindowsSearch.cs).
using System.Collections.Generic;
using Microsoft.Search.Interop;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        /// <summary>
        /// There is one provider here, the Windows Search stand-in, so the string isn't read.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
        }

        internal bool IsOpen { get; private set; }

        public void Open()
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class OleDbCommand
    {
        private readonly string m_sql;
        private readonly OleDbConnection m_connection;

        public OleDbCommand(string sql, OleDbConnection connection)
        {
            m_sql = sql;
            m_connection = connection;
        }

        public OleDbDataReader ExecuteReader()
        {
            if (m_connection == null || !m_connection.IsOpen)
            {
                throw new InvalidOperationException("ExecuteReader needs an open connection.");
            }
            return new OleDbDataReader(SystemIndex.Query(m_sql));
        }
    }

    public class OleDbDataReader
    {
        private readonly List<string[]> m_rows;
        private int m_nRow = -1;

        internal OleDbDataReader(List<string[]> rows)
        {
            m_rows = rows;
        }

        public bool Read()
        {
            return ++m_nRow < m_rows.Count;
        }

        public string GetString(int ordinal)
        {
            return m_rows[m_nRow][ordinal];
        }

        public void Close()
        {
        }
    }
}
