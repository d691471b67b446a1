/*
 * Exercises DBHelperMySql against a live MySQL-compatible server. It covers connection handling,
 * the three execute methods with and without parameters, batch insert, page SQL, the
 * dangerous-statement guard and error logging. Most data tests recreate their own table through
 * NewTable, so each starts empty with an int key and a nullable name. Failures are expected as
 * returned values (false, an empty string or an empty table) and as entries in the dated log file
 * that ErrorLogText reads. The guard throws ArgumentException instead.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Xunit;

namespace ZALLEVIO.Database.Tests
{
    /// <summary>
    /// DBHelperMySql on the MariaDB started by run.sh (connection string in ZDB_MYSQL).
    /// </summary>
    public class MySqlTests
    {
        /// <summary>
        /// The environment variable overrides the fallback, which points at a loopback host on a
        /// non-default port.
        /// </summary>
        static readonly string Conn = Environment.GetEnvironmentVariable("ZDB_MYSQL")
            ?? "Host=127.0.0.1;Port=13306;Database=zdbtest;Username=zdb;Password=zdb_pw;SslMode=None;";

        static DBHelperMySql NewTable(string table)
        {
            // Built with true so statements run without calling Open first.
            var db = new DBHelperMySql(Conn, true);
            db.ExecuteNonQuery($"drop table if exists {table}");
            // Every table made here has the same shape, so positional inserts like values (1, 'a')
            // work in each test.
            db.ExecuteNonQuery($"create table {table} (id int primary key, name varchar(50) null)");
            return db;
        }

        /// <summary>
        /// Today's error log, where LogFile puts it when there is no web context.
        /// </summary>
        internal static string ErrorLogText()
        {
            // Application.StartupPath comes from Windows Forms, and the file name is the local
            // date as yyyy-MM-dd. A missing file gives an empty string, so a Contains check on it
            // fails.
            string file = Path.Combine(Application.StartupPath, "ErrorLog", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        [Fact]
        public void OpenCloseByHandAndAutomatic()
        {
            // Without true there is no open connection: ExecuteScalar returns an empty string
            // until Open succeeds, and again after Close.
            var manual = new DBHelperMySql(Conn);
            Assert.Equal("", manual.ExecuteScalar("select 1"));
            Assert.True(manual.Open());
            Assert.Equal("1", manual.ExecuteScalar("select 1"));
            manual.Close();
            Assert.Equal("", manual.ExecuteScalar("select 1"));

            Assert.Equal("1", new DBHelperMySql(Conn, true).ExecuteScalar("select 1"));
            // A wrong password makes Open return false rather than throw.
            Assert.False(new DBHelperMySql(Conn.Replace("zdb_pw", "wrong"), true).Open());
        }

        [Fact]
        public void ExecuteNonQueryPlainAndWithParameters()
        {
            var db = NewTable("t_nonquery");
            Assert.True(db.ExecuteNonQuery("insert into t_nonquery values (1, 'a')"));
            // A null parameter value must be stored as SQL NULL, as the final count checks.
            Assert.True(db.ExecuteNonQuery("insert into t_nonquery values (@id, @name)",
                new[] { new MySqlParameter("@id", 2), new MySqlParameter("@name", null) }));
            // An insert that affects no rows returns false, but an update matching no rows returns
            // true.
            Assert.False(db.ExecuteNonQuery("insert into t_nonquery select * from t_nonquery where 1=0"));
            Assert.True(db.ExecuteNonQuery("update t_nonquery set name='x' where id=99"));
            Assert.Equal("1", db.ExecuteScalar("select count(*) from t_nonquery where id=2 and name is null"));
        }

        [Fact]
        public void ExecuteScalarPlainAndWithParameters()
        {
            var db = NewTable("t_scalar");
            db.ExecuteNonQuery("insert into t_scalar values (1, 'a'), (2, null)");
            Assert.Equal("a", db.ExecuteScalar("select name from t_scalar where id=1"));
            // A NULL value and a missing row both come back as an empty string, so the two cannot
            // be told apart.
            Assert.Equal("", db.ExecuteScalar("select name from t_scalar where id=@id", new[] { new MySqlParameter("@id", 2) }));
            Assert.Equal("", db.ExecuteScalar("select name from t_scalar where id=3"));
        }

        [Fact]
        public void ExecuteSelectCommandPlainAndWithParameters()
        {
            var db = NewTable("t_select");
            db.ExecuteNonQuery("insert into t_select values (1, 'a'), (2, 'b'), (3, 'c')");
            DataTable all = db.ExecuteSelectCommand("select id, name from t_select order by id");
            Assert.Equal(3, all.Rows.Count);
            // Rows in the returned table can be written to, so the columns are not read-only.
            all.Rows[0]["id"] = 10;
            Assert.Equal(10, Convert.ToInt32(all.Rows[0]["id"]));

            DataTable some = db.ExecuteSelectCommand("select name from t_select where id > @id order by id",
                new[] { new MySqlParameter("@id", 1) });
            Assert.Equal(new[] { "b", "c" }, new[] { some.Rows[0][0], some.Rows[1][0] });
        }

        [Fact]
        public void BatchInsertDataInsertsRowsAndRefusesEmpty()
        {
            var db = NewTable("t_batch");
            var table = new DataTable();
            table.Columns.Add("id", typeof(int));
            table.Columns.Add("name", typeof(string));
            // An empty table and null both return false and insert nothing.
            Assert.False(db.BatchInsertData(table, "t_batch"));
            Assert.False(db.BatchInsertData(null, "t_batch"));
            table.Rows.Add(1, "a");
            // DBNull.Value is stored as NULL and reads back as an empty string.
            table.Rows.Add(2, DBNull.Value);
            Assert.True(db.BatchInsertData(table, "t_batch"));
            Assert.Equal("2", db.ExecuteScalar("select count(*) from t_batch"));
            Assert.Equal("", db.ExecuteScalar("select name from t_batch where id=2"));
        }

        [Fact]
        public void GetSelectPageSqlSelectsThePage()
        {
            var db = NewTable("t_page");
            db.ExecuteNonQuery("insert into t_page values (1,'a'),(2,'b'),(3,'c'),(4,'d'),(5,'e')");
            // A page size of 2 and page 2 skip ids 1 and 2, leaving ids 3 and 4.
            string sql = db.GetSelectPageSql("select id from t_page order by id", 2, 2);
            DataTable page = db.ExecuteSelectCommand(sql);
            Assert.Equal(new[] { 3, 4 }, new[] { Convert.ToInt32(page.Rows[0][0]), Convert.ToInt32(page.Rows[1][0]) });
            Assert.Equal(2, page.Rows.Count);
        }

        [Fact]
        public void DangerousSqlThrowsToTheCaller()
        {
            var db = NewTable("t_guard");
            db.ExecuteNonQuery("insert into t_guard values (1, 'a')");
            // Both statements throw before running: a delete with no where, and an update with no
            // where stacked after a semicolon. The count below shows the row unchanged.
            Assert.Throws<ArgumentException>(() => db.ExecuteNonQuery("delete from t_guard"));
            Assert.Throws<ArgumentException>(() => db.ExecuteScalar("select 1; update t_guard set name='b'"));
            Assert.Equal("1", db.ExecuteScalar("select count(*) from t_guard where name='a'"));
        }

        [Fact]
        public void FailingStatementGivesFalseAndIsLogged()
        {
            var db = new DBHelperMySql(Conn, true);
            // A GUID in the table name makes the statement unique, so finding it in the log shows
            // this run wrote it.
            string sql = "insert into t_no_such_table_" + Guid.NewGuid().ToString("N") + " values (1)";
            Assert.False(db.ExecuteNonQuery(sql));
            // A failing select returns an empty table rather than null.
            Assert.Equal(0, db.ExecuteSelectCommand("select * from t_missing_" + Guid.NewGuid().ToString("N")).Rows.Count);
            Assert.Contains(sql, ErrorLogText());
        }
    }
}
