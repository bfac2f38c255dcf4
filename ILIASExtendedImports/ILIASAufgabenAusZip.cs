/*
 * Loads test tasks from a zipped test export. Detection and import each build a ScormReader over
 * the stream: detection only checks that the archive holds the expected XML entries, and import
 * parses the question XML into task records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using EVRENO.Contracts;
using System.Xml.XPath;
using System.Xml.Schema;

namespace ILIASExtendedImports
{
    [Export(typeof(AufgabenLoader))]
    public class ILIASAufgabenAusZip : AufgabenLoader, BasicPlugin
    {
        /// <summary>
        /// A stream that is not a readable zip makes the ZipArchive constructor throw
        /// InvalidDataException, which is reported here as unusable instead of being propagated.
        /// </summary>
        public bool canUseForFile(Stream m)
        {
            try
            {
                ScormReader reader = new ScormReader(m);
                return reader.SeemsValid;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        #region Info-Methoden

        public string[,] getAdditionalRows()
        {
            return new string[,] { { "Programmierer", "Max Mustermann" } };
        }

        public string getFileFilterString()
        {
            return "ILIAS Test Export (*.zip)|*.zip|" + "Alle Dateien (*.*)|*.*";
        }

        public string getMenuItemString()
        {
            return "Aufgaben aus ILIAS-Export";
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            return "List die Aufgaben aus einem ILIAS Test Export und fügt diese ein.";
        }

        public string getPluginName()
        {
            return "ILIAS Aufgaben Import";
        }

        /// <summary>
        /// Reports plugin version 0.1.
        /// </summary>
        public void getVersion(out int maj, out int min)
        {
            maj = 0;
            min = 1;
        }
        #endregion


        #region Methoden IO

        /// <summary>
        /// Returns null when the archive lacks the test or the question entry, because
        /// ParseAufgaben then stops before setting its result.
        /// </summary>
        public EVRENO_TestTaskData[] ImportAufgaben(Stream m)
        {
            ScormReader reader = new ScormReader(m);
            reader.ParseAufgaben();
            return reader.Aufgaben;
        }

        public byte UsabilityIndex(Stream m)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
