using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace GuideInto.Tests;

[Collection("stand-in")]
public class TableTests
{
    public TableTests() => StandIn.Reset();

    static string[] Column(DataTable t, string name) => t.Rows.Cast<DataRow>().Select(r => r[name].ToString()).ToArray();

    [Fact]
    public void Connection()
    {
        Assert.True(DAL.IsConnection());
        string right = DAL.PassWord;
        DAL.PassWord = "wrong";
        try { Assert.False(DAL.IsConnection()); }
        finally { DAL.PassWord = right; }
    }

    [Fact]
    public void AllList() => Assert.Equal(new[] { "hammer", "apple", "pear" }, Column(DAL.GetAllList("product"), "name"));
}
