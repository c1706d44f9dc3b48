/*
 * Runs SQL over one static SqlConnection shared by every instance and returns results as DataTable
 * objects. The string-based methods put their text into the instance's reused cmd and pass it to
 * ExecuteReader(SqlCommand), which copies the reader's columns and rows into a new table. Each
 * call locks on conn, then opens, runs and closes the connection, so calls from all instances run
 * one at a time. ConnectionString must be set before any call opens the connection.
 */
using System.Data.SqlClient;
using System.Data;

namespace MelneVex.Framework
{
    /// <summary>
    /// Класс для работы с БД и управления данными
    /// </summary>
    public class Data
    {
        /// <summary>
        /// выполняет запрос
        /// </summary>
        public DataTable ExecuteReader(SqlCommand command)
        {
            // Locking the static connection serializes every instance, and the finally below
            // closes it even when the query throws.
            lock (conn)
            try
            {
                // The using disposes the caller's command when the method returns or throws.
                using (command)
                {
                    command.Connection = conn;
                    DataTable result = new DataTable();
                    // A connection left open is closed first because Open on an already open
                    // connection throws.
                    if (conn.State == ConnectionState.Open)
                        conn.Close();

                    conn.Open();

                    SqlDataReader sqlDataReader = command.ExecuteReader();

                    // Columns are built from the reader before any row is read: a result with Id
                    // int and Name nvarchar gives two columns typed Int32 and String.
                    for (int i = 0; i < sqlDataReader.FieldCount; i++)
                    {
                        DataColumn col = new DataColumn();
                        col.ColumnName = sqlDataReader.GetName(i);
                        col.DataType = sqlDataReader.GetFieldType(i);
                        result.Columns.Add(col);
                    }

                    while (sqlDataReader.Read())
                    {
                        DataRow row = result.NewRow();
                        for (int i = 0; i < sqlDataReader.FieldCount; i++)
                        {
                            // Database NULLs arrive as DBNull.Value and are stored in the row as
                            // they are.
                            row[i] = sqlDataReader[i];
                        }
                        result.Rows.Add(row);
                    }

                    sqlDataReader.Close();
                    return result;
                }
            }
            finally
            {
                conn.Close();
            }
        }
        
        /// <summary>
        /// выполняет запрос, не возвращает ничего
        /// </summary>
        public void ExecuteNonQuery(SqlCommand command)
        {
            lock (conn)
            try
            {
                command.Connection = conn;
                using (command)
                {
                    // Every command passed here runs as a stored procedure, so its CommandText
                    // must be a procedure name.
                    command.CommandType = CommandType.StoredProcedure;
                    if (conn.State == ConnectionState.Open)
                        conn.Close();
                    
                    conn.Open();
                    
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                conn.Close();
            }
        }

        #region Data

        /// <summary>
        /// One command per instance: the string-based methods overwrite only its CommandText.
        /// </summary>
        protected SqlCommand cmd = new SqlCommand();
        static protected SqlConnection conn = new SqlConnection();

        #region Properties

        /// <summary>
        /// Строка подключения
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return conn.ConnectionString;
            }
            set
            {
                // The connection is static, so setting this changes it for all instances.
                conn.ConnectionString = value;
            }
        }
        
        #endregion
        #endregion
        #region Методы

        /// <summary>
        /// возвращает таблицу с именами схемы
        /// </summary>
        public DataTable GetDatabaseNames(string commandString)
        {
            lock (conn)
            {
                cmd.CommandText = commandString;
                // ExecuteReader takes the same lock again, which works because Monitor locks are
                // reentrant on the same thread.
                return ExecuteReader(cmd);
            }
        }
        
        /// <summary>
        /// Тест подключения
        /// </summary>
        public void TestConnection()
        {
            lock (conn)
            {
                // Runs no query: a bad connection string or an unreachable server surfaces as an
                // exception from Open.
                conn.Open();
                conn.Close();
            }
        }

        /// <summary>
        /// выполнить запрос с возвратом данных
        /// </summary>
        public DataTable ExecuteReader(string commandString)
        {
            lock (conn)
            {
                cmd.CommandText = commandString;
                return ExecuteReader(cmd);
            }
        }


        /// <summary>
        /// Возвращает информацию о таблице и ее колонках
        /// </summary>
        public DataTable GetTableColumnsInfo(string commandString)
        {
            // When the connection is closed, Fill opens it and closes it again afterwards, so this
            // method needs no explicit Open.
            SqlDataAdapter dataAdapter = new SqlDataAdapter(commandString, conn);
            DataTable tableScheme = new DataTable();
            lock (conn)
            dataAdapter.Fill(tableScheme);
            return tableScheme;
        }

        #endregion
    }
       

}
