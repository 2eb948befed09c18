/*
 * An inert mode: it shows no pickers, never allows commit or create-another, and TryCommitChanges
 * always returns false. It never raises OnUserSelectionChanged.
 */
using System;
using ralveto;
using vim;
using static aux.UserText; 

namespace UserProps
{
    public class MinimizedMode : IMode
    {
        public bool AllowCreateAnother => false;
        public bool AllowCommitChanges => false;
        public string CommitBtnCaption => OK;
        public string TitleCaption => SetUserProperty;
        public string CreateAnotherCaption => string.Empty;
        
        public event Action OnUserSelectionChanged;
        
        public IMode CreateCopyWithSameInitialData()
        {
            return new MinimizedMode();
        }

        public void Activate() { }
        public void Deactivate() { }
        public bool TryCommitChanges() { return false; }
    }
}
