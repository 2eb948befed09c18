/*
 * Draws and edits an IMGUI text field by hand on Unity's TextEditor state, with right-to-left
 * support. Each call reloads the editor from the caller's text, clamps indices and updates
 * horizontal scroll, then handles the current event. Mouse events move the cursor and selection
 * under FocusManager's hot control, key events edit, and repaint draws a converted copy. Callers
 * keep the returned string and pass it back on the next call.
 */
using System;
using aux;
using ui.common;
using UnityEngine;

namespace ui.text
{
	public static class Visualizer
	{
		/// <summary>
		/// Returns the advance of 'w' in the font, 10 if the font has no 'w', and 0 for a null
		/// font; TextField adds it to the wrap width, so a width of 200 with an advance of 8 wraps
		/// at 208.
		/// </summary>
		public static float GetWrapCorrection(Font font)
		{
			if(font == null)
				return 0;
			
			var wordInfo = new CharacterInfo();
			var wordAdvance = 10f;
			if(font.GetCharacterInfo('w', out wordInfo))
				wordAdvance = wordInfo.advance;

			return wordAdvance;
		}
		public static string TextField(Event current, Rect position, int id, string text, bool multiline, int maxLength, GUIStyle style, Func<string, int, string> incorrectWordProcessor, Func<int, int> cursorCorrector)
		{
			var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
			if(editor == null)
				return text;

			// Reloaded every call because a focused repaint leaves the converted display text in
			// the editor.
			editor.text = ClampString(text, maxLength);
			editor.position = position;
			editor.style = style;
			editor.multiline = multiline;
			editor.controlID = id;
			editor.ClampPos2();
			editor.RecalculateScrollOffset();
			var Changed = false;
			switch(current.type)
			{
				case EventType.MouseDown:
					if(position.Contains(current.mousePosition))
					{
						// Taking hot control is what lets later drag and mouse-up events for this
						// id act.
						Singleton<FocusManager>.Instance.HotControl = id;
						editor.MoveCursorToPosition(current.mousePosition);
						if(current.clickCount == 2 && GUI.skin.settings.doubleClickSelectsWord)
						{
							editor.SelectCurrentWord();
							editor.DblClickSnap(TextEditor.DblClickSnapping.WORDS);
							editor.MouseDragSelectsWholeWords(true);
						} else if(current.clickCount == 3 && GUI.skin.settings.tripleClickSelectsLine)
						{
							editor.SelectCurrentParagraph();
							editor.MouseDragSelectsWholeWords(true);
							editor.DblClickSnap(TextEditor.DblClickSnapping.PARAGRAPHS);
						}
					}
					break;

				case EventType.MouseUp:
					if(Singleton<FocusManager>.Instance.HotControl == id)
					{
						editor.MouseDragSelectsWholeWords(false);
						Singleton<FocusManager>.Instance.HotControl = 0;
					}

					break;

				case EventType.MouseDrag:
					if(Singleton<FocusManager>.Instance.HotControl == id)
					{
						if(current.shift)
							editor.MoveCursorToPosition(current.mousePosition);
						else
							editor.SelectToPosition(current.mousePosition);
					}

					break;

				case EventType.KeyDown:
					if(editor.HandleKeyEvent(current))
					{
						Changed = true;
					} else
					{
						// Tab returns the unchanged text without raising GUI.changed.
						if(current.keyCode == KeyCode.Tab || current.character == '\t')
							return text;

						var c = current.character;

						// 'return'
						if(c == '\n' && !multiline && !current.alt)
							break;

						var font = style.font;
						if(font == null)
							font = GUI.skin.font;

						// Characters the font cannot draw are dropped; a zero character while the
						// IME is composing clears the selection instead.
						if(font.HasCharacter(c) || c == '\n')
						{
							editor.Insert(c);
							Changed = true;
						} else if(c == 0)
						{
							// IME composition
							if(Input.compositionString.Length > 0)
							{
								editor.ReplaceSelection(string.Empty);
								Changed = true;
							}
						}
					}

					if(Changed)
					{
						GUI.changed = true;
					}

					// Only key events replace the returned text, clamped again to maxLength.
					text = ClampString(editor.text, maxLength);
					break;

				case EventType.Repaint:
					fontInfo.Font = editor.style.font;
					fontInfo.FontSize = editor.style.fontSize;
					fontInfo.FontStyle = editor.style.fontStyle;
					var hasKeyboardControl = FocusManager.Instance.KeyboardControl == id;
					// The processor receives the raw text and cursor, and its result is what gets
					// drawn.
					var realText = incorrectWordProcessor != null ? incorrectWordProcessor(text, editor.cursorIndex) : text;

					realText = multiline
						? UnityHelpers.RTLConvert(realText, position.width + GetWrapCorrection(editor.style.font), fontInfo)
						: UnityHelpers.RTLConvert(realText);

					var wordWrapBackup = editor.style.wordWrap;
					var cursorIndexBackup = editor.cursorIndex;
					var selectCursorIndexBackup = editor.selectIndex;

					// While focused, the editor temporarily holds the display text, with cursor
					// and selection mapped through cursorCorrector, so the caret lands over the
					// converted string.
					if(hasKeyboardControl)
					{
						var cursorIndex = cursorCorrector != null ? cursorCorrector(editor.cursorIndex) : editor.cursorIndex;
						var selectIndex = cursorCorrector != null ? cursorCorrector(editor.selectIndex) : editor.selectIndex;
						editor.text = realText;
						editor.cursorIndex = cursorIndex;
						editor.selectIndex = selectIndex;
					}

					if(UnityHelpers.IsRTLEnabled)
						editor.style.wordWrap = false;

					// Restores word wrap and the raw indices after drawing, even if drawing
					// throws.
					using(new ActionDisposer(() =>
					{
						editor.style.wordWrap = wordWrapBackup;
						editor.cursorIndex = cursorIndexBackup;
						editor.selectIndex = selectCursorIndexBackup;
					}))
					{
						if(!hasKeyboardControl)
						{
							style.Draw(position, realText, false, false, false, false);
						} else
						{
							editor.DrawCursor(realText);
						}
					}

					break;
			}

			return text;
		}

		static string ClampString(string text, int maxLength)
		{
			// Null or empty text is returned as is and a negative maxLength means no limit;
			// "abcdef" with 4 gives "abcd".
			if(string.IsNullOrEmpty(text) || maxLength < 0)
				return text;

			return text.Length <= maxLength ? text : text.Substring(0, maxLength);
		}

		//need to clamp for safety (as there is a bug in unity when it doesn't do it)
		public static void ClampPos2(this TextEditor editor)
		{
			int numCharacters;
			if(string.IsNullOrEmpty(editor.text))
				numCharacters = 0;
			else
				numCharacters = editor.text.Length;

			// Both indices are kept between 0 and the text length, so an index of 9 on a
			// 5-character text becomes 5.
			editor.cursorIndex = Mathf.Clamp(editor.cursorIndex, 0, numCharacters);
			editor.selectIndex = Mathf.Clamp(editor.selectIndex, 0, numCharacters);
		}

		static void RecalculateScrollOffset(this TextEditor editor)
		{
			if(editor.multiline)
				return;

			editorContent.text = editor.text;

			var zero = Vector2.zero;
			var cursor = default(Rect);

			editor.graphicalCursorPos = editor.style.GetCursorPixelPosition(new Rect(zero.x, zero.y, editor.position.width, editor.position.height), editorContent, editor.cursorIndex);

			// Field rectangle minus padding; its width is the visible text width.
			cursor = editor.style.padding.Remove(editor.position);

			var totalTextWidth = editor.style.CalcSize(editorContent).x;
			var offset = 0.6f;
			// Text that fits resets scroll to 0; otherwise scroll only moves when the cursor
			// leaves the visible span. With cursor x 250, inner width 200 and scroll 0, 250.6
			// exceeds 200, so scroll becomes 50.6.
			if(totalTextWidth < editor.position.width + offset)
			{
				editor.scrollOffset.x = 0;
				return;
			} else
			{
				var newScroll = editor.scrollOffset.x;
				if(editor.graphicalCursorPos.x + offset > editor.scrollOffset.x + cursor.width)
					newScroll = editor.graphicalCursorPos.x - cursor.width + offset;

				if(editor.graphicalCursorPos.x < editor.scrollOffset.x + editor.style.padding.left)
					newScroll = editor.graphicalCursorPos.x - editor.style.padding.left;

				if(!Mathf.Approximately(newScroll, editor.scrollOffset.x))
					editor.scrollOffset.x = newScroll;
			}
		}

		/// <summary>
		/// Shared by all calls and overwritten before each use.
		/// </summary>
		static RTL.UnityFontInfo fontInfo = new RTL.UnityFontInfo();
		static GUIContent editorContent = new GUIContent();
	}
}
