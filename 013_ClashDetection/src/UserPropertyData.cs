/// <summary>
/// PropertyData that keeps its attribute typed as UserAttrib, so PropertyData.IsSame can compare
/// user attributes.
/// </summary>
public class UserPropertyData : PropertyData
{
    public ralveto.db.UserAttrib UserAttribute { get; }

    public UserPropertyData(ralveto.db.UserAttrib userAttrib) : base(userAttrib)
    {
        UserAttribute = userAttrib;
    }
}
