/*
 * Declares a queued message. It has a settable read flag, a severity, a Guid identity, a creation
 * time, a dismiss command, and a factory for its queue view presenter.
 */
using ui6;
using UnityEngine;

namespace messagesqueue
{
  public interface IMessage
  {
    bool IsRead { get; set; }
    Severity Severity { get; }
    System.Guid Guid  { get; } 
    System.DateTime Created { get; } 
    void TriggerDismissCommand();
    IMessagePresenter CreateQueueViewPresenter( MessagePresenterPrefabs prefabs );
  }
}
