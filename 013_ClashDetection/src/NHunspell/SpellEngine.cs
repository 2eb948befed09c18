using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

// The NHunspell classes that SpellChecker calls and the copy here lacked (only MarshalHunspellLib,
// the native libhunspell binding, was there): written from SpellChecker's calls on top of that binding.
namespace NHunspell
{
    /// <summary>
    /// One language of the engine: its code and its Hunspell dictionary (.dic) and affix (.aff) files.
    /// </summary>
    public class LanguageConfig
    {
        public string LanguageCode { get; set; }
        public string HunspellDictFile { get; set; }
        public string HunspellAffFile { get; set; }
    }

    /// <summary>
    /// The spell checker of one language: a native Hunspell handle over the language's files.
    /// </summary>
    public class SpellFactory : IDisposable
    {
        IntPtr handle;

        public SpellFactory(LanguageConfig config)
        {
            handle = MarshalHunspellLib.HunspellInit(config.HunspellAffFile, config.HunspellDictFile, null);
        }

        /// <summary>
        /// Adds a further dictionary file (a word count line, then one word per line).
        /// </summary>
        public void AddDictionary(string path)
        {
            MarshalHunspellLib.HunspellAddDictionary(handle, path);
        }

        public bool Spell(string word)
        {
            return MarshalHunspellLib.HunspellSpell(handle, word) != 0;
        }

        public bool Add(string word)
        {
            return MarshalHunspellLib.HunspellAdd(handle, word) == 0;
        }

        public bool Remove(string word)
        {
            return MarshalHunspellLib.HunspellRemove(handle, word) == 0;
        }

        public List<string> Suggest(string word)
        {
            var result = new List<string>();
            IntPtr list;
            int count = MarshalHunspellLib.HunspellSuggest(handle, out list, word);
            for (int i = 0; i < count; i++)
            {
                result.Add(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(list, i * IntPtr.Size)));
            }
            if (count > 0)
            {
                MarshalHunspellLib.HunspellFreeList(handle, ref list, count);
            }
            return result;
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                MarshalHunspellLib.HunspellFree(handle);
                handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// The languages' spell checkers by language code; each also loads the user dictionary when
    /// that file exists.
    /// </summary>
    public class SpellEngine : IDisposable
    {
        readonly Dictionary<string, SpellFactory> factories = new Dictionary<string, SpellFactory>();

        public string UserDictionaryPath { get; set; }

        /// <summary>
        /// Null for a language that was not added.
        /// </summary>
        public SpellFactory this[string languageCode]
        {
            get
            {
                SpellFactory factory;
                return languageCode != null && factories.TryGetValue(languageCode, out factory) ? factory : null;
            }
        }

        public void AddLanguage(LanguageConfig config)
        {
            var factory = new SpellFactory(config);
            if (!string.IsNullOrEmpty(UserDictionaryPath) && File.Exists(UserDictionaryPath))
            {
                factory.AddDictionary(UserDictionaryPath);
            }
            SpellFactory old;
            if (factories.TryGetValue(config.LanguageCode, out old))
            {
                old.Dispose();
            }
            factories[config.LanguageCode] = factory;
        }

        public void RemoveWords(IEnumerable<string> words)
        {
            foreach (var factory in factories.Values)
            {
                foreach (var word in words)
                {
                    factory.Remove(word);
                }
            }
        }

        public void Dispose()
        {
            foreach (var factory in factories.Values)
            {
                factory.Dispose();
            }
            factories.Clear();
        }
    }
}
