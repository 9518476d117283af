//https://stackoverflow.com/questions/20157674/creating-your-own-custom-exception-type-in-c-sharp

using System;

namespace ELVIRO
{
    /// <summary>
    /// Adds no members of its own. Each constructor hands any message and inner exception straight
    /// to the base Exception.
    /// </summary>
    public class DisplayNotInitializedException : Exception
    {
        public DisplayNotInitializedException()
        {
        }

        public DisplayNotInitializedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying failure available as InnerException.
        /// </summary>
        public DisplayNotInitializedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
