using System;
using System.Collections.Generic;
using System.Linq;

namespace AppWriter.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception followed by all its inner exceptions, those of an AggregateException included.
        /// </summary>
        public static IEnumerable<Exception> Flatten(this Exception exception)
        {
            if (exception == null)
            {
                yield break;
            }
            yield return exception;
            var inner = exception is AggregateException aggregate ? aggregate.InnerExceptions : (IEnumerable<Exception>)new[] { exception.InnerException };
            foreach (var child in inner.SelectMany(e => e.Flatten()))
            {
                yield return child;
            }
        }
    }
}
