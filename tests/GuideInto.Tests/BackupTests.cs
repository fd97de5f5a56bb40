/*
 * Checks DAL's backup history and restore against a server reset before each test, writing backup
 * files to a temporary directory made for each test instance. BackUpThree takes a full, a
 * differential and a log backup, deleting product 3 before the second and product 2 before the
 * third, and returns the newest three history rows. Restore expects the full backup alone to bring
 * back all three products and the whole chain to leave one.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;
using static GuideInto.Tests.TableTests;

namespace GuideInto.Tests;

/// <summary>
/// Sharing this collection with TableTests keeps xUnit from running the two classes in parallel on
/// the one server.
/// </summary>
[Collection("stand-in")]
public class BackupTests
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public BackupTests() => StandIn.Reset();

    static long Products() => Convert.ToInt64(StandIn.Scalar("select count(*) from product"));

    // full, then differential, then log, each after a row is gone; the history rows of these three
    DataTable BackUpThree()
    {
        DAL.BackUp(StandIn.Db, dir + "/full.bak", "full", 1, true);
        StandIn.Exec("delete from product where id = 3");
        DAL.BackUp(StandIn.Db, dir + "/diff.bak", "diff", 3, false);
        StandIn.Exec("delete from product where id = 2");
        DAL.BackUp(StandIn.Db, dir + "/log.bak", "log", 2, false);
        return DAL.GetBackupList(StandIn.Db).AsEnumerable().TakeLast(3).CopyToDataTable();
    }

    [Fact]
    public void BackUpAndHistory()
    {
        var list = BackUpThree();
        Assert.Equal(new[] { dir + "/full.bak", dir + "/diff.bak", dir + "/log.bak" }, Column(list, "physical_device_name"));
        Assert.Equal(new[] { "D", "I", "L" }, Column(list, "type"));
        Assert.Equal(new[] { "数据库", "差异数据库", "日志" }, Column(list, "typename"));
        Assert.Equal(new[] { "full", "diff", "log" }, Column(list, "name"));
        Assert.True(File.Exists(dir + "/log.bak"));
        // A folder that does not exist makes the backup fail, and the caller sees it as
        // SqlException.
        Assert.Throws<SqlException>(() => DAL.BackUp(StandIn.Db, dir + "/missing/x.bak", "x", 1, false));
    }

    [Fact]
    public void Restore()
    {
        var list = BackUpThree();
        StandIn.Exec("delete from product");
        DAL.ReStore(StandIn.Db, dir + "/full.bak");
        Assert.Equal(3, Products());
        DAL.ReStore(StandIn.Db, list);
        Assert.Equal(1, Products());
    }
}
