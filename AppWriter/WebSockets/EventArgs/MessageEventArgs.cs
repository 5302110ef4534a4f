/*
 * Carries one received text message, which handlers parse as JSON.
 */
namespace AppWriter.WebSockets.EventArgs
{
    public class MessageEventArgs
    {
        public string Message;

        public MessageEventArgs(string message)
        {
            Message = message;
        }
    }
}
