namespace AppWriter.Login
{
    /// <summary>
    /// Interface for HTML Response.
    /// </summary>
    public interface IHtmlResponse
    {
        /// <summary>
        /// Gets the login succes html.
        /// </summary>
        /// <param name="cultureName">The name of the culture.</param>
        /// <returns>Login success in html</returns>
        string GetLoginSuccessHtml(string cultureName);

        /// <summary>
        /// Gets the login failure html.
        /// </summary>
        /// <param name="cultureName">The name of the culture.</param>
        /// <param name="errorCode">The error code.</param>
        /// <returns>Login failure in html</returns>
        string GetLoginFailureHtml(string cultureName, string errorCode);
    }
}
