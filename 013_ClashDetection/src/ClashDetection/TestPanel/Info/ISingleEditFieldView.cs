/*
 * Generic field view refreshable by DATA, with settable visibility and expand, edit and tick
 * events.
 */
using System;
using UnityEngine;
using input2;
using ralveto;
using Evvirel;
using FTS;
using info;

namespace ClashDetection.TestPanel.Info
{
	public interface ISingleEditFieldView<DATA>: IRefreshableBy<DATA>
	{
		event Action	OnExpandClick;
		event Action	OnEditClick;
		event Action	OnTick;

		bool			Visible					{ get; set; }
	}
}
