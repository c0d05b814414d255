/*
 * Pairs one language with a list of version numbers that starts empty.
 */
using System.Collections.Generic;

namespace RallaTro.IO.Data.DataModels
{
    public class ContentVersionMapDataModel
    {
        public LanguageDataModel Language { get; set; }

        public List<int> VersionNumbers { get; set; } = new List<int>();
    }
}
