using AppWriter.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AppWriter.Readers
{
    /// <summary>
    /// Builds a reader for a window by trying each specialised Reader subclass in turn.
    /// </summary>
    public static class ReaderFactory
    {
        private static List<Type> _readerTypes;

        static ReaderFactory()
        {
            Type[] assemblyTypes;
            try
            {
                assemblyTypes = Assembly.GetExecutingAssembly().GetTypes();
            }
            catch (ReflectionTypeLoadException exc)
            {
                // Where WPF is missing (Mono) the windows' types can't load; the readers can.
                assemblyTypes = exc.Types.Where(t => t != null).ToArray();
            }

            // The two general fallbacks are left out here so they are only tried last and in a
            // fixed order.
            var types = assemblyTypes.Where(t => t.IsSubclassOf(typeof(Reader)) &&
                t.Name != typeof(AutomationReader).Name && t.Name != typeof(DefaultReader).Name && t.Name != typeof(Reader).Name);
            _readerTypes = types.ToList();
        }

        public static Reader CreateReader(IntPtr hWnd)
        {
            Reader reader;

            // Order follows reflection's type order; the first subclass whose TryParse succeeds
            // wins.
            foreach (var type in _readerTypes)
            {
                try
                {
                    // Every subclass needs a public constructor taking a single IntPtr. A reader
                    // whose constructor fails (the window's application can't be reached) is
                    // skipped like one that does not parse.
                    reader = (Reader)Activator.CreateInstance(type, hWnd);

                    if (reader.TryParse())
                    {
                        return reader;
                    }
                }
                catch (Exception exc)
                {
                    Logger.LogExeption(exc, exc.Message);
                    Console.WriteLine("Reader factory, tryparse exception " + exc.Message);

                    continue;
                }
            }

            reader = new AutomationReader(hWnd);

            if (reader.TryParse())
            {
                return reader;
            }

            // DefaultReader is returned without a TryParse check, so this never returns null.
            return new DefaultReader(hWnd);
        }
    }
}
