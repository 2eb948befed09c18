/*
 * Wraps the shared field header for the ignore-clashes section and writes one caption into a plain
 * UI Text. Unlike the sibling views it has no layout element, so the caption's height does not
 * follow the expanded state.
 */
using System;
using info;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
	public class IgnoreClashesEditableInfo : MonoBehaviour, ISingleEditFieldView<IgnoreClashesEditableInfo.RefreshData> {
		[SerializeField] private ClashTestFieldEditableInfo baseInfo;
		[SerializeField] private Text                       caption;

		public bool Visible {
			get => baseInfo.Visible;
			set => baseInfo.Visible = value;
		}


		public event Action OnEditClick {
			add => baseInfo.OnEditClick += value;
			remove => baseInfo.OnEditClick -= value;
		}

		public event Action OnExpandClick {
			add => baseInfo.OnExpandClick += value;
			remove => baseInfo.OnExpandClick -= value;
		}

		public event Action OnTick {
			add => baseInfo.OnTick += value;
			remove => baseInfo.OnTick -= value;
		}

		public void Refresh(RefreshData data) {
			baseInfo.Refresh(data.baseData);
			
			// The caption is assigned as given, with no check for empty text and no change to
			// visibility.
			caption.text = data.Caption;
		}
		
		public struct RefreshData {
			public ClashTestFieldEditableInfo.RefreshData baseData;
			public string Caption;
		}
	}
}
