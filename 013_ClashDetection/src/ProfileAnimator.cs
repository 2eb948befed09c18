/*
 * Drives a three-tab panel whose tabs slide horizontally. Clicking switch button i sets CurrentTab
 * to tab i, and the setter starts a 0.3 s coroutine that slides the container and the selection
 * border. ResetOn then snaps everything so that only the current tab is enabled, at x 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using amazon.lib;
using aux;
using iGUI;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(iGUIContainer))]
public sealed class ProfileAnimator : MonoBehaviour
{

    public enum Tabs
    {
        PROFILE,
        PASSWORD,
        INTEGRATIONS
    }
    
    iGUIContainer container;
    
    [SerializeField]
    List<iGUIContainer> tabs;

    [SerializeField]
    List<iGUIElementController> switchButtons;

    [SerializeField]
    iGUIElement selectionBorder;

    Tabs _currentTab;

    bool animationIsRunning;

    public Tabs CurrentTab
    {
        get
        {   
            return _currentTab;
        }
        
        // Switches are dropped while an animation runs or when the tab is unchanged, so
        // OnCurrentTabWasChanged fires only for accepted switches.
        private set
        {
            if(animationIsRunning)
                return;
            
            if(_currentTab == value )
                return;
            
            Tabs lastTab = _currentTab;
            _currentTab = value;
            AnimateTo(lastTab , _currentTab);
            OnCurrentTabWasChanged?.Invoke();
        }
    }

    int icurrent { get { return (int)CurrentTab; } }

    public event System.Action OnCurrentTabWasChanged;

    void Start()
    {
        container = GetComponent<iGUIContainer>();
        ResetOn(CurrentTab);
        for(int i = 0 ; i < switchButtons.Count ; i++ )
        {
            // Button order must match the Tabs order. another is a per-iteration copy, so each
            // lambda keeps its own tab.
            Tabs another = (Tabs)i;
            switchButtons[i].clickCallback += (x) => { CurrentTab = another; }; 
        }
    }

    IEnumerator Animate(float time , float containerToX , float selectionBorderToX)
    {
        animationIsRunning = true;
        float timeLeft = time;
        float containerFromX = container.positionAndSize.x;
        float selectionBorderfromX = selectionBorder.positionAndSize.x;
        while(timeLeft > 0.0f)
        {
            // step rises linearly from 0 toward 1; with time 0.3 and 0.15 s elapsed it is 0.5. The
            // loop can end short of 1, and ResetOn sets the final positions.
            float step = 1.0f - timeLeft / time ;
            container.setX( Mathf.Lerp(containerFromX , containerToX, step));
            selectionBorder.setX( Mathf.Lerp(selectionBorderfromX , selectionBorderToX, step));
            yield return null;
            timeLeft -= Time.deltaTime;
        }
        ResetOn(CurrentTab);
        animationIsRunning = false;
    }
    
    void ResetOn(Tabs gui)
    {
        container.setX(0.0f);
        for(int i = 0 ; i < tabs.Count; i++)
        {
            tabs[i].setX(0.0f);
            tabs[i].enabled = (i == (int)gui);
        }
        selectionBorder.setX(GetBorderX(gui));
    }

    float GetBorderX(Tabs gui)
    {
        switch (gui)
        {
        case Tabs.PROFILE : return 0.06f;
        case Tabs.PASSWORD : return 0.5f;
        case Tabs.INTEGRATIONS: return 0.94f;
        }
        // Reached only for values outside the enum.
        return float.MinValue;
    }

    void AnimateTo(Tabs from , Tabs to)
    {
        int _f = (int)from;
        int _t = (int)to;
        // Moving to a higher tab places it one screen width to the right and slides the container
        // left by that width. Moving to a lower tab mirrors this.
        int dir = ( _t > _f )?(1):(-1);
        tabs[_t].setX( dir * UnityHelpers.ui3ScreenWidth );
        tabs[_t].enabled = true;
        float time = 0.3f;
        StartCoroutine(Animate(time , -dir * UnityHelpers.ui3ScreenWidth , GetBorderX(_currentTab)));
    }

}
