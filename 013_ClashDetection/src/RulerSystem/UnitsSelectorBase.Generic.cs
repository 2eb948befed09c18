using System;
using System.Collections.Generic;
using aux;
using settings;
using UnityEngine;

namespace RulerSystem
{
    /// <summary>
    /// Generic unit picker: shows the selected unit's label, wires one toggle button per entry in
    /// _unitsData and keeps the toggled button in step with the current value.
    /// </summary>
    public abstract class UnitsSelectorBase<TUnitsEnum> : UnitsSelectorBase
    {
        public abstract string GetLocalizationKey(TUnitsEnum value);

        protected virtual void Awake()
        {
            _selectedUnitsButton.text = GetLocalizationKey(_currentUnitsValue);
            // _unitsData must be filled before Awake runs, otherwise the loop throws or wires no buttons.
            foreach (var localUnitData in _unitsData)
            {
                localUnitData.Button.clickCallback += () => ClickCallbackHandler(localUnitData);
                localUnitData.Button.Title = GetLocalizationKey(localUnitData.UnitsType);
            }
        }

        protected Paramerters CurrentSettings => Singleton<SettingsService>.Instance.CurrentSettings;

        public TUnitsEnum CurrentValue
        {
            get => _currentUnitsValue;
            set => UnitsChange(value);
        }

        private void ClickCallbackHandler(UnitsDataBase dataBase) => UnitsChange(dataBase.UnitsType);

        private void UnitsChange(TUnitsEnum units)
        {
            // Assigning the current value again does nothing once its button is toggled, so buttons
            // are not toggled twice and listeners are not notified.
            if (!Equals(units, _currentUnitsValue) || (_currentDataBase == null && _unitsData.Exists(x => Equals(x.UnitsType, units))))
            {
                // A value with no matching entry still becomes current; the previous button is
                // untoggled and no button stays toggled.
                var dataBase = _unitsData.Find(x => Equals( x.UnitsType, units));
                if (dataBase!=null)
                {
                    dataBase.Button.Toggle();
                }

                if (_currentDataBase!=null)
                {
                    _currentDataBase.Button.Toggle();
                }
                
                _currentDataBase = dataBase;
                _currentUnitsValue = units;
                _selectedUnitsButton.text = GetLocalizationKey(units);
                UnitsChangedEvent( units);
            }
        }

        public abstract class UnitsDataBase
        {
            public abstract ui5.TextButtonToggle5 Button { get; }
            public abstract TUnitsEnum UnitsType { get; }
        }

        [SerializeField] private ui5.TextButton5 _selectedUnitsButton;

        /// <summary>
        /// Starts with an empty handler so raising the event never needs a null check.
        /// </summary>
        public event Action<TUnitsEnum> UnitsChangedEvent = _ => { };

        private TUnitsEnum _currentUnitsValue;
        private UnitsDataBase _currentDataBase;

        protected List<UnitsDataBase> _unitsData;
    }
}
