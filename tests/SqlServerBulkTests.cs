/*
 * Covers DBHelperSqlServer's bulk import and its database file operations against a live SQL
 * Server. Rows builds a two-column DataTable from flat id/name pairs, and Names flattens a table
 * to one sorted string, so each check compares one value. The batch insert tests show rows
 * replaced on key matches, kept identity values, column mapping, and plain appending when there is
 * no key. The last test backs up one database, restores and attaches it under new names, then
 * detaches.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace ZALLEVIO.Database.Tests
{
    /// <summary>
    /// DBHelperSqlServer's bulk import, backup/restore and attach/detach on the SQL Server stand-in.
    /// </summary>
    public class SqlServerBulkTests
    {
        static DataTable Rows(string idColumn, string nameColumn, params object[] idNamePairs)
        {
            var table = new DataTable();
            table.Columns.Add(idColumn, typeof(int));
            table.Columns.Add(nameColumn, typeof(string));
            // Values are read two at a time: 2, "new2", 3, "new3" gives rows (2, new2) and (3,
            // new3).
            for (int i = 0; i < idNamePairs.Length; i += 2)
            {
                table.Rows.Add(idNamePairs[i], idNamePairs[i + 1]);
            }
            return table;
        }

        /// <summary>
        /// Rows sorted by id then name become id followed by name, joined by commas, for example
        /// 1old1,2new2.
        /// </summary>
        static string Names(DBHelperSqlServer db, string table) =>
            string.Join(",", db.ExecuteSelectCommand($"select id, name from {table} order by id, name").Rows.Cast<DataRow>().Select(r => $"{r[0]}{r[1]}"));

        [Fact]
        public void BatchInsertDataReplacesRowsWithExistingKeys()
        {
            var db = new DBHelperSqlServer(SqlServerTests.Conn());
            // Opened by hand so one session lasts across calls, which lets the session-scoped
            // #s_batch check below run on the same connection.
            Assert.True(db.Open());
            db.ExecuteNonQuery("drop table if exists s_batch");
            db.ExecuteNonQuery("create table s_batch (id int primary key, name nvarchar(50) null unique)");
            db.ExecuteNonQuery("insert into s_batch values (1, 'old1'), (2, 'old2')");

            // Key 2 exists, so its row is replaced; key 3 is new and added; key 1 stays as it was.
            Assert.True(db.BatchInsertData(Rows("id", "name", 2, "new2", 3, "new3"), "s_batch"));
            Assert.Equal("1old1,2new2,3new3", Names(db, "s_batch"));
            Assert.True(db.BatchInsertData(Rows("id", "name", 1, "new1"), "s_batch"));
            Assert.Equal("1new1,2new2,3new3", Names(db, "s_batch"));
            // A key repeated within the incoming rows makes the import fail. An empty string means
            // the count query itself failed, since count on an existing table would give a number,
            // so #s_batch is gone afterwards.
            Assert.False(db.BatchInsertData(Rows("id", "name", 4, "a", 4, "b"), "s_batch"));
            Assert.Equal("", db.ExecuteScalar("select count(1) from [#s_batch]"));
            // the insert fails on the unique name after row 1 was deleted: the delete is undone
            Assert.False(db.BatchInsertData(Rows("id", "name", 1, "new2"), "s_batch"));
            // Reading back through a fresh connection after Close shows the failed imports left
            // the earlier rows unchanged.
            db.Close();
            Assert.Equal("1new1,2new2,3new3", Names(new DBHelperSqlServer(SqlServerTests.Conn(), true), "s_batch"));
        }

        [Fact]
        public void BatchInsertDataKeepsIdentityKeys()
        {
            var db = new DBHelperSqlServer(SqlServerTests.Conn(), true);
            db.ExecuteNonQuery("drop table if exists s_identity");
            db.ExecuteNonQuery("create table s_identity (id int identity(1,1) primary key, name nvarchar(50))");
            db.ExecuteNonQuery("insert into s_identity (name) values ('a'), ('b'), ('c')");
            // Key 3 replaces the existing identity row and key 5 is inserted with its given value,
            // so id 4 stays unused.
            Assert.True(db.BatchInsertData(Rows("id", "name", 3, "c2", 5, "e"), "s_identity"));
            Assert.Equal("1a,2b,3c2,5e", Names(db, "s_identity"));
        }

        [Fact]
        public void BatchInsertDataMapsColumnsAndAppendsWithoutKey()
        {
            var db = new DBHelperSqlServer(SqlServerTests.Conn(), true);
            db.ExecuteNonQuery("drop table if exists s_nokey");
            db.ExecuteNonQuery("create table s_nokey (id int, name nvarchar(50))");
            db.ExecuteNonQuery("insert into s_nokey values (1, 'a')");
            // The source column names differ from the table's, and the two arrays pair them by
            // position. With no key, the existing row 1a stays and a second id 1 is appended.
            Assert.True(db.BatchInsertData(Rows("编号", "名称", 1, "b", 2, "c"), "s_nokey", new[] { "编号", "名称" }, new[] { "id", "name" }));
            Assert.Equal("1a,1b,2c", Names(db, "s_nokey"));
        }

        [Fact]
        public void BackupRestoreAttachAndDetach()
        {
            var db = new DBHelperSqlServer(SqlServerTests.Conn("zdbsource"), true);
            db.ExecuteNonQuery("drop table if exists s_backup");
            db.ExecuteNonQuery("create table s_backup (id int primary key, name nvarchar(50))");
            db.ExecuteNonQuery("insert into s_backup values (1, 'a'), (2, 'b')");
            // A GUID file name in the temp directory keeps backup files of separate runs apart.
            string bak = Path.Combine(Path.GetTempPath(), "zdb_" + Guid.NewGuid().ToString("N") + ".bak");

            Assert.True(db.BackupDatabase("zdbsource", bak));
            Assert.True(db.RestoreDatabase("zdbrestored", bak));
            Assert.Equal("1a,2b", Names(new DBHelperSqlServer(SqlServerTests.Conn("zdbrestored"), true), "s_backup"));

            // The backup file is given as the data file with a derived log path. s_backup must
            // then be listed in zdbattached.
            Assert.True(db.AttachDatabase("zdbattached", bak, bak + ".ldf"));
            Assert.Contains("s_backup", new DBHelperSqlServer(SqlServerTests.Conn("zdbattached"), true).GetTableName());
            Assert.True(db.DetachDatabase("zdbattached"));
            // After detach, a new connection to that name no longer lists s_backup.
            Assert.DoesNotContain("s_backup", new DBHelperSqlServer(SqlServerTests.Conn("zdbattached"), true).GetTableName());
            File.Delete(bak);
        }
    }
}
