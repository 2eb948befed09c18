/*
 * Describes a user properties dialog mode: title and button captions, whether committing and
 * creating another are allowed, activation, a commit that reports success, and a copy with the
 * same initial data.
 */
using System;
using UnityEngine;

namespace UserProps
{
    public interface IMode
    {
        event Action OnUserSelectionChanged;

        string TitleCaption { get; }
        string CommitBtnCaption { get; }
        string CreateAnotherCaption { get; }
        bool AllowCreateAnother { get; }
        bool AllowCommitChanges { get; }

        void Activate();
        bool TryCommitChanges();
        void Deactivate();

        IMode CreateCopyWithSameInitialData();
    }
}
