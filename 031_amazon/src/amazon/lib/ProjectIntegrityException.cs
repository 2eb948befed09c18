/*
 * Exception type that carries only a message, with no extra data or behaviour.
 */
using System;

namespace amazon.lib
{
  public class ProjectIntegrityException : Exception
  {
    public ProjectIntegrityException(string message)
      : base(message)
    {
    }
  }
}
