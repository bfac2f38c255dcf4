/*
 * Defines the error and result types handed out of snippet compilation, each able to round-trip
 * through .NET binary serialization. CompilationErrorPosition carries a reason text, a numeric ID
 * and an error category. SnippetCompilationException wraps one such position and stores it as a
 * nested object next to the base exception data. CompilationDelegateResult holds a single Cancel
 * flag. In each type, the keys written by GetObjectData must match the ones read by the protected
 * deserialization constructor.
 */
using System;
using System.Text;
using System.Runtime.Serialization;

namespace SnippetEngine
{
    [Serializable()]
    public class CompilationErrorPosition : ISerializable
    {
        /// <summary>
        /// Members take the implicit values 0 to 5 in declaration order, and it is these numbers
        /// that get serialized, so reordering or inserting members changes the meaning of stored
        /// data.
        /// </summary>
        public enum CompilationErrorType
        {
            WrongWireSetting,
            ExpressionCompilation,
            IllegalSnippSheet,
            IllegalCompilerUsage,
            NoError,
            CompilationHints
        }

        public string Raison;

        public long ID;

        /// <summary>
        /// The formatter calls this constructor when deserializing, reading the same three keys
        /// that GetObjectData writes.
        /// </summary>
        protected CompilationErrorPosition(SerializationInfo info, StreamingContext context)
        {
            Raison = info.GetString("Raison");
            ID = info.GetInt32("id");
            compilationErrorType = (CompilationErrorType)info.GetInt16("cErrType");
        }

        public CompilationErrorPosition(string raison, long id, CompilationErrorType ErrorType)
        {
            this.Raison = raison;
            this.ID = id;
            compilationErrorType = ErrorType;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Raison", Raison);
            info.AddValue("id", ID);
            // The category is stored as its numeric value narrowed to a short and cast back to the
            // enum on reading.
            info.AddValue("cErrType", (short)compilationErrorType);
        }

        public CompilationErrorType compilationErrorType;
    }

    /// <summary>
    /// The error position is carried alongside the usual exception state, so catch handlers can
    /// read the category and reason from ErrorPosition.
    /// </summary>
    [Serializable()]
    public class SnippetCompilationException : Exception
    {
        private CompilationErrorPosition errorPosition;

        public CompilationErrorPosition ErrorPosition
        {
            get
            {
                return errorPosition;
            }
        }

        /// <summary>
        /// No message is passed, so Message falls back to the default text of the base Exception.
        /// </summary>
        public SnippetCompilationException(CompilationErrorPosition position)
        {
            errorPosition = position;
        }

        public SnippetCompilationException(string message, CompilationErrorPosition position) : base(message)
        {
            errorPosition = position;
        }

        public SnippetCompilationException(string message, Exception inner, CompilationErrorPosition position) : base(message, inner)
        {
            errorPosition = position;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The position is added as an object, so the formatter serializes it through its own
            // GetObjectData under the key "errorPos".
            info.AddValue("errorPos", errorPosition);
        }

        protected SnippetCompilationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the nested position back under the same key that GetObjectData uses.
            errorPosition = (CompilationErrorPosition)info.GetValue("errorPos", typeof(CompilationErrorPosition));
        }
    }

    [Serializable()]
    public class CompilationDelegateResult : ISerializable
    {
        /// <summary>
        /// The public constructor sets this to false, and the value round-trips under the key
        /// "cancelValue".
        /// </summary>
        public bool Cancel { get; set; }

        public CompilationDelegateResult()
        {
            Cancel = false;
        }

        protected CompilationDelegateResult(SerializationInfo info, StreamingContext context)
        {
            Cancel = info.GetBoolean("cancelValue");
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("cancelValue", Cancel);
        }
    }
}
