using System;

namespace MyE911.Exceptions
{
    /// <summary>
    /// A request the server refused with 401.
    /// </summary>
    public class UnauthorizedServiceException : Exception
    {
        public UnauthorizedServiceException(string message) : base(message)
        {
        }
    }
}
