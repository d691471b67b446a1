/*
 * Calls SqlManager.CheckDangerousSql directly. A delete or update with no where clause throws
 * ArgumentException regardless of case, leading spaces or a preceding statement. A delete with a
 * where, a truncate and multi-statement DDL on a temp table pass.
 */
using System;
using Xunit;

namespace ZALLEVIO.Database.Tests
{
    public class SqlManagerTests
    {
        [Theory]
        [InlineData("  DELETE t ")]
        [InlineData("update t set a = 1")]
        [InlineData("select 1; update t set a = 1")]
        public void RefusesDeleteOrUpdateWithoutWhere(string sql)
        {
            Assert.Throws<ArgumentException>(() => SqlManager.CheckDangerousSql(sql));
        }

        [Theory]
        [InlineData("delete [t] where (select count(1) from [#t] where [id] = [t].[id]) > 0")]
        [InlineData("truncate table [#t]")]
        [InlineData("select top 0 * into [#t] from [t];alter table [#t] add constraint [pk_#t] primary key ([id])")]
        public void LetsOtherStatementsPass(string sql)
        {
            SqlManager.CheckDangerousSql(sql);
        }
    }
}
