/*
 * Holds an ID and a private copy of a byte payload, filled from an array or a stream, and
 * serializes it as a marker byte 55, the UInt32 ID, an Int32 length and the bytes.
 * ReadFromBinaryReader builds an empty instance through the private constructor and lets LoadData
 * fill it, so it reads exactly the layout WriteData produces.
 */
using System;
using System.IO;
using System.Linq;

namespace EVRENO
{
    public class EVRENO_Blob
    {
        byte[] _RawData;
        UInt32 _Id;

        public enum EVRENO_Blob_Types : UInt32
        {
            unkown = 0, Mail_Blob = 10
        }

        private EVRENO_Blob() { }
        public EVRENO_Blob(UInt32 Id) { this._Id = Id; }
        public EVRENO_Blob(UInt32 Id, byte[] data) { this._Id = Id; Store(data); }
        public EVRENO_Blob(UInt32 Id, Stream m) { this._Id = Id; Store(m); }

        public static EVRENO_Blob ReadFromBinaryReader(BinaryReader br)
        {
            EVRENO_Blob r = new EVRENO_Blob();

            r.LoadData(br);

            return r;
        }

        public UInt32 Id { get { return this._Id; } }

        public void Store(byte[] buffer)
        {
            // Cloning means later changes to the caller's array do not reach the stored data.
            this._RawData = buffer.Clone() as byte[];
        }

        public void Store(Stream m)
        {
            if (m.CanSeek)
            {
                // Seeking to the end returns the stream length, which sizes the buffer before
                // rewinding and reading from the start.
                int len = (int) m.Seek(0, SeekOrigin.End);
                m.Seek(0, SeekOrigin.Begin);
                _RawData = new byte[len];
                m.Read(_RawData, 0, len);
            }
            else
            {
                MemoryStream t = new MemoryStream();
                byte[] buff = new byte[1024];
                int read = 0;
                int chunk = 1024;

                // Copies in 1024-byte chunks until Read returns 0, which marks the end of the
                // stream.
                while (chunk > 0)
                {
                    chunk = m.Read(buff, 0, 1024);
                    t.Write(buff, 0, chunk);
                    read += chunk;
                }

                t.Position = 0;

                _RawData = t.ToArray();
                t.Close();
                t.Dispose();
                buff = new byte[0];
            }
        }

        public byte[] getData()
        {
            // Returns a copy so callers cannot change the stored bytes, and null if nothing was
            // stored.
            if (_RawData == null) return null;
            else return _RawData.Clone() as byte[];
        }

        public Stream getStream() { return new MemoryStream(this._RawData ?? new byte[0]); }

        public void WriteData(BinaryWriter bw)
        {
            bw.Write((byte)55);
            bw.Write(_Id);
            // A blob with no data is written with length 0 and no payload bytes.
            byte[] data = _RawData ?? new byte[0];
            bw.Write(data.Length);
            bw.Write(data);
        }

        private void LoadData(BinaryReader br)
        {
            // The marker byte 55 must lead each record; anything else aborts with
            // InvalidDataException.
            if (br.ReadByte() != 55) throw new InvalidDataException();
            this._Id = br.ReadUInt32();
            int l = br.ReadInt32();
            _RawData = br.ReadBytes(l);
        }
    }
}
