/*
 * Identifies a right level by int Id and Name, with an editable name, an assignable flag and
 * equality.
 */
using System;

namespace project.settings
{
  public interface IRightLevelDescriptor : IChangeable, IEquatable<IRightLevelDescriptor>
  {
    int     Id               { get; }
    string  Name             { get; }
    string  ModifieredName   { get; set; }
    bool    IsAssignable     { get; }
  }
}
