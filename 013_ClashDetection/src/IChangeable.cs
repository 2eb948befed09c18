/*
 * Pending-edit contract: check IsChanged, apply the changes asynchronously, or revert them.
 */
using async;
using System;

public interface IChangeable
{
    bool IsChanged { get; }

    event Action OnWasChanged;

    IAsyncProcess ApplyChanges();

    void Revert();
}
