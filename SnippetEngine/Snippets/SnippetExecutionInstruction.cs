using System;
using System.Collections.Generic;
using System.Linq;

namespace SnippetEngine.Snippets
{
    /// <summary>
    /// Klasse, die eine Instruktion für die SnippetVM-Engine inhaltet.
    /// </summary>
    public class SnippetExecutionInstruction
    {
        /// <summary>
        /// Operationscode der auszuführenden Aktion
        /// </summary>
        public InstructionOpCode Code;
        /// <summary>
        /// Parameter 1
        /// </summary>
        public int p1;
        /// <summary>
        /// Parameter 2
        /// </summary>
        public int p2;
        /// <summary>
        /// Parameter 3
        /// </summary>
        public int p3;
        /// <summary>
        /// Parameter 4
        /// </summary>
        public int p4;
        /// <summary>
        /// Parameter 5
        /// </summary>
        public int p5;
        /// <summary>
        /// Parameter 6
        /// </summary>
        public int p6;

        /// <summary>
        /// Arbeitet die die Datensatz in einem byte-Muster um.
        /// </summary>
        /// <param name="i">Zahl, die in das Muster umgewandelt werden soll.</param>
        /// <returns></returns>
        private static byte[] IntToBytes(int i)
        {
            // Little-endian, low byte first: 0x01020304 gives 04 03 02 01. Negative values come
            // out in two's complement through the arithmetic shift and the unchecked byte cast: -1
            // gives FF FF FF FF, -256 gives 00 FF FF FF.
            byte[] _result = new byte[4];

            _result[0] = (byte)(i % 256); i >>= 8;
            _result[1] = (byte)(i % 256); i >>= 8;
            _result[2] = (byte)(i % 256); i >>= 8;
            _result[3] = (byte)(i % 256);

            return _result;
        }

        /// <summary>
        /// Nimmt den Datensatz aus einem byte-Muster entgegen.
        /// </summary>
        /// <param name="b">byte-Muster.</param>
        /// <returns></returns>
        private static int IntFromBytes(byte[] b)
        {
            // Reverses IntToBytes and needs at least 4 bytes. The last shift moves b[3] into the
            // sign bit, so FF FF FF FF reads back as -1.
            int _result = b[3];
            _result <<= 8;
            _result += b[2];
            _result <<= 8;
            _result += b[1];
            _result <<= 8;
            _result += b[0];
            
            return _result;
        }


        /// <summary>
        /// Arbeitet die Aktionsklasse auf das Speicher zerfallbare Kode um.
        /// </summary>
        /// <returns></returns>
        public byte[] BringToBytes()
        {
            List<byte> _result = new List<byte>();

            // The opcode takes two bytes, low byte first, the same way LoadFromBytes and CalcSize
            // read it.
            ushort _code = (ushort)Code;
            _result.Add((byte)(_code % 256)); _code >>= 8;
            _result.Add((byte)(_code % 256));

            // The opcode's high bits double as the parameter mask. For example, ioIfElse 0x0C4C
            // carries 0x0400 and 0x0800, so p1 and p2 follow: 2 + 4 + 4 = 10 bytes. ioTerminate
            // 0x0001 is 2 bytes. The order p1..p6 must stay the same in LoadFromBytes and
            // CalcSize.
            ParamCodeSeg _paramSegments = (ParamCodeSeg)Code;
            if (_paramSegments.HasFlag(ParamCodeSeg.p1))
                _result.AddRange(IntToBytes(this.p1));
            if (_paramSegments.HasFlag(ParamCodeSeg.p2))
                _result.AddRange(IntToBytes(this.p2));
            if (_paramSegments.HasFlag(ParamCodeSeg.p3))
                _result.AddRange(IntToBytes(this.p3));
            if (_paramSegments.HasFlag(ParamCodeSeg.p4))
                _result.AddRange(IntToBytes(this.p4));
            if (_paramSegments.HasFlag(ParamCodeSeg.p5))
                _result.AddRange(IntToBytes(this.p5));
            if (_paramSegments.HasFlag(ParamCodeSeg.p6))
                _result.AddRange(IntToBytes(this.p6));

            return _result.ToArray();
        }

        /// <summary>
        /// Liest aus einem byte-Muster die SnippetExcutionInstruction.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static SnippetExecutionInstruction LoadFromBytes(byte[] b)
        {
            SnippetExecutionInstruction _result = new SnippetExecutionInstruction();

            // b must start at the instruction and hold at least CalcSize(b) bytes, or indexing
            // throws. Any bytes after the instruction are ignored.
            ushort _code = b[1];
            _code <<= 8;
            _code += b[0];
            _result.Code = (InstructionOpCode)_code;

            // One scratch buffer is reused for every parameter. IntFromBytes returns a value, so
            // overwriting it afterwards is harmless.
            byte[] _b = new byte[4];
            int buf = 2;
            // Parameters without a flag keep their default of 0.
            ParamCodeSeg paramSegments = (ParamCodeSeg)_code;
            if (paramSegments.HasFlag(ParamCodeSeg.p1))
            {
                _b[0] = b[buf]; _b[1] = b[buf+1]; _b[2] = b[buf+2]; _b[3] = b[buf+3];
                buf += 4;
                _result.p1 = IntFromBytes(_b);
            }
            if (paramSegments.HasFlag(ParamCodeSeg.p2))
            {
                _b[0] = b[buf]; _b[1] = b[buf + 1]; _b[2] = b[buf + 2]; _b[3] = b[buf + 3];
                buf += 4;
                _result.p2 = IntFromBytes(_b);
            }

            if (paramSegments.HasFlag(ParamCodeSeg.p3))
            {
                _b[0] = b[buf]; _b[1] = b[buf + 1]; _b[2] = b[buf + 2]; _b[3] = b[buf + 3];
                buf += 4;
                _result.p3 = IntFromBytes(_b);
            }

            if (paramSegments.HasFlag(ParamCodeSeg.p4))
            {
                _b[0] = b[buf]; _b[1] = b[buf + 1]; _b[2] = b[buf + 2]; _b[3] = b[buf + 3];
                buf += 4;
                _result.p4 = IntFromBytes(_b);
            }

            if (paramSegments.HasFlag(ParamCodeSeg.p5))
            {
                _b[0] = b[buf]; _b[1] = b[buf + 1]; _b[2] = b[buf + 2]; _b[3] = b[buf + 3];
                buf += 4;
                _result.p5 = IntFromBytes(_b);
            }
            if (paramSegments.HasFlag(ParamCodeSeg.p6))
            {
                _b[0] = b[buf]; _b[1] = b[buf + 1]; _b[2] = b[buf + 2]; _b[3] = b[buf + 3];
                buf += 4;
                _result.p6 = IntFromBytes(_b);
            }

            return _result;
        }

        /// <summary>
        /// Berechnet die Größe der Instruktion vor dem Laden.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static int CalcSize(byte[] b)
        {
            // Returns -1 until the two opcode bytes are available. Only those two bytes are read,
            // so the result can be larger than b.Length; check this before calling LoadFromBytes.
            if (b.Count() < 2)
                return -1;

            ushort _code = b[1];
            _code <<= 8;
            _code += b[0];
            ParamCodeSeg paramSegments = (ParamCodeSeg)_code;

            // The size is 2 plus 4 per flagged parameter. For example, ioJump 0x0403 gives 6 and
            // ioInvokeFunction 0x0C51 gives 10.
            int _currSeek = 2;
            if (paramSegments.HasFlag(ParamCodeSeg.p1))
            {
                _currSeek += 4;
            }
            if (paramSegments.HasFlag(ParamCodeSeg.p2))
            {
                 _currSeek += 4;
            }
            if (paramSegments.HasFlag(ParamCodeSeg.p3))
            {
                _currSeek += 4;
            }
            if (paramSegments.HasFlag(ParamCodeSeg.p4))
            {
                _currSeek += 4;
            }
            if (paramSegments.HasFlag(ParamCodeSeg.p5))
            {
                _currSeek += 4;
            }
            if (paramSegments.HasFlag(ParamCodeSeg.p6))
            {
                _currSeek += 4;
            }

            return _currSeek;
        }

        /// <summary>
        /// Operationscode der auszuführenden Aktion
        /// </summary>
        public enum InstructionOpCode : ushort
        {
            /// <summary>
            /// Beende die VM.
            /// </summary>
            ioTerminate         = 0x00000001,
            /// <summary>
            /// Springe im den Code. p1 enthält die Bytes Sprungweite. Sprungweite ist richtungsabängig.
            /// </summary>
            ioJump              = 0x00000403,
            /// <summary>
            /// Starte die Funktion um einen Wert zu setzen. p1 ist der registrierte Index. Die Zielvariable muss in _instructionBuf(-1) hinterlegt.
            /// sein. Das Ergebnis wird in _instructionBuf gespeichert.
            /// </summary>
            ioPerformCalc       = 0x0000040B,
            /// <summary>
            /// Ist _instructionBuf true, überspringe die nächsten p1-Bytes.
            /// </summary>
            ioIf                = 0x0000044B,
            /// <summary>
            /// Ist _instructionBuf true, überspringe die nächsten p1-Bytes; andernfalls überspringe p2-Bytes.
            /// </summary>
            ioIfElse            = 0x00000c4C,
            /// <summary>
            /// Öffnet ein neues Fenster mit einer Messagebox, in der p1 als registrierte Ressource lieget. p2 ist die Schaltfläche(n) die der Windowsguide.
            /// anzeigen soll. p3 ist die Displayeroption die Windows anzeigen soll.
            /// </summary>
            ioMessage           = 0x00000414,
            /// <summary>
            /// Aufruf einer externen Dll-Funktion.
            /// </summary>
            ioLongCall          = 0x00000447,
            /// <summary>
            /// Berechnet den Ausdruck der registrierten Ressource p1 und legt das Ergebnis als Parameter auf den Stapel.
            /// </summary>
            ioLoadStackBase     = 0x00000450,
            /// <summary>
            /// Ruft die registrierte Funktion mit dem Namen aus Ressource p1 auf; Ressource p2 ist die Anzahl der Parameter vom Stapel.
            /// </summary>
            ioInvokeFunction    = 0x00000C51
        }

        /// <summary>
        /// Datensatzeigenschaft für SnippetExecutionInstruction.
        /// </summary>
        [Flags]
        internal enum ParamCodeSeg : ushort
        {
            /// <summary>
            /// Kein Parameter
            /// </summary>
            pX = 0x0000,
            /// <summary>
            /// Parameter 1
            /// </summary>
            p1 = 0x0400,
            /// <summary>
            /// Parameter 2
            /// </summary>
            p2 = 0x0800,
            /// <summary>
            /// Parameter 3
            /// </summary>
            p3 = 0x1000,
            /// <summary>
            /// Parameter 4
            /// </summary>
            p4 = 0x2000,
            /// <summary>
            /// Parameter 5
            /// </summary>
            p5 = 0x4000,
            /// <summary>
            /// Parameter 6
            /// </summary>
            p6 = 0x8000,
        }
    }
}
