/*
 * Runs the library against two servers in turn. On MySQL it recreates a table, bulk-inserts seven
 * rows from a DataTable, builds a paged query for the second page of three rows, and prints that
 * page. On SQL Server it recreates a table with an identity column and writes generated model and
 * business-logic classes for it into an output folder. The SQL Server command helper and the code
 * generator are built from the same server, database and credentials, so the generator reads the
 * table the helper has just created.
 */
using System;
using System.Data;
using System.IO;
using ZALLEVIO.Database;

namespace Example
{
    /// <summary>
    /// 示例：以调用者的方式使用ZALLEVIO.Database
    /// 连接设置：第一个参数或环境变量ZDB_MYSQL，默认连接127.0.0.1；
    /// SQL Server地址：环境变量ZDB_SQLSERVER，默认127.0.0.1；生成的代码写入第二个参数指定的目录，默认./out
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string mysql = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("ZDB_MYSQL")
                ?? "Host=127.0.0.1;Port=13306;Database=zdbtest;Username=zdb;Password=zdb_pw;SslMode=None;";

            #region MySql
            var db = new DBHelperMySql(mysql, true);
            // Dropping the table first lets the example run again against the same database
            // without failing on create.
            db.ExecuteNonQuery("drop table if exists example_city");
            db.ExecuteNonQuery("create table example_city (id int primary key, name varchar(50))");
            // The DataTable's column names match the table's columns, so the batch insert can map
            // them by name.
            var table = new DataTable();
            table.Columns.Add("id", typeof(int));
            table.Columns.Add("name", typeof(string));
            string[] names = { "北京", "上海", "广州", "深圳", "杭州", "成都", "武汉" };
            for (int i = 0; i < names.Length; i++)
            {
                table.Rows.Add(i + 1, names[i]);
            }
            db.BatchInsertData(table, "example_city");
            // Ids 1 to 7 at three per page make pages of 3, 3 and 1 rows, so the second page
            // printed below should hold ids 4 to 6.
            string pageSql = db.GetSelectPageSql("select id, name from example_city order by id", 3, 2);
            Console.WriteLine("MySql 第2页（每页3条）：" + pageSql);
            foreach (DataRow row in db.ExecuteSelectCommand(pageSql).Rows)
            {
                Console.WriteLine($"  {row["id"]} {row["name"]}");
            }
            #endregion

            #region SqlServer 代码生成
            string server = Environment.GetEnvironmentVariable("ZDB_SQLSERVER") ?? "127.0.0.1";
            string outFolder = args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "out");
            var sqlServer = new DBHelperSqlServer(DBHelperSqlServer.GetConnectionString(server, "example", "sa", "pw"), true);
            sqlServer.ExecuteNonQuery("drop table if exists city_info");
            sqlServer.ExecuteNonQuery("create table city_info (city_id int identity(1,1) primary key, city_name nvarchar(50), population bigint)");
            var autoCode = new AutoCodeSqlServer(server, "example", "sa", "pw");
            string modelFile = Path.Combine(outFolder, "CityInfo.cs");
            string bllFile = Path.Combine(outFolder, "CityInfoBll.cs");
            // The && short-circuits: the business-logic file is generated and written only after
            // the model file was written, and the paths are printed only when both writes return
            // true.
            if (autoCode.WriterFile(modelFile, autoCode.CreateModelCode("city_info")) && autoCode.WriterFile(bllFile, autoCode.CreateBllCode("city_info")))
            {
                Console.WriteLine("SqlServer 生成的代码：");
                Console.WriteLine("  " + modelFile);
                Console.WriteLine("  " + bllFile);
            }
            #endregion
        }
    }
}
