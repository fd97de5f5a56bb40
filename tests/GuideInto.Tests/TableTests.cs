/*
 * Exercises DAL's catalog queries and table operations against a server that StandIn.Reset brings
 * back to the same seed before each test: tables audit, category, product and
 * sys_tableextendedproperties, product holding hammer, apple and pear under an identity id, with
 * index ix_product_name, trigger tr_product and a foreign key category_id to category. Most tests
 * call one DAL method and compare one column through Column. Those that change data or DAL's
 * static settings put things back by Reset, rollback or finally, since every test shares the one
 * server and the same static state.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace GuideInto.Tests;

[Collection("stand-in")]
public class TableTests
{
    public TableTests() => StandIn.Reset();

    /// <summary>
    /// Values are turned to text, so numbers and flags compare as strings such as "0" and "1", and
    /// a DBNull becomes an empty string.
    /// </summary>
    public static string[] Column(DataTable t, string name) => t.Rows.Cast<DataRow>().Select(r => r[name].ToString()).ToArray();

    static long Count(string table) => Convert.ToInt64(StandIn.Scalar("select count(*) from " + table));

    [Fact]
    public void Connection()
    {
        Assert.True(DAL.IsConnection());
        // DAL's password and security mode are static and shared by every test, so they are
        // restored in finally even when an assertion fails.
        string right = DAL.PassWord;
        DAL.PassWord = "wrong";
        try { Assert.False(DAL.IsConnection()); }
        finally { DAL.PassWord = right; }
        DAL.IsWindowsSecurity = true;
        try
        {
            var local = new SqlConnectionStringBuilder(DAL.GetSqlConnectionStr());
            Assert.True(local.IntegratedSecurity);
            Assert.Equal(StandIn.Db, local.InitialCatalog);
        }
        finally { DAL.IsWindowsSecurity = false; }
    }

    [Fact]
    public void UserDatabases()
    {
        var names = Column(DAL.GetAllUserDataBase(), "name");
        Assert.Contains(StandIn.Db, names);
        Assert.DoesNotContain("master", names);
        Assert.DoesNotContain("msdb", names);
    }

    [Fact]
    public void TablesOfBusinessType()
    {
        // Each business type number yields names qualified as database.dbo.table; type 4 matches
        // no table in the seed.
        Assert.Equal(new[] { StandIn.Db + ".dbo.audit" }, Column(DAL.GetAllClearDate(1, StandIn.Db), "tablename"));
        Assert.Equal(new[] { StandIn.Db + ".dbo.category" }, Column(DAL.GetAllClearDate(2, StandIn.Db), "tablename"));
        Assert.Equal(new[] { StandIn.Db + ".dbo.product" }, Column(DAL.GetAllClearDate(3, StandIn.Db), "tablename"));
        Assert.Empty(DAL.GetAllClearDate(4, StandIn.Db).Rows);
    }

    [Fact]
    public void ClearTable()
    {
        string table = DAL.GetAllClearDate(3, StandIn.Db).Rows[0]["tablename"].ToString();
        DAL.ClearDate(StandIn.Db, table);
        Assert.Equal(0, Count("product"));
        Assert.Equal(0, Count("audit"));
        Assert.Equal("0", DAL.GetAllTriggers("product").Rows[0]["is_disabled"].ToString());
        StandIn.Exec("insert into product (name) values ('saw')");
        Assert.Equal(1, StandIn.Scalar("select id from product")); // reseeded to 0: the next identity is 1
    }

    [Fact]
    public void UserTables()
    {
        var all = DAL.GetAllUserTable("");
        Assert.Equal(new[] { "audit", "category", "product", "sys_tableextendedproperties" }, Column(all, "name"));
        // A table without an identity column reports "--" as its identity name.
        Assert.Equal(new[] { "--", "id", "id", "--" }, Column(all, "identityname"));
        // The argument is a condition applied to the table list, here a LIKE on the name; an empty
        // string lists every user table.
        Assert.Equal(new[] { "product" }, Column(DAL.GetAllUserTable("name like 'prod%'"), "name"));
    }

    [Fact]
    public void TableCountAndExistence()
    {
        Assert.Equal(4, DAL.GetQtyUserTables());
        // The lookup ignores case: "Product" finds product.
        Assert.True(DAL.ExistsTable("Product"));
        Assert.False(DAL.ExistsTable("missing"));
        Assert.Equal(new[] { "product" }, Column(DAL.GetTableDetail("product"), "name"));
    }

    [Fact]
    public void Columns()
    {
        // With false the identity column id is left out.
        Assert.Equal(new[] { "category_id", "name" }, Column(DAL.GetTableColumnsID("product", false), "name"));
        Assert.Equal(new[] { "id", "category_id", "name" }, Column(DAL.GetTableColumnsID("product", true), "name"));
        Assert.True(DAL.IsContainsIdentity("product"));
        Assert.False(DAL.IsContainsIdentity("audit"));
        var columns = DAL.GetColumns("product");
        // The type names come back as PostgreSQL's own, int4 and text, not SQL Server's.
        Assert.Equal(new[] { "int4", "int4", "text" }, Column(columns, "user_type_name"));
        Assert.Equal(new[] { "1", "0", "0" }, Column(columns, "is_identity"));
    }

    [Fact]
    public void CopyInCallersTransaction()
    {
        // Rollback runs first so it still finds the three seeded rows; committing first would
        // leave nothing for the rollback case to keep.
        foreach (bool commit in new[] { false, true })
        {
            using (var conn = DAL.SqlConn())
            {
                conn.Open();
                var trans = conn.BeginTransaction();
                // All four calls run inside the caller's transaction, so rolling it back undoes
                // the delete as well.
                DAL.SetIdentity_Insert(trans, "audit", true);
                DAL.DeleteAllData("product", trans);
                DAL.TrunCateTable("audit", trans);
                DAL.SetIdentity_Insert(trans, "audit", false);
                if (commit) trans.Commit(); else trans.Rollback();
            }
            Assert.Equal(commit ? 0 : 3, Count("product"));
        }
    }

    [Fact]
    public void DeleteAll()
    {
        DAL.DeleteAllData("product");
        Assert.Equal(0, Count("product"));
        // DeleteAllData leaves three audit rows where CoerceDelAllData leaves none, and this
        // difference is how the assertions tell whether product's trigger fired.
        Assert.Equal(3, Count("audit"));
        // Reset puts the three products back before the second kind of delete.
        StandIn.Reset();
        DAL.CoerceDelAllData("product");
        Assert.Equal(0, Count("product"));
        Assert.Equal(0, Count("audit"));
        Assert.Equal("0", DAL.GetAllTriggers("product").Rows[0]["is_disabled"].ToString());
        Assert.Throws<SqlException>(() => DAL.CoerceDelAllData("missing"));
    }

    [Fact]
    public void PrimaryKey()
    {
        var key = DAL.GetPrimaryKey("product");
        Assert.Equal(new[] { "id" }, Column(key, "ColumnName"));
        Assert.Equal(new[] { "product_pkey" }, Column(key, "PrimaryName"));
        Assert.Equal(new[] { "id" }, Column(DAL.GetAllPrimaryKeys("product"), "COLUMN_NAME"));
    }

    [Fact]
    public void Indexes()
    {
        Assert.Equal(new[] { "product_pkey", "ix_product_name" }, Column(DAL.GetIndexes("product"), "name"));
        Assert.Equal(new[] { "CLUSTERED", "NONCLUSTERED" }, Column(DAL.GetIndexes("product"), "type_desc"));
        var other = DAL.GetClusteredIndex("product");
        Assert.Equal(new[] { "ix_product_name" }, Column(other, "indexname"));
        Assert.Equal(new[] { "name" }, Column(other, "columnname"));
    }

    [Fact]
    public void ForeignKeys()
    {
        // Keys are looked up by the referenced table: asking about category returns product's
        // category_id column, which points at category.id.
        var keys = DAL.GetAllForeign_Keys("category");
        Assert.Equal(new[] { "product" }, Column(keys, "parent_table_name"));
        Assert.Equal(new[] { "category_id" }, Column(keys, "parent_column_name"));
        Assert.Equal(new[] { "id" }, Column(keys, "referenced_column_name"));
    }

    [Fact]
    public void Triggers()
    {
        Assert.Equal(new[] { "tr_product" }, Column(DAL.GetAllTriggers("product"), "name"));
        DAL.DisableAllTriggers("product");
        Assert.Equal("1", DAL.GetAllTriggers("product").Rows[0]["is_disabled"].ToString());
        DAL.EnableAllTriggers("product");
        Assert.Equal("0", DAL.GetAllTriggers("product").Rows[0]["is_disabled"].ToString());
    }

    [Fact]
    public void AllList() => Assert.Equal(new[] { "hammer", "apple", "pear" }, Column(DAL.GetAllList("product"), "name"));

    [Fact]
    public void CustomSql()
    {
        var ds = DAL.GetCustomSql("select name from product where id = 1");
        Assert.Equal(new[] { "hammer" }, Column(ds.Tables[0], "name"));
        var timing = ds.Tables[1].Rows[0];
        // The second table holds the query's timing; only the order of its dates and the sign of
        // the difference are checked, as the duration varies between runs.
        Assert.True((DateTime)timing["enddate"] >= (DateTime)timing["begindate"]);
        Assert.True(Convert.ToInt64(timing["diffdate"]) >= 0);
        // A column that does not exist reaches the caller as SqlException.
        Assert.Throws<SqlException>(() => DAL.GetCustomSql("select nothing from product"));
    }
}
