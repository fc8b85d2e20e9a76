/*
 * Formats dates for display and sends a table to the browser as an Excel download, whose one
 * header line is the title and whose footer is empty.
 */
using System;
using System.Data;

public class Converter
{
    public string GetDateFormat(string kind)
    {
        return "dd-MM-yyyy";
    }

    // A date as the reports print it.
    public string ArrangeDate2(string date)
    {
        return Convert.ToDateTime(date).ToString("dd MMM yyyy");
    }

    public void ExportToExcel(DataTable dt, string title)
    {
        DataTable header = new DataTable();
        header.Columns.Add("Header");
        header.Rows.Add(title);
        new ExcelFile().ExportToExcelforExcel(dt, title, "", header, header.Clone());
    }
}
