/*
 * Writes a minimal SpreadsheetML workbook (.xlsx) as a ZIP archive on a stream. DirtyXlsxWriter
 * owns the archive and the shared-string list. AddSheet opens a worksheet entry and hands it to a
 * DirtyXlsxSheet, which buffers its row XML in memory and copies it into that entry when disposed.
 * String cells store only an index into the writer's list, so the strings themselves are written
 * once, as xl/sharedStrings.xml, when the writer is disposed, together with the relationship
 * parts, workbook.xml and [Content_Types].xml. Each sheet must be disposed before the next sheet
 * is added and before the writer is disposed, because its archive entry stays open until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace DirtyXlsx
{
    /// <summary>
    /// One worksheet part: WriteRow appends rows, and Dispose closes the XML and moves it into the
    /// archive entry.
    /// </summary>
    public class DirtyXlsxSheet : IDisposable
    {
        #region Privates

        /// <summary>
        /// Archive entry stream opened by DirtyXlsxWriter.AddSheet; it receives the whole sheet XML
        /// in one copy and is closed by Dispose.
        /// </summary>
        private System.IO.Stream _BaseStream;
        /// <summary>
        /// Holds the sheet XML until Dispose, so the entry stream is written only once.
        /// </summary>
        private System.IO.MemoryStream _BufferStream;
        private System.IO.StreamWriter _Writer;
        /// <summary>
        /// Owner of the shared-string list that string cells index into.
        /// </summary>
        private DirtyXlsxWriter _parent;

        /// <summary>
        /// Number of the next row, starting at 1 because Excel row references are 1-based.
        /// </summary>
        private int RowId = 1;

        #endregion Privates

        #region Properties

        /// <summary>
        /// Archive path of the entry, e.g. xl/worksheets/sheet1.xml; the writer derives
        /// relationship targets and content-type part names from it.
        /// </summary>
        public string FileName { get; protected set; }
        /// <summary>
        /// Sheet tab name; DirtyXlsxWriter.WriteWorkbook reads it only when the writer is disposed.
        /// </summary>
        public string Title { get; set; }
        #endregion Properties

        #region Konstruktoren

        public DirtyXlsxSheet(System.IO.Stream BaseStream, string fileName, DirtyXlsxWriter parent)
        {
            _BaseStream = BaseStream;
            _parent = parent;

            _BufferStream = new System.IO.MemoryStream();
            // leaveOpen is true so the memory stream can still be rewound and copied after Dispose
            // closes this writer.
            _Writer = new System.IO.StreamWriter(_BufferStream, Encoding.UTF8, 2048, true);
            _Writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            _Writer.WriteLine("<x:worksheet xmlns:x=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            // The worksheet and sheetData elements opened here are closed by Dispose; every row
            // goes between them.
            _Writer.WriteLine("<x:sheetData>");
            this.FileName = fileName;
        }
        #endregion Konstruktoren

        #region Methoden

        /// <summary>
        /// Writes one row at RowId and returns that row number, 1 for the first call. Array index i
        /// becomes column i, so element 0 lands in column A. Null elements write no cell at all,
        /// leaving a gap. Strings become shared-string cells (t="s") holding an index, int values
        /// are written as numbers, double, float and decimal are converted to double, and any other
        /// type yields a cell with no value.
        /// </summary>
        public int WriteRow(object[] data)
        {
            _Writer.WriteLine("<x:row r=\"" + RowId.ToString() + "\">");
            for (int i = 0; i < data.Count(); i++)
            {
                if (data[i] != null)
                {
                    // Cell reference is column letters plus row number, e.g. index 2 in row 4
                    // gives C4.
                    _Writer.Write("<x:c r=\"" + IntToExcelCol(i) + RowId.ToString() + "\"");

                    if (data[i] is string)
                    {
                        _Writer.WriteLine(" t=\"s\">");
                        // Equal strings get the same index, so a repeated text is stored once in
                        // the shared table.
                        int index = _parent.AddSharedString(data[i] as string);
                        _Writer.WriteLine("<x:v>" + index.ToString() + "</x:v>");
                    }
                    else if (data[i] is int)
                    {
                        _Writer.WriteLine(">");
                        _Writer.WriteLine("<x:v>" + ((int)data[i]).ToString() + "</x:v>");
                    }
                    else if (data[i] is double || data[i] is float || data[i] is decimal)
                    {
                        double value = 0;
                        if (data[i] is double)
                        {
                            value = (double)data[i];
                        }
                        else if (data[i] is float)
                        {
                            value = Convert.ToDouble((float)data[i]);
                        }
                        else if (data[i] is decimal)
                        {
                            value = Convert.ToDouble((decimal)data[i]);
                        }

                        _Writer.WriteLine(">");
                        // Invariant culture keeps a dot as the decimal separator, e.g. 1.5 and not
                        // 1,5, whatever the machine's locale.
                        _Writer.WriteLine("<x:v>" + Convert.ToString(value, CultureInfo.InvariantCulture.NumberFormat) + "</x:v>");
                    }
                    else
                    {
                        _Writer.WriteLine(">");
                    }
                    _Writer.WriteLine("</x:c>");
                }
            }
            _Writer.WriteLine("</x:row>");
            // Post-increment returns the number just written and moves on to the next row.
            return RowId++;
        }

        /// <summary>
        /// Converts a 0-based column index to Excel letters, e.g. 0 gives A, 25 gives Z, 26 gives
        /// AA. The index is shifted to 1-based. Each pass takes (i-1)%26 as the next letter from
        /// the right and (i-1)/26 as what remains, so letters are collected least significant first
        /// and reversed at the end. For 26: i=27 gives A with i=1 left, then A again, giving AA.
        /// </summary>
        private static string IntToExcelCol(int i)
        {
            string column = "";
            i++;
            while (i > 0)
            {
                int val = (i - 1) % 26;

                i = (i - 1) / 26;

                switch (val)
                {
                    case 0: column += "A"; break;
                    case 1: column += "B"; break;
                    case 2: column += "C"; break;
                    case 3: column += "D"; break;
                    case 4: column += "E"; break;
                    case 5: column += "F"; break;
                    case 6: column += "G"; break;
                    case 7: column += "H"; break;
                    case 8: column += "I"; break;
                    case 9: column += "J"; break;
                    case 10: column += "K"; break;
                    case 11: column += "L"; break;
                    case 12: column += "M"; break;
                    case 13: column += "N"; break;
                    case 14: column += "O"; break;
                    case 15: column += "P"; break;
                    case 16: column += "Q"; break;
                    case 17: column += "R"; break;
                    case 18: column += "S"; break;
                    case 19: column += "T"; break;
                    case 20: column += "U"; break;
                    case 21: column += "V"; break;
                    case 22: column += "W"; break;
                    case 23: column += "X"; break;
                    case 24: column += "Y"; break;
                    case 25: column += "Z"; break;
                }
            }

            return new string(column.Reverse().ToArray());
        }
        #endregion Methoden

        #region IDisposable Support

        /// <summary>
        /// Closes the sheetData and worksheet elements, rewinds the buffer, copies it into the
        /// archive entry and closes the entry so the archive can open the next one. Must run once
        /// for each sheet, before another sheet is added or the writer is disposed.
        /// </summary>
        public void Dispose()
        {
            _Writer.WriteLine("</x:sheetData>");
            _Writer.WriteLine("</x:worksheet>");
            _Writer.Flush();
            _Writer.Close();
            // Without the rewind the position would sit at the end and CopyTo would copy nothing.
            _BufferStream.Position = 0;

            _BufferStream.CopyTo(_BaseStream);
            _BaseStream.Close();

        }
        #endregion IDisposable Support
    }


    /// <summary>
    /// Builds the package: collects sheets and shared strings while rows are written, then writes
    /// every remaining part when disposed.
    /// </summary>
    public class DirtyXlsxWriter : IDisposable
    {
        #region Privates
        private System.IO.Stream _BaseStream;
        /// <summary>
        /// Opened in Create mode, where entries are written straight to the stream and only one
        /// entry may be open at a time.
        /// </summary>
        private System.IO.Compression.ZipArchive _Archiv;

        /// <summary>
        /// Set only by WriteSharedStringTable, and only when at least one string exists;
        /// WriteRelations and WriteTOC leave the shared-string part out while this is null.
        /// </summary>
        private string SharedStringLocation;

        /// <summary>
        /// A string's position in this list is the value stored in its cells.
        /// </summary>
        List<string> SharedStrings;

        private List<DirtyXlsxSheet> _sheets;
        #endregion Privates

        #region Konstruktoren

        /// <summary>
        /// Private; instances come from the Create methods. The archive does not leave the stream
        /// open, so disposing the archive closes the stream too.
        /// </summary>
        private DirtyXlsxWriter(System.IO.Stream BaseStream)
        {
            _BaseStream = BaseStream;
            _Archiv = new System.IO.Compression.ZipArchive(BaseStream,
                                                           System.IO.Compression.ZipArchiveMode.Create,
                                                           false,
                                                           Encoding.UTF8);
            SharedStrings = new List<string>();
            _sheets = new List<DirtyXlsxSheet>();
        }

        #endregion Konstruktoren

        #region Methoden

        /// <summary>
        /// Returns the index of s, appending it if it is not yet present. A first "x" gives 0, a
        /// later "x" gives 0 again, and a new "y" gives 1. The lookup is a linear search.
        /// </summary>
        public int AddSharedString(string s)
        {
            if (SharedStrings.Any(x => x == s))
            {
                return SharedStrings.IndexOf(s);
            }
            SharedStrings.Add(s);
            return SharedStrings.Count() - 1;
        }

        public DirtyXlsxSheet AddSheet()
        {
            return AddSheet("");
        }

        /// <summary>
        /// Numbers entries by how many sheets already exist, so the first is sheet1.xml; the
        /// sheet's position in the list also fixes its rId and sheetId later.
        /// </summary>
        public DirtyXlsxSheet AddSheet(string Title)
        {
            string fileName = "xl/worksheets/sheet" + (_sheets.Count() + 1).ToString() + ".xml";
            // This entry stream stays open until the sheet's Dispose closes it.
            System.IO.Stream s = _Archiv.CreateEntry(fileName).Open();

            DirtyXlsxSheet Sheet = new DirtyXlsxSheet(s, fileName, this);
            Sheet.Title = Title;

            _sheets.Add(Sheet);
            return Sheet;
        }

        /// <summary>
        /// Writes xl/sharedStrings.xml with one si element per list entry in index order, so
        /// positions match the indices already written into cells. Nothing is written when no
        /// string cell was added.
        /// </summary>
        private void WriteSharedStringTable()
        {


            if (SharedStrings.Count() == 0)
            {
                return;
            }

            SharedStringLocation = "xl/sharedStrings.xml";
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(_Archiv.CreateEntry(SharedStringLocation).Open(), Encoding.UTF8))
            {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                writer.WriteLine("<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");

                for (int i = 0; i < SharedStrings.Count(); i++)
                {
                    // HtmlEncode escapes characters such as < and & so the text stays valid XML.
                    writer.WriteLine("<si><t>" + System.Net.WebUtility.HtmlEncode(SharedStrings[i]) + "</t></si>");
                }
                writer.WriteLine("</sst>");
            }

        }

        /// <summary>
        /// Writes the package root relationship to xl/workbook.xml, then the workbook
        /// relationships. Sheet i gets rId(i+1), the same id WriteWorkbook puts on its sheet
        /// element, and the shared strings get the next id after the last sheet.
        /// </summary>
        private void WriteRelations()
        {
            using (System.IO.StreamWriter root = new System.IO.StreamWriter(_Archiv.CreateEntry("_rels/.rels").Open(), Encoding.UTF8))
            {
                root.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                root.WriteLine("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                root.WriteLine("<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>");
                root.WriteLine("</Relationships>");
            }

            using (System.IO.StreamWriter workbookRelations = new System.IO.StreamWriter(_Archiv.CreateEntry("xl/_rels/workbook.xml.rels").Open(), Encoding.UTF8))
            {
                workbookRelations.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                workbookRelations.WriteLine("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                for (int i = 0; i < _sheets.Count(); i++)
                {
                    // Substring(3) drops the leading xl/ so the target is relative to the workbook
                    // part, e.g. worksheets/sheet1.xml.
                    workbookRelations.WriteLine("<Relationship Id=\"rId" + (i + 1).ToString() + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"" + MakeTocFileName(_sheets[i].FileName.Substring(3)) + "\"/>");
                }
                if (SharedStringLocation != null)
                {
                    workbookRelations.WriteLine("<Relationship Id=\"rId" + (_sheets.Count() + 1).ToString() + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings\" Target=\"" + MakeTocFileName(SharedStringLocation.Substring(3)) + "\"/>");
                }
                workbookRelations.WriteLine("</Relationships>");
            }

        }

        /// <summary>
        /// Makes a sheet name from a title. Null gives a fixed default name, and ':', '-', '+' and
        /// '/' become '_', so A/B-1 becomes A_B_1. All other characters pass through unchanged.
        /// </summary>
        private static string UndecorateTableName(string s)
        {
            string result = "";

            if (s == null)
            {
                return "OhneTitel";
            }

            foreach (char C in s)
            {
                if (C == ':')
                {
                    result += "_";
                }
                else if (C == '-')
                {
                    result += "_";
                }
                else if (C == '+')
                {
                    result += "_";
                }
                else if (C == '/')
                {
                    result += "_";
                }
                else
                {
                    result += "" + C;
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the sheets in creation order with sheetId and r:id both i+1, matching the ids
        /// written by WriteRelations.
        /// </summary>
        private void WriteWorkbook()
        {
            using (System.IO.StreamWriter workbook = new System.IO.StreamWriter(_Archiv.CreateEntry("xl/workbook.xml").Open(), Encoding.UTF8))
            {
                workbook.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                workbook.WriteLine("<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
                workbook.WriteLine("<sheets>");
                for (int i = 0; i < _sheets.Count(); i++)
                {
                    workbook.WriteLine("<sheet r:id=\"rId" + (i + 1).ToString() + "\" sheetId=\"" + (i + 1).ToString() + "\" name=\"" + System.Net.WebUtility.HtmlEncode(UndecorateTableName(_sheets[i].Title)) + "\"/>");
                }
                workbook.WriteLine("</sheets></workbook>");
            }
        }

        /// <summary>
        /// Turns backslashes into forward slashes, which package part names use.
        /// </summary>
        private static string MakeTocFileName(string s)
        {
            string result = "";
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\')
                {
                    result += "/";
                }
                else
                {
                    result += s[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Writes [Content_Types].xml: defaults for the rels and xml extensions, then an override
        /// for the workbook, for each sheet and for the shared strings when present. Part names get
        /// a leading slash, e.g. /xl/worksheets/sheet1.xml.
        /// </summary>
        public void WriteTOC()
        {
            using (System.IO.StreamWriter toc = new System.IO.StreamWriter(_Archiv.CreateEntry("[Content_Types].xml").Open(), Encoding.UTF8))
            {
                toc.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                toc.WriteLine("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
                toc.WriteLine("<Default ContentType=\"application/vnd.openxmlformats-package.relationships+xml\" Extension=\"rels\"/>");
                toc.WriteLine("<Default ContentType=\"application/xml\" Extension=\"xml\"/>");
                toc.WriteLine("<Override ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\" PartName=\"/xl/workbook.xml\"/>");
                for (int i = 0; i < _sheets.Count(); i++)
                {
                    toc.WriteLine("<Override ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\" PartName=\"/" + MakeTocFileName(_sheets[i].FileName) + "\"/>");
                }
                if (SharedStringLocation != null)
                {
                    toc.WriteLine("<Override ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml\" PartName=\"/" + MakeTocFileName(SharedStringLocation) + "\"/>");
                }
                toc.WriteLine("</Types>");
            }
        }
        /// <summary>
        /// FileMode.Create replaces an existing file of that name.
        /// </summary>
        public static DirtyXlsxWriter Create(string FileName)
        {
            return Create(new System.IO.FileStream(FileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite));
        }
        public static DirtyXlsxWriter Create(System.IO.Stream stream)
        {
            return new DirtyXlsxWriter(stream);
        }
        #endregion Methoden

        #region IDisposable Support
        private bool disposedValue = false;
        /// <summary>
        /// Writes the remaining parts on the first call with disposing true; later calls do
        /// nothing. WriteSharedStringTable must run first because it sets SharedStringLocation,
        /// which WriteRelations and WriteTOC check. All sheets must already be disposed, since
        /// their entries have to be closed before new entries are created.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    WriteSharedStringTable();
                    WriteRelations();
                    WriteWorkbook();
                    WriteTOC();
                    // Disposing the archive writes the ZIP central directory; without it the file
                    // is not a readable archive.
                    _Archiv.Dispose();
                    _BaseStream.Close();
                    _BaseStream.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion IDisposable Support
    }
}
