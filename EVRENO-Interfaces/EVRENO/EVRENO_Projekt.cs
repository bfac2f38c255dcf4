/*
 * Keeps a project's task types, test tasks, participants, competencies, tests and result data, and
 * saves or loads them as one binary file. New items created through a binding list's AddingNew get
 * the smallest positive ID not yet used in that list. The file holds a signature, the version as
 * two characters and as an Int32, then sections marked .primCont, .Colls, .Tests and .data, each
 * with an item count and the items. Reading follows the same order, because tests and data entries
 * look up tasks and participants by ID in lists that must already be filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using EVRENO.Contracts;

namespace EVRENO
{
    public class EVRENO_Projekt
    {
        public BindingList<EVRENO_Task> AufgabenTypen;
        public BindingList<EVRENO_Teilnehmer> Teilnehmer;
        public BindingList<EVRENO_TestTask> Aufgaben;
        public BindingList<EVRENO_Test> Tests;
        public BindingList<EVRENO_Kompetenz> Kompetenzen;
        /// <summary>
        /// A plain List, so no AddingNew handler assigns anything here; entries are added directly
        /// or by ReadFromFile.
        /// </summary>
        public List<EVRENO_TestData> Data;
        /// <summary>
        /// Set by the path and FileInfo overloads of WriteToFile and ReadFromFile; the stream
        /// overloads leave it unchanged.
        /// </summary>
        public string DefaultLocation { get; private set; }

        public EVRENO_Projekt()
        {
            AufgabenTypen = new BindingList<EVRENO_Task>();
            AufgabenTypen.AddingNew += new AddingNewEventHandler(AufgabenTypen_AddingNew);

            Teilnehmer = new BindingList<EVRENO_Teilnehmer>();
            Teilnehmer.AddingNew += new AddingNewEventHandler(Teilnehmer_AddingNew);

            Aufgaben = new BindingList<EVRENO_TestTask>();
            Aufgaben.AddingNew += new AddingNewEventHandler(Aufgaben_AddingNew);

            Tests = new BindingList<EVRENO_Test>();
            Tests.AddingNew += new AddingNewEventHandler(Tests_AddingNew);

            this.Kompetenzen = new BindingList<EVRENO_Kompetenz>();
            this.Kompetenzen.AddingNew += Kompetenzen_AddNew;

            Data = new List<EVRENO_TestData>();
        }

        private void Kompetenzen_AddNew(object sender, AddingNewEventArgs e)
        {
            // Searches upward from 1 for an unused ID, e.g. existing IDs 1, 2 and 4 give 3, so
            // gaps left by removed items are reused.
            int j = 1;
            while (this.Kompetenzen.Any(a => a.ID == j)) { j++; }
            e.NewObject = new EVRENO_Kompetenz(this);
            ((EVRENO_Kompetenz)e.NewObject).ID = j;
        }

        void Aufgaben_AddingNew(object sender, AddingNewEventArgs e)
        {
            int j = 1;
            while (Aufgaben.Any(a => a.ID == j)) { j++; }
            e.NewObject = new EVRENO_TestTask(this);
            ((EVRENO_TestTask)e.NewObject).ID = j;
            ((EVRENO_TestTask)e.NewObject).Aufgabe = null;
        }

        void AufgabenTypen_AddingNew(object sender, AddingNewEventArgs e)
        {
            int j = 1;
            while (AufgabenTypen.Any(a => a.ID == j)) { j++; }
            e.NewObject = new EVRENO_Task(this);
            ((EVRENO_Task)e.NewObject).ID = j;
        }

        void Teilnehmer_AddingNew(object sender, AddingNewEventArgs e)
        {
            int j = 1;
            while (Teilnehmer.Any(a => a.ID == j)) { j++; }
            // Participants are the only items built without a project reference.
            e.NewObject = new EVRENO_Teilnehmer();
            ((EVRENO_Teilnehmer)e.NewObject).ID = j;
        }

        void Tests_AddingNew(object sender, AddingNewEventArgs e)
        {
            int j = 1;
            while (Tests.Any(a => a.ID == j)) { j++; }
            e.NewObject = new EVRENO_Test(this);
            ((EVRENO_Test)e.NewObject).ID = j;
        }

        /// <summary>
        /// Written as raw characters without a length prefix, so ReadFromFile reads back exactly
        /// fileSig.Length characters.
        /// </summary>
        private const string fileSig = @"EVRENO/pjc/";
        private const int fileVersion = 1;

        public void WriteToFile(Stream m)
        {
            // Disposing the BinaryWriter also closes the passed stream, so it cannot be used after
            // this call.
            using (BinaryWriter bw = new BinaryWriter(m))
            {
                WriteToFile(bw);
            }
        }

        public void WriteToFile(string s)
        {
            DefaultLocation = s;
            // FileMode.Create replaces any existing file at that path.
            using (FileStream fs = new FileStream(s, FileMode.Create, FileAccess.Write))
            {
                WriteToFile(fs as Stream);
            }
        }

        public void WriteToFile(FileInfo fi)
        {
            DefaultLocation = fi.FullName;
            using (FileStream fs = fi.OpenWrite())
            {
                WriteToFile(fs as Stream);
            }
        }

        public void WriteToFile(BinaryWriter br)
        {
            br.Write(fileSig.ToCharArray());
            // Prepending "0" yields "01" for version 1; the reader takes exactly two characters
            // and parses them, so the two agree only while fileVersion is a single digit.
            br.Write(("0" + fileVersion).ToCharArray());
            // The version is stored a second time as an Int32, which ReadFromFile compares
            // separately.
            br.Write(fileVersion);

            br.Write(".primCont".ToCharArray());
            // Each section is a count followed by that many items, so the reader knows how many
            // records to consume.
            br.Write(AufgabenTypen.Count);
            for (int i = 0; i < AufgabenTypen.Count; i++)
            {
                AufgabenTypen[i].WriteToStream(br);
            }

            br.Write(Aufgaben.Count);
            for (int i = 0; i < Aufgaben.Count; i++)
            {
                Aufgaben[i].WriteToStream(br);
            }

            br.Write(Teilnehmer.Count);
            for (int i = 0; i < Teilnehmer.Count; i++)
            {
                Teilnehmer[i].WriteToStream(br);
            }

            br.Write(".Colls".ToCharArray());
            br.Write(this.Kompetenzen.Count);
            for (int i = 0; i < this.Kompetenzen.Count; i++)
            {
                this.Kompetenzen[i].WriteToBinary(br);
            }

            br.Write(".Tests".ToCharArray());
            br.Write(Tests.Count);
            for (int i = 0; i < Tests.Count; i++)
            {
                Tests[i].WriteToBinary(br);
            }

            br.Write(".data".ToCharArray());
            br.Write(Data.Count);
            for (int i = 0; i < Data.Count; i++)
            {
                Data[i].WriteToBinary(br);
            }
        }

        public static EVRENO_Projekt ReadFromFile(BinaryReader br)
        {
            EVRENO_Projekt result = new EVRENO_Projekt();

            // Each check compares the raw characters with the expected text and throws
            // InvalidDataException on any mismatch, so a file not laid out by WriteToFile fails
            // before any items are read.
            if (new string(br.ReadChars(fileSig.Length)) != fileSig)
                throw new InvalidDataException("Ungültige Datei!\nDie Signatur ist unbekannt. Vermutlich wurde die Datei beschädigt!");

            // The two version characters must parse to exactly fileVersion; text that is not a
            // number makes Convert.ToInt32 throw FormatException instead.
            if (Convert.ToInt32(new string(br.ReadChars(2))) != fileVersion)
                throw new InvalidDataException("Ungültige Datei!\nDie Signatur ist unbekannt. Vermutlich wurde die Datei beschädigt!");

            int tempint = br.ReadInt32();
            // Only a newer Int32 version is rejected here.
            if (tempint > fileVersion)
                throw new InvalidDataException("Ungültige Dateiversion!\nDie Dateiversion ist mit " + tempint + " größer als die Version, die die aktuelle Programmversion beherrscht. Eventuell ist ein Update verfügbar.");

            if (new string(br.ReadChars(".primCont".Length)) != ".primCont")
                throw new InvalidDataException("Die Dateistruktur ist beschädigt.");

            // Task types, test tasks and participants are read first, since later sections resolve
            // IDs against these lists.
            tempint = br.ReadInt32();
            for (int i = 0; i < tempint; i++)
            {
                EVRENO_Task t = EVRENO_Task.ReadFromStream(br, result);
                // Add does not raise AddingNew, so loaded items keep their stored IDs.
                result.AufgabenTypen.Add(t);
            }

            tempint = br.ReadInt32();
            for (int i = 0; i < tempint; i++)
            {
                EVRENO_TestTask t = EVRENO_TestTask.ReadFromStream(br, result);
                result.Aufgaben.Add(t);
            }

            tempint = br.ReadInt32();
            for (int j = 0; j < tempint; j++)
            {
                EVRENO_Teilnehmer t = EVRENO_Teilnehmer.ReadFromStream(br);
                result.Teilnehmer.Add(t);
            }

            if (new string(br.ReadChars(".Colls".Length)) != ".Colls")
                throw new InvalidDataException("Die Dateistruktur ist beschädigt!");

            tempint = br.ReadInt32();
            for (int i = 0; i < tempint; i++)
            {
                // Competencies keep only task IDs, so nothing is checked against the task list
                // here.
                result.Kompetenzen.Add(EVRENO_Kompetenz.ReadFromBinary(br, result));
            }

            if (new string(br.ReadChars(".Tests".Length)) != ".Tests")
                throw new InvalidDataException("Die Dateistruktur ist beschädigt!");

            tempint = br.ReadInt32();
            for (int i = 0; i < tempint; i++)
            {
                // Tests look up their tasks and participants in the lists filled above.
                result.Tests.Add(EVRENO_Test.ReadFromBinary(br, result));
            }

            if (new string(br.ReadChars(".data".Length)) != ".data")
                throw new InvalidDataException("Die Dateistruktur ist beschädigt!");

            tempint = br.ReadInt32();
            for (int i = 0; i < tempint; i++)
            {
                // ReadFromBinary returns null when the participant or task ID is unknown; that
                // record is consumed but skipped, so Data can end up shorter than the stored
                // count.
                EVRENO_TestData t = EVRENO_TestData.ReadFromBinary(result, br);
                if (t != null) result.Data.Add(t);
            }

            return result;
        }

        public static EVRENO_Projekt ReadFromFile(string file)
        {
            using(FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                EVRENO_Projekt result = ReadFromFile(fs);
                // The path is recorded only after the whole file parsed without an exception.
                result.DefaultLocation = file;
                return result;
            }
        }

        public static EVRENO_Projekt ReadFromFile(FileInfo fi)
        {
            using (FileStream fs = fi.OpenRead())
            {
                EVRENO_Projekt result = ReadFromFile(fs);
                result.DefaultLocation = fi.FullName;
                return result;
            }
        }

        public static EVRENO_Projekt ReadFromFile(Stream m)
        {
            using (BinaryReader br = new BinaryReader(m))
            {
                return ReadFromFile(br);
            }
        }
    }
}
