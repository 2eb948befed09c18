/*
 * Represents a revision-controlled file identifier written as "name/revision" and builds or parses
 * names tagged after a '|'. The string constructor and ToString convert between the two forms.
 * MakeNameDate and MakeNameCrc append a timestamp or CRC after '|', and ExtractName strips that
 * tag again.
 */
using System;
using amazon.lib;
using vim;
using ralveto;
using ralveto.db;
using System.Numerics;
using System.IO.Compression;
using SQLite;
using Content = ralveto.db.Content;

namespace ralveto
{
    public class ProjectFile
    {
        private const char SceneDelimiter = '/';
        private const char Delimiter = '|';

        public string name;
        public string revision;

        public ProjectFile()
        {
        }

        /// <summary>
        /// "Tower/12" yields name "Tower" and revision "12". "Tower" or "a/b/c" throws
        /// ArgumentException, while "Tower/" is accepted with an empty revision.
        /// </summary>
        public ProjectFile(string str)
        {
            if (string.IsNullOrEmpty(str))
                throw new ArgumentException("Invalid argument to create File for Revision Control!");
            var split = str.Split(SceneDelimiter);
            if (split.Length != 2)
                throw new ArgumentException("Invalid argument to create File for Revision Control!");
            name = split[0];
            revision = split[1];
        }

        public override string ToString()
        {
            return name + SceneDelimiter + revision;
        }

        public static string MakeNameDate(string name, DateTime date)
        {
            // The "s" format is culture-independent and sorts chronologically as text.
            return name + Delimiter + date.ToString("s");
        }

        public static string MakeNameCrc(string name, long crc)
        {
            return name + Delimiter + crc;
        }

        public static string ExtractName(string fullName)
        {
            // The last '|' takes priority, so "a|b/c" gives "a" and "Tower|123" gives "Tower".
            // Only without any '|' does "Tower/12" fall back to '/', giving "Tower".
            var split = fullName.LastIndexOf(Delimiter);
            if (split < 0)
            {
                split = fullName.LastIndexOf(SceneDelimiter);
                if (split < 0)
                    throw new ArgumentException(string.Format("Invalid argument to get project name for Revision Control: {0}", fullName));
            }
            return fullName.Substring(0, split);
        }
    }
}
