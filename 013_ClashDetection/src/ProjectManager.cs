/*
 * Keeps the linked models of the open scene, together with a copy sorted by name, and re-exposes
 * project, document and project-list notifications as its own events. Start wires everything up: a
 * project change or a newly opened scene clears both lists and rebuilds them from SceneProps, then
 * refreshes the visual tab data and raises OnChanged. Project-list events are forwarded straight
 * to RevisionControl's static events, while document and settings events are relayed through
 * handlers that tolerate having no subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using ClashDetection;
using project.settings;
using UnityEngine;
using ralveto;
using ralveto.db;
using vim;
using static UnityEngine.Event;
using Project = ralveto.Project;
using Random = UnityEngine.Random;
using Web = amazon.lib.Web;

public sealed class ProjectManager : MonoBehaviour
{
    private IList<Project.Props5.EntityIdNamed> _linkedModels;
    private List<Project.Props5.EntityIdNamed> _orderedLinkedModels;

    public event Action OnChanged;

    private void FireOnChanged()
    {
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Assigning a different list reference rebuilds OrderedLinkedModels; assigning the same
    /// reference does nothing, and assigning null leaves the ordered list null.
    /// </summary>
    public IList<Project.Props5.EntityIdNamed> LinkedModels
    {
        get { return _linkedModels; }
        set
        {
            if (_linkedModels == value) return;
            _linkedModels = value;
            _orderedLinkedModels = FormOrderedScenesList (_linkedModels);
        }
    }
    public IReadOnlyList<Project.Props5.EntityIdNamed> OrderedLinkedModels { get { return _orderedLinkedModels; } }

    private void Reset()
    {
        _linkedModels = null;
        _orderedLinkedModels = null;
    }

    private void ReloadLinks()
    {
        // Without SceneProps the lists stay null, as Reset left them, and OnChanged is not raised.
        if (SceneProps.Instance == null) return;
        
        var links = SceneProps.Instance.GetAllLinks(null);
        // Stays null when there are no links or the link list itself is null, so LinkedModels
        // becomes null rather than an empty list.
        IList <Project.Props5.EntityIdNamed> container = null;
        links?.ForEach(x => CreateAndAdd(ref container, x));
        LinkedModels = container;
        project.settings.VisualTabModelImpl.Instance.ReloadProjectData();
        FireOnChanged();
    }
    
    /// <summary>
    /// Returns the same object as Instance.
    /// </summary>
    public static ProjectManager Initialize()
    {
        return Instance;
    }

    public static ProjectManager Instance
    {
        get { return Singleton<ProjectManager>.Instance; }
    }

    private void Start()
    {
        Web.OnNotifierRoomEstablished += LoadedProject.CheckPermissionAsync;
        Web.OnNotifierRoomEstablished += LoadedProject.CheckTeamAsync;

        // Only a non-null ticket triggers the permission and team checks.
        Singleton<RevisionControl>.Instance.TicketChanged += ticket =>
        {
            if (ticket == null) return;

            LoadedProject.CheckPermission();
            LoadedProject.CheckTeamAsync();
        };
        
        Project.OnEditorSettingsChanged += delegate
        { 
            Prj4_ChangedEditorSettings?.Invoke(); 
        };
        
        Project.OnViewerSceneChanged += delegate
        { 
            Prj4_ChangedViewerScene?.Invoke(); 
        };
        
        Project.OnHomeViewPointChanged += delegate(Project.ViewPoint view) {
            // A null view point is never forwarded.
            if (view != null && Prj4_ChangedHomeViewPoint != null) {
                Prj4_ChangedHomeViewPoint(view); 
            }
          };
Project.OnDocumentListAdded += delegate(List<Project.IDocument> list) { 
  Prj4_AddedDocuments?.Invoke(list); 
};
Project.OnDocumentListRemoved += delegate(List<Project.IDocument> list) { 
  Prj4_RemovedDocuments?.Invoke(list); 
};
Project.OnDocumentListChanged += delegate(List<Project.DocumentChange> list) { 
  Prj4_ChangedDocuments?.Invoke(list); 
};
Project.OnDocumentListClosed += delegate(List<Project.IDocument> list) { 
  Prj4_ClosedDocuments?.Invoke(list); 
};
        
        LoadedProject.OnProjectWasChanged += delegate
        {
            // Reset runs first so that, if ReloadLinks returns early, no links from the previous
            // project or scene remain.
            Reset();
            ReloadLinks();
        };
        
        SceneLoader.Instance.SceneOpenChanged += () =>
        {
            Reset();
            ReloadLinks();    
        };
    }
    
    internal void AsyncRequestToDownloadEditorSettings()
    {
        var targetProject = LoadedProject.Instance;
        // Editor settings are requested only for a project that is not disposed, is folder-stored
        // and has an EditorSettings content entry.
        if (targetProject == null || targetProject.IsDisposed || !targetProject.IsFolderStorage) return;
        
        var contentReference = LoadedProject.Instance.GetContent(ContentType.EditorSettings, null);
        if (contentReference == null) return;
        
        Action<ResultInfo, string> op7_asyncOpen_callback = delegate(ResultInfo resinfo, string path) {
            
            // targetProject is captured at request time, so a reply that arrives after another
            // project was loaded, or that carries no path, raises no event.
            if (targetProject != LoadedProject.Instance || string.IsNullOrEmpty(path)) return;

            if (Prj4_LoadedEditorSettings != null)
            {
                Prj4_LoadedEditorSettings();
            }
        };

        Debug.LogFormat("request to download editor settings will be sent for project: {0} [{1}]", targetProject.Title, aux.ProjectHelper.Id(targetProject));
    
        amazon.lib.RevisionControl.Prj4_RequestContentByIndex(contentReference, 0, op7_asyncOpen_callback, null, -1,
            1);
    }
    
    public event Action<List<amazon.lib.RevisionControl.ProjectItem>> AddedProjects
    {
        // Handlers are stored on RevisionControl's static event, not on this component, so they
        // stay attached there until they are removed.
        add { amazon.lib.RevisionControl.OnProjectsListAdded += value; }
        remove { amazon.lib.RevisionControl.OnProjectsListAdded -= value; }
    }
    
    public event Action<List<amazon.lib.RevisionControl.ProjectItem>> RemovedProjects
    {
        add { amazon.lib.RevisionControl.OnProjectsListDeleted += value; }
        remove { amazon.lib.RevisionControl.OnProjectsListDeleted -= value; }
    }

    public event Action<List<amazon.lib.RevisionControl.ProjectItem>> ChangedProjects
    {
        add { amazon.lib.RevisionControl.OnProjectsListChanged += value; }
        remove { amazon.lib.RevisionControl.OnProjectsListChanged -= value; }
    }

    public vim.WorkersQueue.Worker RequestProjectList()
    {
        return amazon.lib.RevisionControl.Request_GetProjectsList();
    }

    public event Action                                          Prj4_LoadedEditorSettings;
    public event Action                                          Prj4_ChangedEditorSettings;
    
    public event Action                                            Prj4_ChangedViewerScene;
    public event Action<Project.ViewPoint>                           Prj4_ChangedHomeViewPoint;

    public event Action<List<Project.IDocument>>                  Prj4_AddedDocuments;
    public event Action<List<Project.IDocument>>                  Prj4_RemovedDocuments;
    public event Action<List<Project.DocumentChange>>                                 Prj4_ChangedDocuments;
    public event Action<List<Project.IDocument>>                  Prj4_ClosedDocuments;
    
    /// <summary>
    /// Creates the list on first use with capacity 20, so the caller's reference stays null when
    /// nothing is added.
    /// </summary>
    private static Project.Props5.EntityIdNamed CreateAndAdd(ref IList<Project.Props5.EntityIdNamed> container, Project.Props5.EntityID entityId)
    {
        if (container == null)
        {
            container = new List<Project.Props5.EntityIdNamed>(20);
        }
        
        var model = SceneProps.Instance.GetEntityIdNamed(entityId);
        container.Add(model);
        return model;
    }

    private static List<Project.Props5.EntityIdNamed> FormOrderedScenesList( ICollection<Project.Props5.EntityIdNamed> models )
    {
        // OrderBy is stable, so models with equal names keep their link order; a null input
        // returns null instead of an empty list.
        var sorted = models?.OrderBy(model => model.Name, NaturalOrderComparer.Instance);
        if (sorted == null) return null;
        var list = new List<Project.Props5.EntityIdNamed>();
        list.AddRange(sorted);
        return list;
    }
}
