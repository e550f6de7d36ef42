/*
 * Passes a value to a function and returns its result, so calls read left to right.
 */
using System;

namespace ElteLix.Library.ExtensionMethods
{
    public static class GenericExtensions
    {
        public static TOutput Pipe<TInput, TOutput>(this TInput input, Func<TInput, TOutput> output)
        {
            return output.Invoke(input);
        }
    }
}
