/*
 * Makes links inside a ZText clickable through its Button. Links are parsed again from the text at
 * Start and whenever the text changes. A click maps the mouse position to a character index and
 * opens the first link whose inclusive range contains that index. Links found in the text are
 * checked before ExternalLinks.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent(typeof(ZText))]
    [RequireComponent(typeof(Button))]
    public sealed class Hyperlink : MonoBehaviour
    {
	    public IList<UIHelper.Link> ExternalLinks { get; set; }
	    
	    private ZText textElement;
	    private Button interactiveElement;
	    
	    private IList<UIHelper.Link> internalLinks;
	    
	    #region Monobehaviour

	    private void Start()
	    {
		    textElement = GetComponent<ZText>();
		    interactiveElement = GetComponent<Button>();
		    
		    textElement.OnTextWasChanged += Rescan;
		    interactiveElement.onClick.AddListener(ScanForLinkClick);

		    Rescan();
	    }

	    #endregion
	    
	    
	    #region Scanner

	    private void Rescan()
        {
	        internalLinks = textElement.text.GetHyperlinks();
        }
        
        private void ScanForLinkClick()
        {
	        // ExternalLinks are consulted only when no link in the text was hit.
	        if (ScanForLinkClick(internalLinks))
		        return;
	        
	        ScanForLinkClick(ExternalLinks);
        }

        private bool ScanForLinkClick(IList<UIHelper.Link> links)
        {
	        if (links == null || links.Count == 0)
		        return false;

	        int index = textElement.GetCharacterIndexFromPosition(Input.mousePosition);

	        UIHelper.Link link = null;
	        for (int i = 0; i < links.Count; i++)
	        {
				link = links[i];

				if (index >= link.startIndex && index <= link.endIndex)
					break;

				// Reset so that a loop that finishes without a match leaves null.
				link = null;
	        }
		        
	        if(link == null)
		        return false;

	        Debug.LogFormat("hyperlink was clicked:\n{0}", link);

	        // Web links open a URL and File links open a preview. Handler exceptions are logged,
	        // and the click still counts as handled, so ExternalLinks are not tried afterwards.
	        try
	        {
		        if (link.linkType == UIHelper.LinkTypeEnum.Web)
			        UnityHelpers.OpenURL(link.url);
		        else if (link.linkType == UIHelper.LinkTypeEnum.File)
			        DocumentHelper.Preview(link.url);
		        else
			        Debug.LogErrorFormat("No one handler exist for:\n{0}", link);
	        }
	        catch (Exception ex)
	        {
		        Debug.LogException(ex);
	        }
	        
	        return true;
        }

        #endregion
    }
}
