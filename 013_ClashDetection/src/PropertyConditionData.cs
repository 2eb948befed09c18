/*
 * Value-type search condition holding a category, an optional property, an operation and values,
 * built from a ralveto PropertyCondition.
 */
using System.Collections.Generic;

public struct PropertyConditionData
{
    public CategoryData Category { get; set; }

    public PropertyData Property { get; set; }

    public OpData Operation { get; set; }

    public List<ValueData> Values { get; set; }

    /// <summary>
    /// Property may be null, and values are required only when the operation takes one.
    /// </summary>
    public bool IsValid =>
        Category != null && Operation != null && (!Operation.SupportsValue || Values != null && Values.Count > 0);

    public PropertyConditionData(ralveto.Project.Props5.Search.PropertyCondition vibCondition) : this()
    {
        Category = new CategoryData(vibCondition.Category);
        ralveto.db.Attrib attrib = vibCondition.Property == null ? null : vibCondition.GetAttrib();
        OpSet opSet;
        // Without an attribute the CategoryDefinedOnly operation set is used; otherwise the
        // property's value type picks the set.
        if (attrib == null)
        {
            Property = null;
            opSet = OpSet.CategoryDefinedOnly;
        }
        else
        {
            Property = new PropertyData(attrib);
            opSet = OpData.GetOpSetByValueType(Property.ValueType);
        }

        List<OpData> operations = OpData.SupportedOperations[opSet];
        // Find returns null when no operation in the set matches the condition's Test, which makes
        // IsValid false.
        Operation = operations.Find(x => x.Test == vibCondition.Test);
        Values = new List<ValueData>();
        if (vibCondition.Value != null)
        {
            foreach (ralveto.Project.Props5.Value value in vibCondition.Value.Values)
                Values.Add(new ValueData(value));
        }
    }

    public PropertyConditionData Clone()
    {
        // The list is copied, but the ValueData items and the other references are shared with the
        // original.
        List<ValueData> values = Values == null ? null : new List<ValueData>(Values);
        return new PropertyConditionData
        {
            Category = Category,
            Property = Property,
            Operation = Operation,
            Values = values
        };
    }
}
