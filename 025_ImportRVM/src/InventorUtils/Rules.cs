using System.Collections.Generic;

namespace InventorUtils
{
    /// <summary>
    /// Rename rules for exported names: each rule replaces one text with another, in the order given.
    /// </summary>
    public class Rules
    {
        private readonly List<KeyValuePair<string, string>> _replacements;

        public Rules(List<KeyValuePair<string, string>> replacements)
        {
            _replacements = replacements;
        }

        public string convert(string name)
        {
            foreach (var r in _replacements)
                name = name.Replace(r.Key, r.Value);
            return name;
        }
    }
}
