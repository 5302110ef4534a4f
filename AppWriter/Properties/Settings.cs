namespace AppWriter.Properties
{
    internal sealed partial class Settings
    {
        /// <summary>
        /// Saves one request at a time: the API client saves the machine id after each reply, and
        /// replies come in on several threads. Synchronized locks Save on .NET Framework; Mono's
        /// does not, and two saves at once leave user.config empty there.
        /// </summary>
        public override void Save()
        {
            lock (this)
            {
                base.Save();
            }
        }
    }
}
