namespace AppWriter.Readers
{
    /// <summary>
    /// TriState enumeration.
    /// </summary>
    public enum MsoTriState
    {
        /// <summary>TriState enumeration. 1.</summary>
        msoCTrue = 1,
        /// <summary>TriState enumeration. 0.</summary>
        msoFalse = 0,
        /// <summary>TriState enumeration. -2.</summary>
        msoTriStateMixed = -2,
        /// <summary>TriState enumeration. -3.</summary>
        msoTriStateToggle = -3,
        /// <summary>TriState enumeration. -1.</summary>
        msoTrue = -1
    }
}
