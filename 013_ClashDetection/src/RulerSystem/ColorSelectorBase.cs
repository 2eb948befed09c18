// New in the build: written from its caller (RulerEditorPresenter, which keeps the ruler colour the user picks).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RulerSystem {
    /// <summary>
    /// A choice among a fixed list of colours: ColorNum is the chosen index, kept inside the list,
    /// and a change of it raises ColorChangeEvent with the new colour.
    /// </summary>
    public class ColorSelectorBase : MonoBehaviour {
        [SerializeField] private List<Color> _availableColors = new List<Color> { Color.red, Color.green, Color.blue };
        private int _colorNum;

        public event Action<Color> ColorChangeEvent;

        public IReadOnlyList<Color> AvailableColors => _availableColors;

        public Color CurrentColor => _availableColors[_colorNum];

        public int ColorNum {
            get => _colorNum;
            set {
                int colorNum = Mathf.Clamp(value, 0, _availableColors.Count - 1);
                if (colorNum == _colorNum)
                    return;
                _colorNum = colorNum;
                ColorChangeEvent?.Invoke(CurrentColor);
            }
        }
    }
}
