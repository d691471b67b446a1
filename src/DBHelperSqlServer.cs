/*
 * Runs SQL against SQL Server through a single SqlCommand and its SqlConnection, returning
 * booleans, strings or DataTables and writing any exception plus the SQL text to LogFile instead
 * of rethrowing it. Each execute method passes the statement to SqlManager.CheckDangerousSql, sets
 * CommandText on the shared command, opens the connection before and closes it after when auto
 * open/close is on, and clears added parameters in finally. Without auto open/close the caller
 * must call Open first and Close when done. BatchInsertData chains these calls on one session:
 * bulk copy into a #temp table, delete rows with matching primary keys, then insert inside a
 * transaction. Schema helpers read the system catalog for tables, columns and keys.
 */
using System.Data;
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZALLEVIO.Database
{
    /// <summary>
    /// SqlServer数据库助手类
    /// </summary>
    public class DBHelperSqlServer
    {
        #region 常用sql语句

        /// <summary>
        /// 查询表名与记录条数
        /// </summary>
        public const string SqlDemoGetAllTableRowCount = @"select a.name as 表名,max(b.rows) as 记录条数 from sysobjects a,sysindexes b
                                                            where a.id=b.id  and a.xtype='u'
                                                            group by a.name
                                                            order by max(b.rows) desc";
        #endregion

        #region 常用属性

        /// <summary>
        /// 连接字符串demo
        /// </summary>
        public const string DemoConnection = "Server=IP地址;Database=数据库名称;Uid=账号;Pwd=密码;";

        /// <summary>
        /// 获取链接字符串
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="databaseName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string GetConnectionString(string ip, string databaseName, string userName, string password)
        {
            // Values are inserted verbatim, e.g. ("host","db","user","pw") gives
            // "Server=host;Database=db;Uid=user;Pwd=pw;".
            string connectionStr = string.Format("Server={0};Database={1};Uid={2};Pwd={3};", ip, databaseName, userName, password);
            return connectionStr;
        }

        #endregion




        /// <summary>
        /// 命令
        /// </summary>
        readonly SqlCommand _cmd = new SqlCommand();


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="connection"></param>
        public DBHelperSqlServer(string connection)
        {
            // The connection is created but not opened. Its state starts Closed, and with this
            // constructor _isAutoOpenClose stays false, so the caller must call Open before any
            // execute method.
            _cmd.Connection = new SqlConnection(connection);
        }

        /// <summary>
        /// 是否在语句执行前自动打开、执行后自动关闭链接
        /// </summary>
        private bool _isAutoOpenClose;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="isAutoOpenClose">是否在语句执行前自动打开、执行后自动关闭链接</param>
        public DBHelperSqlServer(string connection, bool isAutoOpenClose)
        {
            _cmd.Connection = new SqlConnection(connection);
            // When this flag is true, every execute method opens the connection before its
            // statement and closes it after. Session state such as #temp tables and open
            // transactions is then not kept between calls. BatchInsertData turns the flag off for
            // its duration so that its statements share one session.
            _isAutoOpenClose = isAutoOpenClose;
        }

        #region 公共函数

        /// <summary>
        /// 打开数据库连接
        /// </summary>
        /// <returns>true表示打开成功</returns>
        public bool Open()
        {
            var isOk = true;
            try
            {
                // A Broken connection must be closed before Open can succeed. Open, Connecting and
                // Executing states are left as they are, so calling this on an open connection
                // does nothing and returns true.
                if (_cmd.Connection.State == ConnectionState.Broken)
                {
                    _cmd.Connection.Close();
                    _cmd.Connection.Open();
                }
                else if (_cmd.Connection.State == ConnectionState.Closed)
                {
                    _cmd.Connection.Open();
                }
            }
            catch (Exception e)
            {
                // Failures show up only in the return value. The execute methods ignore that
                // value, so a failed open surfaces as the following execute throwing and being
                // logged.
                isOk = false;
                LogFile.AddErrorLog(e);
            }
            return isOk;
        }

        /// <summary>
        /// 关闭数据库连接
        /// </summary>
        public void Close()
        {
            try
            {
                // Skips Close only when the connection is already Closed. Any other state, Broken
                // included, is closed.
                if (_cmd.Connection.State != ConnectionState.Closed)
                {
                    _cmd.Connection.Close();
                }
            }
            catch (Exception e)
            {
                LogFile.AddErrorLog(e);
            }
        }

        /// <summary>
        /// 执行一条数据库增删改sql语句
        /// </summary>
        /// <param name="safeSql">安全的sql语句</param>
        /// <returns>true表示执行成功</returns>
        public bool ExecuteNonQuery(string safeSql)
        {
            // The check runs before the try, so whatever it throws reaches the caller instead of
            // being logged.
            SqlManager.CheckDangerousSql(safeSql);
            // Stays -1 if execution throws, which makes the method return false.
            var result = -1;
            _cmd.CommandText = safeSql;
            try
            {
                if (_isAutoOpenClose)
                {
                    Open();
                }
                // The raw count is the number of rows affected for INSERT, UPDATE and DELETE, and
                // -1 for other statements such as DDL or BEGIN TRANSACTION.
                result = _cmd.ExecuteNonQuery();
                // The next two overrides count a statement as a success once it runs without
                // throwing if it contains "truncate" anywhere (case-insensitive) or starts with
                // "update". For example, an UPDATE that matches zero rows still returns true.
                if (safeSql.ToLower().Contains("truncate"))
                {
                    result = 1;
                }
                if (safeSql.ToLower().Trim().StartsWith("update"))
                {
                    result = 1;
                }
            }
            catch (Exception e)
            {
                LogFile.AddErrorLog(e);
                LogFile.AddErrorLog(safeSql);
            }
            finally
            {
                if (_isAutoOpenClose)
                {
                    Close();
                }
            }
            // Other statements that return -1, such as "begin transaction" or "drop table", report
            // false even when they succeed. BatchInsertData ignores those results.
            return result > 0;
        }

        /// <summary>
        /// 执行一条参数化数据库增删改sql语句
        /// </summary>
        /// <param name="sql">原生sql语句</param>
        /// <param name="arrParam">sql参数集合</param>
        /// <returns>true表示执行成功</returns>
        public bool ExecuteNonQuery(string sql, SqlParameter[] arrParam)
        {
            SqlManager.CheckDangerousSql(sql);
            CheckSqlParameter(arrParam);
            _cmd.CommandText = sql;
            // Parameters are added before the try block. The finally block clears them so that the
            // shared command starts the next call with an empty collection.
            _cmd.Parameters.AddRange(arrParam);
            var isOk = false;
            try
            {
                if (_isAutoOpenClose)
                {
                    Open();
                }
                var result = _cmd.ExecuteNonQuery();
                // Any statement that runs without throwing counts as a success, except an INSERT,
                // which also needs at least one affected row. For example, a DELETE matching
                // nothing returns true, while an INSERT…SELECT copying zero rows returns false.
                isOk = true;
                if (sql.ToLower().Trim().StartsWith("insert"))
                {
                    isOk = result > 0;
                }
            }
            catch (Exception e)
            {
                LogFile.AddErrorLog(e);
                LogFile.AddErrorLog(sql);
            }
            finally
            {
                _cmd.Parameters.Clear();
                if (_isAutoOpenClose)
                {
                    Close();
                }
            }
            return isOk;
        }

        /// <summary>
        /// 执行SQL语句,返回结果集中第一行第一列（如果为null则返回空字符串）
        /// </summary>
        /// <param name="safeSql">sql语句</param>
        /// <returns>结果集中第一行第一列，出错返回空</returns>
        public string ExecuteScalar(string safeSql)
        {
            SqlManager.CheckDangerousSql(safeSql);
            var result = string.Empty;
            _cmd.CommandText = safeSql;
            try
            {
                if (_isAutoOpenClose)
                {
                    Open();
                }
                var obj = _cmd.ExecuteScalar();
                // A null (no rows) and a DBNull (NULL in the first cell) both become string.Empty,
                // the same value returned on error.
                if ((obj != null) && (!Convert.IsDBNull(obj)))
                {
                    // Non-string values are formatted by ToString under the current thread
                    // culture, e.g. decimals and datetimes.
                    result = obj.ToString();
                }
            }
            catch (Exception e)
            {
                LogFile.AddErrorLog(e);
                LogFile.AddErrorLog(safeSql);
            }
            finally
            {
                if (_isAutoOpenClose)
                {
                    Close();
                }
            }
            return result;
        }

        /// <summary>
        /// 执行一条参数化SQL语句,返回结果集中第一行第一列（如果为null则返回空字符串）
        /// </summary>
        /// <param name="sql">原生sql语句</param>
        /// <param name="arrParam">sql参数</param>
        /// <returns>结果集中第一行第一列，出错返回空</returns>
        public string ExecuteScalar(string sql, SqlParameter[] arrParam)
        {
            SqlManager.CheckDangerousSql(sql);
            CheckSqlParameter(arrParam);
            var result = string.Empty;
            _cmd.CommandText = sql;
            _cmd.Parameters.AddRange(arrParam);
            try
            {
                if (_isAutoOpenClose)
                {
                    Open();
                }
                var obj = _cmd.ExecuteScalar();
                if ((obj != null) && (!Convert.IsDBNull(obj)))
                {
                    result = obj.ToString();
                }
            }
            catch (Exception e)
            {
                LogFile.AddErrorLog(e);
                LogFile.AddErrorLog(sql);
            }
            finally
            {
                _cmd.Parameters.Clear();
                if (_isAutoOpenClose)
                {
                    Close();
                }
            }
            return result;
        }

        /// <summary>
        /// 返回DataTable
        /// </summary>
        /// <param name="safeSql">安全的sql语句</param>
        /// <returns>异常返回空表</returns>
        public DataTable ExecuteSelectCommand(string safeSql)
        {
            SqlManager.CheckDangerousSql(safeSql);

            // This table is returned even when execution fails, so on error callers get an empty
            // table instead of an exception.
            var dt = new DataTable();
            _cmd.CommandText = safeSql;
            SqlDataReader rdr = null;
            try
            {
                if (_isAutoOpenClose)
                {
                    Open();
                }
                //执行得到DataReader
                rdr = _cmd.ExecuteReader();
                //用DataTable的Load方法加载数据
                dt.Load(rdr);
            }
            catch (Exception e)
            {
                LogFile.AddErrorLog(e);
                LogFile.AddErrorLog(safeSql);
            }
            finally
            {
                // The reader must be closed before the connection can run another command or be
                // closed in auto mode.
                rdr?.Close();
                if (_isAutoOpenClose)
                {
                    Close();
                }
            }
            // Columns loaded from a reader can come back read-only. Clearing the flag lets callers
            // edit any cell of the returned table.
            foreach (DataColumn dc in dt.Columns)
            {
                dc.ReadOnly = false;
            }

            return dt;
        }

        /// <summary>
        /// 返回DataTable
        /// </summary>
        /// <param name="sql">原生sql语句</param>
        /// <param name="arrParam">sql参数</param>
        /// <returns>异常返回空表</returns>
        public DataTable ExecuteSelectCommand(string sql, SqlParameter[] arrParam)
        {
            SqlManager.CheckDangerousSql(sql);
            CheckSqlParameter(arrParam);
            var dt = new DataTable();
            _cmd.CommandText = sql;
            SqlDataReader rdr = null;
            try
            {
                if (_isAutoOpenClose)
                {
                    Open();
                }
                // Unlike the other overloads, this one adds parameters inside the try block, so a
                // failure here is logged rather than thrown. The finally block clears the
                // collection either way.
                _cmd.Parameters.AddRange(arrParam);
                //执行得到DataReader
                rdr = _cmd.ExecuteReader();
                //用DataTable的Load方法加载数据
                dt.Load(rdr);
            }
            catch (Exception e)
            {
                LogFile.AddErrorLog(e);
                LogFile.AddErrorLog(sql);
            }
            finally
            {
                rdr?.Close();
                _cmd.Parameters.Clear();
                if (_isAutoOpenClose)
                {
                    Close();
                }
            }
            foreach (DataColumn dc in dt.Columns)
            {
                dc.ReadOnly = false;
            }
            return dt;
        }

        /// <summary>
        /// Sqlserver2012及其以上版本的分页sql
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        public string GetSelectPageSqlVerion2012(string sql, int pageSize, int pageIndex)
        {
            //获取limit 的 offset值
            var offset = (pageIndex - 1) * pageSize;
            //拼接limit 的 offset值
            string pageSql = $"{sql} offset {offset} rows fetch next {pageSize} rows only;";
            // Pages count from 1: offset = (pageIndex - 1) * pageSize. For example, pageSize 20
            // and pageIndex 3 append "offset 40 rows fetch next 20 rows only;". SQL Server accepts
            // OFFSET/FETCH only after an ORDER BY, so the input must end with one and have no
            // trailing semicolon.
            return pageSql;

        }

        #endregion

        #region 表批量插入

        /// <summary>
        ///  表批量插入
        ///  当数据表重复时覆盖
        /// </summary>
        /// <param name="table"></param>
        /// <param name="tableName"></param>
        public bool BatchInsertData(DataTable table, string tableName)
        {
            //获取表格列名, 数组长度等于datatable列数
            string[] arrSqlColumnName = new string[table.Columns.Count];
            // The DataTable's own column names serve as both the source and destination names.
            for (int i = 0; i < table.Columns.Count; i++)
            {
                arrSqlColumnName[i] = table.Columns[i].ColumnName;
            }
            //默认数据库列名与表格列名相同
            string[] arrDatabaseColumnName = arrSqlColumnName;
            // Every DataTable column must exist under the same name in the target table, because
            // both the bulk-copy mapping and the INSERT column list use these names.
            var isOk = BatchInsertData(table, tableName, arrSqlColumnName, arrDatabaseColumnName);
            return isOk;
        }

        /// <summary>
        /// 表批量导入
        /// </summary>
        /// <param name="table"></param>
        /// <param name="tableName"></param>
        /// <param name="arrDataTableColumn">表格头字段</param>
        /// <param name="arrSqlTableColumn">sql表中对应的字段</param>
        /// <returns></returns>
        public bool BatchInsertData(DataTable table, string tableName, string[] arrDataTableColumn, string[] arrSqlTableColumn)
        {

            // The method returns true only when the final INSERT succeeds or the DataTable has no
            // rows. Any exception returns false after logging.
            var isOk = true;
            string sql = string.Empty;
            var isAutoOpenClose = false;
            try
            {
                // Saves the flag and switches it off so that the inner ExecuteNonQuery calls keep
                // the connection open between steps. Closing it would drop the #temp table and end
                // the transaction. The finally block restores the flag.
                isAutoOpenClose = _isAutoOpenClose;
                _isAutoOpenClose = false;
                //手动打开连接
                if (isAutoOpenClose)
                {
                    // In manual mode the caller's connection must already be open, because nothing
                    // opens it here.
                    Open();
                }
                //获取数据表中的主键
                var arrPrimaryKey = GetTablePrimaryKey(tableName);
                //导入列中含自增列时，保留导入的自增值
                var isKeepIdentity = GetTableDetails(tableName).Rows.Cast<DataRow>().Any(row => row["标识"].ToString() == "√"
                    && arrSqlTableColumn.Contains(row["字段名"].ToString(), StringComparer.OrdinalIgnoreCase));
                // Names are bracket-quoted, and the temp table is "#" plus the target name. For
                // example, Order gives [Order] and the session-local [#Order].
                var quotedTable = QuoteName(tableName);
                var quotedTempTable = QuoteName("#" + tableName);
                // The bulk copy uses the same connection as the statements, so it can see the
                // session's #temp table. KeepIdentity stops it renumbering an imported identity column.
                var bulkCopy = new SqlBulkCopy(_cmd.Connection, isKeepIdentity ? SqlBulkCopyOptions.KeepIdentity : SqlBulkCopyOptions.Default, null);
                //Bulk Copy的列名和数据表列名的完全匹配
                for (var i = 0; i < arrDataTableColumn.Length; i++)
                {
                    // The two arrays pair up by index, so arrSqlTableColumn must be at least as
                    // long as arrDataTableColumn. Otherwise an IndexOutOfRangeException is caught
                    // and logged below.
                    bulkCopy.ColumnMappings.Add(arrDataTableColumn[i], arrSqlTableColumn[i]);
                }
                // BulkCopyTimeout is in seconds, so 6000 is 100 minutes.
                bulkCopy.BulkCopyTimeout = 6000; // 超时时间设定为100 分钟, 因为导入的比较多
                // Integer division caps each batch at about 20000 cells. For example, 10 columns
                // give 2000 rows per batch. Zero columns throw DivideByZeroException, which goes
                // to the catch. More than 20000 columns give 0, which sends the whole table as one
                // batch.
                bulkCopy.BatchSize = 20000 / arrSqlTableColumn.Length;

                //如果数据表有主键，则为临时表添加相同主键
                string addPrimaryKey = string.Empty;
                // GetTablePrimaryKey returns null if reading its result threw. Length then throws
                // here and control moves to the catch.
                if (arrPrimaryKey.Length > 0)
                {
                    // With the key copied onto the temp table, duplicate keys inside the DataTable
                    // itself make WriteToServer fail, and the import returns false. The constraint
                    // name is e.g. [pk_#Order].
                    addPrimaryKey = "alter table " + quotedTempTable + " add constraint " + QuoteName("pk_#" + tableName) +
                                    " primary key (" + string.Join(",", arrPrimaryKey.Select(QuoteName)) + ")";
                }
                //创建临时表
                sql = "select top 0 * into " + quotedTempTable + " from " + quotedTable + ";" + addPrimaryKey;
                // "select top 0 * into" copies the target's column layout, including any identity
                // property, but no rows.
                ExecuteNonQuery(sql);

                bulkCopy.DestinationTableName = quotedTempTable;
                // Temp-table columns left out of the mapping stay NULL there. They are also left
                // out of the INSERT column list, so they do not reach the target.
                bulkCopy.WriteToServer(table);
                bulkCopy.Close();

                //删除重复数据
                string where = "";
                // For keys Id and Code on Order this builds " where [Id] = [Order].[Id] and [Code]
                // = [Order].[Code]". Inside the subquery over the temp table, the unqualified
                // names resolve to the temp table's columns.
                for (int i = 0; i < arrPrimaryKey.Length; i++)
                {
                    if (i == 0)
                    {
                        where = " where " + QuoteName(arrPrimaryKey[i]) + " = " + quotedTable + "." + QuoteName(arrPrimaryKey[i]);
                    }
                    else
                    {
                        where = where + " and " + QuoteName(arrPrimaryKey[i]) + " = " + quotedTable + "." + QuoteName(arrPrimaryKey[i]);
                    }
                }
                // The DELETE and the INSERT run in one transaction, so a failed INSERT undoes the
                // DELETE.
                ExecuteNonQuery("begin transaction");
                if (where.Length > 0)
                {
                    // Deletes each target row whose key matches at least one imported row, which
                    // makes the INSERT overwrite duplicates. With no primary key, nothing is
                    // deleted and rows are only appended.
                    sql = "delete " + quotedTable + " where (select count(1) from " + quotedTempTable + where + ") > 0";
                    ExecuteNonQuery(sql);
                }

                //插入数据
                sql = "insert into " + quotedTable + " (";
                // The same list names both the INSERT target columns and the SELECT source
                // columns, because the temp table has the target's column names.
                for (int i = 0; i < arrSqlTableColumn.Length; i++)
                {
                    if (i == 0)
                    {
                        sql = sql + QuoteName(arrSqlTableColumn[i]);
                    }
                    else
                    {
                        sql = sql + "," + QuoteName(arrSqlTableColumn[i]);
                    }
                }
                sql = sql + ") select ";
                for (int i = 0; i < arrSqlTableColumn.Length; i++)
                {
                    if (i == 0)
                    {
                        sql = sql + QuoteName(arrSqlTableColumn[i]);
                    }
                    else
                    {
                        sql = sql + "," + QuoteName(arrSqlTableColumn[i]);
                    }
                }
                sql = sql + " from " + quotedTempTable;
                // isKeepIdentity is true when any listed target column is flagged as identity by
                // GetTableDetails (names compared case-insensitively). IDENTITY_INSERT lets
                // explicit values into that column. SQL Server allows it on for only one table per
                // session at a time, so it is switched off again in the same batch.
                if (isKeepIdentity)
                {
                    sql = "set identity_insert " + quotedTable + " on;" + sql + ";set identity_insert " + quotedTable + " off";
                }
                // An INSERT with zero rows returns false from ExecuteNonQuery, so an empty
                // DataTable still leaves isOk true; any other failure rolls the DELETE back.
                isOk = ExecuteNonQuery(sql) || table.Rows.Count == 0;
                // The boolean result of this call is ignored because ExecuteNonQuery returns false
                // for transaction statements.
                ExecuteNonQuery(isOk ? "commit transaction" : "rollback transaction");
                //清空临时表
                sql = "truncate table " + quotedTempTable;
                // The temp table is removed so that a later import on the same connection can
                // recreate it with SELECT INTO, which fails if the table already exists.
                ExecuteNonQuery(sql);
                //删除临时表
                sql = "drop table " + quotedTempTable;
                ExecuteNonQuery(sql);
            }
            catch (Exception e)
            {
                LogFile.AddErrorLog(e);
                LogFile.AddErrorLog(sql);
                isOk = false;
                //删除残留的临时表，以免同一连接上的下次导入失败
                var tempTable = QuoteName("#" + tableName);
                // Temp tables live in tempdb, so object_id is looked up as e.g. tempdb..[#Order].
                // _isAutoOpenClose is still false here, so this cleanup runs on the session that
                // owns the temp table.
                ExecuteNonQuery("if object_id(@tempTable) is not null drop table " + tempTable, new[] { new SqlParameter("@tempTable", "tempdb.." + tempTable) });
            }
            finally
            {
                if (isAutoOpenClose)
                {
                    Close();
                }
                // Restored after Close, so a caller's auto setting is unchanged whether the import
                // succeeded or failed.
                _isAutoOpenClose = isAutoOpenClose;
            }
            return isOk;
        }

        /// <summary>
        /// 获取表中的主键
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private string[] GetTablePrimaryKey(string tableName)
        {
            // ExecuteSelectCommand logs its own errors and returns an empty table, which yields an
            // empty array (no key). null comes back only if reading the result throws here.
            string[] arrPrimaryKey = null;
            try
            {
                // sp_pkeys returns one row per key column, with its name in column_name.
                string sql = "exec sys.sp_pkeys @table_name = @tableName";
                var table = ExecuteSelectCommand(sql, new[] { new SqlParameter("@tableName", tableName) });
                arrPrimaryKey = new string[table.Rows.Count];
                for (var i = 0; i < table.Rows.Count; i++)
                {
                    arrPrimaryKey[i] = table.Rows[i]["column_name"].ToString();
                }
            }
            catch (Exception e)
            {
                LogFile.AddErrorLog(e);
            }
            return arrPrimaryKey;
        }

        #endregion

        #region 私有函数

        /// <summary>
        /// 将对象名用方括号括起
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string QuoteName(string name)
        {
            // Doubles every ']' so the name stays one identifier, e.g. "a]b" becomes "[a]]b]".
            // Dots are not split, so "dbo.Order" becomes the single name "[dbo.Order]".
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// 检查参数对象
        /// </summary>
        /// <param name="arrParam"></param>
        private void CheckSqlParameter(SqlParameter[] arrParam)
        {
            if (arrParam == null)
            {
                return;
            }
            foreach (var parameter in arrParam)
            {
                // A parameter whose Value is null is not sent to the server, and the statement
                // fails for a missing parameter. DBNull.Value sends SQL NULL instead.
                if ((parameter != null) && (parameter.Value == null))
                {
                    parameter.Value = DBNull.Value;
                }
            }
        }

        #endregion

        #region 备份与还原

        /// <summary>
        /// 附加数据库
        /// </summary>
        /// <param name="databaseName">数据库名称</param>
        /// <param name="mdfFilePath">MDF文件路径: c:/a.mdf</param>
        /// <param name="ldfFilePath">LDF文件路径: c:/a.ldf</param>
        /// <returns>是否成功</returns>
        public bool AttachDatabase(string databaseName, string mdfFilePath, string ldfFilePath)
        {
            var isOk = true;
            try
            {
                if (_isAutoOpenClose)
                {
                    Open();
                }
                // The shared command is switched to StoredProcedure only for this call.
                _cmd.CommandText = "sp_attach_db";
                _cmd.Parameters.Add(new SqlParameter("dbname", SqlDbType.NVarChar));
                _cmd.Parameters["dbname"].Value = databaseName;
                _cmd.Parameters.Add(new SqlParameter("filename1", SqlDbType.NVarChar));
                _cmd.Parameters["filename1"].Value = mdfFilePath;
                _cmd.Parameters.Add(new SqlParameter("filename2", SqlDbType.NVarChar));
                _cmd.Parameters["filename2"].Value = ldfFilePath;
                _cmd.CommandType = CommandType.StoredProcedure;
                _cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                isOk = false;
                LogFile.AddErrorLog(e);
            }
            finally
            {
                _cmd.Parameters.Clear();
                // Reset to Text because every other method sets only CommandText and relies on
                // text mode.
                _cmd.CommandType = CommandType.Text;
                if (_isAutoOpenClose)
                {
                    Close();
                }
            }
            return isOk;
        }

        /// <summary>
        /// 分离数据库
        /// </summary>
        /// <param name="databaseName">数据库名称</param>
        /// <returns>是否成功</returns>
        public bool DetachDatabase(string databaseName)
        {
            var isOk = true;
            try
            {
                if (_isAutoOpenClose)
                {
                    Open();
                }
                _cmd.CommandText = "sp_detach_db";
                _cmd.Parameters.Add(new SqlParameter("dbname", SqlDbType.NVarChar));
                _cmd.Parameters["dbname"].Value = databaseName;
                _cmd.CommandType = CommandType.StoredProcedure;
                _cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                isOk = false;
                LogFile.AddErrorLog(e);
            }
            finally
            {
                _cmd.Parameters.Clear();
                _cmd.CommandType = CommandType.Text;
                if (_isAutoOpenClose)
                {
                    Close();
                }
            }
            return isOk;
        }

        /// <summary>
        /// 还原数据库
        /// </summary>
        /// <param name="databaseName">数据库名称</param>
        /// <param name="bakFilePath">备份文件路径</param>
        /// <returns>是否成功</returns>
        public bool RestoreDatabase(string databaseName, string bakFilePath)
        {
            var isOk = true;
            try
            {
                if (_isAutoOpenClose)
                {
                    Open();
                }
                // USE master moves this session out of the database being restored. Without auto
                // open/close the connection stays in master for later calls.
                _cmd.CommandText = "use master;restore database @DataBaseName From disk = @BackupFile with replace;";
                _cmd.Parameters.Add(new SqlParameter("DataBaseName", SqlDbType.NVarChar));
                _cmd.Parameters["DataBaseName"].Value = databaseName;
                _cmd.Parameters.Add(new SqlParameter("BackupFile", SqlDbType.NVarChar));
                _cmd.Parameters["BackupFile"].Value = bakFilePath;
                _cmd.CommandType = CommandType.Text;
                _cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                isOk = false;
                LogFile.AddErrorLog(e);
            }
            finally
            {
                _cmd.Parameters.Clear();
                if (_isAutoOpenClose)
                {
                    Close();
                }
            }
            return isOk;
        }

        /// <summary>
        /// 备份数据库
        /// </summary>
        /// <param name="databaseName">数据库名称</param>
        /// <param name="bakFilePath">备份文件路径</param>
        /// <returns>是否成功</returns>
        public bool BackupDatabase(string databaseName, string bakFilePath)
        {
            var isOk = true;
            try
            {
                if (_isAutoOpenClose)
                {
                    Open();
                }
                // As in RestoreDatabase, the session switches to master and stays there in manual
                // mode.
                _cmd.CommandText = "use master;backup database @dbname to disk = @backupname;";
                _cmd.Parameters.Add(new SqlParameter("dbname", SqlDbType.NVarChar));
                _cmd.Parameters["dbname"].Value = databaseName;
                _cmd.Parameters.Add(new SqlParameter("backupname", SqlDbType.NVarChar));
                _cmd.Parameters["backupname"].Value = bakFilePath;
                _cmd.CommandType = CommandType.Text;
                _cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                isOk = false;
                LogFile.AddErrorLog(e);
            }
            finally
            {
                _cmd.Parameters.Clear();
                if (_isAutoOpenClose)
                {
                    Close();
                }
            }

            return isOk;
        }

        #endregion

        #region SqlServer数据字典

        /// <summary>
        /// 获取建表语句
        /// 不包含索引, 只记录建表语句及主键
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="arrPrimaryKey"></param>
        /// <returns></returns>
        private string GetCreateTableSql(string tableName, string[] arrPrimaryKey)
        {
            // Returns one row per column of the named table, with its type name, precision, scale
            // and nullability (1 means nullable).
            string sql = "select syscolumns.name as 字段名,systypes.name as 字段类型,syscolumns.prec as 字段长度,syscolumns.scale as 小数位数,syscolumns.isnullable 是否为空 FROM syscolumns, systypes  WHERE syscolumns.xusertype = systypes.xusertype  and syscolumns.id = object_id(@tableName)";
            var table = ExecuteSelectCommand(sql, new[] { new SqlParameter("@tableName", tableName) });
            var strBuilder = new StringBuilder();
            if (table.Rows.Count > 0)
            {
                strBuilder.Append("create table " + tableName + " ( ");
                foreach (DataRow row in table.Rows)
                {
                    //字段名
                    var columnName = row["字段名"].ToString();
                    //字段类型
                    var columnDataType = row["字段类型"].ToString();
                    //字段长度
                    var columnLength = row["字段长度"].ToString();
                    //小数位数
                    var decimals = row["小数位数"].ToString();
                    //是否为空
                    var isNull = row["是否为空"].ToString() == "1" ? "null" : "not null";
                    // Column names and type names are bracketed without escaping ']', unlike
                    // QuoteName.
                    strBuilder.Append("[" + columnName + "] " + "[" + columnDataType + "] ");
                    // Scale is NULL for types without one, and its ToString is empty. So
                    // decimal(18,2) gives "(18,2) " and nvarchar(50) gives "(50)".
                    if (decimals.Length > 0)
                    {
                        strBuilder.Append("(" + columnLength + "," + decimals + ") ");
                    }
                    else
                    {
                        strBuilder.Append("(" + columnLength + ")");
                    }
                    strBuilder.Append(isNull + ",");
                }
                // Key column names are joined without brackets, e.g. "primary key (Id,Code))". An
                // empty array gives "primary key ()".
                strBuilder.Append("primary key (" + string.Join(",", arrPrimaryKey) + "))");
            }
            return strBuilder.ToString();
        }

        /// <summary>
        /// 查询表详情
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public DataTable GetTableDetails(string tableName)
        {
            // Returns one row per column of the named user table, in column order. The table name
            // and description appear only on the first column's row. Identity, primary-key and
            // nullable columns are flagged with '√', and other rows get ''. Matching is by name
            // only, so same-named tables in different schemas all contribute rows.
            string sql = @"
            select 
            表名       = case when a.colorder=1 then d.name else '' end,
            表说明     = case when a.colorder=1 then isnull(f.value,'') else '' end,
            字段序号   = a.colorder,
            字段名     = a.name,
            标识       = case when COLUMNPROPERTY( a.id,a.name,'IsIdentity')=1 then '√'else '' end,
            主键       = case when exists(SELECT 1 FROM sysobjects where xtype='PK' and parent_obj=a.id and name in (
                                 select name FROM sysindexes WHERE indid in( SELECT indid FROM sysindexkeys WHERE id = a.id AND colid=a.colid))) then '√' else '' end,
            类型       = b.name,
            长度       = COLUMNPROPERTY(a.id,a.name,'PRECISION'),
            小数位数   = isnull(COLUMNPROPERTY(a.id,a.name,'Scale'),0),
            允许空     = case when a.isnullable=1 then '√'else '' end,
            默认值     = isnull(e.text,''),
            字段说明   = isnull(g.[value],'')
            FROM syscolumns a
            left join systypes b 
            on a.xusertype=b.xusertype
            inner join sysobjects d 
            on a.id=d.id  and d.xtype='U' and  d.name<>'dtproperties'
            left join syscomments e 
            on a.cdefault=e.id
            left join sys.extended_properties   g 
            on a.id=G.major_id and a.colid=g.minor_id  
            left join sys.extended_properties f
            on d.id=f.major_id and f.minor_id=0
            where d.name=@tableName
            order by a.id,a.colorder";
            var table = ExecuteSelectCommand(sql, new[] { new SqlParameter("@tableName", tableName) });
            return table;
        }

        /// <summary>
        /// 查询所有表名
        /// </summary>
        /// <returns></returns>
        public string[] GetTableName()
        {
            // Lists user tables (xtype 'U') alphabetically, without schema names.
            string sql = "select name as 表名 from SysObjects where xtype='U' order by name";
            var table = ExecuteSelectCommand(sql);
            var arrTableName = new string[table.Rows.Count];
            for (var i = 0; i < arrTableName.Length; i++)
            {
                arrTableName[i] = table.Rows[i]["表名"].ToString();
            }
            return arrTableName;
        }

        #endregion
    }
}
