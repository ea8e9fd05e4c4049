/*
 * Fetches a user's repetition list from the external test system as XML and turns it into DataSet
 * tables for display, and builds the test-system URLs and credentials from the mandator's
 * settings. LoadWiederholungsliste downloads and parses the report, resolving each test's section
 * results to catalog entries through SelectItemsFromCatalogEntries and the
 * sp_GetItemsForCatalogEntries procedure. SelectForThemaName then filters those rows to one theme
 * and adds a per-test summary table. Both report the most recent test through the iLatestTest out
 * parameter. The URL helpers share one pattern: a base URL and a configured path joined by a
 * slash, with the user id substituted for {0}.
 */
using System;
using System.Collections;
using System.Xml;
using System.Net;
using System.IO;
using System.Text;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using log4net;

using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
	/// <summary>
	/// Zusammenfassung für BoTestsystem.
	/// </summary>
	public class BOTestsystem
	{
        /// <summary>
        /// LoadWiederholungsliste of testsystem
        /// </summary>
        /// <param name="appUser">Benutzer</param>
        /// <param name="theme_id">Themen-ID</param>
        /// <param name="iLatestTest">Nr des jüngsten Tests.</param>
        /// <returns>Dataset mit den Inhalten der Datei</returns>
        public static DataSet LoadWiederholungsliste(AppUser appUser, Guid theme_id, out int iLatestTest)
        {
            // The list address comes from the mandator's internal test-system URL and list path,
            // with the user's DescUserCn filling the {0} placeholder.
            string sURL=GetWiederholungslisteURL(appUser.DescUserCn, appUser.Mandator, appUser.Mandator.TestsystemUrlInternal);

            XmlNode appInfo = null;
            XmlNode sectionOrItemRef = null;
            XmlNode sectionOrItemRef2 = null;
            XmlNode dateNode = null;

            // Beginn der Datenzeile:
            DataRow newDataRow = null;

            string testTitel = null;
            string testDatum = null;
            string testDatumSortierbar = null;
            string testIdent = null;

            int iFirstRow = 0;
            int iPos = 0;
            int ii = 0;

            int iTestIndex;
            DateTime iHelperDate;
            // Latest date seen so far across all tests; it starts at MinValue so the first parsed
            // date always wins, while iLatestTest stays -1 until a test that has rows is known.
            DateTime iLatestTestEmpty = DateTime.MinValue;
            iLatestTest = -1;

            bool bTitelAusTasLoeschen;
            // When set, entry titles come from the asi_title of the matching section_result in the
            // report instead of the catalog subTitle.
            bTitelAusTasLoeschen = appUser.Mandator.TestsystemWiederholungslisteShowTitleFromTAS;

            // xml-Dokument (=Wiederholungsliste) einlesen 

            HttpContext.Current.Trace.Write("Begin WebRequest.Create");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sURL);
            HttpContext.Current.Trace.Write("End WebRequest.Create");

            // Uses the mandator's configured account if one is set, otherwise the process's
            // default credentials (see GetCredentials).
            request.Credentials = GetCredentials(appUser.Mandator);

            HttpContext.Current.Trace.Write("Begin WebRequest.GetResponse");
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            HttpContext.Current.Trace.Write("End WebRequest.GetResponse");

            // The body is decoded with the system's default code page, not the encoding named in
            // the XML declaration, because the text is read into a string before XmlDocument sees
            // it.
            StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.Default);

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the report are not
            // fetched while parsing.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(sr.ReadToEnd());	// Startknoten für ganze Datei (mit test_result-Blöcken als Unterelementen)
            sr.Close();

            //  <?xml version="1.0" encoding="ISO-8859-1"?>
            //  <qti_result_report>
            //  <result usersession_id="10-13872471449340242845">
            //  <test_result asi_title="Einsatz im Schweisslabor - 10" 
            //			end_time="2004-11-12T11:22:44" test_string="QTI-EXT C YOUTT 4 3 0 0 3 0 0 " 
            //			bookmark="NaN - NaN - NaN - NaNNaN - NaN"/>
            //  </result>
            //  <appraisal ref_id="0" comments="No feedback"/>
            //  </qti_result_report>
            //

            // look for <XXX> ... </XXX>
            foreach (XmlNode node in xmlDoc.ChildNodes)
            {
                // Only the first top-level qti_result_report element is used; names here are
                // compared case-sensitively, unlike the attribute and child names further down.
                if (node.Name.Equals("qti_result_report"))
                {
                    appInfo = node;
                    break;
                }
            }

            // A report without this root element, or without a result element below it, yields
            // null instead of an empty DataSet, so callers must check for null.
            if (appInfo == null)
            {
                // kein 'XXX' ???
                return null;
            }

            // look for    <result ...> ... </result>
            sectionOrItemRef = null;
            foreach (XmlNode node in appInfo.ChildNodes)
            {
                if (node.Name.Equals("result"))
                {
                    sectionOrItemRef = node;
                    break;
                }
            }

            if (sectionOrItemRef == null)
            {
                return null;
            }

            // Create the data table manually (A):
            DataSet iDatasetReturn = new DataSet();
            // Each row holds one catalog entry, with the test fields (name, number, dates, ident)
            // repeated for every entry of the same test.
            DataTable iDatatable = new DataTable("Result");
            iDatatable.Columns.Add("TestName", typeof(string));			// Column <0>; asi_title-Wert ist das eigentliche Testthema!
            iDatatable.Columns.Add("TestNr", typeof(int));				// Column <1>; die gezählte Wiederholung; 0 = 1.
            iDatatable.Columns.Add("TestDate", typeof(string));			// Column <2>; date
            iDatatable.Columns.Add("TestDateAsNumber", typeof(string));	// Column <3>; date(sortierbar)
            iDatatable.Columns.Add("TestIdent", typeof(string));			// Column <4>; ident
            iDatatable.Columns.Add("EntryTitle", typeof(string));		// Column <5>; qti_itemref-linkrefid != section-varName
            iDatatable.Columns.Add("EntryCatalogID", typeof(string));	// Column <6>; 
            iDatatable.Columns.Add("EntryTheme", typeof(string));		// Column <7>; Catalog-Theme
            iDatatable.Columns.Add("EntryThemeId", typeof(Guid));		// Column <8>; 
            iDatatable.Columns.Add("EntryThemeEncoded", typeof(string));// Column <9>; Catalog-TestThemeParam
            iDatatable.Columns.Add("ref_id", typeof(string));			// Column <10>; Catalog-TestThemeParam
            iDatasetReturn.Tables.Add(iDatatable);


            // Einzeltests durchlaufen von hinten (chronologisch!)
            ii = sectionOrItemRef.ChildNodes.Count - 1;
            // Counts only tests that produced rows; this is the value recorded in iPos and finally
            // in iLatestTest, so it can differ from TestNr once a test without entries has been
            // passed.
            iTestIndex = 0;
            // TestNr counter: it rises for every child of result, including ones that produce no
            // rows, so the first processed test (the last in the document) is 0.
            int iAktuelleTestNr = 0;

            while (ii >= 0)
            {
                // Per-test map from ident_ref to the report's title, created only when report
                // titles replace catalog titles.
                Hashtable htTitelAusTasLoeschen = null;
                if (bTitelAusTasLoeschen) // nur wenn von tas-files der Titel gelöscht werden muss.
                {
                    htTitelAusTasLoeschen = new Hashtable();
                }
                sectionOrItemRef2 = sectionOrItemRef.ChildNodes[ii];


                bool eintragHinzugefuegt = false;

                // testTitel and testIdent are declared outside the loop, so a test element lacking
                // these attributes keeps the previous test's values.
                foreach (XmlAttribute attr in sectionOrItemRef2.Attributes)
                {
                    switch (attr.Name.ToLower())
                    {
                        case "asi_title":
                            testTitel = attr.InnerText;
                            break;

                        case "ident":
                            testIdent = attr.InnerText;
                            break;
                    }
                }

                // iPos is set only if this test's date is later than every date seen in earlier
                // iterations, including dates of tests that end up without rows.
                iPos = -1;
                // 'date' ist schon zusammen mit 'title'(='Testname') vorhanden:
                for (int iii = 0; iii < sectionOrItemRef2.ChildNodes.Count; iii++)
                {
                    dateNode = sectionOrItemRef2.ChildNodes[iii];
                    // <test_result asi_title="Test Ergebnis-Anzeige" date="2004-10-18T08:47:02" ident="1702">
                    if (dateNode.Name.ToLower() == "date")
                    {
                        if (dateNode.InnerText != null && dateNode.InnerText.Length > 0)
                        {
                            // DateTime.Parse throws on text it cannot read, which aborts the whole
                            // load.
                            iHelperDate = DateTime.Parse(dateNode.InnerText);
                            if (iLatestTestEmpty < iHelperDate)
                            {
                                iLatestTestEmpty = iHelperDate;
                                iPos = iTestIndex;
                            }
                            // Display date uses the user's culture short date and time; the
                            // sortable form is a 12-digit number, e.g. 200411121122 for 2004-11-12
                            // 11:22.
                            testDatum = iHelperDate.ToString("g", appUser.CultureInfo);
                            testDatumSortierbar = iHelperDate.ToString("yyyyMMddHHmm");
                            iii = sectionOrItemRef.ChildNodes.Count;// innere Schleife beenden
                        }
                        else
                        {
                            testDatum = "";
                        }
                    }
                }


                // This test's rows are inserted at the current end of the table and iFirstRow
                // advances after each insert, so they are appended in the order the catalog query
                // returns them.
                iFirstRow = iDatatable.Rows.Count;

                #region Innere Test-Schleife öffnen, Feedbacks durchlaufen


                StringBuilder sbRef_ids = new StringBuilder(2048);

                foreach (XmlNode attributeSectionResult in sectionOrItemRef2.ChildNodes)		// Test-Attribute
                {
                    string attributeResultTitle = string.Empty;
                    string catalog = string.Empty;
                    string attributeResultLinkrefid = string.Empty;
                    if (attributeSectionResult.Name.ToLower() == "section_result")
                    {
                        foreach (XmlAttribute attrNode in attributeSectionResult.Attributes)	// Attribut-Eigenschaften (z.B. Attribut "Modellüberblick" hat diese Paare: "title" und "linkrefid" )
                        {
                            switch (attrNode.Name.ToLower())
                            {
                                case "asi_title":
                                    attributeResultTitle = attrNode.InnerText;
                                    break;

                                case "catalog":
                                    catalog = attrNode.InnerText;
                                    break;

                                case "ident_ref":
                                    attributeResultLinkrefid = attrNode.InnerText;
                                    break;
                            }
                        }

                        // A section_result without a catalog attribute is treated as belonging to
                        // the BWV catalog.
                        if(catalog.Equals(string.Empty))
                        {
                            catalog = "BWV";
                        }


                        if (sbRef_ids.Length != 0)
                        {
                            sbRef_ids.Append(';');
                        }

                        // Builds the lookup list as catalog:ident_ref pairs joined by semicolons,
                        // e.g. two sections give "LEARN-TEC-Catalog-03:6.1.1;BWV:6.0.2"; a section
                        // without ident_ref and catalog still adds "BWV:".
                        sbRef_ids.Append(catalog + ":" + attributeResultLinkrefid);

                        if (bTitelAusTasLoeschen)
                        {
                            if (!attributeResultTitle.Equals(string.Empty) && !attributeResultLinkrefid.Equals(string.Empty))
                            {
                                // A later section_result with the same ident_ref overwrites the
                                // earlier title.
                                htTitelAusTasLoeschen[attributeResultLinkrefid] = attributeResultTitle;
                            }
                        }

                    }//end of section_result

                }

                // The query runs even when the list is empty, because the builder always yields a
                // non-null string; a null result means the procedure reported failure and the test
                // gets no rows.
                DataTable entries = SelectItemsFromCatalogEntries(appUser.UserId, theme_id, sbRef_ids.ToString());
                if (entries != null)
                {
                    foreach (DataRow testeintrag in entries.Rows)
                    {
                        newDataRow = iDatatable.NewRow();

                        newDataRow["TestName"] = testTitel;
                        newDataRow["TestNr"] = iAktuelleTestNr;
                        newDataRow["TestDate"] = testDatum;
                        newDataRow["TestDateAsNumber"] = testDatumSortierbar;
                        newDataRow["TestIdent"] = testIdent;

                        if (!bTitelAusTasLoeschen)
                        {
                            // the entries title from the catalog
                            newDataRow["EntryTitle"] = testeintrag["subTitle"];
                        }
                        else
                        {
                            // The report title is matched by the entry's CatalogEntry value, which
                            // must equal the ident_ref from the report exactly.
                            if (htTitelAusTasLoeschen.Contains((string)testeintrag["CatalogEntry"]))
                            {
                                // the entries title from the Hashtable htTitelAusTasLoeschen (delete title from TAS, .qti)
                                newDataRow["EntryTitle"] = (string)htTitelAusTasLoeschen[(string)testeintrag["CatalogEntry"]];
                            }
                            else
                            {
                                // the entries title from the catalog
                                newDataRow["EntryTitle"] = testeintrag["subTitle"];
                            }
                        }

                        // The string casts require CatalogEntry and themeTitle to be non-null in
                        // the query result; a DBNull value throws InvalidCastException.
                        newDataRow["EntryCatalogID"] = (string)testeintrag["CatalogEntry"];
                        newDataRow["EntryTheme"] = (string)testeintrag["themeTitle"];
                        newDataRow["EntryThemeEncoded"] = "";
                        newDataRow["EntryThemeId"] = testeintrag["theme_id"];
                        newDataRow["ref_id"] = testeintrag["ref_id"];

                        eintragHinzugefuegt = true;


                        iDatatable.Rows.InsertAt(newDataRow, iFirstRow);
                        iFirstRow = iFirstRow + 1;
                    }
                }

                //    v. 2004-11-11 12:20:52
                //    <section_result asi_title="Übung: Modellüberblick" end_time="2004-11-11T11:20:52"
                //    					linkrefid="Einsatz_im_Schweisslabor_-_6_modul_ueberblick_de" qti_item_ref="cptt_main" 
                //    					test_string="QTI-SCO coursetest_00038_4794 {{3,10.01_OTT}}" usage_data="1.00_U - 1.00_U"/>
                //
                //    v. 2004-12-01 12:02:53
                //    <section_result asi_title="Übung: Modellüberblick" catalog="LEARN-TEC-Catalog-03" 
                //    					coursecode="" datesend="2004-12-01T11:04:22" 
                //    					ident="5355_ident" ident_ref="6.1.1" linkrefid=""
                //    					qti_item_ref="cptt_main" test_string="QTI-SCO test_00043_APP_eng[{2,check}]"
                //    					usage_data="1.00_U - 1.00_U"/>
                //
                //    v. 2004-12-09 11:16:27
                //    <section_result asi_title="Übung: Modellüberblick" catalog="LEARN-TEC-Catalog-03" 
                //    		coursecode="" datesend="2004-12-09T10:18:32" ident="5355_ident" ident_ref="6.0.2" 
                //    		linkrefid="" qti_item_ref="cptt_main" test_string="QTI-SCO test_00044_60[{2,check}]" 
                //    		usage_data="1.00_U - 1.00_U"/>
                    

                // WENN der aktuelle Test einen hinzugefügten Eintrag hat,
                // dann ändern wir die MaxCount-Var!
                if (eintragHinzugefuegt)
                {
                    // Only a test that both has rows and carries the newest date so far moves
                    // iLatestTest.
                    if (iPos != -1)
                    {
                        iLatestTest = iPos;	// index des längsten Eintrags nach hinten merken, der einen Eintrag enthält.
                    }
                }
                else
                {
                    // Undoes the increment below so the next test reuses this index; tests without
                    // rows leave no gap in iTestIndex.
                    iTestIndex = iTestIndex - 1;
                }

                // Fallback when rows exist but no test with rows held the newest date, e.g. the
                // newest-dated test had no entries and older tests did, so iLatestTest becomes 0.
                if (iLatestTest == -1 && iDatatable.Rows.Count > 0)
                {
                    iLatestTest = 0;	// nur falls es NOCH GAR KEIN Feedback gab, muss Wert = 0!
                }
                #endregion
                ii = ii - 1;

                iAktuelleTestNr = iAktuelleTestNr + 1;
                iTestIndex = iTestIndex + 1;

            }

            return iDatasetReturn;
        }



        /// <summary>
        /// Wiederholungsliste from testsystem to list (thema_name, test_no, datum)
        /// </summary>
        /// <param name="appUser">Benutzer</param>
        /// <param name="theme_id">theme id from openatrium</param>
        /// <param name="iLatestTest">Nr des jüngsten Tests.</param>
        /// <returns>Dataset mit den Inhalten der Datei</returns>
        public static DataSet SelectForThemaName(AppUser appUser, Guid theme_id, out int iLatestTest)
        {
            // Largest sortable date seen so far as a number; it starts at 0 so any parsed date
            // beats it.
            long iTestDateAsNumber = 0;
            long iHelper;

            // The out value from LoadWiederholungsliste is overwritten below and recomputed from
            // the filtered rows.
            DataSet ds = LoadWiederholungsliste(appUser, theme_id, out iLatestTest);

            if (ds == null)
            {
                return null;
            }

            DataRow resultRow, newRow;

            // Liste der distinkten Themen liefern (Testnamen+Datum)
            Hashtable htAdded = new Hashtable();

            // Create the data table manually (A):
            DataTable newTable = new DataTable("WHTests");
            newTable.Columns.Add("Title", System.Type.GetType("System.String"));
            newTable.Columns.Add("ID", System.Type.GetType("System.String"));
            newTable.Columns.Add("UID", System.Type.GetType("System.String"));//    TestIdent + datumNumber
            newTable.Columns.Add("ref_id", System.Type.GetType("System.String"));
            // The summary table is added to the same DataSet, so callers find detail rows in
            // Tables[0] and per-test rows in Tables[1].
            ds.Tables.Add(newTable);

            iLatestTest = -1;
            int i = 0;
            while (i < ds.Tables[0].Rows.Count)
            {
                resultRow = ds.Tables[0].Rows[i];
                // Rows of other themes are removed in place and i is not advanced, because the
                // next row shifts into position i; a DBNull theme id never equals the Guid and is
                // removed too.
                if (!resultRow["EntryThemeId"].Equals(theme_id))
                {
                    ds.Tables[0].Rows.RemoveAt(i);
                    continue;
                }

                // htAdded is keyed by the boxed TestNr, so only the first remaining row of each
                // test produces a summary row, and its ref_id stands for the whole test.
                if (htAdded[resultRow["TestNr"]] == null)
                {
                    htAdded.Add(resultRow["TestNr"], "1");

                    newRow = newTable.NewRow();
                    // Title shows the test name with its display date, e.g. "Einsatz im
                    // Schweisslabor - 10 (12.11.2004 11:22)" under a German culture.
                    newRow["Title"] = resultRow["TestName"].ToString() + " (" + resultRow["TestDate"].ToString() + ")";
                    newRow["ID"] = resultRow["TestNr"].ToString();
                    // UID concatenates ident and sortable date, e.g. ident 1702 and 200410180847
                    // give 1702200410180847.
                    newRow["UID"] = resultRow["TestIdent"].ToString() + resultRow["TestDateAsNumber"].ToString();
                    newRow["ref_id"] = resultRow["ref_id"].ToString();

                    newTable.Rows.Add(newRow);

                    // jüngsten Test merken: 
                    try
                    {
                        // An empty or non-numeric sortable date counts as 0, so that test can
                        // never become the latest.
                        iHelper = Int64.Parse(resultRow["TestDateAsNumber"].ToString());
                    }
                    catch
                    {
                        iHelper = 0;
                    }
                    // The strict comparison keeps the first test found when two share the same
                    // minute; if no date parses, iLatestTest stays -1.
                    if (iHelper > iTestDateAsNumber)
                    {
                        iTestDateAsNumber = iHelper;
                        iLatestTest = (int)resultRow["TestNr"];
                    }
                }

                i++;
            }

            return ds;
        }

        public static DataTable SelectItemsFromCatalogEntries(int userId, Guid theme_id, string catalogEntries) 
        {
            // Passes Guid.Empty so the mandator parameter is sent without a value.
            return SelectItemsFromCatalogEntries(Guid.Empty, userId, theme_id, catalogEntries);
        }

        /// <summary>
        ///<reference GUID="c15b005e-2cb5-4163-8ce1-02aedfedd8a2"> </reference>
        /// </summary>
        /// <param name="catalogEntries"></param>
        /// <returns></returns>
        public static DataTable SelectItemsFromCatalogEntries(Guid mandator_id, int userId,  Guid theme_id, string catalogEntries)
        {
            // Only null input returns early; an empty string still reaches the database.
            if(catalogEntries == null)
            {
                return null;
            }
           
            DbAccess obj = new DbAccess();
            try
            {
                List<SqlParameter> dbParams = new List<SqlParameter>();
                dbParams.Add(new SqlParameter("@catalogEntries", catalogEntries));
                // Negative user ids and empty Guids are sent as typed parameters with no value
                // instead of their literal values.
                dbParams.Add(userId >= 0 ? new SqlParameter("@intUserCn", userId) : new SqlParameter("@intUserCn", SqlDbType.Int));
                dbParams.Add(!theme_id.Equals(Guid.Empty) ? new SqlParameter("@theme_id", theme_id) : new SqlParameter("@theme_id", SqlDbType.UniqueIdentifier));
                dbParams.Add(!mandator_id.Equals(Guid.Empty) ? new SqlParameter("@mandator_id", mandator_id) : new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier));

                obj = new DbAccess();
                DataSet ds;
                int result = obj.GetDataSetRows(out ds, "sp_GetItemsForCatalogEntries", dbParams);
                // Any non-zero result code from GetDataSetRows counts as failure and ends in the
                // null return below.
                if (result == 0)
                {
                    return ds.Tables[0];
                }

            }
            finally
            {
                // Runs whether the query succeeds or throws, so the connection is closed before
                // any exception propagates.
                if (obj != null)
                    obj.CloseConnection();
            }

            return null;
        }

        public static string GetWiederholungslisteURL(string sBenutzerID, Mandator mandator, string host)
        {
            // The inner Format joins base URL and configured path; the outer Format then inserts
            // the user id for {0}, so a literal brace in either part that is not a valid
            // placeholder makes it throw FormatException.
            return string.Format(string.Format("{0}/{1}", mandator.TestsystemUrlInternal, mandator.TestsystemWiederholungsliste), sBenutzerID);
        }

      

        public static string GetAusfuehrungURLNew(string sBenutzerID, Mandator mandator, string host)
        {
            return string.Format(string.Format("{0}/{1}", mandator.TestsystemUrl(host), mandator.TestsystemTestausfuehrung), sBenutzerID);
        }

        public static string GetAusfuehrungURL(string sBenutzerID, string sThemaID, Mandator mandator, string host)
        {

            // Appends the theme as a parameter with "&", so the configured execution path must
            // already contain a query string.
            return GetAusfuehrungURLNew(sBenutzerID, mandator, host) + "&test=" + sThemaID;
        }


        public static string GetErgebnisURL(string sBenutzerID, Mandator mandator, string host)
        {
            return string.Format(string.Format("{0}/{1}", mandator.TestsystemUrl(host), mandator.TestsystemTestergebnis), sBenutzerID);
        }

        public static string GetErgebnisURLTest(string sBenutzerID, Mandator mandator, string host)
        {
            // Same pattern as GetErgebnisURL, but based on TestTestsystemUrl.
            return string.Format(string.Format("{0}/{1}", mandator.TestTestsystemUrl(host), mandator.TestsystemTestergebnis), sBenutzerID);
        }

        public static string GetAusfuehrungURLTestNew(string sBenutzerID, Mandator mandator, string host)
        {
            return string.Format(string.Format("{0}/{1}", mandator.TestTestsystemUrl(host), mandator.TestsystemTestausfuehrung), sBenutzerID);
        }

        public static string GetAusfuehrungURLTest(string sBenutzerID, string sThemaID, Mandator mandator, string host)
        {
            
            return GetAusfuehrungURLTestNew(sBenutzerID, mandator, host) + "&test=" + sThemaID;
        }

        public static string GetAdministrationURL(string sBenutzerID, Mandator mandator, string host)
        {
            return string.Format(string.Format("{0}/{1}", mandator.TestsystemUrl(host), mandator.TestsystemAdministration), sBenutzerID);
        }

        public static string GetAdministrationURLTest(string sBenutzerID, Mandator mandator, string host)
        {
            return string.Format(string.Format("{0}/{1}", mandator.TestTestsystemUrl(host), mandator.TestsystemAdministration), sBenutzerID);
        }

        public static NetworkCredential GetCredentials(Mandator mandator)
        {
            var u = mandator.TestsystemCredentialsUser;
            var p = mandator.TestsystemCredentialsPassword;
            var d = mandator.TestsystemCredentialsDomain;

            // A null or empty user name means no account is configured; password and domain are
            // passed as stored.
            if (u != null && !u.Equals(string.Empty))
            {
                return new NetworkCredential(u, p, d);
            }
           
            // Falls back to the identity the process runs under.
            return CredentialCache.DefaultNetworkCredentials;
        }

        public static void ExternalUserImport(Guid mandator_id)
        {
            string testsystemUserImport = BOMandator.GetMandator(mandator_id).TestsystemUserImport;

            // Nothing runs when no import program is configured or the file is missing;
            // File.Exists returns false for null or empty paths.
            if(File.Exists(testsystemUserImport))
            {
                try
                {
                    // ExecWait blocks until the program has finished.
                    System.CodeDom.Compiler.Executor.ExecWait(testsystemUserImport, new System.CodeDom.Compiler.TempFileCollection());
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, so callers do not learn that the import
                    // failed.
                    log.Error(string.Format("Userimport for testsystem failed: '{0}', {1}", testsystemUserImport, ex.Message)); 
                }
            }
        }

        #region Eigenschaften

        /// <summary>
        /// Shared logger for this class, used by ExternalUserImport.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BOTestsystem));

        #endregion
    }
}
