/*
 * Imports an uploaded NSDL client file through a stored procedure and, optionally, processes
 * signature files. The signature step converts each beneficiary's TIFF signature into JPEG pages,
 * pairs the pages with holder lines read from a matching .txt file, and sends the pairs to a
 * second procedure as a generated CSV. btnImport_Click saves and copies the upload, then calls
 * ImportFile. ImportFile loads dtExistingSigns, and only then calls getDirectoryFiles once per
 * account. getDirectoryFiles calls ConvertAndSplitSignatureImages, which needs dtExistingSigns,
 * and ListSignatureInfo, which fills NsdlClientSignList. All of these share state through instance
 * fields, and strBuilder collects records across every account in one request.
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
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Drawing;

public partial class management_frmImportNsdlClients : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
{
    DBEngine oDBEngine = new DBEngine("");
    /// <summary>
    /// These three arrays run in parallel: index n holds a parameter's name, its type code and its
    /// value for SQLProcedures.SelectProcedureArr.
    /// </summary>
    public string[] InputName = new string[5];
    public string[] InputType = new string[5];
    public string[] InputValue = new string[5];
    string FilePath;
    string FileName;
    string UploadPath;
    string path;
    string uid;
    string cur_datetime;
    DataTable dt;
    string txtPath;
    string NsdlClients_BenType;
    string fileid;
    StreamReader strReader;
    /// <summary>
    /// Collects the '~'-separated, ';'-terminated signature records for every account in the
    /// current request. ImportFile writes it out as a single CSV file.
    /// </summary>
    StringBuilder strBuilder = new StringBuilder();
    string readline = string.Empty;
    int i;
    int j;
    int k;
    int l;
    int totalLineCount;
    private string FName;
    string docName;
    string holderIndicator;
    string refNo;
    string authSignatory;
    string createModify;
    int CreateModifyFlag;
    DataTable dtExistingSigns;
    DataTable dtExistingSignsAll;
    DataTable dtMatchedSigns;
    DataView viewSigns;
    /// <summary>
    /// Holds the parsed .txt lines for one account only. getDirectoryFiles clears it at the end of
    /// each call.
    /// </summary>
    List<NsdlClientSignatureTextInfo> NsdlClientSignList = new List<NsdlClientSignatureTextInfo>();
    protected void Page_PreInit(object sender, EventArgs e)
    {
        // The page-access check runs only on the first request, not on postbacks.
        if (!IsPostBack)
        {
            // GET THE CURRENT PAGE NAME
            string _ref = System.Web.HttpContext.Current.Request.Url.ToString();
            // CHECK PAGE ACCESSEBILITY
            oDBEngine.Call_CheckPageaccessebility(_ref);
        }
    }
    protected void Page_Load(object sender, EventArgs e)
    {
        // A session without userid triggers the client SignOff script. ImportFile also does
        // nothing for such a session.
        if (System.Web.HttpContext.Current.Session["userid"] == null)
        {
            this.Page.ClientScript.RegisterStartupScript(this.GetType(), "SighOff", "<script>SignOff();</script>");
        }
        this.Page.ClientScript.RegisterStartupScript(this.GetType(), "heightL", "<script>height();</script>");
    }
    protected void btnImport_Click(object sender, EventArgs e)
    {
        lblImportStatus.Text = "";
        if (FileUpload1.HasFile)
        {
            // Specify the path to save the uploaded file to.
            FilePath = Path.GetFullPath(FileUpload1.PostedFile.FileName);
            FileName = Path.GetFileName(FileUpload1.PostedFile.FileName);
            // The upload is stored under a GUID name with no extension in the SaveCSV folder, so
            // concurrent uploads cannot overwrite each other.
            UploadPath = Server.MapPath(ConfigurationManager.AppSettings["SaveCSV"].ToString() + Guid.NewGuid().ToString("N"));
            FileUpload1.PostedFile.SaveAs(UploadPath);
            // The file handed to the import procedure is this second copy in the SaveCSVsql
            // folder, prefixed with another GUID.
            path = Path.Combine(ConfigurationManager.AppSettings["SaveCSVsql"], Guid.NewGuid().ToString("N") + FileName);
            File.Copy(UploadPath, path, true);
            uid = Convert.ToString(Session["userid"]);
            // The timestamp uses a 12-hour clock with an AM/PM designator.
            cur_datetime = oDBEngine.GetDate().ToString("yyyy-MM-dd hh:mm:ss tt");
            ImportFile(path);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            // txtPath stays null when signature processing was skipped, and File.Exists returns
            // false for null.
            if (File.Exists(txtPath))
            {
                File.Delete(txtPath);
            }
            if (File.Exists(UploadPath))
            {
                File.Delete(UploadPath);
            }
        }
        else
        {
            // Notify the user that a file was not uploaded.
            lblImportStatus.Text = "Please select a file to import...";
        }
    }
    protected void ImportFile(string filePath)
    {
        if (Session["userid"] != null)
        {
            // Clears indices 0 to Length-2 of each array. Indices 0–3 are then refilled below.
            ClearArray();

            InputName[0] = "file_path";
            InputName[1] = "userid";
            InputName[2] = "create_modify_datetime";
            InputName[3] = "version";

            InputType[0] = "V";
            InputType[1] = "V";
            InputType[2] = "V";
            InputType[3] = "V";

            InputValue[0] = filePath;
            InputValue[1] = uid;
            InputValue[2] = cur_datetime;
            InputValue[3] = ddlVersion.SelectedValue;
            string TESTQRY = "Exec sp_Import_NsdlClients1 ";
            for (int i = 0; i < InputName.Length; i++)
            {
                TESTQRY = TESTQRY + " @" + InputName[i] + "='" + InputValue[i] + "',\n";
            }
            TESTQRY = TESTQRY.Substring(0, TESTQRY.Length - 1);

            // The procedure returns rows on success or a message beginning "Invalid". An empty
            // table is reported as an import error.
            dt = SQLProcedures.SelectProcedureArr("sp_Import_NsdlClients1", InputName, InputType, InputValue);
            if (dt.Rows.Count > 0)
            {
                // An "Invalid" message from the procedure is shown to the user as a browser alert
                // instead of a status text.
                if (dt.Rows[0][0].ToString().StartsWith("Invalid"))
                {
                    lblImportStatus.Text = "";
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "cli", "alert('" + dt.Rows[0][0].ToString() + "');", true);
                }
                else
                {
                    if (CheckBox1.Checked)
                    {
                        //Get all the existing signatures from tbl_master_document
                        //Delete and clean up these files
                        dtExistingSigns = oDBEngine.GetDataTable("tbl_master_document", " distinct doc_contactid, \r\n                    right(doc_source,len(doc_source)-charindex('/',doc_source)) as ExistingJpgName ", " doc_documentTypeId = (select dty_id from tbl_master_documentType\r\n                    where dty_applicableFor = 'NSDL Clients' and dty_documentType = 'Signature')");
                        dtExistingSignsAll = oDBEngine.GetDataTable("master_nsdlclients", "distinct NsdlClients_BenAccountID,NsdlClients_BenType", "NsdlClients_BenAccountID is not null");
                        for (int i = 0; i < dtExistingSignsAll.Rows.Count; i++)
                        {
                            // The folder name is joined by plain concatenation, so the SaveCSVsql
                            // setting must end with a path separator.
                            getDirectoryFiles(dtExistingSignsAll.Rows[i][0].ToString(), dtExistingSignsAll.Rows[i][1].ToString(), ConfigurationManager.AppSettings["SaveCSVsql"] + "NSDL Signatures", strBuilder);
                        }
                        txtPath = Path.Combine(ConfigurationManager.AppSettings["SaveCSVsql"], "NsdlClientsSignature" + Guid.NewGuid().ToString("N") + ".csv");
                        StreamWriter sw = new StreamWriter(txtPath);
                        sw.Write(strBuilder);
                        sw.Close();
                        // Only the file path slot changes, so the signature procedure receives the
                        // same userid, timestamp and version as the client import.
                        InputValue[0] = txtPath.Trim();
                        SQLProcedures.SelectProcedureArr("sp_Import_NsdlClients_Signature", InputName, InputType, InputValue);
                        lblImportStatus.Text = "File " + FileName + " Successfully Updated ";
                    }
                    else
                    {
                        // The count reported here is the number of rows returned by the import
                        // procedure.
                        lblImportStatus.Text = dt.Rows.Count + " Records Inserted Successfully Updated ";
                    }
                }
            }
            else
            {
                lblImportStatus.Text = "Error On Import.Please Try Again !";
            }
        }
    }
    /// <summary>
    /// Does nothing but clear NsdlClientSignList when the folder has neither name.tif nor
    /// name.tiff. Otherwise it appends one record per pairing of image page and .txt line, in the
    /// form name~docName~NSDL_Signatures/page.jpg~Create-or-Modify.
    /// </summary>
    protected void getDirectoryFiles(string name, string benType, string path, StringBuilder strBuilder)
    {
        string[] files = Directory.GetFiles(path, name + ".tif");
        if (files.Length == 0)
        {
            files = Directory.GetFiles(path, name + ".tiff");
        }
        NsdlClients_BenType = benType;
        if (files.Length > 0)
        {
            lblImportStatus.Text = files[0];
            string txtFilePath = path + "\\" + name + ".txt";
            string saveLocation = MapPath("..\\Documents\\NSDL_Signatures\\");
            // Creates each folder on the mapped path in turn, from the root down, so every missing
            // level of Documents\NSDL_Signatures exists before the JPEGs are saved.
            string[] directorysArray = saveLocation.Split(new[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
            for (int d = 0; d < directorysArray.Length; d++)
            {
                StringBuilder folderpath = new StringBuilder();
                for (int dd = 0; dd <= d; dd++)
                {
                    if (dd == 0)
                        folderpath.Append(directorysArray[dd]);
                    else
                        folderpath.Append("\\" + directorysArray[dd]);
                }
                if (!Directory.Exists(folderpath.ToString()))
                    Directory.CreateDirectory(folderpath.ToString());
            }
            System.Drawing.Image[] arrBitmaps = ConvertAndSplitSignatureImages(path, saveLocation, name, out CreateModifyFlag);
            // Must run after the conversion because the Create/Modify flag comes from it. Both
            // paired branches below also need at least one parsed line; an empty list makes the
            // indexing throw.
            ListSignatureInfo(txtFilePath, name, CreateModifyFlag);
            if (arrBitmaps.Length > 1)
            {
                for (j = 0; j < arrBitmaps.Length; j++)
                {
                    fileid = arrBitmaps[j].Tag.ToString();
                    // For beneficiary type 5 or 05 with more than one parsed line, page j is
                    // paired with line j+1, so the first line is skipped.
                    if (NsdlClients_BenType == "5" || NsdlClients_BenType == "05")
                    {
                        if (NsdlClientSignList.Count == 1)
                        {
                            k = j;
                        }
                        else
                        {
                            k = j + 1;
                        }
                    }
                    else
                    {
                        k = j;
                    }
                    if (k > NsdlClientSignList.Count - 1)
                    {
                        docName = NsdlClientSignList[NsdlClientSignList.Count - 1].DocName;
                        createModify = NsdlClientSignList[NsdlClientSignList.Count - 1].CreateModify;
                        strBuilder.Append(name + "~" + docName + "~NSDL_Signatures/" + fileid + "~" + createModify + ";");
                    }
                    else
                    {
                        docName = NsdlClientSignList[k].DocName;
                        createModify = NsdlClientSignList[k].CreateModify;
                        strBuilder.Append(name + "~" + docName + "~NSDL_Signatures/" + fileid + "~" + createModify + ";");
                    }
                }
            }
            else if (arrBitmaps.Length == 1)
            {
                j = 0;
                fileid = arrBitmaps[j].Tag.ToString();
                if (NsdlClientSignList.Count == 1)
                {
                    k = j;
                }
                else
                {
                    if (NsdlClients_BenType == "5" || NsdlClients_BenType == "05")
                    {
                        k = j + 1;
                    }
                    else
                    {
                        k = j;
                    }
                }
                docName = NsdlClientSignList[k].DocName;
                createModify = NsdlClientSignList[k].CreateModify;
                strBuilder.Append(name + "~" + docName + "~NSDL_Signatures/" + fileid + "~" + createModify + ";");
            }
            if (NsdlClientSignList.Count > arrBitmaps.Length)
            {
                for (k = k + 1; k < NsdlClientSignList.Count; k++)
                {
                    docName = NsdlClientSignList[k].DocName;
                    createModify = NsdlClientSignList[k].CreateModify;
                    strBuilder.Append(name + "~" + docName + "~NSDL_Signatures/" + fileid + "~" + createModify + ";");
                }
            }
            foreach (System.Drawing.Image image in arrBitmaps)
            {
                image.Dispose();
            }
        }
        // Runs even when no TIFF was found, so the next account starts with an empty list.
        NsdlClientSignList.Clear();
    }
    protected void ClearArray()
    {
        Array.Clear(InputName, 0, InputName.Length - 1);
        Array.Clear(InputType, 0, InputType.Length - 1);
        Array.Clear(InputValue, 0, InputValue.Length - 1);
    }
    protected System.Drawing.Image[] ConvertAndSplitSignatureImages(string path, string jpgPath, string name, out int CreateModifyFlagVar)
    {
        string[] files = Directory.GetFiles(path, name + ".tif");
        if (files.Length == 0)
        {
            files = Directory.GetFiles(path, name + ".tiff");
        }
        // files[0] assumes a TIFF exists. getDirectoryFiles calls this only after it has found
        // one.
        string tiffPath = files[0];
        string jpegPath = jpgPath + name;
        CreateModifyFlagVar = 0;
        // dtExistingSigns must already be loaded by ImportFile. The flag becomes 1 only when this
        // account already has signature documents.
        if (dtExistingSigns.Rows.Count > 0)
        {
            CreateModifyFlagVar = DeleteExistingImage(jpgPath, name);
        }
        System.Drawing.Image[] myImages = ImageConverter.ConvertToJpeg(tiffPath);
        for (int jj = 0; jj < myImages.Length; jj++)
        {
            // Pages are saved as name_1.jpg, name_2.jpg and so on. The same file name is stored in
            // Tag, where getDirectoryFiles reads it.
            myImages[jj].Save(jpegPath + "_" + (jj + 1).ToString() + ".jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
            myImages[jj].Tag = name + "_" + (jj + 1).ToString() + ".jpg";
        }
        return myImages;
    }
    /// <summary>
    /// Returns 1 after deleting every stored JPEG recorded for this contact id, and 0 when the
    /// contact has none. Rows are indexed directly, so the filter left on the default view does not
    /// affect the outer scan.
    /// </summary>
    protected int DeleteExistingImage(string jpgPath, string name)
    {
        for (int ii = 0; ii < dtExistingSigns.Rows.Count; ii++)
        {

            if (dtExistingSigns.Rows[ii][0].ToString() == name)
            {
                viewSigns = dtExistingSigns.DefaultView;
                // Single quotes are doubled so that a contact id containing one stays a valid
                // RowFilter literal.
                viewSigns.RowFilter = "doc_contactid = '" + name.Replace("'", "''") + "'";
                dtMatchedSigns = viewSigns.ToTable();
                for (int jj = 0; jj < dtMatchedSigns.Rows.Count; jj++)
                {
                    string pathToCheck = jpgPath + dtMatchedSigns.Rows[jj][1].ToString();
                    if (File.Exists(pathToCheck))
                    {
                        File.Delete(pathToCheck);
                    }
                }
                return 1;
            }
        }
        return 0;
    }
    protected void ListSignatureInfo(string txtFilePath, string name, int CreateModifyFlag)
    {
        try
        {
            if (CreateModifyFlag == 0)
            {
                createModify = "Create";
            }
            else if (CreateModifyFlag == 1)
            {
                createModify = "Modify";
            }
            strReader = File.OpenText(txtFilePath);
            FName = name;
            while (strReader.Peek() != -1)
            {
                // Padding to 34 characters keeps the fixed-position Substring calls below in range
                // for short lines.
                readline = strReader.ReadLine().PadRight(34);
                // Each line has two layouts. If the first 10 characters contain a '0' or the first
                // 2 are numeric, positions 0–1 hold the holder code and positions 2–33 hold the
                // name; the whole line is the reference only in the '0' case. Otherwise positions
                // 0–9 are the reference, 10–11 the holder code and the rest the name.
                if (readline.Substring(0, 10).Contains("0"))
                {
                    refNo = readline.Trim();
                }
                else
                {
                    refNo = readline.Substring(0, 10).Trim();
                }
                if (readline.Substring(0, 10).Contains("0") || IsNumeric(readline.Substring(0, 2)))
                {
                    holderIndicator = readline.Substring(0, 2).Trim();
                }
                else
                {
                    holderIndicator = readline.Substring(10, 2).Trim();
                }
                if (readline.Substring(0, 10).Contains("0") || IsNumeric(readline.Substring(0, 2)))
                {
                    // readline.Remove(32).Length is always 32 here, so this takes characters 2
                    // through 33.
                    authSignatory = readline.Substring(2, readline.Remove(32).Length).Trim();
                }
                else
                {
                    authSignatory = readline.Substring(12).Trim();
                }
                if (readline.Substring(0, 10).Contains("0") || IsNumeric(readline.Substring(0, 2)))
                {
                    docName = readline.Substring(2, readline.Remove(32).Length).Trim();
                }
                else
                {
                    docName = readline.Substring(12).Trim();
                }        
                //The below lines converts the holder indicator to the phrase for it
                if (holderIndicator == "1" || holderIndicator == "01")
                {
                    docName = "First Holder - " + docName;
                }
                else if (holderIndicator == "2" || holderIndicator == "02")
                {
                    docName = "Second Holder - " + docName;
                }
                else if (holderIndicator == "3" || holderIndicator == "03")
                {
                    docName = "Third Holder - " + docName;
                }
                else if (holderIndicator == "11")
                {
                    docName = "1st Hldr Auth.Sign - " + docName;
                }
                else if (holderIndicator == "12")
                {
                    docName = "2nd Hldr Auth.Sign - " + docName;
                }
                else if (holderIndicator == "13")
                {
                    docName = "3rd Hldr Auth.Sign - " + docName;
                }
                int result;
                int.TryParse(refNo, out result);
                // A reference that does not parse as an int, or parses as 0, is appended to the
                // name. For example, "REF1234567" + "12" + "SIGNATORY" yields "2nd Hldr Auth.Sign
                // - SIGNATORY - REF1234567".
                if (result == 0)
                {
                    docName = docName + " - " + refNo;
                }
                NsdlClientSignList.Add(new NsdlClientSignatureTextInfo(FName, refNo, holderIndicator, authSignatory, docName,createModify));
                i++;
            }
            totalLineCount = i;
            strReader.Close();
        }
        catch (Exception ex)
        {
            // A missing or unreadable .txt file puts the exception text in the status label. Lines
            // parsed before the failure stay in the list.
            lblImportStatus.Text = ex.ToString();
        }
    }
    /// <summary>
    /// Parses with Convert.ToDecimal under the current culture after trimming. Blank or non-numeric
    /// text makes it throw, which returns false.
    /// </summary>
    protected bool IsNumeric(string Value)
    {
        try
        {
            Convert.ToDecimal(Value.Trim());
            return true;
        }
        catch
        {
            return false;
        }
    }
}
