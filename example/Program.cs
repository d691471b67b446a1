using System;
using System.Data;
using ZALLEVIO.Database;

namespace Example
{
    /// <summary>
    /// 示例：以调用者的方式使用ZALLEVIO.Database
    /// 连接设置：第一个参数或环境变量ZDB_MYSQL，默认连接127.0.0.1
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string mysql = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("ZDB_MYSQL")
                ?? "Host=127.0.0.1;Port=13306;Database=zdbtest;Username=zdb;Password=zdb_pw;SslMode=None;";

            #region MySql
            var db = new DBHelperMySql(mysql, true);
            db.ExecuteNonQuery("drop table if exists example_city");
            db.ExecuteNonQuery("create table example_city (id int primary key, name varchar(50))");
            var table = new DataTable();
            table.Columns.Add("id", typeof(int));
            table.Columns.Add("name", typeof(string));
            string[] names = { "北京", "上海", "广州", "深圳", "杭州", "成都", "武汉" };
            for (int i = 0; i < names.Length; i++)
            {
                table.Rows.Add(i + 1, names[i]);
            }
            db.BatchInsertData(table, "example_city");
            string pageSql = db.GetSelectPageSql("select id, name from example_city order by id", 3, 2);
            Console.WriteLine("MySql 第2页（每页3条）：" + pageSql);
            foreach (DataRow row in db.ExecuteSelectCommand(pageSql).Rows)
            {
                Console.WriteLine($"  {row["id"]} {row["name"]}");
            }
            #endregion
        }
    }
}
