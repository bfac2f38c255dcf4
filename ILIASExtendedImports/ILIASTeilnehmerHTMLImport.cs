/*
 * Imports participants from a saved HTML attendance list by plain string searching, not HTML
 * parsing. Verify checks for four fixed markup fragments. ImportTeilnehmer reads the whole page,
 * finds which columns the header names, then walks each data row, pulling cells in a fixed order
 * with IsolateOption. Each row becomes a participant, with the extra columns stored as labeled
 * lines. Displayed texts come from a localization storage that starts from the defaults registered
 * in BeforeLocalization and is replaced when a catalog is supplied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using EVRENO;
using EVRENO.Contracts;
using LocalizeMe;

namespace ILIASExtendedImports
{
    [Export(typeof(TeilnehmerLoader))]
    public class ILIASTeilnehmerHTMLImport : TeilnehmerLoader, BasicPlugin, EVRENO.Contracts.LocalizeInterface
    {
        /// <summary>
        /// Bit set of the columns found in the table header. ImportTeilnehmer consumes one cell for
        /// each set flag in declaration order, so the page's column order must match this order.
        /// </summary>
        [Flags]
        private enum TableFields : int
        {
            Name = 1,
            Benutzer = 2,
            Mail = 4,
            Status = 8,
            Bestanden = 16
        }

        private LocalizationStorageCataloge _cataloge;
        private LocalizationStorage _storage;

        /// <summary>
        /// Gives the getters a storage before any catalog is set through setLocCatalog.
        /// </summary>
        public ILIASTeilnehmerHTMLImport()
        {
            this._storage = Localizer.DeriveLocStorageFromClass(this);
        }

        /// <summary>
        /// Consumes the reader to its end and is true only if all four markers appear anywhere in
        /// the text.
        /// </summary>
        private bool Verify(StreamReader sr)
        {
            string all = sr.ReadToEnd();
            return all.IndexOf("<!DOCTYPE html>") > -1 &
                    all.IndexOf("<meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\">") > -1 &
                    all.IndexOf("<div id=\"ilAll\"><div class=\"ilAttendanceListPrint\">") > -1 &
                    all.IndexOf("<table class=\"std\"") > -1;
        }

        public bool canUseForFile(Stream m)
        {
            // leaveOpen is true, so closing the reader leaves the caller's stream open. A seekable
            // stream is rewound so the check reads the page from its start; a non-seekable one is
            // read from its current position.
            StreamReader sr = new StreamReader(m, Encoding.UTF8, false, 1024, true);
            if (sr.BaseStream.CanSeek) sr.BaseStream.Position = 0;
            bool ret  = Verify(sr);
            sr.Close();
            return ret;
        }

        public string[,] getAdditionalRows()
        {
            return new string[,] { { this._storage.GetLocalMessage("programmer"), "Max Mustermann" },
                                   { "ILIAS-Version:", "5.0.11 2016-03-01" } };
        }

        public string getFileFilterString()
        {
            return this._storage.GetLocalMessage("filter");
        }

        public string getMenuItemString()
        {
            return this._storage.GetLocalMessage("menu");
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            return this._storage.GetLocalMessage("desc");
        }

        public string getPluginName()
        {
            return this._storage.GetLocalMessage("name");
        }

        public void getVersion(out int maj, out int min)
        {
            maj = 0;
            min = 1;
        }

        /// <summary>
        /// Matches substrings of the whole header text, not single cells, so a header containing
        /// "Benutzername" also sets Name.
        /// </summary>
        private TableFields ReadTableFields(string s)
        {
            TableFields ret = 0;

            if(s.IndexOf("Name") > -1)
            {
                ret |= TableFields.Name;
            }

            if (s.IndexOf("Benutzername") > -1)
            {
                ret |= TableFields.Benutzer;
            }

            if (s.IndexOf("E-Mail") > -1)
            {
                ret |= TableFields.Mail;
            }

            if (s.IndexOf("Status") > -1)
            {
                ret |= TableFields.Status;
            }

            if (s.IndexOf("Bestanden") > -1)
            {
                ret |= TableFields.Bestanden;
            }

            return ret;
        }

        /// <summary>
        /// Cuts s to just after the next option_value cell opening and returns the text up to the
        /// following &lt;/td&gt;, then leaves s after that tag (5 is its length). Example: s =
        /// "&lt;td class="option_value"&gt;Anna&lt;/td&gt;&lt;td&gt;" returns "Anna" and leaves s
        /// as "&lt;td&gt;". If no &lt;/td&gt; follows, null is returned and s keeps the text after
        /// the opening tag.
        /// </summary>
        public string IsolateOption(ref string s)
        {
            s = s.Substring(s.IndexOf("<td class=\"option_value\">") + "<td class=\"option_value\">".Length);
            int i = s.IndexOf("</td>");
            string ret;

            if (i > -1)
            {
                ret = s.Substring(0, i);
                s = s.Substring(s.IndexOf("</td>") + 5);
            }
            else
            {
                ret = null;
            }

            return ret;
        }

        public EVRENO_Teilnehmer[] ImportTeilnehmer(Stream m)
        {
            // The stream is rewound again after Verify, which reads to the end, so ReadToEnd below
            // gets the whole page.
            StreamReader sr = new StreamReader(m, Encoding.UTF8, false, 1024, true);
            if (sr.BaseStream.CanSeek)
            {
                sr.BaseStream.Position = 0;
                Verify(sr);
                sr.BaseStream.Position = 0;
            }
            string all = sr.ReadToEnd();
            sr.Close();

            // Narrows the text first to the table and then to its header row. Only the text up to
            // </thead> is passed to ReadTableFields.
            int idx = all.IndexOf("<table class=\"std\" width=\"100%\">");
            all = all.Substring(idx);
            idx = all.IndexOf("<tr class=\"tblheader\">");
            all = all.Substring(idx);
            idx = all.IndexOf("</thead>");
            string cells = all.Substring(0, idx);

            TableFields fields = ReadTableFields(cells);

            List<EVRENO_Teilnehmer> ret = new List<EVRENO_Teilnehmer>();

            // The loop runs while another row start exists. Each pass trims the text to that row,
            // consumes one cell per header flag, and looks up the next row start for the loop
            // test.
            idx = all.IndexOf("<tr class=\"std\">");
            while(idx != -1)
            {
                idx = all.IndexOf("<tr class=\"std\">");

                all = all.Substring(idx);
               

                string name = null;
                string benutzer="";
                string[] zusatz = new string[0];

                if (fields.HasFlag(TableFields.Name))
                {
                    name = IsolateOption(ref all);
                }

                if(fields.HasFlag(TableFields.Benutzer))
                {
                    benutzer = IsolateOption(ref all);
                }

                // Extra columns become labeled lines in Zusatz in header order. For example, a row
                // with mail and status cells gives "E-Mail: <cell>" followed by "Status: <cell>".
                if (fields.HasFlag(TableFields.Mail))
                {
                    string mail = IsolateOption(ref all);
                    mail = "E-Mail: " + mail;
                    zusatz = zusatz.Concat(new string[] { mail }).ToArray();
                }

                if (fields.HasFlag(TableFields.Status))
                {
                    string status = IsolateOption(ref all);
                    status = "Status: " + status;
                    zusatz = zusatz.Concat(new string[] { status }).ToArray();
                }

                if (fields.HasFlag(TableFields.Bestanden))
                {
                    string bestanden = IsolateOption(ref all);
                    bestanden = "Bestanden: " + bestanden;
                    zusatz = zusatz.Concat(new string[] { bestanden }).ToArray();
                }

                // No participant is added for a row whose name cell could not be isolated, nor for
                // any row when there is no Name column. Kennung stays empty when there is no
                // Benutzername column.
                idx = all.IndexOf("<tr class=\"std\">");

                //Teilnehmer hinzufügen
                if(name != null)
                {
                    EVRENO_Teilnehmer teilnehmer = new EVRENO_Teilnehmer();
                    teilnehmer.Kennung = benutzer;
                    teilnehmer.Name = name;
                    teilnehmer.Zusatz = zusatz;
                    ret.Add(teilnehmer);
                }
            }


            return ret.ToArray();
        }

        #region Lokalisierung

        /// <summary>
        /// Registers the default German texts under the keys that the getters look up.
        /// </summary>
        [BeforLocalizationAttribute]
        public void BeforeLocalization(LocalizationStorage stor)
        {
            stor.AddLocalMessage("programmer", "Programmierer");
            stor.AddLocalMessage("menu", "Teilnehmerliste aus ILIAS-Teilnehmerliste erstellen");
            stor.AddLocalMessage("desc", "Importiert Teilnehmer aus einer ILIAS-Teilnehmerliste");
            stor.AddLocalMessage("name", "ILIAS HTML Teilnehmer Import");
            stor.AddLocalMessage("filter", "ILIAS HTML-Teilnehmerliste (*.html, *.htm)|*.html;*.htm|" +
                                            "Alle Dateien (*.*)|*.*");
        }

        #endregion

        /// <summary>
        /// Returns a constant index regardless of the stream's content.
        /// </summary>
        public byte UsabilityIndex(Stream m)
        {
            return 1;
        }

        #region Localize Interface

        /// <summary>
        /// Relative folder under which this plugin's catalog is kept.
        /// </summary>
        public string getCatalogFolder()
        {
            return "ILIASExtended\\UserImport";
        }

        /// <summary>
        /// Replaces the class-derived storage with the catalog's storage for this type, so later
        /// getter calls return the catalog's texts.
        /// </summary>
        public void setLocCatalog(LocalizationStorageCataloge cat)
        {
            this._cataloge = cat;
            this._storage = this._cataloge.getCataloge(this.GetType());
        }

        /// <summary>
        /// Adds the current storage to the given catalog and always reports success.
        /// </summary>
        public bool getLocCatalog(ref LocalizationStorageCataloge cat)
        {
            cat.AddCataloge(this._storage);
            return true;
        }

        #endregion
    }
}
