/*
 * Thrown by ExecutableByteCode.Execute when an ioIf or ioIfElse expression yields no boolean
 * value; each constructor passes its message, inner exception or serialization data straight to
 * Exception.
 */
using System;

namespace SnippetEngine
{
    public class ExpressionExecutionEngineException : Exception
    {
        public ExpressionExecutionEngineException() : base()
        {

        }

        public ExpressionExecutionEngineException(string message) : base (message)
        {

        }

        public ExpressionExecutionEngineException(string message, Exception inner)
            : base(message, inner)
        {

        }

        protected ExpressionExecutionEngineException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base (info, context)
        { 

        }
    }
}
