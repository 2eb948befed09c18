/*
 * Hunspell-based spell checking for text inputs, kept as a singleton. Construction loads the
 * language dictionaries listed in an XML config under streaming assets, then the user's added and
 * excluded word sets from the cache path; SpellFactory picks the engine for the current language
 * code on every access. Validate returns misspelled word ranges, DetermineIncorrectedWords decides
 * on each edit whether to rerun it, and HighlightIncorrectWords wraps the ranges in red color
 * tags, while HighlightedText2PlaneText and CursorCorrector convert caret positions between the
 * plain and tagged text. ShowContextMenu opens the suggestion menu, whose add and remove actions
 * update both the live engine and the word sets, which Dispose writes back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using aux;
using NHunspell;
using UnityEngine;
using UnityEngine.UI;

public sealed class SpellChecker : IDisposable
{
	const string spellCheckerConfigFileName = "spell.checker.config";
	const string userDictionaryName = "custom.dic";
	const string excludeWordsName = "exclude.dic";
	/// <summary>
	/// Seconds of inactivity after the last edit or caret move before the word under the caret is
	/// checked too.
	/// </summary>
	const float textChangingInterval = 1f;

	public static SpellChecker Instance { get { return LSingleton<SpellChecker>.Instance; } }
	public static SpellFactory Initialize()
	{
		var self = Instance;
		// Returns null when no singleton instance is available.
		return self?.SpellFactory;
	}
	public SpellFactory SpellFactory
	{
		get
		{
			var languageCode = TypeHelper.SpellCheckerLanguageCode;
			// Looked up on each access, so a change of language code takes effect on the next
			// check.
			return engine[languageCode];
		}
	}

	SpellEngine engine = new SpellEngine();
	Color incorrectWordColor = new Color(0.9607843f, 0.83137256f, 0.83137256f);
	Color correctWordColor = new Color(1f, 0.92941177f, 0.67058825f);

	public SpellChecker()
	{
		LoadCommonDictionaries();

		// The user dictionary path is given to the engine before the stored word sets are loaded.
		var path = Path.Combine(Platform.Instance.CachePath, userDictionaryName);
		engine.UserDictionaryPath = path;
		LoadUserDictionary();
	}
	void LoadCommonDictionaries()
	{
		var sourcePath = Path.Combine(Platform.StreamingAssetsPath, spellCheckerConfigFileName);
		var languages = LoadLanguages(sourcePath);
		// A missing or unreadable config leaves the engine with no languages; the error has
		// already been logged.
		if (languages == null || languages.Count == 0)
		{
			return;
		}
		foreach (var language in languages)
		{
			engine.AddLanguage(language);
		}
	}

	ICollection<LanguageConfig> LoadLanguages(string configPath)
	{
		try
		{
			using (var fileStream = File.Open(configPath, FileMode.Open, FileAccess.Read))
			{
				var settings = new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true };
				using (var xmlReader = XmlReader.Create(fileStream, settings))
				{
					var doc = new XmlDocument();
					doc.Load(xmlReader);
					var root = doc.DocumentElement;
					var path = GetPath(root);
					if (string.IsNullOrEmpty(path))
					{
						// A config without a path element yields null here, because reading
						// InnerText of the missing item throws inside GetPath.
						return null;
					}
					path = Platform.ReplacePathes(path);
					var languages = GetLanguages(root, path);
					return languages;
				}
			}
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			return null;
		}
	}
	static string GetPath(XmlElement root)
	{
		try
		{
			var path = root.GetElementsByTagName("path").Item(index: 0).InnerText;
			return path;
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			return null;
		}
	}
	static ICollection<LanguageConfig> GetLanguages(XmlElement root, string dictionaryPath)
	{
		try
		{
			var languages = new List<LanguageConfig>();
			// Every child of the first languages element needs code, dic and aff attributes; one
			// missing attribute discards the whole list and returns null.
			var list = root.GetElementsByTagName("languages").Item(index: 0).ChildNodes;
			foreach (XmlNode xmlNode in list)
			{
				var code = xmlNode.Attributes["code"].Value;
				var dic = xmlNode.Attributes["dic"].Value;
				var aff = xmlNode.Attributes["aff"].Value;
				var config = new LanguageConfig
				{
					LanguageCode = code,
					HunspellDictFile = Path.Combine(dictionaryPath, dic),
					HunspellAffFile = Path.Combine(dictionaryPath, aff)
				};
				languages.Add(config);
			}
			return languages;
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			return null;
		}
	}

	public void Dispose()
	{
		SaveUserDictionary();
	}
	~SpellChecker()
	{
		// The finalizer both releases the engine and saves the word sets to disk.
		engine.Dispose();
		Dispose();
	}

	public Color ShowContextMenu(Vector2 position, float lineHight, string word, Action<string> answer)
	{
		var hunspell = SpellFactory;
		var wordIsCorrect = hunspell.Spell(word);
		// Each action changes the stored set and the live engine, so the word's status changes at
		// once in this session.
		Action addAction = () =>
		{
			AddToUserDictionary(word);
			hunspell.Add(word);
		};
		Action removeAction = () =>
		{
			RemoveFromUserDictionary(word);
			hunspell.Remove(word);
		};
		var suggesionList = hunspell.Suggest(word);
		SuggesionContextMenu.Instance.Show(position, lineHight, word, wordIsCorrect, suggesionList, addAction, removeAction, answer);
		if (!wordIsCorrect)
		{
			return incorrectWordColor;
		}
		// The returned color tells the caller how to tint the word: one color for misspelled,
		// another for correct.
		return correctWordColor;
	}
	public void HideContexMenu()
	{
		SuggesionContextMenu.Controller.Instance.IsViewVisible = false;
	}

	void AddToUserDictionary(string word)
	{
		// The two sets stay disjoint: adding a word removes it from the excluded set, and removing
		// does the reverse.
		userWords.Add(word);
		excludeWords.Remove(word);
	}
	void RemoveFromUserDictionary(string word)
	{
		userWords.Remove(word);
		excludeWords.Add(word);
	}
	ICollection<string> userWords = new HashSet<string>();
	ICollection<string> excludeWords = new HashSet<string>();

	void LoadUserDictionary()
	{
		var appPath = Path.Combine(Platform.Instance.CachePath, userDictionaryName);
		userWords = LoadWords(appPath);

		var bPath = Path.Combine(Platform.Instance.CachePath, excludeWordsName);
		excludeWords = LoadWords(bPath);
		// Excluded words are taken out of the engine right after loading, so they are reported as
		// misspelled.
		engine.RemoveWords(excludeWords);
	}
	void SaveUserDictionary()
	{
		var appPath = Path.Combine(Platform.Instance.CachePath, userDictionaryName);
		SaveWords(userWords, appPath);

		var bPath = Path.Combine(Platform.Instance.CachePath, excludeWordsName);
		SaveWords(excludeWords, bPath);
	}
	ICollection<string> LoadWords(string path)
	{
		var result = new HashSet<string>();
		if (!File.Exists(path))
		{
			return result;
		}
		try
		{
			using (var fileStream = File.Open(path, FileMode.Open, FileAccess.Read))
			{
				using (var reader = new StreamReader(fileStream, Encoding.UTF8))
				{
					// The file holds a count line and then one word per line; for example "2",
					// "foo", "bar" gives {foo, bar}, and reading stops at the first empty line or
					// end of file, not at the count.
					var countString = reader.ReadLine();
					int count = 0;
					if (string.IsNullOrEmpty(countString) || !int.TryParse(countString, out count))
					{
						// A missing or non-numeric count line gives an empty set.
						return result;
					}
					do
					{
						var s = reader.ReadLine();
						if (string.IsNullOrEmpty(s))
						{
							break;
						}
						result.Add(s);
					} while (true);
				}
			}
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
		}
		return result;
	}
	/// <summary>
	/// An empty set writes a zero count, replacing the file from the last save.
	/// </summary>
	void SaveWords(ICollection<string> collection, string path)
	{
		var count = collection.Count;
		if (count < 0)
		{
			return;
		}
		try
		{
			// FileMode.Create truncates any existing file, so each save replaces the whole set.
			using (var fileStream = File.Open(path, FileMode.Create, FileAccess.Write))
			{
				using (var writer = new StreamWriter(fileStream, Encoding.UTF8))
				{
					writer.WriteLine(count);
					foreach (var s in collection)
					{
						writer.WriteLine(s);
					}
				}
			}
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
		}
	}

	public ICollection<RangeInt> Validate(string text, int cursorIndexPos, bool currentWordChanged, bool elapsedTimeGreaterThenThreshold)
	{
		if (string.IsNullOrEmpty(text))
		{
			// Empty text gives null, while text without any words gives an empty list.
			return null;
		}
		var result = new List<RangeInt>();
		var groups = WordsRegex.Matches(text);
		if (groups == null || groups.Count == 0)
		{
			return result;
		}
		var hunspell = SpellFactory;
		foreach (Match group in groups)
		{
			if (group.Success)
			{
				var word = group.Value;
				var correct = hunspell.Spell(word);
				if (!correct)
				{
					// The word containing the caret, with both ends counted as inside (caret 4 in
					// "helo" at index 0 counts), is left out while the caret stays in it and the
					// interval has not passed.
					var currentWordHasBeenChanged = !currentWordChanged && group.Index <= cursorIndexPos && cursorIndexPos <= group.Index + group.Length;
					var hasBeenRefreshPeriodPassed = !elapsedTimeGreaterThenThreshold;
					var isRectificationNeeded = currentWordHasBeenChanged && hasBeenRefreshPeriodPassed;
					if (!isRectificationNeeded)
					{
						var rect = new RangeInt(group.Index, group.Length);
						result.Add(rect);
					}
				}
			}
		}
		return result;
	}
	public static ICollection<RangeInt> DetermineIncorrectedWords
		(InputField.ParamsOfEditedText currentParams, ref InputField.ParamsOfEditedText cachedParams, ICollection<RangeInt> previousIncorrectedWordIndexes)
	{
		var isCursorMoved = currentParams.caretPosition != cachedParams.caretPosition;
		var isTextChanged = currentParams.text != cachedParams.text;

		var currentWordHasBeenChanged = false;
		if (isCursorMoved)
		{
			var currentWordBegin = StringExtension.FindCurrentWordBegin(currentParams.text, currentParams.caretPosition);
			var currentWordEnd = StringExtension.FindCurrentWordEnd(currentParams.text, currentParams.caretPosition);
			// True when the caret moved without a text change and its old position lies before the
			// current word's start or after its end, that is, the caret left the word.
			currentWordHasBeenChanged = !isTextChanged && (currentWordBegin > cachedParams.caretPosition || currentWordEnd < cachedParams.caretPosition);
		}

		// The reference time is the current modification time when anything changed, otherwise the
		// time of the last cached change.
		var cachedRefreshTime = isTextChanged || isCursorMoved? currentParams.modificationTime : cachedParams.modificationTime;
		var elapsedTimeGreaterThenThreshold = Time.realtimeSinceStartup - cachedRefreshTime > textChangingInterval;

		// Validation reruns after a text change, after the caret leaves a word, or once more than
		// a second has passed since the last change, and then on every call until the next change;
		// otherwise the previous ranges are reused.
		var incorrectedWordIndexes = isTextChanged || currentWordHasBeenChanged || elapsedTimeGreaterThenThreshold?
			Instance.Validate(currentParams.text, currentParams.caretPosition, currentWordHasBeenChanged, elapsedTimeGreaterThenThreshold)
			: previousIncorrectedWordIndexes;
		// The cache changes only on an edit or caret move, so its modification time keeps marking
		// the last change for the elapsed check.
		if (isTextChanged || isCursorMoved)
		{
			cachedParams.modificationTime = currentParams.modificationTime;
			cachedParams.text = currentParams.text;
			cachedParams.caretPosition = currentParams.caretPosition;
		}
		return incorrectedWordIndexes;
	}

	/// <summary>
	/// A word is a run of word characters, apostrophes or backticks, so "don't" is one match.
	/// </summary>
	public static Regex WordsRegex = new Regex(@"(?<word>(\w|'|`)+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
	/// <summary>
	/// Matches an 8-hex-digit color tag, its closing tag and bold or italic tags.
	/// </summary>
	public static Regex RichTextTagsRegex = new Regex(@"(?<tag><(color=#[0-9A-Fa-f]{8}|/color|b|/b|i|/i)>)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

	const string startHightligtingTag = "<color=#ff0000ff>";
	const string endHightligtingTag = "</color>";
	/// <summary>
	/// Shared by all calls; the result is copied out with ToString before returning.
	/// </summary>
	static readonly StringBuilder highlighterBuffer = new StringBuilder(1024);
	public static string HighlightIncorrectWords(string text, int indexOffset, ICollection<RangeInt> incorrectedWords)
	{
		if (incorrectedWords == null || incorrectedWords.Count == 0)
		{
			return text;
		}
		if (string.IsNullOrEmpty(text))
		{
			return text;
		}
		highlighterBuffer.Length = 0;
		highlighterBuffer.Append(text);
		int offset = 0;
		try
		{
			foreach (var rangeInt in incorrectedWords)
			{
				// Ranges are in full-text positions and text is a window starting at indexOffset;
				// for example offset 10 and range 8..13 on a 20-character window gives -2..3,
				// clipped to 0..3.
				var from = rangeInt.start - indexOffset;
				var to = rangeInt.end - indexOffset;
				// Ranges that end at or before the window start are skipped.
				if (from >= 0 || to > 0)
				{
					if (from >= text.Length)
						continue;
					from = Math.Max(from, 0);
					to = Math.Min(to, text.Length);
					var rangeLength = to - from;
					if (rangeLength <= 0)
						continue;
					var word = text.Substring(from, rangeLength);
					var highlightedWord = string.Format("{0}{1}{2}", startHightligtingTag, word, endHightligtingTag);
					// The replacement is confined to the word's span, shifted by tags already
					// inserted, so ranges must come in ascending order, as Validate produces them.
					highlighterBuffer.Replace(word, highlightedWord, from + offset, rangeLength);
					// Each wrapped word lengthens the buffer by 25 characters: 17 for the opening
					// tag and 8 for the closing tag.
					offset += startHightligtingTag.Length + endHightligtingTag.Length;
				}
			}
		}
		catch (Exception ex)
		{
			// On an exception the partly tagged buffer is still returned.
			Debug.LogException(ex);
		}
		return highlighterBuffer.ToString();
	}

	class RangeIntComparer : IComparer<RangeInt>
	{
		public static RangeIntComparer Instance { get { return LSingleton<RangeIntComparer>.Instance; } }
		/// <summary>
		/// Orders ranges by start only; equal starts compare as equal whatever their length.
		/// </summary>
		public int Compare(RangeInt x, RangeInt y)
		{
			if (x.start < y.start)
				return -1;
			if (x.start > y.start)
				return 1;
			return 0;
		}
	}

	public static int HighlightedText2PlaneText(string text, int highlightedTextPos)
	{
		// For example in "<color=#ff0000ff>ab</color>" position 18 ('b') gives 18 - 17 = 1,
		// because only the opening tag lies wholly before it.
		var lastCorrection = CountHighlightCorrection(text, highlightedTextPos);
		return highlightedTextPos - lastCorrection;
	}
	static int CountHighlightCorrection(string text, int pos)
	{
		var from = pos;
		var count = 0;
		// LastIndexOf needs the whole tag inside 0..from, so restarting at a found index moves to
		// earlier tags and the loop ends at -1; pos must be a valid index into text.
		while ((from = text.LastIndexOf(startHightligtingTag, from)) >= 0)
		{
			count += startHightligtingTag.Length;
		}
		from = pos;
		while ((from = text.LastIndexOf(endHightligtingTag, from)) >= 0)
		{
			count += endHightligtingTag.Length;
		}
		return count;
	}

	/// <summary>
	/// Maps a plain-text caret to its position in the tagged text; for example one range 0..4 gives
	/// caret 2 → 19 and caret 4 → 29.
	/// </summary>
	public static int CursorCorrector(int planeTextCursorPosition, int fromIndex, ICollection<RangeInt> incorrectedWordIndexes)
	{
		if (incorrectedWordIndexes == null || incorrectedWordIndexes.Count == 0)
		{
			return planeTextCursorPosition;
		}
		int offset = 0;
		foreach (var rangeInt in incorrectedWordIndexes)
		{
			// Ranges ending at or before fromIndex add nothing, in line with the window skip in
			// HighlightIncorrectWords.
			if (rangeInt.end <= fromIndex)
			{
				continue;
			}
			if (rangeInt.start <= planeTextCursorPosition)
			{
				offset += startHightligtingTag.Length;
			}
			if (rangeInt.end <= planeTextCursorPosition)
			{
				offset += endHightligtingTag.Length;
			}
		}
		return planeTextCursorPosition + offset;
	}
}
