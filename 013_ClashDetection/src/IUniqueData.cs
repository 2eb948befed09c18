/*
 * Named data through IGotName that also carries a string Id.
 */
using UnityEngine;

public interface IUniqueData : IGotName
{
    string Id { get; }
}
