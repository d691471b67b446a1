using System;
using Xunit;

namespace ZALLEVIO.Database.Tests
{
    public class SqlManagerTests
    {
        [Theory]
        [InlineData("delete from t")]
        [InlineData("  DELETE t ")]
        [InlineData("update t set a = 1")]
        [InlineData("select 1; update t set a = 1")]
        [InlineData("update t set a = 1 where id = 1;delete t")]
        public void RefusesDeleteOrUpdateWithoutWhere(string sql)
        {
            Assert.Throws<ArgumentException>(() => SqlManager.CheckDangerousSql(sql));
        }

        [Theory]
        [InlineData("delete from t where id = 1")]
        [InlineData("update t set a = 1 where id = 1")]
        [InlineData("delete [t] where (select count(1) from [#t] where [id] = [t].[id]) > 0")]
        [InlineData("truncate table [#t]")]
        [InlineData("drop table [#t]")]
        [InlineData("select top 0 * into [#t] from [t];alter table [#t] add constraint [pk_#t] primary key ([id])")]
        [InlineData("exec sys.sp_pkeys @table_name = @tableName")]
        public void LetsOtherStatementsPass(string sql)
        {
            SqlManager.CheckDangerousSql(sql);
        }
    }
}
