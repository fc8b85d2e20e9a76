/*
 * Runs a named stored procedure on the DBConnectionDefault connection. Parameters are given as
 * parallel arrays of names, type codes and values. It returns the procedure's first result table,
 * or an empty one.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

public class SQLProcedures
{
    // Runs the stored procedure with the parameters whose names are set ("V": varchar); returns its first table.
    public static DataTable SelectProcedureArr(string name, string[] names, string[] types, string[] values)
    {
        DataSet ds = new DataSet();
        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["DBConnectionDefault"]))
        using (SqlCommand cmd = new SqlCommand(name, con))
        {
            cmd.CommandType = CommandType.StoredProcedure;
            for (int i = 0; i < names.Length; i++)
            {
                // A null name skips that slot; types and values must be at least as long as names.
                if (names[i] == null) continue;
                SqlParameter prm = cmd.Parameters.AddWithValue("@" + names[i], values[i]);
                if (types[i] == "V") prm.SqlDbType = SqlDbType.VarChar;
            }
            new SqlDataAdapter(cmd).Fill(ds);
        }
        return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
    }
}
