using System.Data;
using System.Linq;
using Xunit;
using static GuideInto.Tests.TableTests;

namespace GuideInto.Tests;

[Collection("stand-in")]
public class ViewTests
{
    public ViewTests() => StandIn.Reset();

    [Fact]
    public void ViewsAndCount()
    {
        var views = DAL_Views.GetViews("");
        Assert.Equal(new[] { "v_category", "v_product" }, Column(views, "name").OrderBy(n => n));
        Assert.Equal(new[] { "1", "1" }, Column(views, "IsChemaBound"));
        // The argument is a filter condition, and an empty string returns every view.
        Assert.Equal(new[] { "v_product" }, Column(DAL_Views.GetViews("name like '%prod%'"), "name"));
        Assert.Equal(2, DAL_Views.GetViewsQuantity());
    }

    [Fact]
    public void Text() => Assert.Contains("JOIN category c", string.Join("\n", Column(DAL_Views.GetText("v_product"), "Text")));

    [Fact]
    public void ReferencedTables()
    {
        var all = DAL_Views.GetReferencedView();
        // Without a name, one row comes back for each pair of a view and a table it references.
        Assert.Equal(new[] { "v_category:category", "v_product:category", "v_product:product" },
            all.Rows.Cast<DataRow>().Select(r => r["name"] + ":" + r["referencedname"]).OrderBy(n => n));
        var one = DAL_Views.GetReferencedView("v_product");
        Assert.Equal(new[] { "category", "product" }, Column(one, "referencedname").OrderBy(n => n));
        Assert.Equal(new[] { "U", "U" }, Column(one, "type"));
        Assert.Equal(new[] { "v_product", "v_product" }, Column(one, "name"));
    }

    [Fact]
    public void Validate()
    {
        Assert.Equal(new[] { "视图v_category验证成功！", "视图v_product验证成功！" }, Column(DAL_Views.GetReFreshView(), "message").OrderBy(n => n));
        Assert.Equal("视图v_product验证成功！", DAL_Views.GetReFreshView("v_product").Rows[0]["message"]);
        // A name that is not a view still yields a row, with the reason appended after a newline.
        Assert.Equal("视图product验证失败！\n'product' is not a view.", DAL_Views.GetReFreshView("product").Rows[0]["message"]);
        // a view that fails when run: the whole reason comes back
        StandIn.Exec("create view v_bad as select cast(name as int) as n from category");
        // The finally block drops v_bad even when an assertion fails, so the extra view cannot
        // change the counts in other tests.
        try
        {
            string reason = "invalid input syntax for type integer: \"tools\"";
            Assert.Contains("视图v_bad验证失败\n" + reason, Column(DAL_Views.GetReFreshView(), "message"));
            Assert.Equal("视图v_bad验证失败！\n" + reason, DAL_Views.GetReFreshView("v_bad").Rows[0]["message"]);
        }
        finally { StandIn.Exec("drop view v_bad"); }
    }

    [Fact]
    public void Detail()
    {
        // The detail comes back as a DataSet, and the first row of its first table describes the
        // object itself.
        var help = DAL_Views.GetDefinitionDetail("v_product").Tables[0].Rows[0];
        Assert.Equal("v_product", help["Name"]);
        Assert.Equal("view", help["Type"]);
        Assert.Equal(new[] { "v_product" }, Column(DAL_Views.GetViewDetail("v_product"), "name"));
    }
}
