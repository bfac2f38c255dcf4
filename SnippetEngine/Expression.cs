/*
 * Represents one instruction of compiled expression code as a type tag plus an optional operand,
 * and converts it to and from a compact byte form. For call, constant and set instructions the
 * operand is not written inline. It is written as a 16-bit index obtained from the caller's
 * Packressource delegate, and on reading PopRessource resolves that index back to an object, so
 * writer and reader need matching resource tables. Every other instruction is a single byte.
 * ExpressionCompilationException is the error raised for malformed expression text.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Runtime.Serialization;

namespace SnippetEngine
{
    public class Expression
    {
        public delegate short Packressource(object o);
        public delegate object PopRessource(short i);

        public ExpressionType expressionType;
        public object Value;

        /// <summary>
        /// Writes the type byte first, then, only for etCall, etConst and etSet, the resource index
        /// with its low byte first.
        /// </summary>
        public void WriteToStream(Stream bw, Packressource packressource)
        {
            byte data = (byte)expressionType;
            bw.WriteByte(data);
            if (expressionType == ExpressionType.etCall || expressionType == ExpressionType.etConst || expressionType == ExpressionType.etSet)
            {
                short index = packressource(Value);
                // Example: index 300 gives 300 % 256 = 44 and 300 >> 8 = 1, so the bytes written
                // are 44 and then 1.
                data = (byte)(index % 256);
                bw.WriteByte(data);
                index >>= 8;
                data = (byte)index;
                bw.WriteByte(data);
            }
        }

        /// <summary>
        /// Mirror of WriteToStream: it reads the type byte and, for the same three types, two index
        /// bytes, then asks popRessource for the operand. Any other type leaves Value null.
        /// </summary>
        public static Expression ReadExpressionFromStream(BinaryReader br, PopRessource popRessource)
        {
            byte data = br.ReadByte();
            ExpressionType type = (ExpressionType)data;
            Expression expression = new Expression();
            expression.expressionType = type;
            if (type == ExpressionType.etCall || type == ExpressionType.etConst || type == ExpressionType.etSet)
            {
                data = br.ReadByte();
                short index = data;
                // Rebuilds the index from the example above as 44 + (1 << 8) = 300.
                index += (short)(br.ReadByte() << 8);
                expression.Value = popRessource(index);
            }
            return expression;
        }
    }

    public class ExpressionCompilationException : Exception
    {
        public ExpressionCompilationException()
        {
            }

        public ExpressionCompilationException(string message) : base(message)
        {
            }

        public ExpressionCompilationException(string message, Exception inner) : base(message, inner)
        {
            }

        protected ExpressionCompilationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            }
        }
    }
