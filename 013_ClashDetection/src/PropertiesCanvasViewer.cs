/*
 * MonoBehaviour behind the scene-mode properties UI: it owns the canvas, the toolbar buttons and
 * the toggle, and talks to the properties facade for the scene screen location. Toolbar clicks
 * become events that PropertiesCanvas listens to, while PropertiesCanvas sends facade search-set
 * requests back here to be raised again as this class's events. SetIsVisible switches the canvas
 * and the facade subscription together, and SetPropertiesWindowIsVisible drives the facade panel,
 * the toggle state and a camera refresh request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PropsHelper;
using UnityEngine.Events;
using static ralveto.Project.Props5;

public class PropertiesCanvasViewer : MonoBehaviour, input2.IConsumer
{
    public const int TopToolbarHeight = 48;

    public event Action OnRequestClose;
    public event Action OnToggleClicked;

    public event Action<List<AttribValue>> CreateNewSearchSetRequested;
    public event Action<List<AttribValue>> AddToCurrentSearchSetRequested;
    public event Action<List<AttribValue>> FindSamePropRequested;
    public event Action OnCreateIssue;
    public event Action OnCreateStamp;
    public event Action OnRefreshCameraRequested;

    public bool IsActive => canvas.enabled;

    [SerializeField]
    Canvas canvas;
    [SerializeField]
    ui6.ToggleButton6 toggleController;

    [SerializeField]
    GameObject toolBar;

    [Header("Toolbar")]
    [SerializeField]
    Button backBtn;
    [SerializeField]
    Button toggleBtn;
    [SerializeField]
    AddMarkerButton5 createIssueBtn;
    [SerializeField]
    AddMarkerButton5 createStampBtn;

    public bool IsPropertiesShowed;

    PropertiesViewer.IConnection thisConnection;
    PropertiesCanvas propertiesCanvas;

    PropertiesFacade _propFacade;
    /// <summary>
    /// Fetched lazily on first use; while GetFacade returns null, the lookup is repeated on every
    /// access.
    /// </summary>
    PropertiesFacade propFacade
    {
        get
        {
            if (_propFacade == null)
            {
                _propFacade = PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode);
            }

            return _propFacade;
        }
    }

    void Awake()
    {
        // One connection object is created per viewer and reused each time the properties window
        // is shown.
        thisConnection = new PropertiesViewer.IssueTrackerConnection();

        toggleBtn.onClick.AddListener(OnToggleBtnClicked_Handler);
        backBtn.onClick.AddListener(OnBackBtnClicked_Handler);

        createIssueBtn.onCreateMarker += () => OnCreateIssue?.Invoke();
        createStampBtn.onCreateMarker += () => OnCreateStamp?.Invoke();

        // Awake reaches PropertiesCanvas through LSingleton, while PropertiesCanvas reaches this
        // viewer through Singleton, so the two resolve each other instead of being wired by
        // serialized references.
        propertiesCanvas = aux.LSingleton<PropertiesCanvas>.Instance;
        propertiesCanvas.OnCreateSearchSetRequested += set => CreateNewSearchSetRequested?.Invoke(set);
        propertiesCanvas.OnAddToCurrentSearchSetRequested += set => AddToCurrentSearchSetRequested?.Invoke(set);
        propertiesCanvas.OnFindSamePropRequested += set => FindSamePropRequested?.Invoke(set);
    }

    private void OnBackBtnClicked_Handler() => OnRequestClose?.Invoke();

    private void OnToggleBtnClicked_Handler() => OnToggleClicked?.Invoke();

    public void SetIsVisible(bool value)
    {
        canvas.enabled = value;

        if (value)
        {
            propertiesCanvas.SubscribePropViewerEvents(propFacade);
        }
        else
        {
            propertiesCanvas.UnsubscribePropViewerEvents(propFacade);
        }
    }

    /// <summary>
    /// The stored flag, the facade panel and the toggle are updated together; the connection is
    /// applied only when showing, but the camera refresh request is raised for both showing and
    /// hiding.
    /// </summary>
    public void SetPropertiesWindowIsVisible(bool value)
    {
        IsPropertiesShowed = value;
        propFacade.SetIsVisible(value);
        toggleController.SetState(value);

        if (value)
        {
            propFacade.ApplyConnection(thisConnection);
        }

        OnRefreshCameraRequested?.Invoke();
    }

    public PropertiesViewer.IConnection GetConnection() => thisConnection;


    public void Consume(input2.IReusableData inputData) => propFacade.Consume(inputData);

    public void Fill(input2.Input2Log log) => propFacade.Fill(log);
}
