/*
 * Linear units counterpart of the slope selector: it links the units buttons with the settings'
 * linear units. Settings changes update CurrentValue, and UnitsChangedEvent writes the choice back
 * to settings.
 */
using System;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using settings;

namespace RulerSystem {

	public sealed class UnitsSelector : UnitsSelectorBase<UnitsEnum> {
		[SerializeField] private List<UnitsData> _unitsDataList = new List<UnitsData>();

		[Serializable]
		public class UnitsData : UnitsDataBase {
			[SerializeField] private TextButtonToggle5 _button;
			[SerializeField] private UnitsEnum _unitsType;
			public override TextButtonToggle5 Button => _button;
			public override UnitsEnum UnitsType => _unitsType;
		}

		protected override void Awake() {
			// The typed list is copied into the base's _unitsData before base.Awake runs.
			_unitsData = _unitsDataList.ConvertAll(item => (UnitsDataBase) item);
			base.Awake();
		}

		private void Start() {
			CurrentSettings.LinearUnitsChanged += UnitsChanged;
			CurrentValue = CurrentSettings.LinearUnits;
			// This is subscribed after the initial assignment, so that assignment cannot reach
			// UnitsChangedHandler.
			UnitsChangedEvent += UnitsChangedHandler;
		}

		private void OnDestroy() {
			// Removes the settings subscription made in Start.
			CurrentSettings.LinearUnitsChanged -= UnitsChanged;
		}

		private void UnitsChanged(UnitsEnum newUnits) => CurrentValue = newUnits;
		private void UnitsChangedHandler(UnitsEnum unitsType) => CurrentSettings.LinearUnits = unitsType;

		public override string GetLocalizationKey(UnitsEnum value) => value.GetLocalizationKey();
	}
}
