/*
 * Exercises DBHelperSqlServer's statement API on a live SQL Server. It covers connection string
 * building, ExecuteNonQuery's return rules, scalar and select reads, page SQL, table metadata and
 * error logging. Server and Conn are internal so the other SQL Server test classes can build
 * connections through this class. NewTable gives a test its own fresh table with an int key and a
 * nullable name. Failures are checked through return values and the same dated log file that
 * MySqlTests reads.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace ZALLEVIO.Database.Tests
{
    /// <summary>
    /// DBHelperSqlServer on the SQL Server stand-in started by run.sh (server in ZDB_SQLSERVER).
    /// </summary>
    public class SqlServerTests
    {
        /// <summary>
        /// The environment variable overrides the loopback default.
        /// </summary>
        internal static readonly string Server = Environment.GetEnvironmentVariable("ZDB_SQLSERVER") ?? "127.0.0.1";
        /// <summary>
        /// The database defaults to zdbtest, while other classes pass zdbcode, zdbsource and the
        /// restore targets; the login is always sa.
        /// </summary>
        internal static string Conn(string database = "zdbtest") => DBHelperSqlServer.GetConnectionString(Server, database, "sa", "pw");

        static DBHelperSqlServer NewTable(string table)
        {
            var db = new DBHelperSqlServer(Conn(), true);
            db.ExecuteNonQuery($"drop table if exists {table}");
            db.ExecuteNonQuery($"create table {table} (id int primary key, name nvarchar(50) null)");
            return db;
        }

        [Fact]
        public void GetConnectionStringOpensTheDatabase()
        {
            // The expected text lists Server, Database, Uid and Pwd in that order, each ending in
            // a semicolon.
            Assert.Equal("Server=h;Database=d;Uid=u;Pwd=p;", DBHelperSqlServer.GetConnectionString("h", "d", "u", "p"));
            var db = new DBHelperSqlServer(Conn());
            Assert.True(db.Open());
            Assert.Equal("1", db.ExecuteScalar("select 1"));
            db.Close();
            // After Close, ExecuteScalar gives an empty string instead of a value.
            Assert.Equal("", db.ExecuteScalar("select 1"));
        }

        [Fact]
        public void ExecuteNonQueryRules()
        {
            var db = NewTable("s_nonquery");
            Assert.True(db.ExecuteNonQuery("insert into s_nonquery values (1, 'a')"));
            Assert.True(db.ExecuteNonQuery("insert into s_nonquery values (@id, @name)",
                new[] { new SqlParameter("@id", 2), new SqlParameter("@name", null) }));
            // Inserts and deletes that touch no rows return false, with or without parameters,
            // while an update matching nothing returns true.
            Assert.False(db.ExecuteNonQuery("insert into s_nonquery select * from s_nonquery where 1=0"));
            Assert.False(db.ExecuteNonQuery("insert into s_nonquery select * from s_nonquery where id=@id", new[] { new SqlParameter("@id", 9) }));
            Assert.True(db.ExecuteNonQuery("update s_nonquery set name='x' where id=99"));
            Assert.False(db.ExecuteNonQuery("delete s_nonquery where id=99"));
            Assert.True(db.ExecuteNonQuery("delete s_nonquery where id=1"));
            Assert.Equal("1", db.ExecuteScalar("select count(*) from s_nonquery where name is null"));
            // truncate returns true and leaves the table empty.
            Assert.True(db.ExecuteNonQuery("truncate table s_nonquery"));
            Assert.Equal("0", db.ExecuteScalar("select count(*) from s_nonquery"));
        }

        [Fact]
        public void ExecuteScalarPlainAndWithParameters()
        {
            var db = NewTable("s_scalar");
            // Non-ASCII text round-trips through the nvarchar column.
            db.ExecuteNonQuery("insert into s_scalar values (1, '甲'), (2, null)");
            Assert.Equal("甲", db.ExecuteScalar("select name from s_scalar where id=1"));
            Assert.Equal("", db.ExecuteScalar("select name from s_scalar where id=@id", new[] { new SqlParameter("@id", 2) }));
            Assert.Equal("", db.ExecuteScalar("select name from s_scalar where id=3"));
        }

        [Fact]
        public void ExecuteSelectCommandPlainAndWithParameters()
        {
            var db = NewTable("s_select");
            db.ExecuteNonQuery("insert into s_select values (1, 'a'), (2, 'b'), (3, 'c')");
            DataTable all = db.ExecuteSelectCommand("select id, name from s_select order by id");
            Assert.Equal(3, all.Rows.Count);
            // Column types follow the database, so id comes back as int rather than string.
            Assert.Equal(typeof(int), all.Columns["id"].DataType);
            all.Rows[0]["name"] = "z";
            // A long parameter still compares with the int column: id > 1 and name <> c leave only
            // b.
            DataTable some = db.ExecuteSelectCommand("select name from s_select where id > @id and name <> @name order by id",
                new[] { new SqlParameter("@id", 1L), new SqlParameter("@name", "c") });
            Assert.Equal("b", Assert.Single(some.Rows.Cast<DataRow>())[0]);
        }

        [Fact]
        public void GetSelectPageSqlVerion2012SelectsThePage()
        {
            var db = NewTable("s_page");
            db.ExecuteNonQuery("insert into s_page values (1,'a'),(2,'b'),(3,'c'),(4,'d'),(5,'e')");
            // Read as page size 2 and page 3, the query skips four rows and returns only id 5.
            string sql = db.GetSelectPageSqlVerion2012("select id from s_page order by id", 2, 3);
            Assert.Equal(5, Convert.ToInt32(Assert.Single(db.ExecuteSelectCommand(sql).Rows.Cast<DataRow>())[0]));
        }

        [Fact]
        public void GetTableNameAndGetTableDetails()
        {
            var db = new DBHelperSqlServer(Conn(), true);
            db.ExecuteNonQuery("drop table if exists s_details");
            db.ExecuteNonQuery("create table s_details (id int identity(1,1) primary key, title nvarchar(50) null, price decimal(18,2) not null default 0)");
            Assert.Contains("s_details", db.GetTableName());

            DataTable details = db.GetTableDetails("s_details");
            // Only the first row carries the table name, and later rows are empty. The identity
            // and key columns hold a check mark or an empty string.
            Assert.Equal(new[] { "s_details", "", "" }, details.Rows.Cast<DataRow>().Select(r => r["表名"]));
            Assert.Equal(new[] { "id", "title", "price" }, details.Rows.Cast<DataRow>().Select(r => r["字段名"]));
            Assert.Equal(new[] { "int", "nvarchar", "decimal" }, details.Rows.Cast<DataRow>().Select(r => r["类型"]));
            Assert.Equal(new[] { "√", "", "" }, details.Rows.Cast<DataRow>().Select(r => r["标识"]));
            Assert.Equal(new[] { "√", "", "" }, details.Rows.Cast<DataRow>().Select(r => r["主键"]));
            Assert.Equal(new[] { "", "√", "" }, details.Rows.Cast<DataRow>().Select(r => r["允许空"]));
            // nvarchar(50) reports length 50, and decimal(18,2) reports 18 with scale 2 in the
            // next column. The default reads as the plain text 0.
            Assert.Equal(new[] { 50, 18 }, new[] { Convert.ToInt32(details.Rows[1]["长度"]), Convert.ToInt32(details.Rows[2]["长度"]) });
            Assert.Equal(2, Convert.ToInt32(details.Rows[2]["小数位数"]));
            Assert.Equal("0", details.Rows[2]["默认值"]);
        }

        [Fact]
        public void FailingStatementGivesFalseAndIsLogged()
        {
            var db = new DBHelperSqlServer(Conn(), true);
            // A GUID table name ties the log entry to this run, and the entry goes to the same
            // dated file that MySqlTests.ErrorLogText reads.
            string sql = "insert into s_missing_" + Guid.NewGuid().ToString("N") + " values (1)";
            Assert.False(db.ExecuteNonQuery(sql));
            Assert.Contains(sql, MySqlTests.ErrorLogText());
        }
    }
}
