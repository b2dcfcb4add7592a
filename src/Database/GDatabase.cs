using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Telvovio.Support.Database
{
    /// <summary>
    /// A thin layer over an ADO.NET connection of any provider, handed in by the caller.
    /// </summary>
    public class GDatabase
    {
        private DbConnection _connection;

        public GDatabase(DbConnection a_connection)
        {
            this._connection = a_connection;
        }

        public bool Connected
        {
            get { return this._connection != null && this._connection.State == ConnectionState.Open; }
        }

        /// <summary>
        /// Closes the connection; with a_dispose it is disposed too and can't be opened again.
        /// </summary>
        public void Disconnect(bool a_dispose)
        {
            this._connection.Close();
            if (a_dispose)
            {
                this._connection.Dispose();
                this._connection = null;
            }
        }

        /// <summary>
        /// Runs a query whose values are bound as the parameters @p0, @p1, ... and returns its rows; a closed connection is opened first.
        /// </summary>
        public List<object[]> Select(string a_sql, params object[] a_values)
        {
            if (!this.Connected)
                this._connection.Open();
            using DbCommand v_command = this._connection.CreateCommand();
            v_command.CommandText = a_sql;
            for (int i = 0; i < a_values.Length; i++)
            {
                DbParameter v_parameter = v_command.CreateParameter();
                v_parameter.ParameterName = "@p" + i;
                v_parameter.Value = a_values[i];
                v_command.Parameters.Add(v_parameter);
            }
            List<object[]> v_rows = new List<object[]>();
            using DbDataReader v_reader = v_command.ExecuteReader();
            while (v_reader.Read())
            {
                object[] v_row = new object[v_reader.FieldCount];
                v_reader.GetValues(v_row);
                v_rows.Add(v_row);
            }
            return v_rows;
        }
    }
}
