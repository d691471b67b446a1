/*
 * Checks the C# source text that AutoCodeSqlServer generates from live table metadata. A static
 * initializer first drops and recreates three tables in the zdbcode database. It then builds the
 * generator against that same database, and every test reads that one shared instance. Each test
 * calls a generator method for one table and asserts substrings of the returned text, so the
 * expected fragments pin exact spacing, variable names and type mappings. The last test checks
 * file writing on a temporary folder.
 */
using System;
using System.IO;
using Xunit;

namespace ZALLEVIO.Database.Tests
{
    /// <summary>
    /// AutoCodeSqlServer on the SQL Server stand-in, for tables made here: Book (identity key),
    /// Product (a key the caller sets) and user_info (a snake_case name).
    /// </summary>
    public class AutoCodeTests
    {
        /// <summary>
        /// The static initializer runs before the first test touches AutoCode, so the tables exist
        /// before any generator call. No test changes them, so their metadata stays as created
        /// here.
        /// </summary>
        static readonly AutoCodeSqlServer AutoCode = MakeTables();

        static AutoCodeSqlServer MakeTables()
        {
            // Passing true lets the helper run statements without a prior Open call, the same
            // pattern the other test classes rely on.
            var db = new DBHelperSqlServer(SqlServerTests.Conn("zdbcode"), true);
            db.ExecuteNonQuery("drop table if exists Book");
            // Book has an identity key, which generated insert and update code leave out of their
            // column lists. Its nullable nvarchar and decimal columns drive the type-mapping
            // checks.
            db.ExecuteNonQuery("create table Book (Id int identity(1,1) primary key, Title nvarchar(50) null, Price decimal(18,2))");
            db.ExecuteNonQuery("drop table if exists Product");
            // Product's key is a string the caller supplies, so generated code takes it as a
            // parameter. bigint and bit are asserted to map to long and bool.
            db.ExecuteNonQuery("create table Product (Code nvarchar(20) primary key, Stock bigint, OnSale bit)");
            db.ExecuteNonQuery("drop table if exists user_info");
            // The snake_case table and column names check the conversion to UserInfo, UserId and
            // UserName.
            db.ExecuteNonQuery("create table user_info (user_id int primary key, user_name nvarchar(50), created datetime)");
            // The generator takes server, database and login as separate values, not the
            // connection string used above.
            return new AutoCodeSqlServer(SqlServerTests.Server, "zdbcode", "sa", "pw");
        }

        [Fact]
        public void GetTableNameList()
        {
            // Assert.Equal compares sequences in order, so the list must come back as Book,
            // Product, user_info with no other table in zdbcode.
            Assert.Equal(new[] { "Book", "Product", "user_info" }, AutoCode.GetTableNameList());
        }

        [Fact]
        public void CreateModelCode()
        {
            // The asserted mappings are int to int, nvarchar to string and decimal to double.
            // Book's constructor takes no argument because its key is an identity.
            string book = AutoCode.CreateModelCode("Book");
            Assert.Contains("public class Book", book);
            Assert.Contains("public int Id;", book);
            Assert.Contains("public string Title;", book);
            Assert.Contains("public double Price;", book);
            Assert.Contains("public Book()", book);

            // A caller-set key becomes a camelCase constructor parameter that is assigned to the
            // matching field.
            string product = AutoCode.CreateModelCode("Product");
            Assert.Contains("public long Stock;", product);
            Assert.Contains("public bool OnSale;", product);
            Assert.Contains("public Product(string code)", product);
            Assert.Contains("this.Code = code;", product);

            // user_info becomes class UserInfo, and its key user_id becomes the parameter userId.
            string user = AutoCode.CreateModelCode("user_info");
            Assert.Contains("public class UserInfo", user);
            Assert.Contains("public DateTime Created;", user);
            Assert.Contains("public UserInfo(int userId)", user);
        }

        [Fact]
        public void CreateAddFunctionLeavesOutTheIdentity()
        {
            // The insert omits the identity Id. Book's duplicate check uses where 1=0, so its
            // count is always zero, while Product's check filters on its key Code.
            string add = AutoCode.CreateAddFunction("Book");
            Assert.Contains("public bool AddBook(Book b,out string msg)", add);
            Assert.Contains("insert into Book(Title ,Price )", add);
            Assert.Contains("values(@Title,@Price)", add);
            Assert.Contains("new SqlParameter(\"@Title\",b.Title),", add);
            Assert.Contains("select count(1) from Book where 1=0", add);
            Assert.Contains("select count(1) from Product where  Code=@Code", AutoCode.CreateAddFunction("Product"));
        }

        [Fact]
        public void CreateRemoveFunction()
        {
            // Remove code takes only the key, typed and named in camelCase, and passes it to
            // ExecuteNonQuery as a parameter array.
            string remove = AutoCode.CreateRemoveFunction("Product");
            Assert.Contains("public bool RemoveProduct(string code)", remove);
            Assert.Contains("delete from Product where  Code=@Code", remove);
            Assert.Contains("db.ExecuteNonQuery(sql,arrPrimaryKeyParam)", remove);
            Assert.Contains("new SqlParameter(\"@Code\",code),", remove);

            // For an identity table the key is still the delete filter, taken as an int parameter.
            string book = AutoCode.CreateRemoveFunction("Book");
            Assert.Contains("public bool RemoveBook(int id)", book);
            Assert.Contains("delete from Book where  Id=@Id", book);
            Assert.Contains("new SqlParameter(\"@Id\",id),", book);
        }

        [Fact]
        public void CreateUpdateFunction()
        {
            // For user_info the set list includes the key user_id, while Book's set list leaves
            // out identity Id and uses it only in the where clause. The object variable comes from
            // the class name's capitals: b for Book, ui for UserInfo.
            string update = AutoCode.CreateUpdateFunction("user_info");
            Assert.Contains("public bool UpdateUserInfo(UserInfo ui,out string msg)", update);
            Assert.Contains("update user_info set user_id=@user_id,user_name=@user_name,created=@created where  user_id=@user_id", update);
            Assert.Contains("new SqlParameter(\"@user_name\",ui.UserName),", update);
            Assert.Contains("update Book set Title=@Title,Price=@Price where  Id=@Id", AutoCode.CreateUpdateFunction("Book"));
        }

        [Fact]
        public void CreateServiceCode()
        {
            // Service code for a table holds all three generated functions together.
            string service = AutoCode.CreateServiceCode("Product");
            Assert.Contains("AddProduct(", service);
            Assert.Contains("RemoveProduct(", service);
            Assert.Contains("UpdateProduct(", service);
        }

        [Fact]
        public void CreateQueryFunction()
        {
            // This method takes the details table from GetTableDetails rather than a name. The
            // query filters on the key alone, so no parameter for another column appears.
            string query = AutoCode.CreateQueryFunction(AutoCode.GetTableDetails("user_info"));
            Assert.Contains("public DataTable QueryUserInfo(UserInfo ui)", query);
            Assert.Contains("select * from user_info where  user_id=@user_id", query);
            Assert.Contains("new SqlParameter(\"@user_id\",ui.UserId),", query);
            Assert.DoesNotContain("@user_name", query);
            Assert.Contains("DataTable dt = db.ExecuteSelectCommand(sql,arrPrimaryKeyParam);", query);
            Assert.Contains("select * from Book where  Id=@Id", AutoCode.CreateQueryFunction(AutoCode.GetTableDetails("Book")));
        }

        [Fact]
        public void CreateBllCode()
        {
            // The BLL class keeps a connection string field, set by its constructor, beside the
            // generated add and query functions.
            string bll = AutoCode.CreateBllCode("Book");
            Assert.Contains("public class BookBll", bll);
            Assert.Contains("string _connection;", bll);
            Assert.Contains("public BookBll(string connection)", bll);
            Assert.Contains("public bool AddBook(", bll);
            Assert.Contains("public DataTable QueryBook(", bll);
        }

        [Fact]
        public void WriterFileWritesTheFile()
        {
            // A GUID folder name keeps runs apart. The nested sub folder does not exist yet, so
            // WriterFile has to create missing directories.
            string folder = Path.Combine(Path.GetTempPath(), "zdb_" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(folder, "sub", "Book.cs");
            Assert.True(AutoCode.WriterFile(file, "class Book {}"));
            Assert.Equal("class Book {}", File.ReadAllText(file));
            // Treating the file just written as a directory gives a path that cannot be created,
            // and WriterFile reports false rather than throwing.
            Assert.False(AutoCode.WriterFile(Path.Combine(file, "x.cs"), "x"));
            // Deleting recursively removes the sub folder and the file with the root.
            Directory.Delete(folder, true);
        }
    }
}
