/*
 * Takes a copy of a Unity GUI event at construction and keeps its type, mouse position, key,
 * modifiers, click count and character as read-only properties, so the data stays usable outside
 * the OnGUI call.
 */
using System;
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// Event wrapper
    /// Unity event structure is unable to live outside of OnGUI calling
    /// Wrapper is way to use call-aidless Event structure
    /// </summary>
    public class EventWrapper
    {
        public EventType Type { get; private set; }
        public Vector2 Position { get; private set; }
        public Event Raw { get; private set; }

        public KeyCode KeyCode { get; private set; }
        public EventModifiers Modifiers { get; private set; }
        public int ClickCount { get; private set; }
        public char Character { get; private set; }

        public EventWrapper(Event raw)
        {
            // The Event copy constructor gives Raw its own instance, so later changes to the
            // passed event do not reach it.
            Raw = new Event(raw);
            Type = raw.type;
            Position = raw.mousePosition;
            KeyCode = raw.keyCode;
            Modifiers = raw.modifiers;
            ClickCount = raw.clickCount;
            Character = raw.character;
        }

        public override string ToString()
        {
            return "EventWrapper:" +
                "\n  Type: " + Type +
                "\n  KeyCode: " + KeyCode +
                "\n  Position: " + Position +
                "\n  Modifiers: " + Modifiers +
                "\n  ClickCount: " + ClickCount +
                "\n  Character: " + Character;
        }
    }
}
