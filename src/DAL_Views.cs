/*
 * Reads view metadata from the connected SQL Server database's catalog (sys.views,
 * sys.sql_dependencies, sys.objects) and its system procedures, and revalidates views with
 * sp_refreshview. Each public method opens its own connection from DAL.GetSqlConnectionStr, builds
 * a text command through InitSqlCommand, and turns the results into a DataSet or DataTable through
 * Query, so no connection stays open between calls. Query clears a command's parameters after
 * filling, which lets that command be given fresh parameters afterwards.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace GuideInto
{
    /// <summary>
    /// All working members are static and the constructor does nothing, so callers use the class
    /// without creating an instance.
    /// </summary>
    public class DAL_Views
    {
        #region 构造方法
        /// <summary>
        /// 构造方法
        /// </summary>
        public DAL_Views()
        {
        }
        #endregion

        #region 建立数据连接
        /// <summary>
        /// 建立数据连接
        /// </summary>
        private static SqlConnection SqlConn()
        {
            // Returns a new, unopened connection on every call; each caller opens it and disposes
            // it in its own using block.
            return new SqlConnection(DAL.GetSqlConnectionStr());
        }
        #endregion

        #region GetViews 获取视图清单
        /// <summary>
        ///  获取视图清单
        /// </summary>
        public static DataTable GetViews(string iswhere)
        {
            StringBuilder strSql = new StringBuilder();
            // objectproperty yields 1 for a schema-bound view and 0 otherwise, returned under the
            // alias IsChemaBound.
            strSql.Append("select name,objectproperty(object_id,'IsSchemaBound') as IsChemaBound from sys.views");
            // Only an empty string skips the filter; any other text is appended verbatim, so "name
            // like 'v%'" gives "... from sys.views where name like 'v%'".
            if (iswhere != "")
            {
                strSql.Append(" where " + iswhere);
            }
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();
                using (SqlCommand cmd = InitSqlCommand(conn, strSql.ToString()))
                {
                    return Query(cmd).Tables[0];
                }
            }


        }
        #endregion

        #region GetText 获取视图内容
        /// <summary>
        /// 获取视图内容
        /// </summary>
        public static DataTable GetText(string viewname)
        {
            // sp_helptext returns the view definition split across rows, so callers must join the
            // rows in order to rebuild the text.
            string strSql = "exec sp_helptext @viewname";
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();
                SqlParameter[] parame = new SqlParameter[] { 
                    new SqlParameter("@viewname",SqlDbType.NVarChar,776)
                };
                parame[0].Value = viewname;
                using (SqlCommand cmd = InitSqlCommand(conn, strSql, parame))
                {
                    return Query(cmd).Tables[0];
                }
            }
        }
        #endregion


        #region GetReferencedView 获取所有视图的基表
        /// <summary>
        /// 获取当前数据库中所有视图所依赖的基表
        /// </summary>
        public static DataTable GetReferencedView()
        {
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();
                // The inner query pairs each view with the distinct names of the objects it
                // depends on, and the outer join adds each object's type from sys.objects; a
                // referenced name with no match in sys.objects drops out because of the inner
                // join.
                string strSql = @"select  A.name,A.referencedname,B.type from 
                                 (
                                select distinct B.name,object_name(A.referenced_major_id) as referencedname
                                 from sys.sql_dependencies A 
                                inner join sys.views B 
                                on A.object_id=B.object_id
                                )  A inner join sys.objects B on A.referencedname=B.Name order by A.name asc";
                using (SqlCommand cmd = InitSqlCommand(conn, strSql))
                {
                    return Query(cmd).Tables[0];
                }
            }
        }
        #endregion 


        #region GetReferencedView 根据视图名获取基表
        /// <summary>
        /// 根据视图名获取视图所依赖的基表
        /// </summary>
        public static DataTable GetReferencedView(string viewname)
        {
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();
                // The parameter is echoed back as the name column, so the rows have the same shape
                // as the all-views overload; object_id yields null for an unknown view, which
                // gives an empty table.
                string strSql = @"
                            select  @viewname as name,
                            name as referencedname,
                            type  
                            from sys.objects 
                            where name in (
                            select distinct object_name(referenced_major_id) as referencedname
                             from sys.sql_dependencies 
                            where object_id=object_id(@viewname)
                            )";
                SqlParameter[] parame = new SqlParameter[] { 
                    new SqlParameter("@viewname",SqlDbType.NVarChar,776)
                };
                parame[0].Value = viewname;
                using (SqlCommand cmd = InitSqlCommand(conn, strSql, parame))
                {
                    return Query(cmd).Tables[0];
                }
            }
        }
        #endregion

        #region GetReFreshView 刷新所有视图
        /// <summary>
        /// 刷新所有视图
        /// </summary>
        public static DataTable GetReFreshView()
        {
            string strSql = "select name from sys.views";
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();
                using (SqlCommand cmd = InitSqlCommand(conn, strSql))
                {
                    // The result holds one message row per view, in the order sys.views returned
                    // them.
                    DataTable dt = new DataTable();
                    dt.Columns.Add("message", typeof(string));
                    // All view names are loaded into memory first, so the same command and open
                    // connection can be reused for each refresh inside the loop.
                    DataSet ds = Query(cmd);
                    // The parameter is added only once, after Query has run; each pass changes
                    // only its Value.
                    SqlParameter nameParam = new SqlParameter("@viewname", SqlDbType.NVarChar, 776);
                    cmd.Parameters.Add(nameParam);
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // The T-SQL try/catch turns a failed refresh into a message ending in
                        // error_message() instead of an exception, so one broken view does not
                        // stop the loop from refreshing the others.
                        strSql = @"
                            declare @error nvarchar(max)
                            begin try
                            exec sp_refreshview @viewname set @error=N'视图'+@viewname+N'验证成功！' end try begin catch set @error=N'视图'+@viewname+N'验证失败
'+error_message() end catch select @error";

                        cmd.CommandText = strSql;
                        nameParam.Value = dr["name"].ToString();
                        // ExecuteScalar reads the single value produced by the final select
                        // @error.
                        object result = cmd.ExecuteScalar();
                        dt.Rows.Add(result.ToString());

                    }
                    return dt;
                }
            }
        }
        #endregion

        #region GetReFreshView 验证视图
        /// <summary>
        /// 验证视图
        /// </summary>
        public static DataTable GetReFreshView(string viewname)
        {
            // This is the same batch the loop runs, but with the column aliased as message so the
            // table matches the shape of the all-views overload.
            string strSql = @"
                            declare @error nvarchar(max)
                            begin try
                            exec sp_refreshview @viewname set @error=N'视图'+@viewname+N'验证成功！' end try begin catch set @error=N'视图'+@viewname+N'验证失败！
'+error_message() end catch select @error as message";
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();
                SqlParameter[] parame = new SqlParameter[] { 
                    new SqlParameter("@viewname",SqlDbType.NVarChar,776)
                };
                parame[0].Value = viewname;
                using (SqlCommand cmd = InitSqlCommand(conn, strSql, parame))
                {
                    return Query(cmd).Tables[0];
                }
            }

        }
        #endregion


        #region GetDefinitionDetail 获取视图详细信息
        /// <summary>
        /// 获取视图详细信息
        /// </summary>
        public static DataSet GetDefinitionDetail(string viewname)
        {
            // sp_help returns several result sets for one object, so the whole DataSet is returned
            // instead of only the first table.
            string strSql = "exec sp_help @viewname";
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();
                SqlParameter[] parame = new SqlParameter[] { 
                    new SqlParameter("@viewname",SqlDbType.NVarChar,776)
                };
                parame[0].Value = viewname;
                using (SqlCommand cmd = InitSqlCommand(conn, strSql, parame))
                {
                    return Query(cmd);
                }
            }
        }

        /// <summary>
        /// 获取视图详细信息
        /// </summary>
        public static DataTable GetViewDetail(string viewname)
        {
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();
                // This is an exact match on the view name, so it returns one row for an existing
                // view and none otherwise.
                string strSql = @"select * from sys.views where name=@viewname";
                SqlParameter[] parame = new SqlParameter[] { 
                    new SqlParameter("@viewname",SqlDbType.NVarChar,128)
                };
                parame[0].Value = viewname;
                using (SqlCommand cmd = InitSqlCommand(conn, strSql, parame))
                {
                    return Query(cmd).Tables[0];
                }
            }
        }

        #endregion

        #region GetViewsQuantity 获取视图数量
        /// <summary>
        /// 获取视图数量
        /// </summary>
        public static int GetViewsQuantity()
        {
            using (SqlConnection conn = SqlConn())
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    string strSql = "select count(1) from sys.views";
                    cmd.CommandText = strSql;
                    cmd.CommandType = CommandType.Text;
                    cmd.Connection = conn;
                    // count(1) returns a single value, which ExecuteScalar reads and Convert turns
                    // into an int.
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }
        #endregion

        #region Query 视图查询方法
        /// <summary>
        /// 查询方法
        /// </summary>
        public static DataSet Query(SqlCommand cmd)
        {
            // The connection is already open, so Fill runs on it and leaves it open for the
            // caller's using block to close.
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds);
            // Clearing the parameters frees them from this command, so the same SqlParameter
            // objects could be added to another command later.
            if (cmd.Parameters.Count > 0)
            {
                cmd.Parameters.Clear();
            }
            return ds;
        }
        #endregion

        #region InitSqlCommand 初始化命令
        /// <summary>
        /// 初始化SqlCommand
        /// </summary>
        public static SqlCommand InitSqlCommand(SqlConnection con, string sql, params SqlParameter[] parame)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = con;
            cmd.CommandText = sql;
            cmd.CommandType = CommandType.Text;
            // With no extra arguments the params array is empty rather than null; the null check
            // only matters when a caller passes null explicitly.
            if (parame != null)
            {
                foreach (SqlParameter p in parame)
                {
                    cmd.Parameters.Add(p);
                }
            }
            return cmd;
        }
        #endregion
    }
}
