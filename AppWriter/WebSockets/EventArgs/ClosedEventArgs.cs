/*
 * Holds a close code and optional reason, which SttManager checks to spot abnormal closes.
 */
namespace AppWriter.WebSockets.EventArgs
{
    public class ClosedEventArgs
    {
        public int Code;
        public string Reason;

        public ClosedEventArgs(int code, string reason = null)
        {
            Code = code;
            Reason = reason;
        }
    }
}
