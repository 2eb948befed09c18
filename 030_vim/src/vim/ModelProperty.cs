using System;
using ralveto.db;
using static ralveto.Project.Props5;

namespace vim {
  public partial class ModelProperty {

    /// <summary>
    /// Creates a ModelProperty from an AttribValue.
    /// </summary>
    public static ModelProperty CreateFrom( AttribValue attribValue)
    {
      // The attribute's static ID becomes field 1 whatever the value type is.
      var p = attribValue.Attrib;
      var modelProperty = new ModelProperty {
        EntityAttributeDefinitionId =
          EntityAttributes.GetStaticIdOfAttribute( p)
      };

      // Exactly one value field is set for each attribute. The others keep their defaults, so a
      // null string or blob is simply left out when serializing.
      switch (p.value_type) {
        case 4:
        case 5:
          modelProperty.StringValue = attribValue.Value.String;
          break;

        case 15: // a byte[]
          modelProperty.BlobValue = attribValue.Value.Blob;
          break;

        // Every other value type is stored through its Long view.
        default:// we can assume anything to be a number just convert it to long
          modelProperty.NumericValue = attribValue.Value.Long;
          break;
      }

      return modelProperty;
    }
  }
}
