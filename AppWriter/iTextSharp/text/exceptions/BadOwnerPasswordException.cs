/*
 * Defines the exception for a rejected owner password, which specializes BadPasswordException with
 * either a default message or one given by the caller.
 */
namespace iTextSharp.text.exceptions
{
    public class BadOwnerPasswordException : BadPasswordException
    {
        public BadOwnerPasswordException()
            : base("Bad owner password")
        {
        }

        public BadOwnerPasswordException(string message)
            : base(message)
        {
        }
    }
}
