using System;
using System.Data;

public partial class Login : System.Web.UI.Page
{
    // Checks the login id and password against the user's row and sets the session values the pages read.
    protected void btnLogin_Click(object sender, EventArgs e)
    {
        DataTable dt = SQLProcedures.SelectProcedureArr("User_Login", new string[] { "LoginId", "Password" },
            new string[] { "V", "V" }, new string[] { txtLoginId.Text.Trim(), txtPassword.Text });
        pnlLinks.Visible = dt.Rows.Count > 0;
        if (dt.Rows.Count == 0)
        {
            lblMessage.Text = "Wrong login id or password.";
            return;
        }
        foreach (DataColumn dc in dt.Columns)
        {
            Session[dc.ColumnName] = dt.Rows[0][dc];
        }
        lblMessage.Text = "";
    }
}
