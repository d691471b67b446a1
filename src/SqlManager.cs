/*
 * Rejects a SQL text holding any delete or update statement with no where word, splitting at every
 * ';', and throws on the first such statement. For example, "update t set a=1; delete from t"
 * throws for its second statement, while null or empty text passes.
 */
using System;
using System.Text.RegularExpressions;

namespace ZALLEVIO.Database
{
    /// <summary>
    /// sql语句安全检查
    /// </summary>
    public static class SqlManager
    {
        /// <summary>
        /// 检查危险的sql语句：不带where条件的delete或update（按';'分隔逐条检查），发现即抛出ArgumentException
        /// </summary>
        /// <param name="sql">要执行的sql语句</param>
        public static void CheckDangerousSql(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return;
            }
            foreach (string statement in sql.Split(';'))
            {
                string text = statement.Trim().ToLower();
                if (Regex.IsMatch(text, @"^(delete|update)\b") && !Regex.IsMatch(text, @"\bwhere\b"))
                {
                    throw new ArgumentException("危险的sql语句：delete或update没有where条件：" + statement.Trim());
                }
            }
        }
    }
}
