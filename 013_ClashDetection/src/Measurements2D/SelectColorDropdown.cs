/*
 * A colour picker dropdown whose buttons each carry a colour. A click collapses the dropdown and
 * then raises OnColorSelect with that colour. It counts as an active input consumer while expanded
 * but handles no input itself.
 */
using System;
using input2;
using markup;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

namespace Measurements2D
{
    public class SelectColorDropdown : DropdownWithCanvas, IToggleConsumer
    {
        [SerializeField] private ButtonData[] buttons;
        
        public event Action<ColorTypeEnum> OnColorSelect;

        public bool IsActive
        {
            get { return this.Expanded; }
        }
        
        protected override void Awake()
        {
            base.Awake();
            foreach (var data in buttons)
            {
                data.Button.onClick.AddListener(() =>
                {
                    this.Expanded = false;
                    this.OnColorSelect?.Invoke(data.Color);
                });
            }
        }

        public void Consume(IReusableData inputData)
        {
        }
        
        public void Fill(Input2Log log)
        {
        }

        [Serializable]
        private struct ButtonData
        {
            public ColorTypeEnum Color;
            public Button Button;
        }
    }
}
