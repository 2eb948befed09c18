/*
 * Keeps a browser-style back and forward list of navigation entries with a pointer to the current
 * one. AddElement records new visits. GoBack and GoForward only move the pointer and raise
 * OnOpenElementRequested, so a listener can show the entry. Left Alt with the left or right arrow
 * triggers them through the input consumer interface.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using input2;

namespace cde.navhistory
{
	public class NavigationHistory : INavHistory, IToggleConsumer, IConsumer
	{
		private LinkedList<INavHistoryElement> elements = new LinkedList<INavHistoryElement>();

		private LinkedListNode<INavHistoryElement> currentElementNode;

		private List<TriggerData> triggers;

		public INavHistoryElement CurrentElement => currentElementNode?.Value;

		/// <summary>
		/// Both are false on an empty history, since the pointer is null after construction or
		/// Clear.
		/// </summary>
		public bool CanGoBack => currentElementNode != null && currentElementNode != elements.First;

		public bool CanGoForward => currentElementNode != null && currentElementNode != elements.Last;

		public event Action<INavHistoryElement> OnOpenElementRequested;

		public NavigationHistory()
		{
			InitHotkeys();
		}

		public void GoBack()
		{
			if (CanGoBack)
			{
				TryOpenNode(currentElementNode.Previous);
			}
		}

		public void GoForward()
		{
			if (CanGoForward)
			{
				TryOpenNode(currentElementNode.Next);
			}
		}

		public void AddElement(INavHistoryElement element)
		{
			// A repeat of the current entry is ignored. On an empty history the current value is
			// null, and IsSame receives null.
			if (element.IsSame(currentElementNode?.Value))
			{
				return;
			}
			// Drops the forward part before appending: with A, B, C and the pointer on A, adding D
			// leaves A, D. On an empty list the pointer and First are both null, so nothing is
			// removed.
			while (currentElementNode != elements.Last && elements.First != null)
			{
				elements.RemoveLast();
			}
			elements.AddLast(element);
			currentElementNode = elements.Last;
		}

		public void Clear()
		{
			elements.Clear();
			currentElementNode = null;
		}

		private void TryOpenNode(LinkedListNode<INavHistoryElement> node)
		{
			if (node != null)
			{
				currentElementNode = node;
				this.OnOpenElementRequested?.Invoke(currentElementNode.Value);
			}
		}

		bool IToggleConsumer.IsActive => true;

		void IConsumer.Consume(IReusableData inputData)
		{
			Strategy.Consume(inputData, triggers);
		}

		void IConsumer.Fill(Input2Log log)
        {
            log.Add("Navigation History");

            TriggerData.Fill(log, triggers);
		}

		private void InitHotkeys()
		{
			triggers = new List<TriggerData>();
			triggers.Add(new TriggerData("Back-AltLeft", (Action)GoBack, new HotKeyConfig[1]
			{
				new HotKeyConfig(KeyCode.LeftArrow, HotkeyOptions.PartialMatch_Blocker_Letter, KeyCode.LeftAlt)
			}));
			triggers.Add(new TriggerData("Forward-AltRight", (Action)GoForward, new HotKeyConfig[1]
			{
				new HotKeyConfig(KeyCode.RightArrow, HotkeyOptions.PartialMatch_Blocker_Letter, KeyCode.LeftAlt)
			}));
		}
	}
}
