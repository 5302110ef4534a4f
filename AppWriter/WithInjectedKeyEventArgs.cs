using System.Windows.Forms;

namespace AppWriter
{
    /// <summary>
    /// A key of the global keyboard hook. Injected is true for input that a program sent (for
    /// example SendKeys), not the keyboard. A handler that sets Handled keeps the key from the
    /// application.
    /// </summary>
    public class WithInjectedKeyEventArgs : KeyEventArgs
    {
        public bool Injected { get; }

        public WithInjectedKeyEventArgs(Keys keyData, bool injected) : base(keyData)
        {
            Injected = injected;
        }
    }
}
