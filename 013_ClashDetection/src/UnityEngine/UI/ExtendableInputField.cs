/*
 * Extends InputField so that an external callback can supply the events handled while the field is
 * selected. Whenever the callback returns any events and the field is focused, they replace the
 * stock per-frame event handling.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public sealed class ExtendableInputField : InputField
    {
        /// <summary>
        /// Returns the events to process for the current selection update; null or an empty list
        /// leaves handling to the base InputField.
        /// </summary>
        public System.Func<BaseEventData, IList<Event>> OnUpdateSelectedExternal;

        public override void OnUpdateSelected(BaseEventData eventData)
        {
            if ( ProceedsUpdateEvent(eventData) ) 
                return;

            base.OnUpdateSelected(eventData);
        }

        private bool ProceedsUpdateEvent(BaseEventData eventData)
        {
            if( OnUpdateSelectedExternal == null )
                return false;

            // The callback runs before the focus check, so it is called even when the field is not
            // focused.
            IList<Event> events = OnUpdateSelectedExternal(eventData);
            if( events == null || events.Count == 0)
                return false;

            if( !isFocused )
                return false;

            var inputFieldShouldBeReassigned = false;
            // Key-down events go through the normal key handling; a Finish result deactivates the
            // field and stops the loop, leaving later events unprocessed.
            foreach (Event e in events)
            {
                if( e.type == EventType.Used ) 
                    continue;
                
                if ( e.rawType == EventType.KeyDown )
                {
                    inputFieldShouldBeReassigned = true;

                    if ( base.KeyPressed(e) == EditState.Finish)
                    {
                        base.DeactivateInputField();
                        break;
                    }
                }
                // Legacy Input System "Select All" (Команда или ctrl/windows + a) 
                switch (e.type)
                {
                    case EventType.ExecuteCommand:
                    case EventType.ValidateCommand:
                        switch (e.commandName)
                        {
                            case "SelectAll":
                                base.SelectAll();
                                inputFieldShouldBeReassigned = true;
                                break;
                        }

                        break;
                }
            }

            if (inputFieldShouldBeReassigned)
                base.UpdateLabel();

            // Marking the event used and returning true makes OnUpdateSelected skip the base
            // handling, even if no event changed anything.
            eventData.Use();
            return true;
        }
    }
}
