namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Describes a login provider
    /// </summary>
    public enum ThirdPartyLoginProvider
    {
        /// <summary>
        /// A kmd Nexus user
        /// </summary>
        KmdNexus,

        /// <summary>
        /// A google user
        /// </summary>
        Google,

        /// <summary>
        /// A TextHelp Unilogin user
        /// </summary>
        TextHelpUniLogin,

        /// <summary>
        /// A Solleria Auth0 user with Feide connection
        /// </summary>
        SolleriaFeide,

        /// <summary>
        /// A Solleria Auth0 user with Microsoft connection
        /// </summary>
        SolleriaMicrosoft,

        /// <summary>
        /// A Solleria Auth0 user with Microsoft connection and ADFS domain hint
        /// </summary>
        SolleriaMicrosoftAdfs
    }
}
