/*
 * Reads the database over one connection string chosen at construction. It builds select
 * statements from the table, field, filter and order texts that callers pass. It also guards pages
 * by asking a stored procedure whether the signed-in user may open the requested path.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;

public class DBEngine
{
    string connectionString;

    // An empty connection string means the DBConnectionDefault setting.
    public DBEngine(string connection)
    {
        connectionString = string.IsNullOrEmpty(connection) ? ConfigurationManager.AppSettings["DBConnectionDefault"] : connection;
    }

    public DateTime GetDate()
    {
        // The table argument may be an aliased subquery: this becomes "select now from (select
        // localtimestamp(0) as now) as t", one row with one column, read back as a DateTime.
        return Convert.ToDateTime(GetDataTable("(select localtimestamp(0) as now) as t", "now", null).Rows[0][0]);
    }

    public DataTable GetDataTable(string table, string fields, string where)
    {
        return GetDataTable(table, fields, where, null);
    }

    public DataTable GetDataTable(string table, string fields, string where, string orderBy)
    {
        // The fragments are joined as given, so callers must pass complete SQL text; a null or
        // empty where or orderBy leaves that clause out.
        string sql = "select " + fields + " from " + table;
        if (!string.IsNullOrEmpty(where)) sql += " where " + where;
        if (!string.IsNullOrEmpty(orderBy)) sql += " order by " + orderBy;
        DataTable dt = new DataTable();
        using (SqlConnection con = new SqlConnection(connectionString))
        using (SqlDataAdapter da = new SqlDataAdapter(sql, con))
        {
            da.Fill(dt);
        }
        return dt;
    }

    // Sends the browser to Login.aspx when nobody is signed in or the page is not among the user's pages.
    public void Call_CheckPageaccessebility(string url)
    {
        HttpContext context = HttpContext.Current;
        object userid = context.Session["userid"];
        if (userid == null || SQLProcedures.SelectProcedureArr("User_PageAccess", new string[] { "userid", "page" },
                new string[] { "V", "V" }, new string[] { userid.ToString(), new Uri(url).AbsolutePath.TrimStart('/') }).Rows.Count == 0)
        {
            // Redirect(string) also ends the response, so nothing after this check runs for a
            // refused page.
            context.Response.Redirect("~/Login.aspx");
        }
    }
}
