/*
 * Holds a parameterless OnChanged event that subscribers can observe.
 */
using System;

public interface IChangeEventHolder
{
  event Action OnChanged;
}
