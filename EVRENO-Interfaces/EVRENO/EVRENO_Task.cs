/*
 * Represents a task type with a project reference, an ID, a name and a description, written and
 * read as an Int32 ID followed by two length-prefixed strings.
 */
using System;
using System.IO;

namespace EVRENO
{
    public class EVRENO_Task 
    {
        public readonly EVRENO_Projekt Projekt;

        public int ID { get; internal set; }

        public String Name { get; set; }
        public String Beschreibung { get; set; }

        public EVRENO_Task(EVRENO_Projekt projekt)
        {
            this.Projekt = projekt;
        }

        public void WriteToStream(BinaryWriter bw)
        {
            bw.Write(this.ID);
            // Null texts are written as empty strings, so they load back as "" rather than null.
            bw.Write(this.Name ?? "");
            bw.Write(this.Beschreibung ?? "");
        }

        public static EVRENO_Task ReadFromStream(BinaryReader br, EVRENO_Projekt Projekt)
        {
            EVRENO_Task r = new EVRENO_Task(Projekt);

            r.ID = br.ReadInt32();

            r.Name = br.ReadString();
            r.Beschreibung = br.ReadString();

            return r;
        }

        public override string ToString()
        {
            // Gives e.g. "Reading (3)" for Name "Reading" and ID 3.
            return Name + " ("  + ID + ")";
        }
    }
}
