using System.Data;
using System.Web;

// Answers the trade-processing page's search: "id;name" a line for the clients (type=Client) or instruments that match q.
public class SearchForTradeProcessing : IHttpHandler, System.Web.SessionState.IReadOnlySessionState
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        context.Response.ContentType = "text/plain";
        if (context.Session["userid"] == null) return;
        DataTable dt = SQLProcedures.SelectProcedureArr("SearchForTradeProcessing", new string[] { "SearchType", "SearchKey" },
            new string[] { "V", "V" }, new string[] { context.Request["type"], context.Request["q"] ?? "" });
        foreach (DataRow dr in dt.Rows) context.Response.Write(dr[0] + ";" + dr[1] + "\n");
    }
}
