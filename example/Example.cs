/*
 * Connects to the default SQL Server port on the local machine and creates a people table and an
 * add_person procedure in PostgreSQL syntax. It then adds one row through that procedure and
 * prints every row of three queries: the table itself, the schema names, and the table's column
 * names with their types.
 */
#:project ../src/MelneVex.Framework.csproj
using System.Data;
using System.Data.SqlClient;
using MelneVex.Framework;

var data = new Data { ConnectionString = "Data Source=127.0.0.1;User ID=sa;Password=sa" };
data.TestConnection();
data.ExecuteReader("CREATE TABLE IF NOT EXISTS people (id integer, name text); CREATE OR REPLACE PROCEDURE add_person(id integer, name text) LANGUAGE sql AS $$ INSERT INTO people VALUES (id, name) $$");
data.ExecuteNonQuery(new SqlCommand("add_person") { Parameters = { new SqlParameter("@id", 1), new SqlParameter("@name", "Ann") } });
foreach (var table in new[] { data.ExecuteReader("SELECT * FROM people"),
    data.GetDatabaseNames("SELECT schema_name FROM information_schema.schemata"),
    data.GetTableColumnsInfo("SELECT column_name, data_type FROM information_schema.columns WHERE table_name = 'people'") })
    foreach (DataRow row in table.Rows)
        Console.WriteLine(string.Join(" ", row.ItemArray));
