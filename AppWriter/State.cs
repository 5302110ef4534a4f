namespace AppWriter
{
    /// <summary>
    /// Specifies a focus state.
    /// </summary>
    public enum State
    {
        /// <summary>
        /// Out of focus.
        /// </summary>
        OutOfFocus = 0,

        /// <summary>
        /// Setting focus to a control.
        /// </summary>
        SetFocusControl = 1
    }
}
