/*
 * Builds a client risk report as an HTML table inside DivDateDisply, only on the first request to
 * the page. SpFetch calls the stored procedure Report_ClientRiskPopUp with filters from the query
 * string and from session. It treats row 0 of the first result table as a title. It turns the
 * column names into a header row and writes every remaining row as a clickable row with
 * alternating colours.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Globalization;

public partial class management_clientriskpopup : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
{
    DBEngine oDBEngine = new DBEngine(ConfigurationManager.AppSettings["DBConnectionDefault"]);
    /// <summary>
    /// Holds the procedure's result sets. SpFetch resets it before each fill, so only the latest
    /// call's tables are rendered.
    /// </summary>
    DataSet ds1 = new DataSet();

    protected void Page_Load(object sender, EventArgs e)
    {
        // Postbacks do not rerun the procedure. The report is produced only on the initial
        // request.
        if (!IsPostBack)
        {
            SpFetch();

        }
    }
    private void SpFetch()
    {
        using (SqlConnection sqlcon = new SqlConnection(ConfigurationManager.AppSettings["DBConnectionDefault"]))
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = sqlcon;
            cmd.CommandText = "[Report_ClientRiskPopUp]";
            cmd.CommandType = CommandType.StoredProcedure;
            // A missing query-string key yields null here, and Trim then throws a
            // NullReferenceException. The same holds for every Request.QueryString value below.
            cmd.Parameters.AddWithValue("@ClientId", Request.QueryString["Clientid"].Trim());
            cmd.Parameters.AddWithValue("@Segment", Request.QueryString["Segment"].Trim());
            cmd.Parameters.AddWithValue("@Companyid", Session["LastCompany"].ToString());
            cmd.Parameters.AddWithValue("@FinYear", Session["LastFinYear"].ToString().Trim());
            cmd.Parameters.AddWithValue("@RptType", Request.QueryString["RptType"].Trim());
            cmd.Parameters.AddWithValue("@ApplyHaircut", Request.QueryString["haircutchk"].Trim());
            cmd.Parameters.AddWithValue("@PendingPurSalevalueMethod", Request.QueryString["ValueMethod"].Trim());

            SqlDataAdapter da = new SqlDataAdapter();
            da.SelectCommand = cmd;
            // A CommandTimeout of 0 lets the report procedure run without an ADO.NET time limit.
            cmd.CommandTimeout = 0;
            // Reset drops every table and schema left from an earlier fill, so Tables[0] is always
            // this call's first result set.
            ds1.Reset();
            ds1.Clear();
            // Fill opens and closes sqlcon itself when the connection is not already open.
            da.Fill(ds1);
            da.Dispose();
            // When the first table has no rows, the div keeps whatever markup it already had.
            if (ds1.Tables[0].Rows.Count > 0)
            {
                DataView view = ds1.Tables[0].DefaultView;
                DataTable dt = view.ToTable();
                string strTable = "<table width=\"100%\" border=" + Convert.ToChar(34) + 1 + Convert.ToChar(34) + " " + "cellpadding=" + 0 + " " + "cellspacing=" + 0 + " " + "class=" + Convert.ToChar(34) + "gridcellleft" + Convert.ToChar(34) + ">";

                strTable += "<tr style=\"background-color:lavender ;text-align:left\">";

                // The first cell of row 0 becomes a single-cell caption row above the column
                // headers.
                strTable = strTable + "<td align=\"left\" style=\"font-size:smaller;\"  nowrap=nowrap; ><b>" + HttpUtility.HtmlEncode(dt.Rows[0][0].ToString().Trim()) + "</b></td>";

                strTable += "</tr>";
                strTable += "<tr style=\"background-color: #DBEEF3;\">";
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    strTable = strTable + "<td align=\"center\" style=\"font-size:smaller;\" nowrap=nowrap;><b>" + dt.Columns[i].ColumnName + "</b></td>";
                }
                strTable += "</tr>";
                // Drops the title row from dt, so the loop below renders only the data rows.
                dt.Rows[0].Delete();
                int j = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    j = j + 1;
                    // The row id carries its own base colour after an '&', which the client-side
                    // heightlight handler receives. For example, the second data row gets the id
                    // "tr_id2&#fff0f5".
                    strTable = strTable + "<tr id=\"" + "tr_id" + j + "&" + GetRowColor(j) + "\" onclick=heightlight(this.id) style=\"background-color: " + GetRowColor(j) + " ;text-align:center\">";

                    for (int i = 0; i < dt.Columns.Count; i++)
                    {
                        // DBNull cells become a non-breaking space, so the cell still has content.
                        // Every other value is HTML-encoded and titled with its column name.
                        if (dr[i] != DBNull.Value)
                        {
                            strTable = strTable + "<td align=\"left\" style=\"font-size:smaller;\"  nowrap=nowrap; title=\"" + dt.Columns[i].ColumnName + "\">" + HttpUtility.HtmlEncode(dr[i].ToString()) + "</td>";
                        }
                        else
                        {
                            strTable += "<td>&nbsp;</td>";
                        }
                    }
                    strTable += "</tr>";
                }
                strTable += "</table>";
                DivDateDisply.InnerHtml = strTable;
            }
        }
    }
    /// <summary>
    /// Returns the row background by parity: even numbers give "#fff0f5" and odd numbers give
    /// "White". Because j starts at 1, the first data row is white.
    /// </summary>
    protected string GetRowColor(int i)
    {
        if ((i % 2) == 0)
            return "#fff0f5";
        else
            return "White";
    }
    public static bool IsNumeric(object value)
    {
        double number;
        // Accepts any NumberStyles form under the invariant culture. Calling ToString on a null
        // value throws before parsing.
        return Double.TryParse(value.ToString(), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out number);
    }
}
