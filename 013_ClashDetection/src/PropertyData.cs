/// <summary>
/// Wraps a ralveto attribute. The caption is its display name, the category comes from its category
/// name and display name, and Hash and ValueType are read once at construction. IsSame returns
/// false for null, compares two UserPropertyData through equals_internal on their user attributes,
/// and otherwise uses Attribute.equals. ToNameType pairs the attribute's name with its display
/// name.
/// </summary>
public class PropertyData : BasePropertyData
{
    public ralveto.db.AttribBase Attribute { get; }

    public ralveto.db.AttribBase.ValueType ValueType { get; }

    public long Hash { get; }

    public PropertyData(ralveto.db.AttribBase attribute)
        : base(attribute.display_name,
            new CategoryData(new ralveto.Project.Props5.Search.PropertyCondition.NameType(attribute.category_name, attribute.category_display_name)))
    {
        Attribute = attribute;
        Hash = attribute.Hash;
        ValueType = aux.EnumUtil.FromInt(attribute.value_type, ralveto.db.AttribBase.ValueType.None);
    }

    public bool IsSame(PropertyData other)
    {
        if (other == null)
            return false;

        if (this is UserPropertyData userProperty && other is UserPropertyData otherUserProperty)
            return ((ralveto.db.AttribBase)userProperty.UserAttribute).equals_internal(otherUserProperty.UserAttribute);

        return Attribute.equals(other.Attribute);
    }

    public ralveto.Project.Props5.Search.PropertyCondition.NameType ToNameType()
    {
        return new ralveto.Project.Props5.Search.PropertyCondition.NameType(Attribute.name, Attribute.display_name);
    }
}
