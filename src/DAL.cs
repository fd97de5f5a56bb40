/*
 * Provides static SQL Server helpers for a data tool: reading catalog metadata, clearing table
 * data, running ad-hoc SQL, and taking or restoring backups. Every call builds a new connection
 * from the shared static settings through SqlConn and GetSqlConnectionStr, opens it, runs one
 * command, and then either returns a DataTable, DataSet or scalar, or returns nothing. Because the
 * settings are static, they apply to every caller in the process and must be filled in before the
 * first query. The overloads that take a SqlTransaction run on that transaction's connection
 * instead of opening their own. GetBackupList produces the rows that ReStore(string, DataTable)
 * consumes, in the order it applies them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace GuideInto
{
    /// <summary>
    /// Holds no instance state; every member is static, so creating an instance only matters
    /// through the three-argument constructor, which writes the shared settings.
    /// </summary>
    public class DAL
    {
        /// <summary>
        /// Used together with PassWord only when IsWindowsSecurity is false; a null value becomes
        /// an empty user id in the connection string.
        /// </summary>
        public static string UserName { get; set; }
        public static string PassWord { get; set; }
        /// <summary>
        /// Becomes the connection string's DataSource under both authentication modes.
        /// </summary>
        public static string SourceAddress { get; set; }
        /// <summary>
        /// Becomes InitialCatalog, so every query that is not qualified by a database name
        /// (sys.tables, sys.objects, sys.columns, Sys_TableExtendedProperties) runs against this
        /// database.
        /// </summary>
        public static string DataBaseName { get; set; }
        /// <summary>
        /// Defaults to false, which selects SQL Server authentication with UserName and PassWord;
        /// true switches GetSqlConnectionStr to integrated Windows authentication.
        /// </summary>
        public static bool IsWindowsSecurity { get; set; }

        /// <summary>
        /// Leaves all static settings as they are.
        /// </summary>
        public DAL()
        {

        }

        /// <summary>
        /// Overwrites the process-wide UserName, PassWord and SourceAddress for every later call,
        /// not just for this instance; DataBaseName and IsWindowsSecurity keep their previous
        /// values.
        /// </summary>
        public DAL(string userName, string passWord, string sourceAddress)
        {
            UserName = userName;
            PassWord = passWord;
            SourceAddress = sourceAddress;
        }

        #region 公共方法


        /// <summary>
        /// 查询服务器数据库
        /// </summary>
        /// <returns></returns>
        public static DataTable GetAllUserDataBase()
        {
            // The connection is opened here, so the data adapter inside Query uses it as it is and
            // leaves it open until the using block disposes it.
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();

                // database_id values 1 to 4 are the built-in system databases (master, tempdb,
                // model, msdb), so the filter keeps only user databases; the result has the single
                // column name.
                string sql = @"select name from sys.databases where database_id>4";

                // Query fills a table named "ds", which is the only table in the set.
                return Query(sql, conn).Tables[0];
            }

        }

        /// <summary>
        /// 查询所有被引用表的列表
        /// </summary>
        /// <param name="type">业务类型，1为【系统表】、2为【基础资料表】、3为【业务资料表】</param>
        /// <param name="databasename">数据库名称</param>
        /// <returns></returns>
        public static DataTable GetAllClearDate(int type, string databasename)
        {

            // The type value selects one flag column of Sys_TableExtendedProperties. For example,
            // type 2 adds "IsBaseInformation = 1". Any value other than 1 to 3 adds "1=2", which
            // is never true, so the caller gets an empty table that still has the tablename
            // column.
            string where = string.Empty;

            //系统表=1
            if (type == 1)
            {
                where = " and Sys_TableExtendedProperties.IsSystemTable = 1";
            }
            //基础资料表=2
            else if (type == 2)
            {
                where = " and Sys_TableExtendedProperties.IsBaseInformation = 1 ";
            }
            //业务资料表=3
            else if (type == 3)
            {
                where = " and Sys_TableExtendedProperties.IsBusinessInformation = 1 ";
            }
            else
            {
                where = " and 1=2";
            }

            // Returns three-part names such as "Shop.dbo.Orders" for database Shop, the form
            // ClearDate expects. sysobjects is read from databasename, while the unqualified
            // Sys_TableExtendedProperties in the EXISTS check resolves in the connection's
            // DataBaseName. xtype='u' keeps user tables only.
            string sql = "\r\n                            select '" + databasename + @".dbo.'+name as tablename
                            from "+ databasename + @".dbo.sysobjects
                            where xtype='u'
	                            and exists(select * from Sys_TableExtendedProperties
	                            where Sys_TableExtendedProperties.TableName = sysobjects.name" + where + @")
                            order by name";

            using (SqlConnection conn = SqlConn())
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;

                    // The adapter runs on the already open connection; Fill adds one result table,
                    // which is returned as Tables[0].
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 清除数据
        /// </summary>
        /// <param name="databasename">数据库名称</param>
        /// <param name="tablename">数据表名称</param>
        public static void ClearDate(string databasename, string tablename)
        {
            // tablename should be the three-part name from GetAllClearDate. The exec string
            // disables all triggers, deletes every row and re-enables the triggers in one dynamic
            // batch. If the table has an identity column, RESEED 0 runs; because rows were removed
            // with DELETE rather than TRUNCATE, the next inserted row gets 0 plus the increment,
            // for example 1 when the increment is 1.
            string sql = "--删除表数据\r\n                            exec('alter table '+'" + tablename +@"' + ' disable trigger all delete from '+'" + tablename + @"' + ' alter table '+'" + tablename + @"' + ' enable trigger all')

                            --有自增栏位
                            if exists(select * from  "+ databasename + @".sys.columns
	                            where object_id = object_id('" + tablename +@"')
		                            and is_identity = 1)
	                            begin
	                            --将自增栏位当前标识值置为0
	                            DBCC CHECKIDENT ('" + tablename + @"', RESEED, 0)
	                            end";

            using (SqlConnection conn = SqlConn())
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;

                    // Runs the whole batch as one command on autocommit, so the delete and the
                    // reseed are not wrapped in a shared transaction.
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// 获取所有数据表
        /// </summary>
        /// <returns></returns>
        public static DataTable GetAllUserTable(string iswhere)
        {

            // Returns one row per user table in the connection's database, with the table name and
            // its identity column name, or '--' when the table has none.
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    StringBuilder sql = new StringBuilder();

                    // The scalar subquery can return at most one row because SQL Server allows
                    // only one identity column per table; isnull turns "no identity" into '--'.
                    sql.Append(@"select name,
                                identityname=isnull((select sys.columns.name from sys.columns 
	                                where sys.columns.object_id=sys.objects.object_id 
		                                and sys.columns.is_identity=1),'--') from sys.objects where type='u'");
                    // An empty string means no extra filter. Any other text is appended as a raw
                    // SQL condition, for example "name like 'T%'" gives "... where type='u' and
                    // name like 'T%' order by name".
                    if (iswhere != "")
                    {
                        sql.Append(" and ").Append(iswhere);
                    }
                    sql.Append(" order by name");

                    cmd.CommandText = sql.ToString();
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;

                    return Query(cmd).Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取所有用户数据库的数据表的数量
        /// </summary>
        /// <returns></returns>
        public static int GetQtyUserTables()
        {
            // Counts the tables in sys.tables of the connection's current database only
            // (DataBaseName), not across every database on the server.
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    string sql = @"select count(1) from sys.tables";

                    cmd.CommandText = sql;

                    cmd.CommandType = CommandType.Text;

                    cmd.Connection = conn;

                    // count(1) always returns exactly one row, so ExecuteScalar is never null
                    // here.
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// 判断table是否存在
        /// </summary>
        /// <returns></returns>
        public static bool ExistsTable(string tbname)
        {

            // Matches on the bare table name in any schema of the current database; null becomes
            // an empty string, which matches no table, so the method returns false.
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    string sql = "select count(1) from sys.tables where name=@tbname";
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@tbname", tbname ?? string.Empty);

                    cmd.CommandType = CommandType.Text;

                    cmd.Connection = conn;

                    // Any count above zero counts as present, including the same name existing
                    // under several schemas.
                    int res = Convert.ToInt32(cmd.ExecuteScalar());

                    if (res == 0)
                    {
                        return false;
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// 获取数据表结构详细
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        /// <returns></returns>
        public static DataTable GetTableDetail(string tablename)
        {
            // object_id accepts a bare or schema-qualified name; an unknown name yields NULL,
            // which matches no row, so the table comes back empty but keeps all sys.tables
            // columns.
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    string sql = @"select * from sys.tables where object_id=object_id(@tablename)";

                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@tablename", tablename ?? string.Empty);

                    cmd.CommandType = CommandType.Text;

                    cmd.Connection = conn;

                    return Query(cmd).Tables[0];

                }
            }
        }

        /// <summary>
        /// 获取表中不包含自增主键的栏位
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        /// <param name="isIdentity">是否包含自增主键</param>
        /// <returns></returns>
        public static DataTable GetTableColumnsID(string tablename, bool isIdentity)
        {
            // Lists column names by matching object_name, which is the bare name without a schema,
            // so "dbo.T" matches nothing while "T" matches tables of that name in any schema.
            // Computed columns are always left out because they cannot be written to; isIdentity
            // only decides whether the identity column is included.
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    if (!isIdentity)
                    {
                        cmd.CommandText = "select name from sys.columns where object_name([object_id])=@tablename and is_identity=0 and is_computed=0";
                    }
                    else
                    {
                        cmd.CommandText = "select name from sys.columns where object_name([object_id])=@tablename and is_computed=0";
                    }
                    cmd.Parameters.AddWithValue("@tablename", tablename ?? string.Empty);
                    cmd.Connection = conn;

                    cmd.CommandType = CommandType.Text;

                    return Query(cmd).Tables[0];
                }
            }
        }


        /// <summary>
        /// 检查数据表是否含有自增列
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        /// <returns>含有自增列返回true，否则返回false</returns>
        public static bool IsContainsIdentity(string tablename)
        {
            // ExecuteScalar returns the first column of the first row, or null when the query
            // returns no rows; null or an empty value therefore means no identity column.
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {

                    cmd.CommandText = "select name from sys.columns where object_name([object_id])=@tablename and is_identity=1";
                    cmd.Parameters.AddWithValue("@tablename", tablename ?? string.Empty);

                    cmd.Connection = conn;

                    cmd.CommandType = CommandType.Text;

                    object res = cmd.ExecuteScalar();

                    if (res == null || res.ToString() == "")
                    {
                        return false;
                    }

                    return true;

                }
            }
        }

        /// <summary>
        /// 获取结构下所有栏位的信息
        /// </summary>
        /// <returns></returns>
        public static DataTable GetColumns(string structurename)
        {
            // Returns every sys.columns field plus user_type_name. Joining on user_type_id rather
            // than system_type_id yields the declared type, so a user-defined type appears under
            // its own name.
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = @"select A.*,B.name as user_type_name from sys.columns A 
	                                        inner join sys.types B on A.user_type_id=B.user_type_id 
                                        where A.object_id=object_id(@structurename)";
                    cmd.Parameters.AddWithValue("@structurename", structurename ?? string.Empty);
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    return Query(cmd).Tables[0];
                }
            }
        }

        /// <summary>
        /// 设置主键自增列标志位
        /// </summary>
        /// <param name="trans">SqlTransaction事务</param>
        /// <param name="tablename">数据表名称</param>
        /// <param name="isIdentity">是否包含自增列，true=包含；false=不包含</param>
        public static void SetIdentity_Insert(SqlTransaction trans, string tablename, bool isIdentity)
        {
            // IDENTITY_INSERT is a session setting, so it is issued on the transaction's own
            // connection; only inserts made on that same connection are affected. For example,
            // isIdentity true builds "set IDENTITY_INSERT T ON". SQL Server allows only one table
            // per session to have it ON at a time. trans must not be null because its Connection
            // is used directly.
            using (SqlCommand cmd = new SqlCommand())
            {
                string sql = "set IDENTITY_INSERT " + tablename + " ON ";
                if (!isIdentity)
                {
                    sql = "set IDENTITY_INSERT " + tablename + " OFF ";
                }
                cmd.CommandText = sql;
                cmd.Connection = trans.Connection;
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 删除数据表里全部记录，支持事务
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        /// <param name="trans">SqlTransaction事务</param>
        public static void DeleteAllData(string tablename, SqlTransaction trans)
        {
            // Runs inside the caller's transaction, so a rollback restores the rows; triggers on
            // the table fire for the delete.
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.Transaction = trans;
                cmd.CommandText = "delete from " + tablename;
                cmd.Connection = trans.Connection;
                cmd.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// 删除数据表里全部记录
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        public static void DeleteAllData(string tablename)
        {
            // Opens its own connection and runs on autocommit, so the delete is committed as soon
            // as ExecuteNonQuery returns.
            using (SqlConnection conn = SqlConn())
            {

                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = "delete from " + tablename;

                    cmd.Connection = conn;

                    cmd.CommandType = CommandType.Text;

                    cmd.ExecuteNonQuery();

                }
            }
        }

        /// <summary>
        /// 截断数据表
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        /// <param name="trans">SqlTransaction事务</param>
        public static void TrunCateTable(string tablename, SqlTransaction trans)
        {
            // Truncation also resets an identity column to its seed; it runs inside the caller's
            // transaction, so a rollback undoes it. SQL Server refuses to truncate a table that is
            // referenced by a foreign key.
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.Transaction = trans;
                cmd.CommandText = "truncate table " + tablename;
                cmd.Connection = trans.Connection;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 获取一个数据表（包括视图）的主键
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        /// <returns></returns>
        public static DataTable GetPrimaryKey(string tablename)
        {
            // Joins the table to its 'pk' constraint object, then to the index of the same name,
            // that index's columns, the column rows and their types. The result has one row per
            // key column, so a two-column key yields rows with IndexColumnID 1 and 2. There is no
            // ORDER BY, so the caller should sort on IndexColumnID when the order matters.
            using (SqlConnection conn = SqlConn())
            {

                string sql = @"select t1.name as TableName,
	                                t2.name as PrimaryName,
	                                t4.index_column_id as IndexColumnID,
	                                t5.name as ColumnName,
	                                t6.name as typename
                                from sys.objects t1
                                join sys.objects t2 on t2.parent_object_id = t1.object_id
                                join sys.indexes t3 on t3.object_id = t2.parent_object_id and t3.name = t2.name
                                join sys.index_columns t4 on t4.object_id = t3.object_id and t4.index_id = t3.index_id
                                join sys.columns t5 on t5.object_id = t1.object_id and t5.column_id = t4.column_id 
                                join sys.types t6 on t5.user_type_id=t6.user_type_id
                                where t2.type = 'pk'
	                                and t1.object_id = object_id(@tablename)";

                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;

                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@tablename", tablename ?? string.Empty);

                    cmd.CommandType = CommandType.Text;

                    SqlDataAdapter da = new SqlDataAdapter(cmd);

                    DataSet ds = new DataSet();

                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取一个数据表（包括视图）所有的索引
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        /// <returns></returns>
        public static DataTable GetIndexes(string tablename)
        {
            // Returns one row per index column, so an index on two columns appears twice with the
            // same name. The inner joins leave out a heap entry, because it has no index columns.
            using (SqlConnection conn = SqlConn())
            {

                string sql = @"select A.name,A.type_desc,C.name as ColumnName from sys.indexes A
                                inner join sys.index_columns B on A.object_id=B.object_id and A.index_id=B.index_id 
                                inner join sys.columns C on A.object_id=C.object_id and B.column_id=C.column_id
                                where A.object_id=object_id(@tablename)";

                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;

                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@tablename", tablename ?? string.Empty);

                    cmd.CommandType = CommandType.Text;

                    SqlDataAdapter da = new SqlDataAdapter(cmd);

                    DataSet ds = new DataSet();

                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取数据表（包括视图）的非主键索引
        /// </summary>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public static DataTable GetClusteredIndex(string tablename)
        {
            // Returns every index on the object except the one whose name equals its primary key
            // constraint, with one row per index column and that column's type name, whatever the
            // clustering.
            using (SqlConnection conn = SqlConn())
            {

                string sql = @"select 
                                A.name as indexname,
                                object_name(A.object_id) as tablename,
                                C.name as columnname,
                                D.name as typename  
                                from sys.indexes A
                                inner join sys.index_columns B on A.object_id=B.object_id and A.index_id=B.index_id
                                inner join sys.columns C on A.object_id=C.object_id and B.column_id=c.column_id 
                                inner join sys.types D on C.user_type_id=D.user_type_id
                                where A.object_id=object_id(@tablename) and a.name not in (select name from sys.objects where parent_object_id=object_id(@tablename) and type='pk')";

                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {

                    cmd.Connection = conn;

                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@tablename", tablename ?? string.Empty);

                    cmd.CommandType = CommandType.Text;

                    SqlDataAdapter da = new SqlDataAdapter(cmd);

                    DataSet ds = new DataSet();

                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取主表的所有外键列
        /// </summary>
        /// <param name="tablename">主表名称</param>
        /// <returns></returns>
        public static DataTable GetAllForeign_Keys(string tablename)
        {

            // Filters on the referenced table, so it lists foreign keys in other tables that point
            // at tablename, one row per column pair. A self-reference appears with parent and
            // referenced tables equal.
            using (SqlConnection conn = SqlConn())
            {

                string sql = @"select a.name,
                            object_name(b.parent_object_id) as parent_table_name,
                            c.name as parent_column_name,
                            object_name(b.referenced_object_id) as referenced_table_name,
                            d.name as referenced_column_name
                            from sys.foreign_keys A  
                             inner join sys.foreign_key_columns B on A.object_id=b.constraint_object_id
                             inner join sys.columns C on B.parent_object_id=C.object_id and B.parent_column_id=C.column_id 
                             inner join sys.columns D on B.referenced_object_id=d.object_id and B.referenced_column_id=D.column_id 
                            where object_name(B.referenced_object_id)=@tablename";

                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {

                    cmd.Connection = conn;

                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@tablename", tablename ?? string.Empty);

                    cmd.CommandType = CommandType.Text;

                    SqlDataAdapter da = new SqlDataAdapter(cmd);

                    DataSet ds = new DataSet();

                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取数据表的主键(存储过程)
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        /// <returns></returns>
        public static DataTable GetAllPrimaryKeys(string tablename)
        {
            // Passes the name to the system procedure sp_pkeys and returns its single result set,
            // which has one row per key column.
            using (SqlConnection conn = SqlConn())
            {

                string sql = @"exec sp_pkeys @tablename";

                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {

                    cmd.Connection = conn;

                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@tablename", tablename ?? string.Empty);

                    cmd.CommandType = CommandType.Text;

                    SqlDataAdapter da = new SqlDataAdapter(cmd);

                    DataSet ds = new DataSet();

                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 获取数据表的所有触发器
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        /// <returns></returns>
        public static DataTable GetAllTriggers(string tablename)
        {
            // parent_id ties DML triggers to their table; an unknown name gives NULL and therefore
            // an empty table with the sys.triggers columns.
            using (SqlConnection conn = SqlConn())
            {

                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {

                    string sql = "select * from sys.triggers where parent_id=object_id(@tablename)";

                    cmd.Connection = conn;

                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@tablename", tablename ?? string.Empty);

                    cmd.CommandType = CommandType.Text;

                    SqlDataAdapter da = new SqlDataAdapter(cmd);

                    DataSet ds = new DataSet();

                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 禁用数据表的全部触发器
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        public static void DisableAllTriggers(string tablename)
        {
            // Uses its own autocommit connection, so the triggers stay disabled after this
            // connection closes until EnableAllTriggers or another ALTER re-enables them.
            using (SqlConnection conn = SqlConn())
            {

                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    string sql = "alter table " + tablename + " disable trigger all";
                    cmd.Connection = conn;
                    cmd.CommandText = sql;
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 启用数据表的全部触发器
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        public static void EnableAllTriggers(string tablename)
        {
            // Counterpart of DisableAllTriggers; it also commits immediately on its own
            // connection.
            using (SqlConnection conn = SqlConn())
            {

                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    string sql = "alter table " + tablename + " enable trigger all";
                    cmd.Connection = conn;
                    cmd.CommandText = sql;
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 强制删除数据表的数据，删除前会把相关联的触发器禁用，删除后会把触发器启用
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        public static void CoerceDelAllData(string tablename)
        {

            // The three steps use three separate connections with no shared transaction. The
            // finally block re-enables the triggers whether the disable or the delete succeeded or
            // threw, so triggers are not left disabled after a failed delete.
            try
            {
                DisableAllTriggers(tablename);

                DeleteAllData(tablename);

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                EnableAllTriggers(tablename);
            }
        }

        /// <summary>
        /// 查询指定表的全部记录
        /// </summary>
        /// <param name="tablename">数据表名称</param>
        /// <returns></returns>
        public static DataTable GetAllList(string tablename)
        {
            // Fill names the filled DataTable after tablename; since the set holds only that
            // table, Tables[0] returns it.
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "select * from " + tablename;
                    cmd.Connection = conn;
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds, tablename);
                    return ds.Tables[0];
                }
            }
        }

        /// <summary>
        /// 执行自定义的Sql语句
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns></returns>
        public static DataSet GetCustomSql(string sql)
        {
            // Wraps the caller's SQL between two getdate() readings. The returned DataSet holds
            // the caller's own result sets first and then one final table with begindate, enddate
            // and diffdate in milliseconds. For example, SQL that returns two result sets gives
            // three tables, with the timing in Tables[2]. Braces inside sql are safe to pass
            // because only the format string is parsed for placeholders.
            string str = string.Format(@"
                                declare @begindate datetime
                                declare @enddate datetime
                                set @begindate=getdate()
                                {0}
                                set @enddate=getdate()
                                select @begindate as begindate,@enddate as enddate,datediff(ms,@begindate,@enddate) as diffdate
                                ", sql);


            using (SqlConnection conn = SqlConn())
            {

                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = str;
                    cmd.Connection = conn;

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    return ds;
                }
            }
        }

        /// <summary>
        /// 备份服务器数据库
        /// </summary>
        /// <param name="databasename">数据库名称</param>
        /// <param name="filepath">服务器文件路径，如：D:\\MyDatabase.bak</param>
        /// <param name="backupname">备份名称</param>
        /// <param name="istype">backuptype,1=完整备份,2=日志备份,3=差异备份</param>
        public static void BackUp(string databasename, string filepath, string backupname, byte istype, bool isFormat)
        {
            // The istype switch chooses the backup kind. For example, istype 3 with isFormat true
            // builds "backup database X to disk=@filepath with differential, STATS = 10,
            // name=@backupname,format". STATS = 10 makes the server report progress every 10
            // percent.
            StringBuilder sql = new StringBuilder();

            switch (istype)
            {
                case 1:
                    sql.Append("backup database " + databasename + " to disk=@filepath with STATS = 10");
                    break;
                case 2:
                    sql.Append("backup log " + databasename + " to disk=@filepath with STATS = 10");
                    break;
                case 3:
                    sql.Append("backup database " + databasename + " to disk=@filepath with differential, STATS = 10");
                    break;
            }

            // Appended after the switch so that it continues the WITH option list that every case
            // opens.
            sql.Append(", name=@backupname");

            // FORMAT writes a new media header, so existing backup sets in the target file are
            // overwritten instead of appended.
            if (isFormat) { sql.Append(",format"); }

            using (SqlConnection conn = SqlConn())
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = sql.ToString();
                    // The file path and backup name are sent as parameters. The database name is
                    // concatenated because T-SQL does not accept a parameter in place of an
                    // identifier. filepath is a path on the server machine, not the client.
                    cmd.Parameters.AddWithValue("@filepath", filepath ?? string.Empty);
                    cmd.Parameters.AddWithValue("@backupname", backupname ?? string.Empty);
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// 还原服务器数据库
        /// </summary>
        /// <param name="databasename">数据库名称</param>
        /// <param name="filepath">还原备份文件的路径</param>
        public static void ReStore(string databasename, string filepath)
        {
            try
            {
                // Switches the session to master first, so this connection is not counted among
                // the sessions using the target database and does not kill itself.
                string sql = @"use master
                    declare @dbname varchar(50)
                    set @dbname='" + databasename + "'";
                // The cursor builds one "kill <spid>" string for each session connected to @dbname
                // and runs each one, so that the restore can take exclusive access to the
                // database.
                sql += @"declare @sql varchar(50)
                    declare cs_result cursor local for select 'kill '+cast(spid as varchar(50)) from sys.sysprocesses 
	                    where db_name(dbid)=@dbname 

                    open cs_result
                    fetch next from cs_result into @sql
                    while @@fetch_status=0
                    begin
	                    execute(@sql)
	                    fetch next from cs_result into @sql
                    end
                    close cs_result
                    deallocate cs_result
                    ";


                // WITH REPLACE lets the restore overwrite the existing database of that name; the
                // backup file path is passed as @filepath.
                sql = sql + " restore database " + databasename + " from disk=@filepath with replace";

                using (SqlConnection conn = SqlConn())
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.CommandText = sql;
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.AddWithValue("@filepath", filepath ?? string.Empty);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// 还原服务器数据库
        /// </summary>
        /// <param name="databasename"></param>
        /// <param name="dt"></param>
        public static void ReStore(string databasename, DataTable dt)
        {
            // Expects rows shaped like those from GetBackupList (physical_device_name, type,
            // position), already in the order they should be applied. It kills the sessions using
            // the database the same way as the other overload, then appends one restore statement
            // per row to a single batch.
            try
            {
                string sql = @"use master
                    declare @dbname varchar(50)
                    set @dbname='" + databasename + "'";
                sql += @"declare @sql varchar(50)
                    declare cs_result cursor local for select 'kill '+cast(spid as varchar(50)) from sys.sysprocesses 
	                    where db_name(dbid)=@dbname 

                    open cs_result
                    fetch next from cs_result into @sql
                    while @@fetch_status=0
                    begin
	                    execute(@sql)
	                    fetch next from cs_result into @sql
                    end
                    close cs_result
                    deallocate cs_result
                    ";

                //最后一个之前的还原不恢复数据库，其后的差异或日志备份才能接着还原
                List<SqlParameter> parame = new List<SqlParameter>();
                // With three rows (full D, differential I, log L), the batch becomes restore
                // database from @file0 norecovery, restore database from @file1 norecovery, then
                // restore log from @file2 without norecovery, which brings the database online. An
                // empty table leaves only the kill statements, so nothing is restored.
                foreach (DataRow row in dt.Rows)
                {
                    string file = "@file" + parame.Count;
                    // parame.Count is read before this row's parameter is added, so it equals the
                    // row index; every row except the last gets norecovery.
                    string recovery = parame.Count < dt.Rows.Count - 1 ? "norecovery," : "";
                    parame.Add(new SqlParameter(file, row["physical_device_name"].ToString()));
                    // Only log backups ('L') use restore log; full and differential rows both use
                    // restore database. file=position selects the backup set inside a file that
                    // holds several.
                    if (row["type"].ToString() == "L")
                    {
                        sql += " restore log " + databasename + " from disk=" + file + " with NOUNLOAD,replace," + recovery + "file=" + row["position"].ToString();
                        continue;
                    }
                    sql += " restore database " + databasename + " from disk=" + file + " with NOUNLOAD,replace," + recovery + "file=" + row["position"].ToString();
                }

                using (SqlConnection conn = SqlConn())
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.CommandText = sql;
                        cmd.CommandType = CommandType.Text;
                        // Each @fileN name appended to the SQL text matches a parameter in this
                        // list by index.
                        cmd.Parameters.AddRange(parame.ToArray());
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// 获取备份列表
        /// </summary>
        /// <param name="database_name">数据库名称</param>
        /// <returns></returns>
        public static DataTable GetBackupList(string database_name)
        {
            string sql = @"select A.backup_set_id,A.database_name,A.user_name,A.server_name,A.machine_name,A.backup_size,
                            A.name,A.backup_start_date,A.backup_finish_date,A.type,A.position,
                            B.physical_device_name,
                            typename=(case A.type when 'D' then '数据库' when 'I' then '差异数据库' when 'L' then '日志' end)  
                         from msdb..backupset A inner join msdb..backupmediafamily B on A.media_set_id=B.media_set_id and A.database_name=@database_name order by A.backup_set_id asc";

            using (SqlConnection conn = SqlConn())
            {

                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@database_name", database_name ?? string.Empty);
                    cmd.Connection = conn;
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    return ds.Tables[0];
                }
            }
        }

        #endregion

        #region 数据库连接方法


        /// <summary>
        /// 返回查询结果DataSet类型
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static DataSet Query(SqlCommand cmd)
        {
            // If the command's connection is closed, Fill opens and closes it itself; every caller
            // here opens it first, so it stays open. The single result table is named "ds".
            try
            {
                DataSet ds = new DataSet();
                SqlDataAdapter sda = new SqlDataAdapter(cmd);
                sda.Fill(ds, "ds");
                return ds;
            }
            catch (SqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 返回查询结果DataSet类型
        /// </summary>
        /// <param name="strSql"></param>
        /// <returns></returns>
        public static DataSet Query(String strSql, SqlConnection SqlConn)
        {
            // Same as the other Query, except the adapter builds its own command from the SQL text
            // and the given connection.
            try
            {
                DataSet ds = new DataSet();
                SqlDataAdapter sda = new SqlDataAdapter(strSql, SqlConn);
                sda.Fill(ds, "ds");
                return ds;
            }
            catch (SqlException ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// sql数据库连接
        /// </summary>
        /// <returns></returns>
        public static SqlConnection SqlConn()
        {

            // Returns a new connection that is not yet opened; the caller owns it and must dispose
            // it. Connections with the same connection string are pooled by ADO.NET.
            return new SqlConnection(GetSqlConnectionStr());
        }

        /// <summary>
        /// 获取连接字符串
        /// </summary>
        /// <returns></returns>
        public static string GetSqlConnectionStr()
        {
            // Reads IsWindowsSecurity at each call, so changing it takes effect for the next
            // connection.
            if (!IsWindowsSecurity)
            {
                return SqlConnBySqlServer();
            }
            else
            {
                return SqlConnByLocal();
            }

        }

        /// <summary>
        /// 采用SqlServer方式连接另一个数据库
        /// </summary>
        /// <returns></returns>
        private static string SqlConnBySqlServer()
        {
            // The builder quotes values that contain characters such as ';', so a password cannot
            // break the connection string; null settings become empty strings.
            return new SqlConnectionStringBuilder { DataSource = SourceAddress ?? string.Empty, UserID = UserName ?? string.Empty, Password = PassWord ?? string.Empty, InitialCatalog = DataBaseName ?? string.Empty }.ConnectionString;
        }

        /// <summary>
        /// 采用本机windows身份验证方式连接数据库
        /// </summary>
        /// <returns></returns>
        private static string SqlConnByLocal()
        {
            // Authenticates as the Windows identity of the running process; UserName and PassWord
            // are ignored in this mode.
            return new SqlConnectionStringBuilder { DataSource = SourceAddress ?? string.Empty, InitialCatalog = DataBaseName ?? string.Empty, IntegratedSecurity = true }.ConnectionString;
        }

        /// <summary>
        /// 测试是否能够成功打开数据源
        /// </summary>
        /// <returns>没有异常返回true，有异常返回false。</returns>
        public static bool IsConnection()
        {
            // Only SqlException is turned into false; any other exception thrown while opening
            // propagates to the caller.
            using (SqlConnection conn = SqlConn())
            {
                try
                {
                    conn.Open();
                    conn.Close();
                    return true;
                }
                catch (SqlException)
                {
                    return false;
                }
            }
        }

        #endregion

    }
}
