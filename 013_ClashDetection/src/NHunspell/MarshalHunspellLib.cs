/*
 * Declares raw P/Invoke bindings to the native Hunspell C API, mapping each named entry point in
 * libhunspell to an internal static method. A caller first obtains a handle from HunspellInit,
 * then passes it to every spell, stem, suggest, analyze, generate, add or remove call. String
 * lists returned through out pointers are released with HunspellFreeList, and the handle is
 * released last with HunspellFree.
 */
using System;
using System.Runtime.InteropServices;

namespace NHunspell
{
    internal static class MarshalHunspellLib
    {
        /// <summary>
        /// The name has no extension, so the runtime resolves the platform-specific library file
        /// name when it loads it.
        /// </summary>
        private const string HunspellLibraryName = "libhunspell";
        private const string HunspellAddEntryPoint = "Hunspell_add";
        private const string HunspellAddWithAffixEntryPoint = "Hunspell_add_with_affix";
        private const string HunspellAnalyzeEntryPoint = "Hunspell_analyze";
        private const string HunspellFreeEntryPoint = "Hunspell_destroy";
        private const string HunspellGenerateEntryPoint = "Hunspell_generate";
        private const string HunspellInitEntryPoint = "Hunspell_create_key";
        private const string HunspellRemoveEntryPoint = "Hunspell_remove";
        private const string HunspellSpellEntryPoint = "Hunspell_spell";
        private const string HunspellStemEntryPoint = "Hunspell_stem";
        private const string HunspellSuggestEntryPoint = "Hunspell_suggest";
        private const string HunspellFreeListEntryPoint = "Hunspell_free_list";
        private const string HunspellAddDictionaryEntryPoint = "Hunspell_add_dic";

        [DllImport(HunspellLibraryName, EntryPoint = HunspellAddEntryPoint)]
        internal static extern int HunspellAdd(IntPtr handle, string word);

        [DllImport(HunspellLibraryName, EntryPoint = HunspellAddWithAffixEntryPoint)]
        internal static extern int HunspellAddWithAffix(IntPtr handle, string word, string example);

        /// <summary>
        /// Analyze, Generate, Stem and Suggest write a native pointer to an array of strings into
        /// strings and return the number of entries; that array stays native memory until passed to
        /// HunspellFreeList with the same count.
        /// </summary>
        [DllImport(HunspellLibraryName, EntryPoint = HunspellAnalyzeEntryPoint)]
        internal static extern int HunspellAnalyze(IntPtr handle, out IntPtr strings, string word);

        [DllImport(HunspellLibraryName, EntryPoint = HunspellFreeEntryPoint)]
        internal static extern void HunspellFree(IntPtr handle);

        [DllImport(HunspellLibraryName, EntryPoint = HunspellGenerateEntryPoint)]
        internal static extern int HunspellGenerate(IntPtr handle, out IntPtr strings, string word, string word2);

        /// <summary>
        /// The returned handle is needed by every other binding here; once HunspellFree has been
        /// called it must not be used again.
        /// </summary>
        [DllImport(HunspellLibraryName, EntryPoint = HunspellInitEntryPoint)]
        internal static extern IntPtr HunspellInit(string affpath, string dpath, string key);

        [DllImport(HunspellLibraryName, EntryPoint = HunspellAddDictionaryEntryPoint)]
        internal static extern int HunspellAddDictionary(IntPtr handle, string path);

        [DllImport(HunspellLibraryName, EntryPoint = HunspellRemoveEntryPoint)]
        internal static extern int HunspellRemove(IntPtr handle, string word);

        /// <summary>
        /// In the Hunspell API a nonzero result means the word is accepted, and zero means it is
        /// not found.
        /// </summary>
        [DllImport(HunspellLibraryName, EntryPoint = HunspellSpellEntryPoint)]
        internal static extern int HunspellSpell(IntPtr handle, string word);

        [DllImport(HunspellLibraryName, EntryPoint = HunspellStemEntryPoint)]
        internal static extern int HunspellStem(IntPtr handle, out IntPtr strings, string word);

        [DllImport(HunspellLibraryName, EntryPoint = HunspellSuggestEntryPoint)]
        internal static extern int HunspellSuggest(IntPtr handle, out IntPtr strings, string word);

        /// <summary>
        /// The list pointer is passed by ref because the native function takes the address of the
        /// list pointer, not the list itself.
        /// </summary>
        [DllImport(HunspellLibraryName, EntryPoint = HunspellFreeListEntryPoint)]
        internal static extern void HunspellFreeList(IntPtr handle, ref IntPtr pointer, int n);
    }
}
