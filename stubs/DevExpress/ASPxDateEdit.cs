// Stand-in for DevExpress's ASPxDateEdit (DevExpress is served by no registry): a text box holding
// the date in EditFormatString, with only the members the pages use.
using System;
using System.Globalization;
using System.Web.UI.WebControls;

namespace DevExpress.Web.ASPxEditors
{
    public class ASPxDateEdit : TextBox
    {
        public string EditFormatString
        {
            get { return (string)ViewState["EditFormatString"] ?? "dd-MM-yyyy"; }
            set { ViewState["EditFormatString"] = value; }
        }

        // The date entered, or null when the box is empty or holds no date.
        public object Value
        {
            get
            {
                DateTime date;
                if (DateTime.TryParseExact(Text.Trim(), EditFormatString, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    return date;
                return null;
            }
            set { Text = value == null ? "" : ((DateTime)value).ToString(EditFormatString, CultureInfo.InvariantCulture); }
        }

        public DateTime Date
        {
            get { return (DateTime)(Value ?? DateTime.MinValue); }
            set { Value = value; }
        }
    }
}
