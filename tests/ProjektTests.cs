/*
 * Round-trip and behaviour tests for the EVRENO project model. MakeProjekt builds one fixed
 * project: a task type, two tasks, three participants, a competence, a test and one data row per
 * participant and task. Most tests write that project into a MemoryStream with WriteToFile, rewind
 * the stream and rebuild the project with ReadFromFile before comparing fields. The others query
 * the project directly, or feed a blob a stream that cannot seek and returns short reads.
 */
using System;
using System.IO;
using System.Linq;
using EVRENO;
using Xunit;

namespace Tests
{
    public class ProjektTests
    {
        /// <summary>
        /// Every test here reuses this fixture, so changing a count or value shifts the expected
        /// arrays below. Punkte is participant ID times task ID; with IDs starting at 1,
        /// participant 3 scores 3 on task 1 and 6 on task 2.
        /// </summary>
        internal static EVRENO_Projekt MakeProjekt()
        {
            var p = new EVRENO_Projekt();
            var typ = p.AufgabenTypen.AddNew();
            typ.Name = "Rechnen";
            typ.Beschreibung = "Grundrechenarten";
            for (int i = 1; i <= 2; i++)
            {
                var a = p.Aufgaben.AddNew();
                a.Name = "A" + i;
                a.Beschreibung = "Aufgabe " + i;
                a.Aufgabe = typ;
                a.Maximal = 10;
            }
            for (int i = 1; i <= 3; i++)
            {
                var t = p.Teilnehmer.AddNew();
                t.Name = "Teilnehmer " + i;
                t.Kennung = "tn" + i;
                t.Zusatz = new[] { "tn" + i + "@uni.de", "Matrikel " + i };
            }
            var k = p.Kompetenzen.AddNew();
            k.Name = "Mathe";
            // The competence holds task IDs only; the round-trip test checks AufgabenNamen, so
            // names must be resolvable from these IDs after reading.
            k.AufgabenIDs = p.Aufgaben.Select(a => a.ID).ToArray();
            var test = p.Tests.AddNew();
            test.Name = "Klausur";
            test.Beschreibung = "erste";
            test.Aufgaben.AddRange(p.Aufgaben);
            foreach (var t in p.Teilnehmer)
            {
                test.Teilnehmer.Add(t);
                // The day argument is the participant ID, so IDs outside 1..31 make DateTime
                // throw; Erster is keyed by Kennung, and Add throws on a duplicate Kennung.
                test.Erster.Add(t.Kennung, new DateTime(2020, 1, t.ID, 10, 0, 0));
                // Three participants times two tasks give six rows, the length later expected from
                // gatherKompData.
                foreach (var a in p.Aufgaben)
                    p.Data.Add(new EVRENO_TestData(p) { teilnehmer = t, aufgaben = a, Versuch = 1, Punkte = t.ID * a.ID });
            }
            return p;
        }

        [Fact]
        public void ProjektWrittenAndReadBackIsEqual()
        {
            var p = MakeProjekt();
            var m = new MemoryStream();
            p.WriteToFile(new BinaryWriter(m));
            // After writing, the position sits at the end of the data; without rewinding, the
            // reader would start past everything written.
            m.Position = 0;
            var r = EVRENO_Projekt.ReadFromFile(m);

            // Each entity is flattened to one string of its fields, so the comparison also
            // requires the read-back order and IDs to match.
            Assert.Equal(p.AufgabenTypen.Select(t => t.ID + t.Name + t.Beschreibung), r.AufgabenTypen.Select(t => t.ID + t.Name + t.Beschreibung));
            // a.Aufgabe.Name throws if the task-type reference is not rebuilt on reading.
            Assert.Equal(p.Aufgaben.Select(a => a.ID + a.Name + a.Beschreibung + a.Maximal + a.Aufgabe.Name), r.Aufgaben.Select(a => a.ID + a.Name + a.Beschreibung + a.Maximal + a.Aufgabe.Name));
            Assert.Equal(p.Teilnehmer.Select(t => t.ID + t.Name + t.Kennung + string.Join("|", t.Zusatz)), r.Teilnehmer.Select(t => t.ID + t.Name + t.Kennung + string.Join("|", t.Zusatz)));
            Assert.Equal("Mathe", r.Kompetenzen.Single().Name);
            Assert.Equal(new[] { "A1", "A2" }, r.Kompetenzen.Single().AufgabenNamen);
            var test = r.Tests.Single();
            Assert.Equal("Klausur", test.Name);
            Assert.Equal(new[] { "A1", "A2" }, test.Aufgaben.Select(a => a.Name));
            Assert.Equal(p.Tests[0].Erster, test.Erster);
            Assert.Equal(p.Data.Select(d => d.getDataSet()), r.Data.Select(d => d.getDataSet()));
            Assert.Equal(6, r.Kompetenzen[0].gatherKompData().Length);
        }

        [Fact]
        public void DeletedParticipantsRowsAreDroppedAndEmptyTextsSaved()
        {
            var p = MakeProjekt();
            // A blank fourth participant is added and the first is removed, leaving participants
            // 2, 3 and the blank one; index 2 is therefore the blank one, whose Name must come
            // back as "".
            p.Teilnehmer.AddNew();
            p.Teilnehmer.Remove(p.Teilnehmer[0]);
            // A task type with only a name checks that an unset Beschreibung is read back as an
            // empty string.
            p.AufgabenTypen.AddNew().Name = "ohne Beschreibung";
            var m = new MemoryStream();
            p.WriteToFile(new BinaryWriter(m));
            m.Position = 0;
            var r = EVRENO_Projekt.ReadFromFile(m);

            // Skip(2) drops the two rows of the removed first participant, which MakeProjekt added
            // first; those rows must be absent after reading.
            Assert.Equal(p.Data.Skip(2).Select(d => d.getDataSet()), r.Data.Select(d => d.getDataSet()));
            Assert.Equal("", r.AufgabenTypen[1].Beschreibung);
            Assert.Equal("", r.Teilnehmer[2].Name);
        }

        [Fact]
        public void EveryAttemptOfAParticipantIsReported()
        {
            var p = MakeProjekt();
            // This adds a second attempt for participant 1. Expected rows are one per participant
            // and attempt, in the order 1/1, 1/2, 2/1, 3/1. Max sums Punkte over the tasks: 1+2=3,
            // then 7, then 2+4=6, then 3+6=9.
            p.Data.Add(new EVRENO_TestData(p) { teilnehmer = p.Teilnehmer[0], aufgaben = p.Aufgaben[0], Versuch = 2, Punkte = 7 });
            var info = p.Tests[0].exTeilnehmerInfo;
            Assert.Equal(new byte[] { 1, 2, 1, 1 }, info.Select(i => i.Versuch));
            Assert.Equal(new double[] { 3, 7, 6, 9 }, info.Select(i => i.Max));
        }

        [Fact]
        public void MailIsTheExtraValueWithADotAfterTheAt()
        {
            var t = MakeProjekt().Teilnehmer[0];
            // The lone "@" has no dot after the at sign and is skipped in favour of the second
            // entry.
            t.Zusatz = new[] { "@", "tn1@uni.com" };
            Assert.Equal("tn1@uni.com", t.getSpecialText(EVRENO_Teilnehmer.SpecialTexts.Mail, true));
            // When no value has a dot after the at sign, the result is null.
            t.Zusatz = new[] { "tn1@localhost" };
            Assert.Null(t.getSpecialText(EVRENO_Teilnehmer.SpecialTexts.Mail, true));
        }

        /// <summary>
        /// Hands out at most 100 bytes per Read and reports CanSeek as false, so a reader cannot
        /// take the length up front and must keep reading until the data ends.
        /// </summary>
        class KleineHappenStream : MemoryStream
        {
            public KleineHappenStream(byte[] data) : base(data) { }
            public override bool CanSeek { get { return false; } }
            public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 100)); }
        }

        [Fact]
        public void BlobKeepsAllOfAStreamReadInSmallPieces()
        {
            // 3000 bytes need 30 reads of 100 each; the byte values wrap modulo 256.
            var data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            Assert.Equal(data, new EVRENO_Blob(10, new KleineHappenStream(data)).getData());
        }

        [Fact]
        public void FileWithWrongSignatureIsRefused()
        {
            var m = new MemoryStream();
            var bw = new BinaryWriter(m);
            // Write(char[]) stores the 14 characters raw, without a length prefix; this signature
            // differs from the accepted one, so ReadFromFile must throw InvalidDataException.
            bw.Write("KEIN/EVRENO/01".ToCharArray());
            bw.Write(1);
            bw.Flush();
            m.Position = 0;
            Assert.Throws<InvalidDataException>(() => EVRENO_Projekt.ReadFromFile(m));
        }
    }
}
