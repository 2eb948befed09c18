using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

#if VIM_CLIENT
namespace ui6
#else
namespace ui6
#endif
{
    public class UnityButtonAdapter : IInteractableButton
    {
        private Button button;
        private Dictionary<Action, UnityEngine.Events.UnityAction> act2unityAct = new Dictionary<Action, UnityEngine.Events.UnityAction>(); 
        public UnityButtonAdapter(Button button)
        {
            this.button = button;
        }

        bool IInteractable.Interactable { get { return button.IsInteractable(); } set { button.interactable = value; } }

        event Action IClickable.OnClick
        {
            add
            {
                var newAct = new UnityEngine.Events.UnityAction(() => value());
                act2unityAct[value] = newAct ;
                button.onClick.AddListener(newAct);
            }
            remove
            {
                UnityEngine.Events.UnityAction act;
                if(act2unityAct.TryGetValue(value, out act))
                {
                    button.onClick.RemoveListener(act);
                    act2unityAct.Remove(value);
                }
            }
        }
    }
}
