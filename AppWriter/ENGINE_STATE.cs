namespace AppWriter
{
    /// <summary>
    /// Whether the writing engine follows the window being typed in: active from the first key
    /// typed in a window, inactive when another window comes to the foreground.
    /// </summary>
    public enum ENGINE_STATE
    {
        ENGINE_ACTIVE,
        ENGINE_INACTIVE
    }
}
