/*
 * Drives the web application end to end through Browser and checks the stored results through Db.
 * The tests cover sign-in and page rights, the banned-entity log report with its paging, PAN
 * filter and Excel and PDF exports, and trade processing that stores brokerage per client. They
 * also cover the client risk popup and the NSDL client and signature import. Expected values are
 * worked out from rows each test class seeds itself.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

public class SignInTests
{
    [Fact]
    public void SignInOpensTheUsersPagesWithTheSessionValues()
    {
        // SignedIn with no arguments gives a user who may open this page, since the URL stays put;
        // the page shows the segment ICEX-COMM, which the report titles below also carry.
        var page = Browser.SignedIn().Get("management/BannedEntity_History.aspx");
        Assert.Equal("management/BannedEntity_History.aspx", page.Url);
        Assert.Contains("<span id=\"lblSegment\">ICEX-COMM</span>", page.Html);
    }

    [Fact]
    public void WrongPasswordNobodySignedInAndPagesOutsideTheRightsLeadToLogin()
    {
        var browser = new Browser();
        var refused = browser.Post(browser.Get("Login.aspx"), new() { ["txtLoginId"] = "admin", ["txtPassword"] = "wrong", ["btnLogin"] = "Sign in" });
        Assert.Contains("Wrong login id or password.", refused.Html);
        // With nobody signed in, the page check finds no userid in the session and redirects, so
        // the final URL is Login.aspx.
        Assert.Equal("Login.aspx", browser.Get("management/frmImportNsdlClients.aspx").Url);

        // The clerk is deleted first so the test can run again, then given exactly one page right,
        // keyed like the page check by the path without a leading slash.
        Db.Run(@"delete from tbl_master_userPages where up_userId in (select user_id from tbl_master_user where user_loginId = 'clerk');
                 delete from tbl_master_user where user_loginId = 'clerk';
                 insert into tbl_master_user (user_loginId, user_password, user_lastCompany, user_lastFinYear, user_lastSegment, user_lastSettNo, user_branchHierarchy)
                     values ('clerk', 'clerk', 'COM0000001', '2026-2027', 1, '2026001N', '1');
                 insert into tbl_master_userPages select user_id, 'management/frmImportNsdlClients.aspx' from tbl_master_user where user_loginId = 'clerk'");
        var clerk = Browser.SignedIn("clerk", "clerk");
        Assert.Equal("management/frmImportNsdlClients.aspx", clerk.Get("management/frmImportNsdlClients.aspx").Url);
        // A page outside the clerk's rights still leads to Login.aspx even though the clerk is
        // signed in.
        Assert.Equal("Login.aspx", clerk.Get("management/BannedEntity_History.aspx").Url);

        var page = Browser.SignedIn().Get("management/BannedEntity_History.aspx");
        // A fresh Browser has no session, so posting back a page fetched by another session is
        // answered with the SignOff script.
        Assert.Contains("<script>SignOff();</script>", new Browser().Post(page, new()).Html);
    }
}

public class BannedEntityTests
{
    /// <summary>
    /// generate_series gives g = 1 to 12: entries at 10:00 on 2 to 13 November with g records each.
    /// The PAN pair goes on g = 4, 8 and 12, that is 5, 9 and 13 November; every other row holds
    /// PQRST6789K alone.
    /// </summary>
    public BannedEntityTests() => Db.Run(@"delete from tbl_BannedEntityLog;
        insert into tbl_BannedEntityLog (log_entryDate, log_recordsAffected, log_panNo)
        select timestamp '2026-11-01 10:00' + g * interval '1 day', g, case when g % 4 = 0 then 'ABCDE1234F,PQRST6789K' else 'PQRST6789K' end
        from generate_series(1, 12) g");

    /// <summary>
    /// Posts the report form; export S shows the grid, while E and P download Excel and PDF. An
    /// empty TxtPAN_hidden asks for every PAN.
    /// </summary>
    static Browser.Page Show(Browser browser, string pan, string export = "S", string from = "01-11-2026", string to = "30-11-2026") =>
        browser.Post(browser.Get("management/BannedEntity_History.aspx"),
            new() { ["dtFrom"] = from, ["dtTo"] = to, ["TxtPAN_hidden"] = pan, ["ddlExport"] = export, ["btnShow"] = "Show" });

    [Fact]
    public void ShowListsThePeriodAndPagesThroughIt()
    {
        var browser = Browser.SignedIn();
        var first = Show(browser, "");
        // November gives all 12 rows; the first page holds 2 November but not 12 November, and the
        // grid's Page$2 postback shows the rest.
        Assert.Contains("<td>02-11-2026 10:00</td>", first.Html);
        Assert.DoesNotContain("<td>12-11-2026 10:00</td>", first.Html);
        Assert.Contains("ALLSELECTED();", first.StartupScript);
        var second = browser.Post(first, new() { ["__EVENTTARGET"] = "grdContractRegister", ["__EVENTARGUMENT"] = "Page$2" });
        Assert.Contains("<td>12-11-2026 10:00</td>", second.Html);
        Assert.DoesNotContain("<td>02-11-2026 10:00</td>", second.Html);
    }

    [Fact]
    public void ShowFindsThePanAndSaysWhenNothingMatches()
    {
        var browser = Browser.SignedIn();
        var page = Show(browser, "ABCDE1234F");
        // A row matches when its comma list contains the PAN, so exactly the three pair rows
        // appear and the rows holding PQRST6789K alone drop out.
        Assert.Equal(3, Regex.Matches(page.Html, "<td>ABCDE1234F,PQRST6789K</td>").Count);
        Assert.DoesNotContain("<td>PQRST6789K</td>", page.Html);
        // January 2025 has no entries, so the page runs NoRecord instead of showing a grid.
        Assert.Contains("NoRecord();", Show(browser, "", from: "01-01-2025", to: "31-01-2025").StartupScript);
    }

    [Fact]
    public void ExportsTheReportAsExcelAndPdf()
    {
        var browser = Browser.SignedIn();
        var excel = Show(browser, "ABCDE1234F", "E");
        Assert.Equal("application/vnd.ms-excel", excel.Response.Content.Headers.ContentType!.MediaType);
        var pdf = Show(browser, "ABCDE1234F", "P");
        Assert.Equal("application/pdf", pdf.Response.Content.Headers.ContentType!.MediaType);
        foreach (var report in new[] { excel.Html, PdfText(pdf.Body) })
        {
            Assert.Contains("Demo Broking Ltd", report);
            // The title's period uses ArrangeDate2's dd MMM yyyy form, so 01-11-2026 prints as 01
            // Nov 2026; 9 November is a PAN row and 2 November is not.
            Assert.Contains("Log Report Of Sebi Banned Entity [ ICEX-COMM] Period :01 Nov 2026-30 Nov 2026", report);
            Assert.Contains("09-11-2026 10:00", report);
            Assert.DoesNotContain("02-11-2026 10:00", report);
            Assert.Contains("End Of Report", report);
        }
    }

    // The text of a PDF's compressed content streams.
    static string PdfText(byte[] pdf)
    {
        var text = new StringBuilder();
        // The lookbehind skips the endstream keyword, so each match ends where a stream's data
        // starts; Latin1 maps one byte to one character, so match positions are byte offsets into
        // pdf.
        foreach (Match stream in Regex.Matches(Encoding.Latin1.GetString(pdf), "(?<!end)stream\r?\n"))
        {
            // ZLibStream reads zlib data from that offset and stops at its end; a stream that is
            // not zlib data throws InvalidDataException and is skipped.
            try { text.Append(new StreamReader(new ZLibStream(new MemoryStream(pdf, stream.Index + stream.Length, pdf.Length - stream.Index - stream.Length), CompressionMode.Decompress), Encoding.Latin1).ReadToEnd()); }
            catch (InvalidDataException) { }
        }
        return text.ToString();
    }
}

public class TradeProcessingTests
{
    const string Url = "management/TradeProcessing.aspx";

    /// <summary>
    /// Only client-specific rates are cleared, so rates without a client id survive between tests.
    /// Each test starts with CL0001 at 0.1 and two trades on 10 December 2026: 10 GOLDM at 5000 for
    /// CL0001 and 4 SILVERM at 700 for CL0002.
    /// </summary>
    public TradeProcessingTests() => Db.Run(@"delete from Trans_ComExchangeTrades; delete from Config_Brokerage where brk_customerId is not null;
        insert into tbl_master_contact values ('CL0001', 'Ravi Shah'), ('CL0002', 'Asha Rao') on conflict do nothing;
        insert into Master_Commodity values ('GOLDM', 'Gold Mini', 21), ('SILVERM', 'Silver Mini', 21) on conflict do nothing;
        insert into Config_Brokerage values ('COM0000001', 1, 'CL0001', 0.1);
        insert into Trans_ComExchangeTrades (ComExchangeTrades_CompanyID, ComExchangeTrades_Segment, ComExchangeTrades_CustomerID,
            ComExchangeTrades_ProductSeriesID, ComExchangeTrades_SettlementNumber, ComExchangeTrades_SettlementType, ComExchangeTrades_BranchID,
            ComExchangeTrades_TradeDate, ComExchangeTrades_Quantity, ComExchangeTrades_Price)
        values ('COM0000001', 1, 'CL0001', 'GOLDM', '2026001', 'N', 1, '2026-12-10', 10, 5000),
               ('COM0000001', 1, 'CL0002', 'SILVERM', '2026001', 'N', 1, '2026-12-10', 4, 700)");

    /// <summary>
    /// Gives CL0002 a rate of 0.2; without it CL0002 has no client rate and generating stops to
    /// ask.
    /// </summary>
    static void RateForAsha() => Db.Run("insert into Config_Brokerage values ('COM0000001', 1, 'CL0002', 0.2)");

    /// <summary>
    /// A null from Db.Scalar, a missing brokerage, reads as not set.
    /// </summary>
    static string Brokerage(string client) =>
        Db.Scalar($"select ComExchangeTrades_Brokerage from Trans_ComExchangeTrades where ComExchangeTrades_CustomerID = '{client}'") ?? "not set";

    /// <summary>
    /// Each press posts the date and all instruments; clients defaults to all, while
    /// rdClientSelected uses the selection made through the callback.
    /// </summary>
    static Browser.Page Press(Browser browser, Browser.Page page, string button, string clients = "rdClientAll", string date = "10-12-2026") =>
        browser.Post(page, new() { ["dtFrom"] = date, ["Client"] = clients, ["Instrument"] = "rdInstrumentAll", [button] = "x" });

    [Fact]
    public void GenerateForAllClientsStoresTheBrokerage()
    {
        RateForAsha();
        var browser = Browser.SignedIn();
        Assert.Contains("Message(4);", Press(browser, browser.Get(Url), "btnGenarate").StartupScript);
        // 10 × 5000 = 50000 at 0.1 per cent gives 50.00, and 4 × 700 = 2800 at 0.2 per cent gives
        // 5.60.
        Assert.Equal("50.00", Brokerage("CL0001"));
        Assert.Equal("5.60", Brokerage("CL0002"));
    }

    [Fact]
    public void ClientsWithoutARateCanBeLeftOutProcessedWithTheDefaultOrDownloaded()
    {
        var browser = Browser.SignedIn();
        var asked = Press(browser, browser.Get(Url), "btnGenarate");
        // CL0002 has no rate, so generating answers Message(3) and stores nothing, not even
        // CL0001's brokerage.
        Assert.Contains("Message(3);", asked.StartupScript);
        Assert.Equal("not set", Brokerage("CL0001"));

        // btnclose downloads the clients without a rate as an Excel table, here CL0002 alone.
        var list = browser.Post(asked, new() { ["btnclose"] = "x" });
        Assert.Equal("application/vnd.ms-excel", list.Response.Content.Headers.ContentType!.MediaType);
        Assert.Contains("<td>CL0002</td><td>Asha Rao</td>", list.Html);
        Assert.DoesNotContain("CL0001", list.Html);

        // btntrade processes only the clients with a rate, so CL0001 gets 50.00 and CL0002 stays
        // unset.
        Assert.Contains("Message(4);", browser.Post(asked, new() { ["btntrade"] = "x" }).StartupScript);
        Assert.Equal("50.00", Brokerage("CL0001"));
        Assert.Equal("not set", Brokerage("CL0002"));

        Assert.Contains("Message(4);", browser.Post(Press(browser, browser.Get(Url), "btnGenarate"), new() { ["btndefault"] = "x" }).StartupScript);
        // btndefault also processes CL0002, giving 1.40 on its 4 × 700 = 2800.
        Assert.Equal("1.40", Brokerage("CL0002"));

        var page = browser.Get(Url);
        // The callback selects CL0002 for this page; generating for selected clients and pressing
        // btntrade then answers Message(2).
        browser.Callback(page, "Clients~CL0002;Asha Rao");
        Assert.Contains("Message(2);", browser.Post(Press(browser, page, "btnGenarate", "rdClientSelected"), new() { ["btntrade"] = "x" }).StartupScript);
    }

    [Fact]
    public void ASelectionFoundBySearchLimitsTheProcessing()
    {
        RateForAsha();
        var browser = Browser.SignedIn();
        // The lowercase asha still finds Asha Rao, answered as one id;name line.
        Assert.Equal("CL0002;Asha Rao\n", browser.Text("management/SearchForTradeProcessing.ashx?type=Client&q=asha"));
        var page = browser.Get(Url);
        // The callback echoes the selection with the id in single quotes.
        Assert.Contains("Clients~'CL0002';Asha Rao", browser.Callback(page, "Clients~CL0002;Asha Rao"));
        // A second session opening the same page must not disturb the first session's selection.
        Browser.SignedIn().Get(Url);
        Assert.Contains("Message(4);", Press(browser, page, "btnGenarate", "rdClientSelected").StartupScript);
        // Only CL0002 was selected, so CL0001 keeps no brokerage while CL0002 gets 5.60.
        Assert.Equal("not set", Brokerage("CL0001"));
        Assert.Equal("5.60", Brokerage("CL0002"));
    }

    [Fact]
    public void ContractNotesStopTheProcessing()
    {
        RateForAsha();
        // With a contract note on CL0001's trade, regenerating answers Message1 and generating
        // answers Message(2), storing nothing even for CL0002, which has a rate.
        Db.Run("update Trans_ComExchangeTrades set ComExchangeTrades_ContractNoteNumber = 'CN1' where ComExchangeTrades_CustomerID = 'CL0001'");
        var browser = Browser.SignedIn();
        Assert.Contains("Message1();", Press(browser, browser.Get(Url), "btnReGenarate").StartupScript);
        Assert.Contains("Message(2);", Press(browser, browser.Get(Url), "btnGenarate").StartupScript);
        Assert.Equal("not set", Brokerage("CL0002"));
    }

    [Fact]
    public void ADateWithoutTradesSaysSo()
    {
        var browser = Browser.SignedIn();
        var page = Press(browser, browser.Get(Url), "btnGenarate", date: "11-12-2026");
        // All trades are on 10 December, so 11 December finds none.
        Assert.Contains("norecord();", page.StartupScript);
        Assert.Contains("Message(1);", page.StartupScript);
    }
}

public class ClientRiskTests
{
    [Fact]
    public void PopupShowsTheClientsRiskWithTheHaircutWhenAsked()
    {
        // The scrip name holds < and >, so the popup must HTML-encode it; the one holding belongs
        // to CL0001 in segment 1.
        Db.Run(@"delete from Trans_ClientHolding;
            insert into tbl_master_contact values ('CL0001', 'Ravi Shah') on conflict do nothing;
            insert into Master_Scrip values ('S1', 'GOLD <1 KG>', 1000, 10) on conflict (scrip_id) do update set scrip_name = excluded.scrip_name;
            insert into Trans_ClientHolding values ('CL0001', 1, 'COM0000001', '2026-2027', 'S1', 5, 1, 990, 0, 0)");
        var browser = Browser.SignedIn();
        string Popup(string haircut) =>
            browser.Get($"management/clientriskpopup.aspx?Clientid=CL0001&Segment=1&RptType=D&haircutchk={haircut}&ValueMethod=T").Html;
        var withHaircut = Popup("true");
        Assert.Contains("<b>Client Risk: Ravi Shah [CL0001]</b>", withHaircut);
        Assert.Contains("<b>Net Value</b>", withHaircut);
        Assert.Contains("title=\"Scrip\">GOLD &lt;1 KG&gt;<", withHaircut);
        // The haircut flag takes 500 off the net value: 5490.00 with it and 5990.00 without.
        Assert.Contains("title=\"Net Value\">5490.00<", withHaircut);
        Assert.Contains("title=\"Net Value\">5990.00<", Popup("false"));
    }
}

public class NsdlImportTests
{
    const string Url = "management/frmImportNsdlClients.aspx";
    /// <summary>
    /// The signature files are read from an NSDL Signatures folder under the SaveCSVsql path in
    /// web.config.
    /// </summary>
    static readonly string Csv = Regex.Match(File.ReadAllText(Path.Combine(Db.Root, "src/web.config")), "key=\"SaveCSVsql\" value=\"([^\"]*)\"").Groups[1].Value;

    /// <summary>
    /// xUnit builds a new instance for each test, so both tables are emptied before every test.
    /// </summary>
    public NsdlImportTests() => Db.Run("delete from master_nsdlclients; delete from tbl_master_document");

    static Browser.Page Import(Browser browser, string version, string file, bool signatures = false)
    {
        var values = new Dictionary<string, string> { ["ddlVersion"] = version, ["btnImport"] = "Import" };
        if (signatures) values["CheckBox1"] = "on";
        // The file goes up as FileUpload1 named clients.txt; ticking CheckBox1 imports signatures
        // as well.
        return browser.Post(browser.Get(Url), values, ("FileUpload1", "clients.txt", Encoding.UTF8.GetBytes(file)));
    }

    [Fact]
    public void AClientFileInsertsAndUpdatesClients()
    {
        var browser = Browser.SignedIn();
        // Version 2 lines carry four ~ fields ending in the PAN; version 1 lines carry three.
        Assert.Contains("2 Records Inserted", Import(browser, "2", "IN300001~01~Ravi Shah~ABCDE1234F\nIN300002~05~Acme Traders~PQRST6789K\n").Html);
        Import(browser, "1", "IN300001~01~Ravi K Shah\n");
        // The version 1 line renames IN300001, keeps its PAN and records modify user 1; the count
        // staying at 2 shows it updated rather than inserted.
        Assert.Equal("Ravi K Shah ABCDE1234F 1", Db.Scalar(@"select NsdlClients_BenFirstHolderName || ' ' || NsdlClients_PAN || ' ' || NsdlClients_ModifyUser
            from master_nsdlclients where NsdlClients_BenAccountID = 'IN300001'"));
        Assert.Equal("2", Db.Scalar("select count(*) from master_nsdlclients"));
    }

    [Fact]
    public void AnInvalidOrMissingFileIsReported()
    {
        var browser = Browser.SignedIn();
        // A three-field line is rejected for version 2, and no row is written.
        Assert.Contains("alert('Invalid file for version 2');", Import(browser, "2", "IN300001~01~Ravi Shah\n").Html);
        Assert.Equal("0", Db.Scalar("select count(*) from master_nsdlclients"));
        var none = browser.Post(browser.Get(Url), new() { ["ddlVersion"] = "1", ["btnImport"] = "Import" });
        Assert.Contains("Please select a file to import...", none.Html);
    }

    [Fact]
    public void SignaturesBecomeJpegsAndDocumentsReplacedOnTheNextImport()
    {
        var folder = Path.Combine(Csv, "NSDL Signatures");
        File.Copy(Path.Combine(Db.Root, "tests/data/sign.tif"), Path.Combine(folder, "IN300001.tif"), true);
        // The first line is padded to 34 characters, yet the document name shows it trimmed; the
        // 01 line becomes the first holder and the 02 line the second.
        File.WriteAllText(Path.Combine(folder, "IN300001.txt"), $"{"01RAVI SHAH",-34}\n02MEERA SHAH\n");
        var browser = Browser.SignedIn();
        Assert.Contains("File clients.txt Successfully Updated", Import(browser, "1", "IN300001~01~Ravi Shah\n", true).Html);
        foreach (var page in new[] { 1, 2 })
            Assert.Equal(0xFF, File.ReadAllBytes(Path.Combine(Db.Root, $"src/Documents/NSDL_Signatures/IN300001_{page}.jpg"))[0]);
        const string documents = "select string_agg(doc_documentName || '=' || doc_source, '|' order by doc_source) from tbl_master_document where doc_contactId = 'IN300001'";
        var expected = "First Holder - RAVI SHAH - 01RAVI SHAH=NSDL_Signatures/IN300001_1.jpg|Second Holder - MEERA SHAH - 02MEERA SHAH=NSDL_Signatures/IN300001_2.jpg";
        Assert.Equal(expected, Db.Scalar(documents));
        // The highest id is kept to show that the re-import deletes the old rows instead of adding
        // more.
        var firstIds = Db.Scalar("select max(doc_id) from tbl_master_document");

        Import(browser, "1", "IN300001~01~Ravi Shah\n", true);
        Assert.Equal(expected, Db.Scalar(documents));
        // No id up to the old highest remains, yet the same two documents exist, so the old rows
        // were replaced by new ones.
        Assert.Equal("0", Db.Scalar($"select count(*) from tbl_master_document where doc_id <= {firstIds}"));
    }
}
