/*
 * Loads delimited text into an in-memory grid of strings. Every constructor wraps or takes a
 * StreamReader and hands it to ReadInFile, which parses each line with ParseLine and copies the
 * results into one rectangular array sized by the line count and the widest line. Cells a line
 * does not reach stay null. The indexer turns them into empty strings, while getRow and getCol
 * return them as they are. The separator defaults to ';' unless a constructor is given another
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

//Daten eileser: CSV-Daten Klasse
//https://de.wikipedia.org/wiki/CSV_(Dateiformat)
namespace BasicFeatures
{
	public class CSVFileReader
	{
		//Cell-Speicher
		string[,] _Cells;

        /// <summary>
        /// StreamReader(m) is built without leaveOpen, so disposing the reader at the end of the
        /// using block also closes m.
        /// </summary>
        public CSVFileReader(Stream m)
        {
            using (var sr = new StreamReader(m))
            {
                ReadInFile(sr);
            }
        }

        public CSVFileReader(Stream m, char sepChar)
        {
            using (var sr = new StreamReader(m))
            {
                ReadInFile(sr, sepChar);
            }
        }

        /// <summary>
        /// leaveOpen is true here, so m stays open after reading; byte-order-mark detection is off,
        /// so the given encoding is always used.
        /// </summary>
        public CSVFileReader(Stream m, System.Text.Encoding encoding)
        {
            using (var sr = new StreamReader(m, encoding, false, 1024, true))
            {
                ReadInFile(sr);
            }
        }

        public CSVFileReader(Stream m, char sepChar, System.Text.Encoding encoding)
        {
            using (var sr = new StreamReader(m, encoding, false, 1024, true))
            {
                ReadInFile(sr, sepChar);
            }
        }

        /// <summary>
        /// The caller's reader is used as is and is not disposed here.
        /// </summary>
        public CSVFileReader(StreamReader br)
        {
            ReadInFile(br);
        }

        public CSVFileReader(StreamReader br, char sepChar)
        {
            ReadInFile(br, sepChar);
        }

        //Die Anzahl der Zeilen
        public int RowCount
        {
            get { return _Cells.GetLength(0); }
        }

        //die Anzahl der Spalten
        public int ColsCount
        {
            get { return _Cells.GetLength(1); }
        }


        /// <summary>
        /// Returns "" for a cell past the end of a shorter line, where the grid holds null.
        /// </summary>
        public string this[int row,int col]
        {
            get { return _Cells[row, col] ?? ""; }
        }


        /// <summary>
        /// Unlike the indexer, missing cells come back as null.
        /// </summary>
        public string[] getRow(int row)
        {
            string[] b = new string[ColsCount];
            for (int i = 0; i < ColsCount; i++)
            {
                b[i] = _Cells[row, i];
            }
            return b;
        }

        public string[] getCol(int col)
        {
            string[] b = new string[RowCount];
            for (int i = 0; i < RowCount; i++)
            {
                b[i] = _Cells[i,col];
            }
            return b;
        }

        /// <summary>
        /// Set to true only when the input has no lines; ReadInFile then returns before _Cells is
        /// allocated.
        /// </summary>
        public bool Empty { get; private set; }

        private void ReadInFile(StreamReader br, char sepChar = ';')
        {
            List<string[]> r = new List<string[]>();

            // Rewinds a seekable stream, so reading starts at the beginning even if the caller has
            // already moved it.
            if (br.BaseStream.CanSeek)
                br.BaseStream.Position = 0;

            // Each physical line is parsed on its own, so a line break inside quotes still ends
            // the record.
            while (!br.EndOfStream)
            {
                string line = br.ReadLine();
                string[] bla = ParseLine(line, sepChar);
                r.Add(bla);
            } 

            int LineCount = r.Count();

            if (LineCount == 0)
            {
                this.Empty = true;
                return;
            }

            // The widest line sets the column count, e.g. lines of 2, 4 and 3 fields give 4
            // columns.
            int Cols = r.Max(a => a.Count());

            //Zeilen/Spalten initialisieren
            _Cells = new string[LineCount,Cols];

            //Daten hinzufügen
            for (int i = 0; i < LineCount; i++)
            {
                for (int j = 0; j < r[i].Length; j++)
                {
                    _Cells[i,j] = r[i].ElementAt(j);
                }
            }
        }

        //Parse Zeile
        //https://stackoverflow.com/questions/141556/how-to-include-a-quote-character-in-a-quoted-string
        private string[] ParseLine(string s, char sepChar = ';')
        {
            // Walks the line one character at a time: quotes switch inQuotes, and separators only
            // split while outside quotes. For example, a;"b;c";d yields a, b;c, d.
            List<String> ar = new List<String>();
            String curValue = "";
            bool inQuotes = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (inQuotes)
                {
                    if (s[i] != '\"')
                        curValue += s[i].ToString();
                    else
                        inQuotes = false;
                }
                else
                {
                    if (s[i] == '\"')
                    {
                        // A quote right after a closing quote is an escaped quote: "x""y" closes
                        // after x, appends one quote here, reopens, and gives x"y.
                        if (i > 0 && s[i - 1] == '\"') curValue += "\"";
                        inQuotes = true;
                    }
                    else if (s[i] == sepChar)
                    {
                        ar.Add(curValue);
                        curValue = "";
                    }
                    else
                        curValue += s[i].ToString();
                }
            }
            
            // An empty last field is not added, so a;b; gives two fields, and an empty line gives
            // none.
            if (curValue != "")
                ar.Add(curValue);

            return ar.ToArray();
        }
    }
}
