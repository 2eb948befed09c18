using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui5
{
	/// <summary>
	/// Эмуляция переключателя. Данный вид не имеет специальных границ, размеров и тд. За основу не взят ни один из вариантов из коробки.
	/// </summary>
	/// Пример: Когда компонента должна отвечать за отдельную задачу, не имеет UI элемента текста, с текстом, через проверку состояния.
	public class Toggle5 : MonoBehaviour, IToggle5
	{
		[SerializeField] protected List<Toggle5> linked;
        
		[SerializeField] protected bool _state;
		
		#region Monobehaviour

		protected virtual void Awake() { }

		protected virtual void Start() { }
		#endregion

		public event Action OnChanged;
        
		public bool IsOn => _state;

        protected virtual void OnValidate()
        {
	        // In the editor outside play mode, inspector edits are pushed to the linked toggles
	        // and the view.
	        if (UnityEngine.Application.isEditor && UnityEngine.Application.isPlaying == false)
	        {
		        if (linked == null)
			        linked = new List<Toggle5>();

		        foreach (var element in linked)
			        element.SetState(IsOn);
			        
		        RefreshView();
	        }
        }
        
		public virtual bool IsInteractable => false;
		
		public virtual void SetInteractable(bool interactable) { }
		
		protected virtual void RefreshView() { }
        
        public void SetState(bool on)
        {
	        if (linked == null)
		        linked = new List<Toggle5>();
	        
	        // The equality check stops the propagation. Linked toggles that reference each other,
	        // in a cycle, still end.
	        if (this._state == on) return;

	        this._state = on;
			
	        foreach (var item in linked)
		        item.SetState(this._state);
			
	        RefreshView();
	        // Raised only on a real change, after the linked toggles and the view have been
	        // updated.
	        OnChanged?.Invoke();
        }

        public void On() => SetState(true);
        public void Off() => SetState(false);
        public void Toggle() => SetState(!this._state);
	}
}
