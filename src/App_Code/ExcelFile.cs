/*
 * Builds a report from header lines, a data table and footer lines, and sends it to the browser as
 * a download. It comes either as an HTML table with an .xls name and the Excel content type, or as
 * an A4 landscape PDF built with iTextSharp. Only the first column of each header and footer row
 * is printed. Both paths end in Send, which clears the response before writing and ends it
 * afterwards, so the file is all the browser gets.
 */
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using iTextSharp.text;
using iTextSharp.text.pdf;

// Sends a report (header rows, the table, footer rows) to the browser as a file.
public class ExcelFile
{
    // An HTML table, which Excel opens as a sheet.
    public void ExportToExcelforExcel(DataTable dt, string title, string total, DataTable header, DataTable footer)
    {
        StringBuilder sb = new StringBuilder("<table border=\"1\">");
        // Header lines come before the column headings, each spanning every column through
        // colspan.
        Lines(sb, header, dt.Columns.Count);
        sb.Append("<tr>");
        foreach (DataColumn dc in dt.Columns) sb.Append("<th>" + HttpUtility.HtmlEncode(dc.ColumnName) + "</th>");
        sb.Append("</tr>");
        foreach (DataRow dr in dt.Rows)
        {
            sb.Append("<tr>");
            // Each cell is HTML-encoded, so values holding < or & show as text rather than markup.
            foreach (object value in dr.ItemArray) sb.Append("<td>" + HttpUtility.HtmlEncode(value.ToString()) + "</td>");
            sb.Append("</tr>");
        }
        Lines(sb, footer, dt.Columns.Count);
        Send(Encoding.UTF8.GetBytes(sb.Append("</table>").ToString()), title + ".xls", "application/vnd.ms-excel");
    }

    public void ExportToPDF(DataTable dt, string title, string total, DataTable header, DataTable footer)
    {
        MemoryStream ms = new MemoryStream();
        Document doc = new Document(PageSize.A4.Rotate());
        PdfWriter.GetInstance(doc, ms);
        // doc.Close must come before ms.ToArray, because closing writes the rest of the PDF into
        // ms.
        doc.Open();
        foreach (DataRow dr in header.Rows) doc.Add(new Paragraph(dr[0].ToString()));
        // Cells fill the table row by row, so each data row must add exactly Columns.Count cells
        // to stay aligned; ItemArray supplies one cell per column.
        PdfPTable table = new PdfPTable(dt.Columns.Count);
        foreach (DataColumn dc in dt.Columns) table.AddCell(dc.ColumnName);
        foreach (DataRow dr in dt.Rows)
            foreach (object value in dr.ItemArray) table.AddCell(value.ToString());
        doc.Add(table);
        foreach (DataRow dr in footer.Rows) doc.Add(new Paragraph(dr[0].ToString()));
        doc.Close();
        Send(ms.ToArray(), title + ".pdf", "application/pdf");
    }

    static void Lines(StringBuilder sb, DataTable lines, int columns)
    {
        foreach (DataRow dr in lines.Rows)
            sb.Append("<tr><td colspan=\"" + columns + "\"><b>" + HttpUtility.HtmlEncode(dr[0].ToString()) + "</b></td></tr>");
    }

    static void Send(byte[] file, string name, string contentType)
    {
        HttpResponse response = HttpContext.Current.Response;
        response.Clear();
        response.ContentType = contentType;
        // An attachment disposition makes the browser save the file under this name instead of
        // showing it.
        response.AddHeader("Content-Disposition", "attachment; filename=\"" + name + "\"");
        response.BinaryWrite(file);
        response.End();
    }
}
