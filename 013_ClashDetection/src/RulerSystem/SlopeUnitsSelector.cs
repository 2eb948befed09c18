/*
 * Keeps the slope units buttons and the settings' slope units in sync both ways: settings changes
 * set CurrentValue, and UnitsChangedEvent writes the choice back to settings.
 */
using System;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using settings;

namespace RulerSystem {
	public sealed class SlopeUnitsSelector : UnitsSelectorBase<SlopeUnitsEnum> {
		[SerializeField] private List<SlopeUnitsData> _unitsDataList = new List<SlopeUnitsData>();

		[Serializable]
		public class SlopeUnitsData : UnitsDataBase {
			[SerializeField] private TextButtonToggle5 _button;
			[SerializeField] private SlopeUnitsEnum _unitsType;
			public override TextButtonToggle5 Button => _button;
			public override SlopeUnitsEnum UnitsType => _unitsType;
		}

		protected override void Awake() {
			// The typed list is copied into the base's _unitsData before base.Awake runs.
			_unitsData = _unitsDataList.ConvertAll(item => (UnitsDataBase) item);
			base.Awake();
		}

		private void Start() {
			CurrentSettings.SlopeUnitsChanged += UnitsChanged;
			CurrentValue = CurrentSettings.SlopeUnits;
			// This is subscribed after the initial CurrentValue assignment, so that assignment
			// cannot reach UnitsChangedHandler.
			UnitsChangedEvent += UnitsChangedHandler;
		}

		private void OnDestroy() {
			CurrentSettings.SlopeUnitsChanged -= UnitsChanged;
		}

		private void UnitsChanged(SlopeUnitsEnum newUnits) => CurrentValue = newUnits;
		private void UnitsChangedHandler(SlopeUnitsEnum unitsType) => CurrentSettings.SlopeUnits = unitsType;

		public override string GetLocalizationKey(SlopeUnitsEnum value) => value.GetLocalizationKey();
	}
}
