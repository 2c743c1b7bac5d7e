using System;

namespace QuasaRo.Import.Core.Models
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception's message followed by those of its inner exceptions, one a line.
        /// </summary>
        public static string GetMessageTree(this Exception exception)
        {
            var message = exception.Message;
            for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                message += "\n" + inner.Message;
            }
            return message;
        }
    }
}
