/*
 * Groups task IDs of a project under a named entry and writes it as ID, name, ID count and the
 * IDs, which ReadFromBinary reads back in the same order.
 */
using EVRENO.Contracts;
using System;
using System.IO;
using System.Linq;

namespace EVRENO
{
    public class EVRENO_Kompetenz
    {
        public readonly EVRENO_Projekt Projekt;
        public Boolean isSelected { get; set; }

        /// <summary>
        /// Holds only IDs; gatherKompData and AufgabenNamen resolve them against the project each
        /// time they run.
        /// </summary>
        public int[] AufgabenIDs = new int[0];

        public EVRENO_Kompetenz(EVRENO_Projekt projekt)
        {
            this.Projekt = projekt;
        }
        
        public TestDataSet[] gatherKompData()
        {
            // Keeps the project's data entries whose task ID is listed here and flattens each into
            // a TestDataSet.
            return this.Projekt.Data.Where(x => this.AufgabenIDs.Contains(x.aufgaben.ID)).Select(x => x.getDataSet()).ToArray();
        }

        

        public String Name { get; set; }
        public int ID { get; internal set; }

        /// <summary>
        /// Names come in the order of the project's task list, not of AufgabenIDs, and IDs with no
        /// matching task are dropped.
        /// </summary>
        public string[] AufgabenNamen { get { return Projekt.Aufgaben.Where(a => AufgabenIDs.Contains(a.ID)).Select(a => a.Name).ToArray(); } }
       


        public void WriteToBinary(BinaryWriter br)
        {
            br.Write(this.ID);
            br.Write(this.Name);
            br.Write(this.AufgabenIDs.Count());
            for (int i = 0; i < this.AufgabenIDs.Count(); i++)
            {
                br.Write(this.AufgabenIDs[i]);
            }
        }

        public static EVRENO_Kompetenz ReadFromBinary(BinaryReader br, EVRENO_Projekt projekt)
        {
            EVRENO_Kompetenz r = new EVRENO_Kompetenz(projekt);
            r.ID = br.ReadInt32();
            r.Name = br.ReadString();
            int l = br.ReadInt32();
            r.AufgabenIDs = new int[l];
            for (int i = 0; i < l; i++)
            {
                r.AufgabenIDs[i] = br.ReadInt32();
            }

            return r;
        }
    }
}
