/*
 * Stores a participant's ID, name, Kennung and extra strings, picks single values by enum through
 * getSpecialText, and writes or reads them as ID, two strings, a one-byte count and that many
 * strings.
 */
using System;
using System.IO;
using System.Linq;

namespace EVRENO
{
    public class EVRENO_Teilnehmer
    {
        public enum SpecialTexts
        {
            Kennung, Name, Id, Mail, Matrikel, StudienGang
        }

        public EVRENO_Teilnehmer()
        {
        }

        public int ID { get; internal set; }
        
        public String Name { get; set; }
        public string Kennung { get; set; }

        public string[] Zusatz { get; set; } = new string[0];

        public string getSpecialText(SpecialTexts specialText, Boolean noneIsNull = false)
        {
            // The fallback for unhandled or unmatched cases is null or empty depending on
            // noneIsNull; Matrikel and StudienGang always return it.
            string result = noneIsNull ? null : "";
            switch (specialText)
            {
                case SpecialTexts.Id:
                    result = ID + "";
                    break;
                case SpecialTexts.Kennung:
                    result = Kennung;
                    break;
                case SpecialTexts.Name:
                    result = Name;
                    break;
                case SpecialTexts.Mail:
                    if (Zusatz == null) break;
                    foreach (string zusatz in Zusatz)
                    {
                        if (zusatz.Contains("@") && zusatz.Substring(zusatz.IndexOf("@")).Contains("."))
                            result = zusatz;
                    }
                    break;
                case SpecialTexts.Matrikel:
                    break;
            }

            return result;
        }
        public void WriteToStream(BinaryWriter bw)
        {
            bw.Write(this.ID);
            bw.Write(this.Name ?? "");
            bw.Write(this.Kennung ?? "");
            // The count is cast to one byte; with more than 255 entries it wraps, e.g. 300 becomes
            // 44 and only the first 44 are written.
            byte l = Zusatz == null ? (byte)0 : (byte)Zusatz.Count();
            bw.Write(l);
            for (int i = 0; i < l; i++)
            {
                bw.Write(Zusatz[i]);
            }
        }

        public static EVRENO_Teilnehmer ReadFromStream(BinaryReader br)
        {
            EVRENO_Teilnehmer r = new EVRENO_Teilnehmer();
            r.ID = br.ReadInt32();
            r.Name = br.ReadString();
            r.Kennung = br.ReadString();
            // A null Zusatz was written as count 0, so it loads back as an empty array.
            byte l = br.ReadByte();
            r.Zusatz = new string[l];
            for (int i = 0; i < l; i++)
            {
                r.Zusatz[i] = br.ReadString();
            }
            return r;
        }
    }
}
