/*
 * Runs MySQL statements through a single MySqlCommand and MySqlConnection owned by each instance.
 * Callers either call Open before and Close after their statements, or construct with
 * isAutoOpenClose true so each Execute method opens and closes around itself. Every statement
 * first passes through SqlManager.CheckDangerousSql. Parameter arrays are normalised by
 * CheckMySqlParameter, added to the shared command and cleared in finally. Exceptions are logged
 * with LogFile together with the SQL instead of thrown, so failures surface as false, an empty
 * string or an empty table.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace ZALLEVIO.Database
{
    /// <summary>
    /// mysql数据库查询操作类 
    /// </summary>
    #region DBHelper for MySql
    public class DBHelperMySql
    {
        /// <summary>
        /// Sample showing the keys a connection string is expected to have; the placeholder values
        /// must be replaced before use.
        /// </summary>
        public const string DemoConnection = "Host=IP地址;Database=数据库名称;Username=用户名;Password=密码;SslMode=None;";

        /// <summary>
        /// Stays false unless the two-argument constructor sets it; when false, the Execute methods
        /// use whatever state Open and Close left the connection in.
        /// </summary>
        private bool _isAutoOpenClose; //是否在使用wrapper类时自动开启及关闭数据库
        /// <summary>
        /// One command per instance; each call overwrites its CommandText and Parameters, so calls
        /// on the same instance must not overlap.
        /// </summary>
        MySqlCommand _cmd = new MySqlCommand();

        public DBHelperMySql(string connection)
        {
            _cmd.Connection = new MySqlConnection(connection);
        }

        public DBHelperMySql(string connection, bool isAutoOpenClose)
        {
            _cmd.Connection = new MySqlConnection(connection);
            _isAutoOpenClose = isAutoOpenClose;
        }

        /// <summary>
        /// 打开数据库
        /// </summary>
        public bool Open()
        {
            bool success = true;
            try
            {
                // A broken connection is closed before reopening. An already open or connecting
                // connection is left as it is and still counts as success.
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
            catch (Exception ex)
            {
                // The Execute methods ignore this result, so a failed open shows up as the
                // command's own exception, which is also logged.
                success = false;
                LogFile.AddErrorLog(ex);
            }
            return success;
        }

        /// <summary>
        /// 关闭数据库
        /// </summary>
        public void Close()
        {
            try
            {
                // Skips closing when already closed, so Close can be called more than once.
                if (_cmd.Connection.State != ConnectionState.Closed)
                    _cmd.Connection.Close();
            }
            catch (Exception ex)
            {
                LogFile.AddErrorLog(ex);
            }
        }

        /// <summary>
        /// 执行相关的SQL命令，取得影响记录数
        /// </summary>
        /// <param name="safeSql">已经防止SQL注入的SQL命令</param>
        /// <returns></returns>
        public bool ExecuteNonQuery(String safeSql)
        {
            SqlManager.CheckDangerousSql(safeSql);
            bool success = false;
            _cmd.CommandText = safeSql;
            try
            {
                if (_isAutoOpenClose)
                    Open();
                int rowAffected = _cmd.ExecuteNonQuery();

                // Any statement that runs without an exception counts as success, even if it
                // changed no rows; an update matching nothing returns true.
                success = true;
                //插入必须进行如下判断
                if (safeSql.ToLower().Trim().StartsWith("insert"))
                {
                    // Only for statements starting with "insert", after trimming and in any case,
                    // does zero affected rows mean failure.
                    success = rowAffected > 0;
                }
            }
            catch (Exception ex)
            {
                LogFile.AddErrorLog(ex);
                LogFile.AddErrorLog(safeSql);
            }
            finally
            {
                if (_isAutoOpenClose)
                    Close();
            }
            return success;
        }

        /// <summary>
        /// 执行相关的SQL命令,带有参数的SQL命令，取得影响记录数
        /// </summary>
        /// <param name="sql">SQL命令</param>
        /// <param name="arrParam">命令中的参数值</param>
        public bool ExecuteNonQuery(string sql, MySqlParameter[] arrParam)
        {
            SqlManager.CheckDangerousSql(sql);
            CheckMySqlParameter(arrParam);

            _cmd.CommandText = sql;
            // Parameters are added before the try; the finally clears them so the next call on
            // this command starts with none.
            _cmd.Parameters.AddRange(arrParam);

            bool success = false;
            try
            {
                if (_isAutoOpenClose)
                    Open();
                int rowAffected = _cmd.ExecuteNonQuery();
                success = true;
                //插入必须进行如下判断
                if (sql.ToLower().Trim().StartsWith("insert"))
                {
                    success = rowAffected > 0;
                }
            }
            catch (Exception ex)
            {
                LogFile.AddErrorLog(ex);
                LogFile.AddErrorLog(sql);
            }
            finally
            {
                _cmd.Parameters.Clear(); //清理命令中的参数

                if (_isAutoOpenClose)
                    Close();
            }
            return success;
        }

        /// <summary>
        /// 执行查询，并将查询出的第一行第一列的值返回
        /// </summary>
        /// <param name="safeSql">已经防止SQL注入的SQL命令</param>
        public string ExecuteScalar(String safeSql)
        {
            SqlManager.CheckDangerousSql(safeSql);
            // An empty string is returned for no rows, for a NULL value and for an error alike, so
            // this result cannot tell them apart.
            string result = string.Empty;
            _cmd.CommandText = safeSql;

            try
            {
                if (_isAutoOpenClose)
                    Open();

                var resultObj = _cmd.ExecuteScalar();

                if (resultObj != null && !Convert.IsDBNull(resultObj))    //如果查询记录为空，会返回一个DBNULL对象，所以这里要判断是否为空
                {
                    result = resultObj.ToString();
                }
            }
            catch (Exception ex)
            {
                LogFile.AddErrorLog(ex);
                LogFile.AddErrorLog(safeSql);
            }
            finally
            {
                if (_isAutoOpenClose)
                    Close();
            }

            return result;
        }

        /// <summary>
        /// 执行查询，并将查询出的第一行第一列的值返回
        /// </summary>
        /// <param name="sql">SQL命令</param>
        /// <param name="arrParam">命令中的参数值</param>
        public string ExecuteScalar(string sql, MySqlParameter[] arrParam)
        {
            SqlManager.CheckDangerousSql(sql);
            CheckMySqlParameter(arrParam);

            string result = string.Empty;
            _cmd.CommandText = sql;
            // The same statement classification as the parameterless overload applies here; only
            // the parameter handling differs.
            _cmd.Parameters.AddRange(arrParam);
            try
            {
                if (_isAutoOpenClose)
                    Open();

                var resultObj = _cmd.ExecuteScalar();

                if (resultObj != null && !Convert.IsDBNull(resultObj))
                {
                    result = resultObj.ToString();
                }
            }
            catch (Exception ex)
            {
                LogFile.AddErrorLog(ex);
                LogFile.AddErrorLog(sql);
            }
            finally
            {
                _cmd.Parameters.Clear();
                if (_isAutoOpenClose)
                    Close();
            }

            return result;
        }

        /// <summary>
        /// 执行SQL查询，返回查询的数据集（使用ExecuteReader加载）
        /// </summary>
        /// <param name="safeSql">已经防止SQL注入的SQL语句</param>
        /// <returns>查询结果集</returns>
        public DataTable ExecuteSelectCommand(String safeSql)
        {
            SqlManager.CheckDangerousSql(safeSql);
            DataTable dt = new DataTable();

            _cmd.CommandText = safeSql;
            MySqlDataReader sqlreader = null;
            try
            {
                if (_isAutoOpenClose)
                    Open();

                sqlreader = _cmd.ExecuteReader();

                // DataTable.Load reads the whole result; if an exception occurs partway, the table
                // returned may be empty or partly filled.
                dt.Load(sqlreader);
            }
            catch (Exception ex)
            {
                LogFile.AddErrorLog(ex);
                LogFile.AddErrorLog(safeSql);
            }
            finally
            {
                // The reader is closed before the connection, and only if ExecuteReader got far
                // enough to create it.
                sqlreader?.Close();
                if (_isAutoOpenClose)
                    Close();
            }

            //将列设置为非只读，否则有时候会导致修改失败
            foreach (DataColumn dc in dt.Columns)
            {
                dc.ReadOnly = false;
            }

            return dt;
        }

        /// <summary>
        /// 执行带参数的SQL查询，返回查询的数据集（使用ExecuteReader加载）
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="arrParam">命令中的参数值</param>
        /// <returns>查询结果集</returns>
        public DataTable ExecuteSelectCommand(string sql, MySqlParameter[] arrParam)
        {
            SqlManager.CheckDangerousSql(sql);
            CheckMySqlParameter(arrParam);

            DataTable dt = new DataTable();
            _cmd.CommandText = sql;

            MySqlDataReader sqlreader = null;
            try
            {
                if (_isAutoOpenClose)
                    Open();

                // In this overload the parameters are added inside the try, after the optional
                // Open.
                _cmd.Parameters.AddRange(arrParam);
                sqlreader = _cmd.ExecuteReader();
                dt.Load(sqlreader);
            }
            catch (Exception ex)
            {
                LogFile.AddErrorLog(ex);
                LogFile.AddErrorLog(sql);
            }
            finally
            {
                sqlreader?.Close();
                _cmd.Parameters.Clear();
                if (_isAutoOpenClose)
                    Close();
            }

            //将列设置为非只读，否则有时候会导致修改失败
            foreach (DataColumn dc in dt.Columns)
            {
                dc.ReadOnly = false;
            }

            return dt;
        }

        /// <summary>
        /// 批量插入数据
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public bool BatchInsertData(DataTable table, string tableName)
        {
            bool success = false;

            // Nothing is executed for a null or empty table, and the result is false.
            if (table == null || table.Rows.Count == 0)
            {
                return success;
            }
            StringBuilder sbSqlInsert = new StringBuilder();
            sbSqlInsert.Append("insert into ");
            sbSqlInsert.Append(tableName);
            sbSqlInsert.Append("(");
            // Column names are taken from the DataTable as they are and must match the target
            // table's columns.
            for (int i = 0; i < table.Columns.Count; i++)
            {
                sbSqlInsert.Append(table.Columns[i].ColumnName);
                if (i != table.Columns.Count - 1)
                {
                    sbSqlInsert.Append(",");
                }
            }
            sbSqlInsert.Append(") values ");

            StringBuilder sbSqlValues = new StringBuilder();
            StringBuilder sbSqlOneValue = new StringBuilder();
            List<MySqlParameter> listParam = new List<MySqlParameter>();
            int rowIndex = 0;
            foreach (DataRow row in table.Rows)
            {
                for (int columnIndex = 0; columnIndex < table.Columns.Count; columnIndex++)
                {
                    // Each cell gets one parameter named by its row and column index, so two rows
                    // of columns A and B give "insert into T(A,B) values
                    // (@p0_0,@p0_1),(@p1_0,@p1_1)".
                    string paramName = $"@p{rowIndex}_{columnIndex}";
                    sbSqlOneValue.Append($"{paramName},");
                    listParam.Add(new MySqlParameter(paramName, row[columnIndex]));
                }
                sbSqlValues.Append("(");
                sbSqlValues.Append(sbSqlOneValue.ToString().TrimEnd(','));
                sbSqlValues.Append("),");
                // Empties the per-row builder so the next row starts a fresh value group.
                sbSqlOneValue.Length = 0;
                rowIndex++;
            }

            string sql = sbSqlInsert.ToString() + sbSqlValues.ToString().TrimEnd(',');
            // Runs as a single statement through the parameter overload; because it starts with
            // "insert", success requires at least one affected row.
            success = ExecuteNonQuery(sql, listParam.ToArray());

            return success;
        }

        private void CheckMySqlParameter(MySqlParameter[] arrParam)
        {
            // A null array is left alone here.
            if (arrParam == null)
            {
                return;
            }
            foreach (var param in arrParam)
            {
                // Null entries are skipped, and a null Value becomes DBNull.Value so that a C#
                // null is sent as SQL NULL.
                if (null != param && param.Value == null)
                {
                    param.Value = DBNull.Value;
                }
            }
        }

        /// <summary>
        /// 获取mysql分页查询时的完整sql
        /// </summary>
        /// <param name="sql">完整sql</param>
        /// <param name="pageSize">一页展示的条数</param>
        /// <param name="pageIndex">页码从1开始</param>
        public string GetSelectPageSql(string sql, int pageSize, int pageIndex)
        {
            // pageIndex is 1-based: pageSize 20 and pageIndex 3 give offset 40, so "limit 40,20"
            // returns rows 41 to 60 of the inner query.
            int startIndex = (pageIndex - 1) * pageSize;
            // The query is wrapped as derived table a1, so it must be a complete select that MySQL
            // accepts as a subquery.
            string newSql = $"select * from ({sql}) a1 limit {startIndex},{pageSize};";
            return newSql;
        }
    }
    #endregion
}
