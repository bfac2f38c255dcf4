/*
 * Reads tasks from an ILIAS test export zip and participants from an ILIAS attendance-list HTML
 * page, and writes analysis results as xlsx files through DirtyXlsxWriter. Helpers build QTI item
 * XML and zip archives entirely in memory. The xlsx output is reopened as a zip archive and its
 * parts are read with LINQ to XML to check sheet names, shared strings and cell values. Both a
 * single result and a whole result chain are exported, the chain as one sheet per page.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DirtyXlsx;
using EVRENO.Contracts;
using ExtendedInteropFeatures;
using ILIASExtendedImports;
using Xunit;

namespace Tests
{
    public class IliasExtendedTests
    {
        static TestHost Host() { return new TestHost(new EVRENO.EVRENO_Projekt(), typeof(ILIASAufgabenAusZip), typeof(ExportToExcel)); }

        /// <summary>
        /// Builds one QTI item carrying the question type and points as metadata fields, the
        /// question text as plain-text material, and one "Add" setvar condition per extra value.
        /// </summary>
        static string Item(string title, string typ, string punkte, string text, params string[] add)
        {
            return "<item ident=\"il_0_qst_" + title.Length + "\" title=\"" + title + "\"><itemmetadata><qtimetadata>" +
                "<qtimetadatafield><fieldlabel>ILIAS_VERSION</fieldlabel><fieldentry>5.0.11</fieldentry></qtimetadatafield>" +
                "<qtimetadatafield><fieldlabel>QUESTIONTYPE</fieldlabel><fieldentry>" + typ + "</fieldentry></qtimetadatafield>" +
                "<qtimetadatafield><fieldlabel>points</fieldlabel><fieldentry>" + punkte + "</fieldentry></qtimetadatafield>" +
                "</qtimetadata></itemmetadata><presentation label=\"" + title + "\"><flow><material><mattext texttype=\"text/plain\">" + text +
                "</mattext></material></flow></presentation><resprocessing><outcomes><decvar/></outcomes>" +
                string.Concat(add.Select(a => "<respcondition continue=\"Yes\"><conditionvar/><setvar action=\"Add\">" + a + "</setvar></respcondition>")) +
                "</resprocessing></item>";
        }

        /// <summary>
        /// Arguments alternate entry name and entry text; the archive is created with leaveOpen so
        /// disposing it writes the zip directory without closing the stream, and the position is
        /// then reset for reading.
        /// </summary>
        static MemoryStream Zip(params string[] namesAndContents)
        {
            var m = new MemoryStream();
            using (var za = new ZipArchive(m, ZipArchiveMode.Create, true))
                for (int i = 0; i < namesAndContents.Length; i += 2)
                    using (var w = new StreamWriter(za.CreateEntry(namesAndContents[i]).Open()))
                        w.Write(namesAndContents[i + 1]);
            m.Position = 0;
            return m;
        }

        [Fact]
        public void TasksAreReadFromAnIliasTestExportZip()
        {
            var loader = Host().Plugin<ILIASAufgabenAusZip>(Host().AufgabenLoaders);
            // The points field of the second item uses a decimal comma ("1,5"), expected back as
            // 1.5.
            string qti = "<?xml version=\"1.0\" encoding=\"utf-8\"?><!DOCTYPE questestinterop SYSTEM \"ims_qtiasiv1p2p1.dtd\"><questestinterop>" +
                "<assessment ident=\"tst\" title=\"Klausur\"><section ident=\"s1\">" +
                Item("Addition", "SINGLE CHOICE QUESTION", "2", "Was ist 1+1?", "0", "2", "0") +
                Item("Karte", "IMAGE MAP QUESTION", "1,5", "Wo liegt Berlin?") +
                "</section></assessment></questestinterop>";
            // A valid export holds both the test file (…__tst_…) and the question file (…__qti_…)
            // in one folder.
            string[] export = { "1_2_tst_3/1_2__tst_3.xml", "<ContentObject/>", "1_2_tst_3/1_2__qti_3.xml", qti };
            Assert.True(loader.canUseForFile(Zip(export)));

            // Each call to Zip gives a fresh stream, so the import does not depend on where
            // canUseForFile left the first one.
            var tasks = loader.ImportAufgaben(Zip(export));
            Assert.Equal(new[] { "Addition", "Karte" }, tasks.Select(t => t.Name));
            // QTI type strings are mapped to display names: SINGLE CHOICE QUESTION to "Single
            // Choice", IMAGE MAP QUESTION to "ImageMap".
            Assert.Equal(new[] { "Single Choice", "ImageMap" }, tasks.Select(t => t.AufgabenTyp));
            Assert.Equal(new[] { "Was ist 1+1?", "Wo liegt Berlin?" }, tasks.Select(t => t.Beschreibung));
            Assert.Equal(new[] { 2.0, 1.5 }, tasks.Select(t => t.Maximal));
        }

        [Fact]
        public void ZipWithoutTestAndQuestionFilesIsRefused()
        {
            var loader = Host().Plugin<ILIASAufgabenAusZip>(Host().AufgabenLoaders);
            // A question file without the test file, an unrelated xml, and a non-zip text are all
            // refused.
            Assert.False(loader.canUseForFile(Zip("1_2_tst_3/1_2__qti_3.xml", "<questestinterop/>")));
            Assert.False(loader.canUseForFile(Zip("bericht.xml", "<x/>")));
            Assert.False(loader.canUseForFile(new MemoryStream(Encoding.UTF8.GetBytes("Kennung;Punkte"))));
        }

        [Fact]
        public void ParticipantsAreReadFromAnIliasAttendanceList()
        {
            var host = Host();
            var loader = host.Plugin<ILIASTeilnehmerHTMLImport>(host.TeilnehmerLoaders);
            Func<string, string> zelle = s => "<td class=\"option_value\">" + s + "</td>";
            // An attendance table with header cells and one row per member whose cells use class
            // option_value.
            string html = "<!DOCTYPE html>\n<html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\"></head><body>" +
                "<div id=\"ilAll\"><div class=\"ilAttendanceListPrint\"><table class=\"std\" width=\"100%\"><thead><tr class=\"tblheader\">" +
                "<th>Name</th><th>Benutzername</th><th>E-Mail</th><th>Status</th></tr></thead><tbody>" +
                "<tr class=\"std\">" + zelle("Muster, Anna") + zelle("amuster") + zelle("anna@uni.de") + zelle("Mitglied") + "</tr>" +
                "<tr class=\"std\">" + zelle("Beispiel, Bert") + zelle("bbeispiel") + zelle("bert@uni.de") + zelle("Tutor") + "</tr>" +
                "</tbody></table></div></div></body></html>";
            var m = new MemoryStream(Encoding.UTF8.GetBytes(html));
            Assert.True(loader.canUseForFile(m));

            var tn = loader.ImportTeilnehmer(m);
            // The Name and Benutzername columns become Name and Kennung; the row with status
            // "Tutor" is imported like any member.
            Assert.Equal(new[] { "Muster, Anna", "Beispiel, Bert" }, tn.Select(t => t.Name));
            Assert.Equal(new[] { "amuster", "bbeispiel" }, tn.Select(t => t.Kennung));
            // Remaining columns are kept as "header: value" texts in Zusatz, in column order.
            Assert.Equal(new[] { "E-Mail: anna@uni.de", "Status: Mitglied" }, tn[0].Zusatz);
            Assert.Equal("anna@uni.de", tn[0].getSpecialText(EVRENO.EVRENO_Teilnehmer.SpecialTexts.Mail).Replace("E-Mail: ", ""));

            // HTML without the attendance table is refused.
            Assert.False(loader.canUseForFile(new MemoryStream(Encoding.UTF8.GetBytes("<html><body>Teilnehmer</body></html>"))));
        }

        static AnalyzerResult Bericht()
        {
            // Mixed cells on the first page: doubles, an int and a string.
            var r = new AnalyzerResult { Title = "Bester", ColumNames = new[] { "A1", "A2" }, RowNames = new[] { "Anna", "Bert" }, Data = new object[,] { { 1.5, 2 }, { 0.25, "n/a" } } };
            // The second page holds a decimal and a title containing ':' and '/'.
            r.NextResult = new AnalyzerResult { Title = "Min: 1/2", ColumNames = new[] { "A1" }, RowNames = new[] { "Anna" }, Data = new object[,] { { 3m } } };
            return r;
        }

        static XDocument Entry(ZipArchive za, string name)
        {
            // ZipArchive.GetEntry returns null for a missing name, so a missing part fails the
            // test with an exception here.
            using (var s = za.GetEntry(name).Open()) return XDocument.Load(s);
        }

        [Fact]
        public void ShownReportIsExportedAsOneSheetXlsx()
        {
            var m = new MemoryStream();
            var writer = DirtyXlsxWriter.Create(m);
            // WriteDataToFile writes only the result passed in, one sheet, and the writer must be
            // disposed before the bytes are complete.
            Host().Plugin<ExportToExcel>(Host().Filters).WriteDataToFile(Bericht(), writer);
            writer.Dispose();

            using (var za = new ZipArchive(new MemoryStream(m.ToArray())))
            {
                XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                XNamespace rel = "http://schemas.openxmlformats.org/package/2006/relationships";
                // The workbook part is located through the package's root relationship rather than
                // assumed.
                string wb = Entry(za, "_rels/.rels").Root.Element(rel + "Relationship").Attribute("Target").Value;
                Assert.Equal("Bester", Entry(za, wb).Descendants(x + "sheet").Single().Attribute("name").Value);
                var strings = Entry(za, "xl/sharedStrings.xml").Descendants(x + "t").Select(t => t.Value).ToList();
                // Cells with a t attribute hold an index into the shared strings; all others hold
                // their value text.
                var cells = Entry(za, "xl/worksheets/sheet1.xml").Descendants(x + "c")
                    .ToDictionary(c => c.Attribute("r").Value, c => c.Attribute("t") != null ? strings[int.Parse(c.Value)] : c.Value);
                // Column names start in B1 and row names in A2, shifting the data one row and one
                // column.
                Assert.Equal("A1", cells["B1"]);
                Assert.Equal("Anna", cells["A2"]);
                // Numbers are written with a decimal point, "1.5" and "0.25".
                Assert.Equal("1.5", cells["B2"]);
                Assert.Equal("2", cells["C2"]);
                Assert.Equal("0.25", cells["B3"]);
                Assert.Equal("n/a", cells["C3"]);
                // The corner cell A1 is not written at all.
                Assert.False(cells.ContainsKey("A1"));
            }
        }

        [Fact]
        public void SheetsKeepTheTitlesTheyAreAddedWith()
        {
            var m = new MemoryStream();
            var writer = DirtyXlsxWriter.Create(m);
            // Each sheet is disposed before the next is added; sheets keep the order and titles
            // they were added with.
            writer.AddSheet("Erstes").Dispose();
            writer.AddSheet("Zweites").Dispose();
            writer.Dispose();
            using (var za = new ZipArchive(new MemoryStream(m.ToArray())))
            {
                XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                Assert.Equal(new[] { "Erstes", "Zweites" }, Entry(za, "xl/workbook.xml").Descendants(x + "sheet").Select(s => s.Attribute("name").Value));
            }
        }

        [Fact]
        public void WholeReportChainIsExportedAsSheetsOfOneXlsx()
        {
            var host = Host();
            var m = new MemoryStream();
            var writer = DirtyXlsxWriter.Create(m);
            var export = host.Plugin<ExportAllToExcell>(host.Filters);
            // The callback returns a factory delegate; invoking it yields the status object passed
            // to each write.
            var status = (host.Callback(EVRENO_CallbackTypes.ptStatusCommunicator) as EVRENO_CreateStatusCommunicator)();
            // Each page of the chain is written as its own sheet of one workbook.
            for (var r = Bericht(); r != null; r = r.NextResult)
                export.WriteDataToFile(r, writer, status);
            writer.Dispose();

            using (var za = new ZipArchive(new MemoryStream(m.ToArray())))
            {
                XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                // "Min: 1/2" becomes "Min_ 1_2": ':' and '/' are replaced by '_' in the sheet
                // name.
                Assert.Equal(new[] { "Bester", "Min_ 1_2" }, Entry(za, "xl/workbook.xml").Descendants(x + "sheet").Select(s => s.Attribute("name").Value));
                // Three workbook relationships for the two sheets.
                Assert.Equal(3, Entry(za, "xl/_rels/workbook.xml.rels").Root.Elements().Count());
                // The decimal 3m ends up as the last value of the second sheet.
                Assert.Equal("3", Entry(za, "xl/worksheets/sheet2.xml").Descendants(x + "v").Last().Value);
                Assert.Contains("/xl/worksheets/sheet2.xml", Entry(za, "[Content_Types].xml").Root.Elements().Select(e => (string)e.Attribute("PartName")));
            }
            Assert.True(export.isApplicable(Bericht()));
            // A result with no data is refused.
            Assert.False(export.isApplicable(new EmptyResult(true, "leer")));
        }
    }
}
