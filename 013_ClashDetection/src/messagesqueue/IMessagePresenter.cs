/*
 * The drawable, filterable view of a message. It can refresh its locale, test itself against a
 * regex and a set of Severity flags, and dismiss.
 */
using ui6;
using System;
using UnityEngine;
using System.Text.RegularExpressions;

namespace messagesqueue
{
  public interface IMessagePresenter : IDrawableCustomHeight, IFilterable
  {
    Severity Severity { get; }
    Guid Guid { get; }
    void RefreshLocale();
    bool MatchFilter( Regex regex, Severity severityFlags );
    void TriggerDismissCommand();
  }
}
