// The library against a server: dotnet run --project example -- ADDRESS SA_PASSWORD [DATABASE]
using System.Data;
using GuideInto;

// The object is discarded; every later call is a static member, so only what the constructor sets
// up is wanted.
new DAL("sa", args[1], args[0]);
DAL.DataBaseName = args.Length > 2 ? args[2] : "master";
if (!DAL.IsConnection())
{
    Console.WriteLine("no connection to " + args[0]);
    return 1;
}
foreach (DataRow db in DAL.GetAllUserDataBase().Rows) Console.WriteLine("database " + db["name"]);
// Tables and views are listed only for a database named on the command line.
if (args.Length > 2)
{
    foreach (DataRow t in DAL.GetAllUserTable("").Rows) Console.WriteLine($"table {t["name"]}, identity {t["identityname"]}");
    foreach (DataRow v in DAL_Views.GetViews("").Rows)
        foreach (DataRow r in DAL_Views.GetReferencedView(v["name"].ToString()).Rows) Console.WriteLine($"view {v["name"]} on {r["referencedname"]}");
}
return 0;
