/*
 * Processes one trade date's commodity exchange trades for the current company, segment and
 * settlement, for all or selected clients and instruments. Selections made through client
 * callbacks are kept in session-backed properties. TraderReport expands "all" selections into ID
 * lists, then runs a pre-check procedure. An empty check result goes straight to TradeProcesses;
 * any other result is reported, or its listed customers are saved in session for the follow-up
 * buttons, which exclude them, process everything anyway, or export them. CheckContractNo leaves a
 * flag in ViewState that TradeProcesses reads to pick its message. Session LastSettNo is read as a
 * 7-character settlement number followed by a 1-character settlement type.
 */
using System;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Data.SqlClient;

public partial class management_TradeProcessing : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState, System.Web.UI.ICallbackEventHandler
{
    string InternalId;
    Converter oconverter = new Converter();
    DBEngine oDBEngine = new DBEngine(System.Configuration.ConfigurationSettings.AppSettings["DBConnectionDefault"]);
    string data;
    static string TerminalId;
    /// <summary>
    /// Stored in session under a page-specific key, so the list survives postbacks and callbacks;
    /// it holds comma-separated single-quoted customer IDs.
    /// </summary>
    string Clients { get { return (string)Session["TradeProcessing_Clients"]; } set { Session["TradeProcessing_Clients"] = value; } }
    /// <summary>
    /// Holds comma-separated product series IDs without quotes; ToQuotedList adds the quotes when
    /// they go into SQL.
    /// </summary>
    string Instruments { get { return (string)Session["TradeProcessing_Instruments"]; } set { Session["TradeProcessing_Instruments"] = value; } }
    /// <summary>
    /// Static fields belong to the class, not to one request; they are cleared here on a first
    /// load.
    /// </summary>
    static string CTCLID;
    DataTable dt = new DataTable();
    string s;
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!ClientScript.IsStartupScriptRegistered("Today"))
        {
            ClientScript.RegisterStartupScript(typeof(System.Web.UI.Page), "Today", "<script>PageLoad();</script>");
        }
        // Each radio button calls a client function with 'Client' or 'Instrument' to switch
        // between "all" and "selected" for that list.
        rdClientAll.Attributes.Add("OnClick", "rdbtnSegAll('Client')");
        rdClientSelected.Attributes.Add("OnClick", "rdbtnSelected('Client')");
        rdInstrumentAll.Attributes.Add("OnClick", "rdbtnSegAll('Instrument')");
        rdInstrumentSelected.Attributes.Add("OnClick", "rdbtnSelected('Instrument')");
        Page.ClientScript.RegisterStartupScript(GetType(), "JScript", "<script language='javascript'>Page_Load();</script>");
        // Every key-up in the search box calls showOptions with the SearchForTradeProcessing
        // lookup.
        txtSelectionID.Attributes.Add("onkeyup", "showOptions(this,'SearchForTradeProcessing',event)");
        string cbReference = Page.ClientScript.GetCallbackEventReference(this, "arg","ReceiveServerData", "context");
        string callbackScript = "function CallServer(arg, context){ " + cbReference + ";}";
        Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "CallServer", callbackScript, true);
                
        if (!IsPostBack)
        {
            // On the first load, the trade date is set to the server's current date in dd-MM-yyyy,
            // and the hidden box keeps the full value. The selections are also cleared.
            dtFrom.EditFormatString = oconverter.GetDateFormat("Date");
            dtFrom.Text = oDBEngine.GetDate().ToString("dd-MM-yyyy");
            dtFrom_hidden.Text = oDBEngine.GetDate().ToString();
            TerminalId = null;
            Clients = null;
            Instruments = null;
            CTCLID = null;
        }
    }
    string System.Web.UI.ICallbackEventHandler.GetCallbackResult()
    {
        return data;
    }
    /// <summary>
    /// The argument has the form "Kind~value;label,value;label", and every item must contain ';'.
    /// </summary>
    void System.Web.UI.ICallbackEventHandler.RaiseCallbackEvent(String eventArgument)
    {
        string[] strSplitValues = eventArgument.Split('~');
        string strReturnValues = "";
        string strRow = "";
        if (strSplitValues[0] == "ComboChange")
        {
            return;
        }
        string[] rowlst = strSplitValues[1].Split(',');
        for (int j = 0; j < rowlst.Length; j++)
        {
            // Values of kinds other than Clients stay unquoted. For example,
            // "Instruments~P1;Gold,P2;Silver" stores P1,P2 and returns
            // "Instruments~P1;Gold,P2;Silver".
            if (strSplitValues[0] != "Clients")
            {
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
            else
            {
                string[] final = rowlst[j].Split(';');
                // Client values keep only the text before the first '-' and are quoted, so
                // "C1-9;Alpha" becomes 'C1' in the list and 'C1';Alpha in the reply.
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
        }
        // Only Instruments and Clients store a list and set data; any other kind leaves the reply
        // unset, and ComboChange returns before any parsing.
        if (strSplitValues[0] == "Instruments")
        {
            Instruments = strReturnValues;
            data = "Instruments~" + strRow;
        }
        else if (strSplitValues[0] == "Clients")
        {
            Clients = strReturnValues;
            data = "Clients~" + strRow;
        }        
    }
    /// <summary>
    /// Acts only when "all clients" is chosen. It rebuilds Clients from the distinct customers that
    /// traded the chosen instruments on the trade date, within the company, segment, settlement and
    /// branch hierarchy. Instruments must already be filled, which is why callers expand
    /// instruments first. For LastSettNo "1234567A", the settlement number is "1234567" and the
    /// type is "A".
    /// </summary>
    public void fn_client()
    {
        if (rdClientAll.Checked==true)
        {
            Clients = null;
            DataTable dt = oDBEngine.GetDataTable("Trans_ComExchangeTrades", "distinct ComExchangeTrades_CustomerID", "ComExchangeTrades_CompanyID='" + Session["LastCompany"].ToString() + "' and " +
                                             "ComExchangeTrades_Segment='" + Convert.ToInt32(Session["usersegid"].ToString()) + "' and " +
                                             "ComExchangeTrades_ProductSeriesID in(" + ToQuotedList(Instruments) + ")" +
                                             " and ComExchangeTrades_SettlementType='" + Session["LastSettNo"].ToString().Substring(7, 1) + "' and ComExchangeTrades_SettlementNumber='" + Session["LastSettNo"].ToString().Substring(0, 7) + "' and " +
                                             "ComExchangeTrades_BranchID in(" + Session["userbranchHierarchy"] + ") and ComExchangeTrades_TradeDate='" + dtFrom.Date.ToString("yyyy-MM-dd") + "' "
                                             , "ComExchangeTrades_CustomerID");
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Builds 'C1','C2' from rows C1 and C2; if no rows match, Clients stays null
                    // and the client is told there are no records.
                    if (Clients == null)
                    {
                        Clients = "'" + dt.Rows[i][0].ToString() + "'";
                    }
                    else
                    {
                        Clients = Clients + ",'" + dt.Rows[i][0].ToString() + "'";
                    }
                }
            }
            else
            {
                ScriptManager.RegisterStartupScript(this, this.GetType(), "alert1", "norecord();", true);
            }
        }        
    }

    /// <summary>
    /// Turns "P1,O'X" into 'P1','O''X' by quoting each item and doubling its quotes. A null list
    /// becomes NULL, and IN(NULL) matches no rows.
    /// </summary>
    private static string ToQuotedList(string values)
    {
        if (values == null)
        {
            return "NULL";
        }
        string[] parts = values.Split(',');
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i] = "'" + parts[i].Replace("'", "''") + "'";
        }
        return string.Join(",", parts);
    }

    /// <summary>
    /// Acts only when "all instruments" is chosen. It rebuilds Instruments as an unquoted list of
    /// the product series IDs that were traded on the date and belong to the session's exchange
    /// segment.
    /// </summary>
    private void fn_instrument()
    {
        if (rdInstrumentAll.Checked == true)
        {
            Instruments = null;
            DataTable dt = oDBEngine.GetDataTable("Master_Commodity,Trans_ComExchangeTrades", "distinct Commodity_ProductSeriesID", "ComExchangeTrades_CompanyID='" + Session["LastCompany"].ToString() + "' and ComExchangeTrades_ProductSeriesID=Commodity_ProductSeriesID and " +
                                          "Commodity_ExchangeSegmentID='" + HttpContext.Current.Session["ExchangeSegmentID"] + "' " +
                                          " and ComExchangeTrades_SettlementType='" + Session["LastSettNo"].ToString().Substring(7, 1) + "' and ComExchangeTrades_SettlementNumber='" + Session["LastSettNo"].ToString().Substring(0, 7) + "' and " +
                                           "ComExchangeTrades_BranchID in(" + Session["userbranchHierarchy"] + ") and ComExchangeTrades_TradeDate='" + dtFrom.Date.ToString("yyyy-MM-dd") + "' " +
                                           " and ComExchangeTrades_Segment='" + Convert.ToInt32(Session["usersegid"].ToString()) + "'");

            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (Instruments == null)
                    {
                        Instruments = dt.Rows[i][0].ToString();
                    }
                    else
                    {
                        Instruments = Instruments + "," + dt.Rows[i][0].ToString();
                    }
                }
            }
            else
            {
                ScriptManager.RegisterStartupScript(this, this.GetType(), "alert2", "norecord();", true);
            }
        }
    }
    private void TraderReport()
    {
        // Instruments are expanded before clients because the client query filters on the
        // instrument list.
        if (rdInstrumentAll.Checked == true) { fn_instrument(); }
        if (rdClientAll.Checked == true) { fn_client(); }
        {            
        string constr = ConfigurationSettings.AppSettings["DBConnectionDefault"];
        
        using (SqlConnection cons = new SqlConnection(constr))
                {
                    // The connection is never opened here; SqlDataAdapter.Fill opens a closed
                    // connection itself and closes it again.
                    using (SqlCommand cmd = new SqlCommand("ICEXCOMM_TRADE_PROCESS", cons))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        try
                        {
                            cmd.Parameters.AddWithValue("@trades_segment", Convert.ToInt32(Session["usersegid"].ToString()));
                            cmd.Parameters.AddWithValue("@trades_settlementno", Session["LastSettNo"].ToString());
                            cmd.Parameters.AddWithValue("@tradedate", dtFrom.Date.ToString("yyyy-MM-dd"));
                            cmd.Parameters.AddWithValue("@CreateUser", System.Web.HttpContext.Current.Session["userid"]);
                            cmd.Parameters.AddWithValue("@Companyid", Session["LastCompany"].ToString());
                            cmd.Parameters.AddWithValue("@ClientsID", Clients);
                            cmd.Parameters.AddWithValue("@Instrument", Instruments);
                            DataSet ds = new DataSet();
                            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                            {
                                // A timeout of 0 lets the procedure run without a time limit.
                                cmd.CommandTimeout = 0;
                                ds.Reset();
                                da.Fill(ds);
                            }
                            // The pre-check result decides the path: no rows means process
                            // straight away; status "1" in the first row shows Message(1); any
                            // other rows list customers that need a decision first.
                            if (ds.Tables[0].Rows.Count == 0)
                            {
                                s = "all";
                                TradeProcesses();
                            }
                            else if (ds.Tables[0].Rows[0]["status"].ToString() == "1")
                            {
                                ScriptManager.RegisterStartupScript(this, this.GetType(), "hi1", "Message(1);", true);
                            }
                            else
                            {
                                string Filterwhr = string.Empty;
                                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                                {
                                    if (Filterwhr == string.Empty)
                                    {
                                        // Collects the listed customers as 'C1','C2', which
                                        // btntrade_Click later removes from Clients.
                                        Filterwhr = "'" + ds.Tables[0].Rows[i]["customerid"].ToString() + "'";
                                    }
                                    else
                                    {
                                        Filterwhr = Filterwhr + ",'" + ds.Tables[0].Rows[i]["customerid"].ToString() + "'";
                                    }
                                }
                                System.Web.HttpContext.Current.Session["KeyVal"] = Filterwhr;
                                // Only the customerid and name columns are kept, with duplicates
                                // left in (distinct is false); btnclose_Click exports this table.
                                System.Web.HttpContext.Current.Session["KeyVal1"] = ds.Tables[0].DefaultView.ToTable(false, "customerid", "name");
                                System.Web.HttpContext.Current.Session["KeyVal_InternalID"] = Instruments;
                                ScriptManager.RegisterStartupScript(this, this.GetType(), "hi5", "Message(3);", true);
                            }                            
                        }
                        catch (Exception ex)
                        {
                            ScriptManager.RegisterStartupScript(this, this.GetType(), "H", "Message(2);", true);
                        }
                    }
                }
        }
    }
    private void TradeProcesses()
    {
        string constr = ConfigurationSettings.AppSettings["DBConnectionDefault"];

        using (SqlConnection cons = new SqlConnection(constr))
        {
            // The connection is opened explicitly because ExecuteNonQuery, unlike a data adapter
            // fill, needs an open connection.
            cons.Open();
            using (SqlCommand cmd = new SqlCommand("[ICEXCOMM_trade_processing]", cons))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                try
                {
                    cmd.Parameters.AddWithValue("@trades_segment", Convert.ToInt32(Session["usersegid"].ToString()));
                    cmd.Parameters.AddWithValue("@trades_settlementno", Session["LastSettNo"].ToString());
                    cmd.Parameters.AddWithValue("@tradedate", dtFrom.Date.ToString("yyyy-MM-dd"));
                    cmd.Parameters.AddWithValue("@CreateUser", System.Web.HttpContext.Current.Session["userid"]);
                    cmd.Parameters.AddWithValue("@Companyid", Session["LastCompany"].ToString());
                    cmd.Parameters.AddWithValue("@ClientsID", Clients);
                    cmd.Parameters.AddWithValue("@Instrument", Instruments);
                    SqlParameter prm = new SqlParameter("@returnvalue", SqlDbType.VarChar, 500);
                    prm.Direction = ParameterDirection.Output;
                    cmd.Parameters.Add(prm);
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                    cons.Close();

                    // The output value is read after execution; closing the connection first does
                    // not clear it.
                    string returnPara = prm.Value.ToString();
                    if (returnPara == "1")
                    {
                        ScriptManager.RegisterStartupScript(this, this.GetType(), "HG", "Message(4);", true);
                    }
                    else if (Convert.ToString(ViewState["clientname"]).Trim() == "Contract No Already Generated For Certain Clients")
                    {
                        ScriptManager.RegisterStartupScript(this, this.GetType(), "hbg12", "Message1();", true);
                    }
                    else
                    {
                        ScriptManager.RegisterStartupScript(this, this.GetType(), "H", "Message(2);", true);
                    }
                }
                catch
                {
                    ScriptManager.RegisterStartupScript(this, this.GetType(), "H", "Message(2);", true);
                }
            }
        }
    }

    /// <summary>
    /// Removes the customers listed by the pre-check from Clients, then processes the rest. A
    /// trailing comma lets every entry match as "'ID',". For example, 'C1','C2','C3' with KeyVal
    /// 'C2' becomes 'C1','C3',, and the final trim gives 'C1','C3'. The quotes keep 'C2' from
    /// matching inside 'XC2'. KeyVal must already be in session from TraderReport.
    /// </summary>
    protected void btntrade_Click(object sender, EventArgs e)
    {
        string valKeys = System.Web.HttpContext.Current.Session["KeyVal"].ToString();
        string[] result = valKeys.Split(',');
        Clients = Clients + ",";
        for (int i = 0; i < result.Length; i++)
        {
            Clients = Clients.Replace(result[i] + ",", "");
        }
        Clients = Clients.TrimEnd(',');
        CheckContractNo();
        TradeProcesses();
    }
    /// <summary>
    /// Processes the current selection as it stands, including any customers the pre-check listed.
    /// </summary>
    protected void btndefault_Click(object sender, EventArgs e)
    {
        CheckContractNo();
        TradeProcesses();
    }
    protected void btnGenarate_Click(object sender, EventArgs e)
    {
        TraderReport();
    }
    /// <summary>
    /// Expands the "all" selections, refreshes the contract-number flag, and then runs the full
    /// check-and-process path again.
    /// </summary>
    protected void btnReGenarate_Click(object sender, EventArgs e)
    {
        if (rdInstrumentAll.Checked == true) { fn_instrument(); }
        if (rdClientAll.Checked == true) { fn_client(); }

        CheckContractNo();
        TraderReport();
    }
    protected void btnclose_Click(object sender, EventArgs e)
    {
        // Exports the customer list that TraderReport saved in session.
        DataTable dt = (DataTable)Session["KeyVal1"];
        oconverter.ExportToExcel(dt, "Brkg Not Set For Following Clients");
    }

    /// <summary>
    /// Checks whether contract numbers already exist for the trade date and settlement, sending
    /// "ALL" in place of the list when every client is chosen. A status of "1" sets the ViewState
    /// flag that TradeProcesses reads; any other status shows Message(1). Errors are swallowed and
    /// leave the flag cleared.
    /// </summary>
    private void CheckContractNo()
    {
        string constr = ConfigurationSettings.AppSettings["DBConnectionDefault"];

        using (SqlConnection cons = new SqlConnection(constr))
        {
            using (SqlCommand cmd = new SqlCommand("CheckContractNo_Trade_TEST", cons))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // The flag is cleared before the call, so a failed check never leaves an earlier
                // value behind.
                ViewState["clientname"] = null;
                try
                {
                    cmd.Parameters.AddWithValue("@trades_segment", Convert.ToInt32(Session["usersegid"].ToString()));
                    cmd.Parameters.AddWithValue("@trades_settlementno", Session["LastSettNo"].ToString().Substring(0, 7));
                    cmd.Parameters.AddWithValue("@trades_settlementtype", Session["LastSettNo"].ToString().Substring(7, 1));
                    cmd.Parameters.AddWithValue("@tradedate", dtFrom.Date.ToString("yyyy-MM-dd"));
                    cmd.Parameters.AddWithValue("@Companyid", Session["LastCompany"].ToString());
                    if (rdClientAll.Checked == true)
                    {
                        cmd.Parameters.AddWithValue("@ClientsID", "ALL");
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@ClientsID", Clients);
                    }
                    cmd.Parameters.AddWithValue("@MasterSegment", System.Web.HttpContext.Current.Session["ExchangeSegmentID"].ToString());
                    cmd.Parameters.AddWithValue("@Type", "SPECIFIC");                    
                    DataSet ds = new DataSet();
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        cmd.CommandTimeout = 0;
                        ds.Reset();
                        da.Fill(ds);
                    }

                    if (ds.Tables[0].Rows[0]["status"].ToString() == "1")
                    {
                        ViewState["clientname"] = "Contract No Already Generated For Certain Clients";
                    }
                    else
                    {
                        ScriptManager.RegisterStartupScript(this, this.GetType(), "alert", "Message(1);", true);
                    }
                    
                }
                catch
                {
                }
            }
        }
    }
}
