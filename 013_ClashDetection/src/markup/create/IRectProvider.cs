/*
 * Supplies a Rect on request; IMarkupLayer builds on this interface.
 */
using UnityEngine;

namespace markup.create
{
  public interface IRectProvider
  {
    Rect GetRect();
  }
}
