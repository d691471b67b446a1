/*
 * Generates C# source text for a SQL Server table: a model class with one public field per column,
 * and a Bll class whose add, remove, update and query methods call DBHelperSqlServer with
 * SqlParameter arrays. Column metadata comes from GetTableDetails, which opens its own connection
 * from the stored connection string on every call. Each generator reads the rows' 字段名, 类型, 主键, 标识
 * and 字段说明 columns and treats "√" as true. Code is built by filling 【…】 placeholders in string
 * templates with Replace, and names come from the Pascal, camel and initials helpers. WriterFile
 * saves any produced text to disk.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Data.SqlClient;

namespace ZALLEVIO.Database
{
    /// <summary>
    /// 自动生成sql server代码
    /// </summary>
    public class AutoCodeSqlServer
    {
        /// <summary>
        /// Connection string built once in the constructor; every metadata read creates a fresh
        /// DBHelperSqlServer from it.
        /// </summary>
        string _connection;
        /// <summary>
        /// Returned by ConvertFieldTypeToVarType for column types it has no mapping for, so this
        /// text appears in generated code where a C# type should be.
        /// </summary>
        string _noDataString = "未能转换生成的部分";
        /// <summary>
        /// 构造函数，注意：DBNAME是要连接的数据库名称
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="database"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public AutoCodeSqlServer(string ip, string database, string userName, string password)
        {
            // Builds a SQL Server login with user id and password rather than integrated security;
            // the four values are placed into the string unchanged.
            _connection = $"Server={ip};Database={database};uid={userName};pwd={password};";
        }

        /// <summary>
        /// 获取该数据库中的所有表名称
        /// </summary>
        /// <returns></returns>
        public string[] GetTableNameList()
        {
            // A dedicated helper is opened and closed for this single call, so no connection stays
            // open between generator calls.
            DBHelperSqlServer sqlHelper = new DBHelperSqlServer(_connection);
            sqlHelper.Open();
            string[] arrTableName = sqlHelper.GetTableName();
            sqlHelper.Close();
            return arrTableName;
        }

        /// <summary>
        /// 取得数据表详细信息
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <returns></returns>
        public DataTable GetTableDetails(string tableName)
        {
            // Uses the same open, read, close pattern as GetTableNameList. The add, remove and
            // update generators and CreateBllCode each call this, so building one Bll class reads
            // the metadata four times.
            DBHelperSqlServer sqlHelper = new DBHelperSqlServer(_connection);
            sqlHelper.Open();
            DataTable dt = sqlHelper.GetTableDetails(tableName);
            sqlHelper.Close();
            return dt;
        }

        /// <summary>
        /// 转换字段类型，由数据库类型到C#类型
        /// </summary>
        /// <param name="fieldType"></param>
        /// <returns></returns>
        private string ConvertFieldTypeToVarType(string fieldType)
        {
            // Types outside the cases below, such as uniqueidentifier or money, fall through and
            // keep the placeholder text.
            string ret = _noDataString;
            // Lower-casing makes the match case-insensitive, so "NVarChar" and "nvarchar" both map
            // to string.
            fieldType = fieldType.ToLower();
            switch (fieldType)
            {
                case "varchar":
                case "nvarchar":
                case "char":
                case "text":
                case "ntext":
                    ret = "string";
                    break;
                // decimal and numeric map to double as well as float, so the generated members
                // hold these columns as binary floating point.
                case "decimal":
                case "float":
                case "numeric":
                    ret = "double";
                    break;
                case "bit":
                    ret = "bool";
                    break;
                case "int":
                case "smallint":
                    ret = "int";
                    break;
                case "bigint":
                    ret = "long";
                    break;
                case "datetime":
                case "smalldatetime":
                    ret = "DateTime";
                    break;
            }
            return ret;
        }

        /// <summary>
        /// 转换为目标格式的字段名
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private string ConvertFieldNameToMemberName(string fieldName)
        {
            // Splits on underscores and capitalises each piece: "user_name" becomes "UserName",
            // and "userName" also becomes "UserName" through the one-word branch.
            string[] arrWords = fieldName.Split('_');
            string retFieldName = string.Empty;

            if (arrWords.Length == 1)
            {
                retFieldName = ConvertOneWordToPascalStyle(arrWords[0]);
            }
            else
            {
                foreach (string word in arrWords)
                {
                    // An empty segment from a double or trailing underscore adds nothing.
                    retFieldName += ConvertOneWordToPascalStyle(word);
                }
            }

            return retFieldName;
        }

        /// <summary>
        /// 转换为目标格式的单词缩写（PascalStyle样式）
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        private string ConvertOneWordToPascalStyle(string word)
        {
            // An empty word (from a double, leading or trailing underscore) stays empty;
            // one-character words skip the tail append below.
            string ret = word.Length > 0 ? word.Substring(0, 1).ToUpper() : word;
            // The rest of the word is kept unchanged, so inner capitals survive and "iD" becomes
            // "ID".
            if (word.Length > 1)
            {
                ret += word.Substring(1, word.Length - 1);
            }
            return ret;
        }

        /// <summary>
        /// 转换为目标格式的单词缩写（CamelStyle样式）
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        private string ConvertOneWordToCamelStyle(string word)
        {
            // Lower-cases only the first character. It is used on model member names ("UserId" to
            // "userId") and on raw column names for the remove arguments.
            string ret = word.Substring(0, 1).ToLower();
            if (word.Length > 1)
            {
                ret += word.Substring(1, word.Length - 1);
            }
            return ret;
        }

        /// <summary>
        /// 转换为类名称
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private string ConvertTableNameToClassName(string tableName)
        {
            // Uses the same underscore splitting as field names: table "sys_user" gives class
            // "SysUser".
            string[] arrWords = tableName.Split('_');
            string ret = string.Empty;

            if (arrWords.Length == 1)
            {
                ret = ConvertOneWordToPascalStyle(arrWords[0]);
            }
            else
            {
                foreach (string word in arrWords)
                {
                    ret += ConvertOneWordToPascalStyle(word);
                }
            }
            return ret;
        }

        /// <summary>
        /// 转换类名变量
        /// </summary>
        /// <param name="className"></param>
        /// <returns></returns>
        private string ConvertClassNameToVarName(string className)
        {
            // Keeps only the capitals and lower-cases them: class "SysUser" gives variable "su"
            // and "Users" gives "u". This name becomes the model parameter of the generated add,
            // update and query methods and appears in their SqlParameter values.
            return GetUpperChar(className).ToLower();
        }

        /// <summary>
        /// 取得字符串中的大写字母
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string GetUpperChar(string text)
        {
            // Only ASCII 'A' to 'Z' are collected; digits, lower-case letters and all other
            // characters are skipped.
            char[] arrChar = text.ToCharArray();
            string ret = string.Empty;
            foreach (char c in arrChar)
            {
                if (c >= 'A' && c <= 'Z')
                {
                    ret = ret + c;
                }
            }
            return ret;
        }

        /// <summary>
        /// 自动生成增加函数
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string CreateAddFunction(string tableName)
        {
            // Template of the generated add method. It counts rows with the same key using
            // arrPrimaryKeyParam and reports a conflict when the count is not "0", then inserts
            // using arrParam. Both array names must match those emitted by GetSqlParamCode.
            string sqlCode = @"
                public bool 【方法名】(【参数列表】,out string msg)
                {
                    bool success = false;
                    msg = String.Empty;
                    string sql=""select count(1) from 【表名】 where 【主键where条件】"";
                    DBHelperSqlServer db = new DBHelperSqlServer(_connection);
【主键Param参数】
                    db.Open();
                    string strCount = db.ExecuteScalar(sql,arrPrimaryKeyParam);
                    if(strCount != ""0"")
                    {
                       msg=""主键冲突"";
                       db.Close();
                       return success;
                    }
【数据Param参数】
                    sql = @""insert into 【表名】(【字段名称列表】) 
                                   values(【字段数据列表】)""; 
                    success = db.ExecuteNonQuery(sql,arrParam);
                    db.Close();
                    if(!success)
                    {
                       msg=""入库失败"";
                    }
                    return success;
                }";

            // Method and parameter names come from the table name: table "sys_user" gives
            // AddSysUser(SysUser su, out string msg).
            string className = ConvertTableNameToClassName(tableName);
            string methodName = "Add" + className;
            string classVarName = ConvertClassNameToVarName(className);
            string methodParameter = className + " " + classVarName;

            DataTable tableStruct = GetTableDetails(tableName);

            StringBuilder sbFieldName = new StringBuilder();
            StringBuilder sbFieldParamName = new StringBuilder();
            // Seeded with "1=0" so every key column can be appended as " and col=@col"; the
            // leading "1=0 and" is removed afterwards.
            string strMethodParameterWherePrimaryKey = "1=0";
            foreach (DataRow row in tableStruct.Rows)
            {
                // Identity columns are left out of the insert column and value lists, so the
                // database fills them.
                bool isIdentity = row["标识"].ToString() == "√";
                if (!isIdentity)
                {
                    string fieldName = row["字段名"].ToString();
                    bool isPrimaryKey = row["主键"].ToString() == "√";
                    if (isPrimaryKey)
                    {
                        // Each non-identity key adds one condition; for keys A and B the text
                        // grows to "1=0 and A=@A and B=@B", which becomes " A=@A and B=@B" after
                        // the seed is removed.
                        strMethodParameterWherePrimaryKey += string.Format(" and {0}=@{0}", fieldName);
                    }

                    // Column names end with " ," and parameter names with ","; the trailing comma
                    // of each list is trimmed when the template is filled, so "Name ,Age ,"
                    // becomes "Name ,Age ".
                    sbFieldName.Append(fieldName).Append(" ,");
                    sbFieldParamName.Append("@").Append(fieldName).Append(",");
                }
            }

            // With no non-identity primary key the condition stays "1=0", so the generated
            // existence check finds no conflict and the database assigns the identity.
            strMethodParameterWherePrimaryKey = strMethodParameterWherePrimaryKey.Replace("1=0 and", string.Empty);

            // The key-only array feeds the existence check and the full array feeds the insert.
            // GetSqlParamCode does not filter identity columns, so the full array includes them as
            // well.
            string strSqlParamKey = GetSqlParamCode(classVarName, tableStruct, true);
            string strSqlParam = GetSqlParamCode(classVarName, tableStruct, false);

            // Each placeholder is a distinct 【…】 marker, so the order of replacements does not
            // matter. Replace changes every occurrence, so 【表名】 is filled in both SQL statements
            // of the template.
            string sql = sqlCode.Replace("【方法名】", methodName);
            sql = sql.Replace("【参数列表】", methodParameter);
            sql = sql.Replace("【表名】", tableName);
            sql = sql.Replace("【主键where条件】", strMethodParameterWherePrimaryKey);
            sql = sql.Replace("【主键Param参数】", strSqlParamKey);
            sql = sql.Replace("【数据Param参数】", strSqlParam);
            sql = sql.Replace("【字段名称列表】", sbFieldName.ToString().TrimEnd(','));
            sql = sql.Replace("【字段数据列表】", sbFieldParamName.ToString().TrimEnd(','));
            return sql;
        }

        /// <summary>
        /// 拼接执行的sql的参数
        /// </summary>
        /// <param name="dtTableDetails"></param>
        /// <returns></returns>
        public string GetSqlParamCode(string classVarName, DataTable dtTableDetails, bool isPrimaryKey)
        {
            StringBuilder sb = new StringBuilder();

            // Names the generated array arrPrimaryKeyParam or arrParam, the names the templates
            // refer to.
            string paramArrayName = isPrimaryKey ? "arrPrimaryKeyParam" : "arrParam";

            sb.AppendLine($"                    SqlParameter[] {paramArrayName} = new SqlParameter[]");
            sb.AppendLine("                    {");

            // With isPrimaryKey false every column gets a parameter, identity included; with true
            // only rows marked "√" as key do.
            foreach (DataRow row in dtTableDetails.Rows)
            {
                string fieldName = row["字段名"].ToString();

                bool isPrimaryKeyData = row["主键"].ToString() == "√";
                if (isPrimaryKey && !isPrimaryKeyData)//生成主键sql参数时，跳过非主键字段
                {
                    continue;
                }

                string fieldMemberName = ConvertFieldNameToMemberName(fieldName);

                // Each parameter takes its value from the model member derived from the column
                // name: column "user_name" on variable "su" gives new
                // SqlParameter("@user_name",su.UserName).
                string strOneSqlParam = $"                         new SqlParameter(\"@{fieldName}\",{classVarName}.{fieldMemberName}),";
                sb.AppendLine(strOneSqlParam);
            }

            string sqlParam = sb.ToString().TrimEnd(',');

            // Empties the builder and writes the parameter lines back before the closing "};" is
            // appended.
            sb.Length = 0;
            sb.Append(sqlParam);
            sb.AppendLine("                    };");

            return sb.ToString();
        }

        /// <summary>
        /// 自动生成移除函数
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string CreateRemoveFunction(string tableName)
        {
            // Template of the generated remove method. Unlike add and update, it takes the key
            // values as separate arguments instead of a model instance.
            string sqlCode = @"
                public bool 【方法名】(【参数列表】)
                {
                    bool success = false;
                    string sql=""delete from 【表名】 where 【主键where条件】"";
                    DBHelperSqlServer db = new DBHelperSqlServer(_connection);
【主键Param参数】
                    db.Open();
                    success = db.ExecuteNonQuery(sql,arrPrimaryKeyParam);
                    db.Close();
                   
                    return success;
                }";
            // The generated name is Remove plus the class name; methodParameter collects one typed
            // argument per key column.
            string className = ConvertTableNameToClassName(tableName);
            string methodName = "Remove" + className;
            string methodParameter = string.Empty;

            DataTable tableStruct = GetTableDetails(tableName);

            StringBuilder sbPrimaryKeyParam = new StringBuilder();
            sbPrimaryKeyParam.AppendLine("                    SqlParameter[] arrPrimaryKeyParam = new SqlParameter[]");
            sbPrimaryKeyParam.AppendLine("                    {");
            // Seed for the where text; its "1=1 and" prefix is removed later, so keys A and B give
            // " A=@A and B=@B".
            string strMethodParameterWherePrimaryKey = "1=1";
            foreach (DataRow row in tableStruct.Rows)
            {
                bool isIdentity = row["标识"].ToString() == "√";
                // An identity key is still a key: it goes into the where and the arguments.
                if (!isIdentity || row["主键"].ToString() == "√")
                {
                    string fieldName = row["字段名"].ToString();
                    string fieldType = row["类型"].ToString();
                    bool isPrimaryKey = row["主键"].ToString() == "√";
                    if (isPrimaryKey)
                    {
                        strMethodParameterWherePrimaryKey += string.Format(" and {0}=@{0}", fieldName);
                        // Argument names come from the raw column name with only its first letter
                        // lowered, so an int column "User_Id" gives "int user_Id".
                        methodParameter += ConvertFieldTypeToVarType(fieldType) + " " + ConvertOneWordToCamelStyle(fieldName) + ",";
                        sbPrimaryKeyParam.AppendLine($"                         new SqlParameter(\"@{fieldName}\",{ConvertOneWordToCamelStyle(fieldName)}),");
                    }
                }
            }
            sbPrimaryKeyParam.AppendLine("                    };");
            // Drops the comma after the last key parameter; a table with no primary key leaves
            // the method with no parameters.
            methodParameter = methodParameter.TrimEnd(',');

            strMethodParameterWherePrimaryKey = strMethodParameterWherePrimaryKey.Replace("1=1 and", string.Empty);

            // The key parameters read the method's arguments, as it has no model instance.
            string strSqlParamKey = sbPrimaryKeyParam.ToString();

            string sql = sqlCode.Replace("【方法名】", methodName);
            sql = sql.Replace("【参数列表】", methodParameter);
            sql = sql.Replace("【表名】", tableName);
            sql = sql.Replace("【主键where条件】", strMethodParameterWherePrimaryKey);
            sql = sql.Replace("【主键Param参数】", strSqlParamKey);          

            return sql;
        }

        /// <summary>
        /// 自动生成更新函数
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string CreateUpdateFunction(string tableName)
        {
            // Template of the generated update method. A single arrParam array supplies both the
            // set values and the key values in the where condition, since both use @column names.
            string sqlCode = @"
                public bool 【方法名】(【参数列表】,out string msg)
                {
                    bool success = false;
                    msg = String.Empty;
                    string sql=""update 【表名】 set 【更新字段】 where 【主键where条件】"";
                   
【SqlParam参数】

                    DBHelperSqlServer db = new DBHelperSqlServer(_connection);
                    db.Open();
                    success = db.ExecuteNonQuery(sql,arrParam);
                    db.Close();
                    if(!success)
                    {
                       msg=""更新失败"";
                    }
                    return success;
                }";

            string className = ConvertTableNameToClassName(tableName);
            string methodName = "Update" + className;
            string classVarName = ConvertClassNameToVarName(className);
            // The model instance is the only argument; its key members fill the where condition
            // and its other members fill the set list.
            string methodParameter = className + " " + classVarName;

            DataTable tableStruct = GetTableDetails(tableName);

            StringBuilder sbUpdateField = new StringBuilder();
            // Keys A and B give " A=@A and B=@B" once the prefix is removed; with no key column
            // the condition stays "1=1".
            string strMethodParameterWherePrimaryKey = "1=1";
            foreach (DataRow row in tableStruct.Rows)
            {
                bool isIdentity = row["标识"].ToString() == "√";
                // An identity key goes into the where, but never into the set list.
                if (!isIdentity || row["主键"].ToString() == "√")
                {
                    string fieldName = row["字段名"].ToString();
                    bool isPrimaryKey = row["主键"].ToString() == "√";
                    if (isPrimaryKey)
                    {
                        strMethodParameterWherePrimaryKey += string.Format(" and {0}=@{0}", fieldName);
                    }
                    // Non-identity key columns are included in the set list, so they are assigned
                    // their own current values.
                    if (!isIdentity)
                    {
                        sbUpdateField.Append($"{fieldName}=@{fieldName},");
                    }
                }
            }

            strMethodParameterWherePrimaryKey = strMethodParameterWherePrimaryKey.Replace("1=1 and", string.Empty);

            // Parameters cover every column, including an identity key used in the where condition
            // even though it is not in the set list.
            string strSqlParam = GetSqlParamCode(classVarName, tableStruct, false);

            string sql = sqlCode.Replace("【方法名】", methodName);
            sql = sql.Replace("【参数列表】", methodParameter);
            sql = sql.Replace("【表名】", tableName);
            sql = sql.Replace("【主键where条件】", strMethodParameterWherePrimaryKey);
            sql = sql.Replace("【SqlParam参数】", strSqlParam);
            sql = sql.Replace("【更新字段】", sbUpdateField.ToString().TrimEnd(','));
            return sql;
        }

        /// <summary>
        /// 自动生成查找函数
        /// </summary>
        /// <param name="dtTableDetails"></param>
        /// <returns></returns>
        public string CreateQueryFunction(DataTable dtTableDetails)
        {
            // Template of the generated query method: it selects all columns of the rows whose
            // keys match values taken from a model instance.
            string sqlCode = @"
                public DataTable 【方法名】(【参数列表】)
                {
                    string sql=""select * from 【表名】 where 【主键where条件】"";
                    DBHelperSqlServer db = new DBHelperSqlServer(_connection);
【主键Param参数】
                    db.Open();
                    DataTable dt = db.ExecuteSelectCommand(sql,arrPrimaryKeyParam);
                    db.Close();
                    return dt;
                }";

            // GetTableDetails puts the table name only on the first row.
            string tableName = dtTableDetails.Rows[0]["表名"].ToString();
            string className = ConvertTableNameToClassName(tableName);
            string methodName = "Query" + className;
            string classVarName = ConvertClassNameToVarName(className);
            string methodParameter = className + " " + classVarName;

            string strMethodParameterWherePrimaryKey = "1=1";
            // Unlike add, remove and update, this loop ignores the identity flag, so every key
            // column filters the query.
            foreach (DataRow row in dtTableDetails.Rows)
            {
                bool isPrimaryKey = row["主键"].ToString() == "√";
                if (isPrimaryKey)
                {
                    strMethodParameterWherePrimaryKey += string.Format(" and {0}=@{0}", row["字段名"]);
                }
            }
            strMethodParameterWherePrimaryKey = strMethodParameterWherePrimaryKey.Replace("1=1 and", string.Empty);

            // The key parameters read members of the model argument, so a caller sets the key
            // fields of an instance before querying.
            string strSqlParamKey = GetSqlParamCode(classVarName, dtTableDetails, true);

            string sql = sqlCode.Replace("【方法名】", methodName);
            sql = sql.Replace("【参数列表】", methodParameter);
            sql = sql.Replace("【表名】", tableName);
            sql = sql.Replace("【主键where条件】", strMethodParameterWherePrimaryKey);
            sql = sql.Replace("【主键Param参数】", strSqlParamKey);
            return sql;
        }

        /// <summary>
        /// 自动生成Model类
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string CreateModelCode(string tableName)
        {
            // Template of the model class: public fields, then a constructor whose parameters are
            // the non-identity key columns.
            string codeClass = @"
            public class 【类名称】
            {
【类成员】
                public 【类名称】(【主键参数】)
                {
【主键参数赋值】
                }
            }";
            // Per-member doc comment; the column's 字段说明 text becomes its summary.
            string codeClassMember = @"
                /// <summary>
                /// 【成员注释】。
                /// </summary>";
            // The class name follows the same rule as in the Bll generators, so generated model
            // and Bll code refer to the same type name.
            string className = ConvertTableNameToClassName(tableName);
            DataTable dtTableDetails = GetTableDetails(tableName);
            StringBuilder sbClassMember = new StringBuilder();

            string strPrimaryKeyParameter = string.Empty;
            string strPrimaryKeyParameterSet = string.Empty;
            foreach (DataRow row in dtTableDetails.Rows)
            {
                string fieldName = row["字段名"].ToString();
                string fieldType = row["类型"].ToString();
                string description = row["字段说明"].ToString();
                bool isIdentity = row["标识"].ToString() == "√";
                bool isPrimaryKey = row["主键"].ToString() == "√";

                string memberName = ConvertFieldNameToMemberName(fieldName);
                string varType = ConvertFieldTypeToVarType(fieldType);

                string strOneClassMemberComment = codeClassMember.Replace("【成员注释】", description);

                // Only non-identity keys become constructor parameters. An int column "user_id"
                // gives parameter "int userId" and the line "this.UserId = userId;". With no such
                // key, the constructor takes no parameters.
                if (isPrimaryKey && !isIdentity)
                {
                    string camelStyleMemberName = ConvertOneWordToCamelStyle(memberName);
                    strPrimaryKeyParameter += varType + " " + camelStyleMemberName + ",";
                    strPrimaryKeyParameterSet += $"                        this.{memberName} = {camelStyleMemberName};\r\n";
                }

                // Every column, identity and key columns included, gets a doc comment and a public
                // field.
                sbClassMember.AppendLine(strOneClassMemberComment);

                //成员类型 成员名称
                string strClassMember = string.Format("                public {0} {1};", varType, memberName);
                sbClassMember.AppendLine(strClassMember);
            }
            strPrimaryKeyParameter = strPrimaryKeyParameter.TrimEnd(',');
            // Strips the trailing "\r\n" of the last assignment, first the '\n' and then the '\r',
            // so the constructor's closing brace follows directly.
            strPrimaryKeyParameterSet = strPrimaryKeyParameterSet.TrimEnd('\n').TrimEnd('\r');

            // Replace changes every occurrence, so the class name fills both the class declaration
            // and the constructor name.
            string strClass = codeClass.Replace("【类名称】", className);
            strClass = strClass.Replace("【类成员】", sbClassMember.ToString());
            strClass = strClass.Replace("【主键参数】", strPrimaryKeyParameter);
            strClass = strClass.Replace("【主键参数赋值】", strPrimaryKeyParameterSet);
            return strClass;
        }     

        /// <summary>
        /// 生成Service类
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string CreateServiceCode(string tableName)
        {
            // Joins the add, remove and update methods with blank lines; CreateBllCode adds the
            // query method separately.
            StringBuilder sb = new StringBuilder();

            string addFunction = CreateAddFunction(tableName);
            sb.AppendLine(addFunction);
            sb.AppendLine();

            string removeFunction = CreateRemoveFunction(tableName);
            sb.AppendLine(removeFunction);
            sb.AppendLine();

            string updateFunction = CreateUpdateFunction(tableName);
            sb.AppendLine(updateFunction);
            sb.AppendLine();

            return sb.ToString();
        }     

        /// <summary>
        /// 生成Bll类
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string CreateBllCode(string tableName)
        {
            // The generated functions read the _connection field of the class they live in.
            string codeBllClass = @"
            public class 【类名称】Bll
            {
                string _connection;

                public 【类名称】Bll(string connection)
                {
                    _connection = connection;
                }
【Service函数】
【查询函数】
            }";
            // The generated class is named after the table with a "Bll" suffix, such as
            // "SysUserBll", and stores the connection string its methods use.
            string className = ConvertTableNameToClassName(tableName);
            string strClass = codeBllClass.Replace("【类名称】", className);
            strClass = strClass.Replace("【Service函数】", CreateServiceCode(tableName));
            // The query generator takes a metadata table rather than a name, so the metadata is
            // fetched here for it.
            strClass = strClass.Replace("【查询函数】", CreateQueryFunction(GetTableDetails(tableName)));
            return strClass;
        }

        /// <summary>
        /// 写入文件，目录不存在时自动创建
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="content">文件内容</param>
        /// <returns>true表示写入成功</returns>
        public bool WriterFile(string filePath, string content)
        {
            try
            {
                // Creates any missing directories in the path before writing; File.WriteAllText
                // replaces an existing file.
                string dirName = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }
                File.WriteAllText(filePath, content);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including directory creation, is logged and reported as false
                // rather than thrown.
                LogFile.AddErrorLog(ex);
                return false;
            }
        }
    }
}
