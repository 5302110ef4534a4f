/*
 * WebSocket close status codes valued as in RFC 6455, from 1000 to 1015 with 1004 skipped.
 */
namespace AppWriter.WebSockets
{
    /// <summary>
    /// Specifies codes for client initiated close events.
    /// </summary>
    public enum CloseCode
    {
        NormalClosure = 1000,
        
        GoingAway = 1001,
        
        ProtocolError = 1002,
        
        UnsupportedData = 1003,

        /// <summary>
        /// Under RFC 6455, 1005, 1006 and 1015 only report a status locally and are never sent in a
        /// close frame.
        /// </summary>
        NoStatusReceived = 1005,

        AbnormalClosure = 1006,

        InvalidPayload = 1007,

        PolicyViolation = 1008,

        FrameTooLarge = 1009,

        MissingExtension = 1010,

        InternalError = 1011,

        ServiceRestart = 1012,

        TryAgainLater = 1013,

        BadGateway = 1014,

        TlsHandshake = 1015
    }
}
