/*
 * Maps one database row onto properties through LINQ to SQL Column attributes; each attribute's
 * Name, not the property name, picks the column, e.g. PartOfSpeech reads pos and DictionaryId
 * reads dictionary_id.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;

namespace AppWriter.Dictionary
{
    public class Index
    {
        [Column(Name="id")] public int Id { get; set; }
        [Column(Name = "lemma")] public string Lemma { get; set; }
        [Column(Name = "inflection")] public string Inflection { get; set; }
        [Column(Name = "variation")] public string Variation { get; set; }
        [Column(Name = "pos")] public string PartOfSpeech { get; set; }
        [Column(Name = "dictionary_id")] public int DictionaryId { get; set; }
        [Column(Name = "offset")] public int Offset { get; set; }
        [Column(Name = "length")] public int Length { get; set; }
    }
}
