/*
 * Data for one language: id, names, reservLanguage, a defaultLan flag and an initially empty
 * string-to-string dictionary.
 */
using System.Collections.Generic;

public class Language {
    public string id;
    public string name;
    public string shortName;
    public string reservLanguage;
    public bool defaultLan;
    public Dictionary<string, string> dictionary = new Dictionary<string, string>();
}
