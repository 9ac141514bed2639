using System;
using System.Collections.Generic;
using LanguageExt;

namespace synchronizer.Tfs4jira2.Extensions
{
    public static class EitherExtensions
    {
        /// <summary>
        /// Enumerates the source and turns an exception thrown while producing an item into a Left
        /// value, then goes on with the next item, so one failing item does not stop the rest.
        /// Items produced normally become Right values.
        /// </summary>
        public static IEnumerable<Either<Exception, T>> CatchExceptions<T>(this IEnumerable<T> source)
        {
            using (var enumerator = source.GetEnumerator())
            {
                while (true)
                {
                    Either<Exception, T> next;
                    try
                    {
                        if (!enumerator.MoveNext())
                        {
                            yield break;
                        }
                        next = Prelude.Right<Exception, T>(enumerator.Current);
                    }
                    catch (Exception e)
                    {
                        next = Prelude.Left<Exception, T>(e);
                    }
                    yield return next;
                }
            }
        }
    }
}
