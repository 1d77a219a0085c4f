/*
 * Turns an exception and its whole InnerException chain into a failed OperationResult whose
 * Message lists location, message and stack trace for each level.
 */
using System;
using System.Text;

namespace Crypto.Lib {
    public class ExceptionFormatter
    {
        public static OperationResult FormatException(string v, Exception e) 
        {
            // The outer exception is the unnumbered first entry, so nested ones start at 2: two
            // inner exceptions print as levels 2 and 3.
            int level = 2;
            StringBuilder exceptionMessageBuilder = new StringBuilder();
            exceptionMessageBuilder.AppendLine("An error occurred at: " + v);
            exceptionMessageBuilder.AppendLine("Message: " + e.Message);
            exceptionMessageBuilder.AppendLine("StackTrace: " + e.StackTrace);
            Exception innerException = e.InnerException;
            while (innerException != null)
            {
                exceptionMessageBuilder.AppendLine(string.Format("Exception level {0}", level));
                exceptionMessageBuilder.AppendLine("Message: " + innerException.Message);
                exceptionMessageBuilder.AppendLine("StackTrace: " + innerException.StackTrace);
                level++;
                innerException = innerException.InnerException;
            }
            return new OperationResult { Success = false, Message = exceptionMessageBuilder.ToString() };
        }
    }
}
