/*
 * Value editor for one attribute. SetDataType switches between a text field and a two-item radio
 * group used for Bool, and resets the value and error. Value holds the current ValueData or null.
 * User edits, by typing or clicking a radio item, parse into Value and raise OnValueChanged;
 * SetValue and SetDataType do not invoke that event themselves.
 */
using System;
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using ralveto.db;

public class ValuePicker : MonoBehaviour
{
	public ValueData Value { get; private set; }

	public event Action OnValueChanged;


	[SerializeField] private RectTransform inputHolder;
	[SerializeField] private RectTransform radioHolder;
	[SerializeField] private InputField inputField;
	[SerializeField] private RadioGroup5 radioGroup;
	[SerializeField] private CanvasGroup radioGroupCG;
	[SerializeField] private ZText titleLabel;
	[SerializeField] private ZText errorLabel;

	private AttribBase.ValueType currentValueType;


	private void Awake ()
	{
		inputField.onValueChanged.AddListener(HandleInputStringChanged);
		radioGroup.OnItemWasClicked += HandleRadioItemClicked;

		inputHolder.gameObject.SetActive(true);
		radioHolder.gameObject.SetActive(false);

		SetDataType (AttribBase.ValueType.None);
	}


	public void Clear ()
	{
		SetDataType (AttribBase.ValueType.None);
	}


	public void SetDataType (AttribBase.ValueType valueType)
	{
		currentValueType = valueType;

		var isRadioForBool = valueType == AttribBase.ValueType.Bool;
		radioHolder.gameObject.SetActive (isRadioForBool);
		inputHolder.gameObject.SetActive (!isRadioForBool);

		RefreshTitleCaption();

		// None disables both inputs; any other type enables them.
		var isValueTypeDefined = (currentValueType != AttribBase.ValueType.None);
		SetInteractable (isValueTypeDefined);

		// Bool starts at true; other types start with no value.
		var valueData = isRadioForBool ? new ValueData(true) : null;
		SetValue (valueData);

		SetError (null);
	}


	private void RefreshTitleCaption ()
	{
		// Shows a localized "Value", or, when the current units give a suffix for this type, the
		// localized "Value" with the suffix in parentheses.
		var unitSuffix = UnitsConverter.GetCurrentUnitsSuffix(currentValueType);
		if (string.IsNullOrEmpty(unitSuffix))
		{
			titleLabel.text = UserText.GetLocalizedString ("Value");
		}
		else
		{
			titleLabel.text = string.Format(UserText.GetLocalizedString ("Value ({0})"), unitSuffix);
		}
	}


	public void SetValue (ValueData newValue)
	{
		var valueWasChagned = TrySetValueInternal(newValue);
		if (valueWasChagned)
		{
			if (currentValueType == AttribBase.ValueType.Bool)
			{
				if (Value != null)
				{
					// Radio item 0 stands for true and item 1 for false, so a stored Long of 0
					// selects item 1.
					radioGroup.SelectedItem = Value.Value.Long == 0 ? 1ul : 0ul;
				}
			}
			else
			{
				inputField.SetTextWithoutNotify(Value.GetInputCaption());
			}
		}
	}


	private bool TrySetValueInternal (ValueData newValue)
	{
		// The value counts as changed when exactly one side is null, or when both are set and
		// IsSame says they differ. Two nulls count as unchanged.
		var needAnyChanges = (newValue == null && Value != null) || (newValue != null && Value == null) || (newValue != null && Value != null && !newValue.IsSame(Value));

		if (needAnyChanges)
		{
			Value = newValue;
		}

		return needAnyChanges;
	}


	private void SetInteractable (bool value)
	{
		inputField.interactable = value;
		radioGroupCG.interactable = value;
	}


	private void HandleInputStringChanged (string inputStr)
	{
		var errorCaption = string.Empty;

		ValueData inputValue = null;

		// Empty text gives a null value and no error. A failed parse shows the type's error
		// caption and still stores whatever the parser put out.
		if (!string.IsNullOrEmpty(inputStr))
		{
			var success = ValueDataParser.TryParseValue(inputStr, currentValueType, out inputValue);
			if (!success)
			{
				errorCaption = ValueDataParser.GetParserErrorCaption(currentValueType);
			}
		}

		SetError (errorCaption);

		var valueWasChanged = TrySetValueInternal(inputValue);
		if (valueWasChanged)
		{
			OnValueChanged?.Invoke();
		}
	}


	private void HandleRadioItemClicked (ulong clickedItemId)
	{
		// Clicks are ignored unless the type is Bool; the error is cleared after each handled
		// click.
		if (currentValueType == AttribBase.ValueType.Bool)
		{
			radioGroup.SelectedItem = clickedItemId;

			var inputValue = radioGroup.SelectedItem == 0 ? true : false;

			var valueWasChanged = TrySetValueInternal(new ValueData(inputValue));
			if (valueWasChanged)
			{
				OnValueChanged?.Invoke();
			}

			SetError(null);
		}
	}


	private void SetError (string caption)
	{
		// Null or empty hides the label.
		var hasCaption = !string.IsNullOrEmpty(caption);
		errorLabel.gameObject.SetActive(hasCaption);
		errorLabel.text = caption;
	}
}
