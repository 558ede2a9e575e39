/*
 * Exceptions derived from the standard argument exceptions, passing the message and parameter name
 * straight to the base, so callers can catch these types separately.
 */
namespace Pelridex.PoemsApp
{
    public class AppArgumentException : ArgumentException
    {
        public AppArgumentException(string message) : base(message)
        {
        }

        public AppArgumentException(string message, string paramName) : base(message, paramName)
        {
        }
    }

    public class AppArgumentNullException : ArgumentNullException
    {
        public AppArgumentNullException(string paramName) : base(paramName)
        {
        }
    }
}
