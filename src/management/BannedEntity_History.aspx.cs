/*
 * Shows the log of banned-entity updates for an optional date range and PAN, either in a grid or
 * as an Excel or PDF export. btn_show_Click calls FillGrid, which runs the Get_BannedEntityLog
 * procedure into the shared DataSet ds. Depending on ddlExport, the button either binds ds to the
 * grid or hands it to Export_Excel_PDF, and paging reruns the same query. Page_Load registers a
 * CallServer script for client callbacks. ASP.NET then calls RaiseCallbackEvent, which parses the
 * argument into quoted lists and stores the reply in data for GetCallbackResult.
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

public partial class management_BannedEntity_History :  System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState, ICallbackEventHandler
{
    Converter oconverter = new Converter();
    /// <summary>
    /// Two engines are kept: this one, built from the configured connection, looks up the company
    /// name for export headers, while oDBEngine below runs the access check and supplies the server
    /// date.
    /// </summary>
    DBEngine oDbEngine = new DBEngine(System.Configuration.ConfigurationManager.AppSettings["DBConnectionDefault"]);
    ExcelFile objExcel = new ExcelFile();
    DBEngine oDBEngine = new DBEngine(string.Empty);
    /// <summary>
    /// Each request gets a new page instance, so ds is empty until FillGrid runs; every reader of
    /// ds.Tables[0] depends on FillGrid having run earlier in the same request.
    /// </summary>
    System.Data.DataSet ds = new System.Data.DataSet();
    int pageindex = 0;
    int pagecount = 0;
    int pageSize = 0;
    int rowcount;
    /// <summary>
    /// These are static, so they belong to the class rather than to one page instance and keep
    /// their values between requests; Page_Load clears them on a first load and the callback sets
    /// them.
    /// </summary>
    static string Clients;
    static string Branch;
    /// <summary>
    /// Holds the callback reply: RaiseCallbackEvent sets it and GetCallbackResult returns it within
    /// the same callback request.
    /// </summary>
    string data;
    protected void Page_PreInit(object sender, EventArgs e)
    {
        // The access check runs only on the first GET, with the full request URL.
        if (!IsPostBack)
        {
            string url = HttpContext.Current.Request.Url.ToString();
            oDBEngine.Call_CheckPageaccessebility(url);
        }
    }
    protected void Page_Load(object sender, EventArgs e)
    {
        lblSegment.Text = Convert.ToString(Session["Segmentname"]);
        Page.ClientScript.RegisterStartupScript(GetType(), "JScript", "<script language='javascript'>Page_Load();</script>");
        // The generated reference is wrapped in a CallServer(arg, context) function so client
        // script can start a callback whose result goes to ReceiveServerData.
        string cbReference = Page.ClientScript.GetCallbackEventReference(this,"arg", "ReceiveServerData", "context");
        string callbackScript = "function CallServer(arg, context){ " + cbReference + ";}";
        Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "CallServer", callbackScript, true);
        // A session without userid makes the browser run SignOff() once the page loads.
        if (HttpContext.Current.Session["userid"] == null)
        {
            Page.ClientScript.RegisterStartupScript(this.GetType(), "SighOff", "<script>SignOff();</script>");
        }

        if (!IsPostBack)
        {
            // On the first load, the date pickers get their edit format, and the static selections
            // are cleared so no earlier selection carries into the new page.
            date();
            Clients = null;
            Branch = null;
        }
    }

    private void date()
    {
        dtFrom.EditFormatString = oconverter.GetDateFormat("Date");
        dtTo.EditFormatString = oconverter.GetDateFormat("Date");

        DateTime Curr_Date = oDBEngine.GetDate();
        Curr_Date.GetDateTimeFormats();
    }

    protected void btn_show_Click(object sender, EventArgs e)
    {
        FillGrid();
        if (ds.Tables[0].Rows.Count > 0)
        {
            // "S" means show on screen; any other value goes to the export routine, which acts
            // only on "E" or "P".
            if (ddlExport.SelectedValue != "S")
            {
                Export_Excel_PDF();
            }
            else
            {
                ScriptManager.RegisterStartupScript(this, this.GetType(), "hide", "height();", true);
                ScriptManager.RegisterStartupScript(this, this.GetType(), "allselected", "ALLSELECTED();", true);
                DataView dv_RptData = new DataView(ds.Tables[0]);
                grdContractRegister.DataSource = dv_RptData;
                grdContractRegister.DataBind();
            }

        }
        else
        {
            // Binding null clears rows left from an earlier search before the no-record message is
            // shown.
            grdContractRegister.DataSource = null;
            grdContractRegister.DataBind();
            ScriptManager.RegisterStartupScript(this, this.GetType(), "hi", "NoRecord();", true);
        }
    }
    public void FillGrid()
    {
        string constr = ConfigurationSettings.AppSettings["DBConnectionDefault"];
        using (SqlConnection cons = new SqlConnection(constr))
        {
            cons.Open();
            using (SqlCommand cmd = new SqlCommand("[Get_BannedEntityLog]", cons))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // A date left blank is sent as an empty string rather than omitted, so the
                // procedure always receives both date parameters.
                if (dtFrom.Value != null)
                {
                    cmd.Parameters.AddWithValue("@fromdate", dtFrom.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@fromdate", "");
                }
                if (dtTo.Value != null)
                {
                    cmd.Parameters.AddWithValue("@todate", dtTo.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@todate", "");
                }
                if (TxtPAN_hidden.Text == "")
                {
                    cmd.Parameters.AddWithValue("@PanNo", "");
                }
                else
                {
                    // The trimmed PAN is sent wrapped in single quotes, e.g. " X1 " becomes 'X1';
                    // a blank hidden box sends an empty string.
                    cmd.Parameters.AddWithValue("@PanNo", "'" + TxtPAN_hidden.Text.Trim() + "'");
                }
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    // Reset drops earlier tables and schema, so calling FillGrid again in the same
                    // request never leaves old tables in front of the new result.
                    ds.Reset();
                    da.Fill(ds);
                }
            }
        }
    } 

    protected void Export_Excel_PDF()
    {
        DataTable dt = new DataTable();
        // The export table renames the result columns, so "Log Entry Date" becomes "Entry Date"
        // and "No Of Record Affected" becomes "No Of Records Affected"; every column is a string.
        dt.Columns.Add("SL No", System.Type.GetType("System.String"));
        dt.Columns.Add("Entry Date", System.Type.GetType("System.String"));
        dt.Columns.Add("No Of Records Affected", System.Type.GetType("System.String"));
        dt.Columns.Add("Affected PAN No", System.Type.GetType("System.String"));

        DataTable dt1 = ds.Tables[0].Copy();
        foreach (DataRow dr1 in dt1.Rows)
        {
            DataRow dr = dt.NewRow();
            dr["SL No"] = dr1["SL No"];
            dr["Entry Date"] = dr1["Log Entry Date"];
            dr["No Of Records Affected"] = dr1["No Of Record Affected"];
            dr["Affected PAN No"] = dr1["Affected PAN No"];
            dt.Rows.Add(dr);
        }

        // Reads the company name for the session's LastCompany; the first row of the result is
        // taken as the name.
        DataTable dt_Comp = oDbEngine.GetDataTable("tbl_master_company", "cmp_Name", " cmp_internalId='" + Session["LastCompany"].ToString() + "'");

        DataTable HeaderTable = new DataTable();
        HeaderTable.Columns.Add(new DataColumn("Header", typeof(string)));

        // The header rows are, in order: the company name, the title with the period, and then
        // three blank spacer rows.
        DataRow HRow = HeaderTable.NewRow();
        HRow[0] = dt_Comp.Rows[0][0].ToString();
        HeaderTable.Rows.Add(HRow);
        DataRow hr = HeaderTable.NewRow();
        // The period is added only when both dates are set; each date is passed through
        // ArrangeDate2, and the two are joined by '-'.
        if (dtFrom.Value != null && dtTo.Value != null)
        {
            hr[0] = "Log Report Of Sebi Banned Entity [ " + lblSegment.Text + "] Period :" + oconverter.ArrangeDate2(dtFrom.Value.ToString()) + '-' + oconverter.ArrangeDate2(dtTo.Value.ToString());
        }
        else
        {
            hr[0] = "Log Report Of Sebi Banned Entity [ " + lblSegment.Text + "] ";
        }
        HeaderTable.Rows.Add(hr);
        DataRow headrow = HeaderTable.NewRow();
        HeaderTable.Rows.Add(headrow);
        DataRow Addrow = HeaderTable.NewRow();
        HeaderTable.Rows.Add(Addrow);

        DataRow Addrow2 = HeaderTable.NewRow();
        HeaderTable.Rows.Add(Addrow2);
        //Header End

        //Footer Start
        DataTable Footer = new DataTable();
        Footer.Columns.Add(new DataColumn("Footer", typeof(string)));
        // The footer is two blank rows followed by the end-of-report marker.
        DataRow frow1 = Footer.NewRow();
        Footer.Rows.Add(frow1);
        DataRow frow2 = Footer.NewRow();
        Footer.Rows.Add(frow2);
        DataRow frow4 = Footer.NewRow();
        frow4[0] = "* * *  End Of Report * * *   ";
        Footer.Rows.Add(frow4);
        //Footer End

        if (ddlExport.SelectedItem.Value == "E")
        {
            objExcel.ExportToExcelforExcel(dt, "Log Report Of Sebi Banned Entity", "Total", HeaderTable, Footer);
        }
        else if (ddlExport.SelectedItem.Value == "P")
        {
            objExcel.ExportToPDF(dt, "Log Report Of Sebi Banned Entity", "Total", HeaderTable, Footer);
        }
    }

    protected void grdContractRegister_PageIndexChanging(object sender, GridViewPageEventArgs e)
    {
        // The new page index is set before rebinding, and the query reruns because ds does not
        // survive between postbacks.
        grdContractRegister.PageIndex = e.NewPageIndex;
        FillGrid();
        grdContractRegister.DataSource = ds.Tables[0];
        grdContractRegister.DataBind();
    }
    string ICallbackEventHandler.GetCallbackResult()
    {
        return data;
    }
    void ICallbackEventHandler.RaiseCallbackEvent(String eventArgument)
    {
        // The argument has the form "Kind~item,item", where each item is "value;label". Every item
        // must contain ';', or final[1] throws.
        string[] strSplitValues = eventArgument.Split('~');
        string strReturnValues = "";
        string strRow = "";
        // A ComboChange leaves data unset, so the callback reply is null.
        if (strSplitValues[0] == "ComboChange")
        {
            return;
        }
        string[] rowlst = strSplitValues[1].Split(',');
        for (int j = 0; j < rowlst.Length; j++)
        {
            if (strSplitValues[0] == "Clients")
            {
                // For Clients, only the text before the first '-' is kept and quoted. For example,
                // "Clients~C1-9;Alpha,C2;Beta" gives strReturnValues 'C1','C2' and strRow
                // 'C1';Alpha,'C2';Beta.
                string[] final = rowlst[j].Split(';');
                string[] strval = final[0].Split('-'); //Value or contract no.
                if (strReturnValues == "")
                {
                    strReturnValues = "'" + strval[0] + "'";
                    strRow = "'" + strval[0] + "'" + ";" + final[1];
                }
                else
                {
                    strReturnValues = strReturnValues + "," + "'" + strval[0] + "'";
                    strRow = strRow + "," + "'" + strval[0] + "'" + ";" + final[1];
                }
            }
            else if (strSplitValues[0] == "Branch")
            {
                // Branch values are quoted whole, and the label is kept only in strRow, which this
                // kind does not send back.
                string[] final = rowlst[j].Split(';');
                if (strReturnValues == "")
                {
                    strReturnValues = "'" + final[0] + "'";
                    strRow = "'" + final[0] + "'" + ";" + final[1];
                }
                else
                {
                    strReturnValues = strReturnValues + "," + "'" + final[0] + "'";
                    strRow = strRow + "," + "'" + final[0] + "'" + ";" + final[1];
                }
            }
            else
            {
                // Other kinds keep their values unquoted, e.g. "Group~G1;A,G2;B" gives G1,G2.
                string[] final = rowlst[j].Split(';');
                if (strReturnValues == "")
                {
                    strReturnValues = final[0];
                    strRow = final[0] + ";" + final[1];
                }
                else
                {
                    strReturnValues = strReturnValues + "," + final[0];
                    strRow = strRow + "," + final[0] + ";" + final[1];
                }
            }
        }
        // Only Clients stores its list and returns value;label pairs. Group returns bare values,
        // and Branch stores and returns bare quoted values; any other kind leaves data unset.
        if (strSplitValues[0] == "Clients")
        {
            Clients = strReturnValues;
            data = "Clients~" + strRow;
        }
        else if (strSplitValues[0] == "Group")
        {
            data = "Group~" + strReturnValues;
        }
        else if (strSplitValues[0] == "Branch")
        {
            Branch = strReturnValues;
            data = "Branch~" + strReturnValues;
        }
    }
}
