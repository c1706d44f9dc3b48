/*
 * Tests Data against the in-process SqlServer listener, which is started once on a free loopback
 * port. For every test, the constructor rebuilds test_rows with rows (1, one) and (2, NULL) and
 * defines the test_add procedure. Each fact then checks one Data method's rows or its
 * SqlException.
 */
using System.Data;
using System.Data.SqlClient;
using MelneVex.Framework;
using Xunit;

public class DataTests
{
    /// <summary>
    /// Start(0) lets the OS pick a free port and returns it. Because the field is static, this runs
    /// once for the class, and the connection string adds the port after a comma.
    /// </summary>
    static readonly int Port = SqlServer.Start(0);
    readonly Data data = new Data { ConnectionString = $"Data Source=127.0.0.1,{Port};User ID=sa;Password=sa" };

    static object[] Values(DataTable table) => table.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray).ToArray();

    static SqlCommand Command(string text, int id, string name) =>
        new SqlCommand(text) { Parameters = { new SqlParameter("@id", id), new SqlParameter("@name", name) } };

    public DataTests()
    {
        // xUnit creates a new instance for every test, so dropping and recreating the table here
        // removes rows that test_add inserted in earlier tests.
        data.ExecuteReader("DROP TABLE IF EXISTS test_rows; CREATE TABLE test_rows (id integer, name text); CREATE OR REPLACE PROCEDURE test_add(id integer, name text) LANGUAGE sql AS $$ INSERT INTO test_rows VALUES (id, name) $$");
        data.ExecuteReader(Command("INSERT INTO test_rows VALUES (@id, @name), (2, NULL)", 1, "one"));
    }

    [Fact]
    public void TestConnection_throws_when_nothing_listens() => Assert.Throws<SqlException>(
        new Data { ConnectionString = "Data Source=127.0.0.1,1;User ID=sa;Password=sa;Connect Timeout=1" }.TestConnection);

    [Fact]
    public void TestConnection_connects() => data.TestConnection();

    [Fact]
    public void ExecuteReader_keeps_names_types_and_nulls_and_survives_errors()
    {
        Assert.Equal(new object[] { 1, "one", 2, DBNull.Value }, Values(data.ExecuteReader("SELECT * FROM test_rows ORDER BY id")));
        Assert.Throws<SqlException>(() => data.ExecuteReader("SELECT * FROM no_such_table"));
        var columns = data.ExecuteReader("SELECT * FROM test_rows WHERE id < 0").Columns;
        Assert.Equal((typeof(int), typeof(string)), (columns["id"].DataType, columns["name"].DataType));
        // Twenty concurrent calls alternate SELECT 0 and SELECT 1, so each call must get its own
        // reply: an even i expects 0 and an odd i expects 1.
        Parallel.For(0, 20, i => Assert.Equal(i % 2, data.ExecuteReader(i % 2 == 0 ? "SELECT 0" : "SELECT 1").Rows[0][0]));
    }

    [Fact]
    public void ExecuteReader_with_parameters_returns_the_matching_rows() =>
        Assert.Equal([1], Values(data.ExecuteReader(Command("SELECT id FROM test_rows WHERE id = @id OR name = @name", 1, "two"))));

    [Fact]
    public void ExecuteNonQuery_runs_a_stored_procedure()
    {
        data.ExecuteNonQuery(Command("test_add", 5, "five"));
        Assert.Equal(["five"], Values(data.ExecuteReader("SELECT name FROM test_rows WHERE id = 5")));
    }

    [Fact]
    public void GetDatabaseNames_lists_the_schemas() =>
        Assert.Contains("public", Values(data.GetDatabaseNames("SELECT schema_name FROM information_schema.schemata")));

    [Fact]
    public void GetTableColumnsInfo_lists_the_columns_and_their_types() => Assert.Equal(["id", "integer", "name", "text"], Values(
        data.GetTableColumnsInfo("SELECT column_name, data_type FROM information_schema.columns WHERE table_name = 'test_rows' ORDER BY ordinal_position")));
}
