/*
 * A keyed list of string entries with a name and an enabled flag, created empty and disabled, plus
 * a list that finds glossaries by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace AppWriter.GarveTec_API
{
    [Serializable]
    public class Glossary

    {

        public string Name { get; set; }
        public string Key { get; set; }
        public List<string> Entries;
        public bool Enabled;

        public Glossary(string key)

        {
            Key = key;
            Name = "";
            Entries =  new List<string>();
            Enabled = false;

        }
    }

    [Serializable]
    public class Glossaries : List<Glossary>
    {
        public Glossary GetGlossaryByKey(string key)

        {
            // Returns the first glossary whose key is exactly equal, or null when none matches.
            return this.Where(glossary => glossary.Key == key).FirstOrDefault();
        }
    }
}
