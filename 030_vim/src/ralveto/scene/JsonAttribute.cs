/*
 * Abstract base for these attributes, allowed once per property or field.
 */
using System;

namespace ralveto.scene {
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
  public abstract class JsonAttribute : Attribute {
    protected JsonAttribute() {
    }
  }
}
