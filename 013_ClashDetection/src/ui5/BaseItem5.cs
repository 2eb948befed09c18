/*
 * Base view for one row: it keeps a model and a sibling index and redraws itself lazily.
 * FireRepaintRequest marks it dirty and stamps the current rendered frame. LateUpdate redraws only
 * while the view is visible: it applies the sibling index, calls the subclass's model repaint and
 * sets a name such as 0002.item. Changing SiblingIndex after Start requests a redraw.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui5
{
	public abstract class BaseItem5<DataType> : UIBehaviour
	{
		#region IRepaintMechanism1
		
		public bool IsVisible => UIHelper.IsVisible(this);

		public RectTransform RectTransform => transform as RectTransform;

		public virtual float Height
		{
			get
			{
				var rectTransform = RectTransform;
				if (rectTransform == null)
					return 0f;
				
				return rectTransform.rect.height;
			}
		}
		
		protected virtual string Name => "item";
		
		private bool doesNeedRepaint;

		public void FireRepaintRequest()
		{
			doesNeedRepaint = true;
			WasRenderedInFrame = UnityEngine.Time.renderedFrameCount;
		}
		
		public int WasRenderedInFrame { get; private set; }

		#endregion
		
		#region IModel
		
		public readonly EventedProperty<int> SiblingIndex = new EventedProperty<int>();

		protected virtual void Repaint()
		{
			Repaint(SiblingIndex.Value);
			Repaint(Model);
			name = $"{SiblingIndex.Value:0000}.{Name}";
		}

		protected abstract void Repaint(DataType model);
		
		private void Repaint(int siblingIndex)
		{
			transform.SetSiblingIndex(siblingIndex);
		}

		public virtual DataType Model { get; set; }
		
		#endregion

		#region Monobehaviour

		protected override void Awake()
		{
			// Seeds the index from the scene so the first repaint keeps the existing order.
			SiblingIndex.Value = transform.GetSiblingIndex();
		}

		protected override void Start()
		{
			SiblingIndex.OnChanged += value => FireRepaintRequest();
			
			FireRepaintRequest();
		}
		
		public virtual void Release()
		{
			// int.MinValue is older than any frame count, so a released view is never treated as
			// rendered.
			WasRenderedInFrame = int.MinValue;
			name = $"__free_to_use__";
		}

		protected virtual void LateUpdate()
		{
			if (IsVisible == false)
				return;
			
			if (doesNeedRepaint)
			{
				doesNeedRepaint = false;
				Repaint();
			}
		}

		#endregion
    }
}
