/*
 * Shows one message line: Refresh sets its order among its siblings, its text, and the external
 * links handed to the hyperlink component.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui5 {
  sealed public class MultilineMessageView : MonoBehaviour {
    
    [SerializeField]
    private ZText messageElement;

    [SerializeField]
    private Hyperlink hyperlink;
    
    public void Refresh(string value, int siblingIndex, IList<UIHelper.Link> links) {
      transform.SetSiblingIndex( siblingIndex );
      messageElement.text = value;
      hyperlink.ExternalLinks = links;
    }
    
  }
}
