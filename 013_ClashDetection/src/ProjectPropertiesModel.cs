/*
 * Edits a project's title and thumbnail before they are committed. The working values start as
 * copies of the project's stored values, and each Is*Changed flag compares a working value with
 * the stored one. ApplyChanges returns a process that sends the title and then the thumbnail, but
 * only what differs, and finishes by announcing the change on the main thread. Events from the
 * team manager and the project's thumbnail are re-raised as OnModelWasChanged, and Dispose
 * detaches them.
 */
using System;
using System.IO;
using amazon.lib;
using aux;
using @async;
using JetBrains.Annotations;
using UnityEngine;
using ralveto;
using vim;

public sealed class ProjectPropertiesModel : IDisposable
{
    Project _project;
    bool _isRequestInProgress;
    
    string _projectTitle = string.Empty; 
    string _thumbnailFilePath = string.Empty;

    /// <summary>
    /// Assigning Project loads the working values before the subscriptions are made.
    /// </summary>
    public ProjectPropertiesModel(Project project)
    {
        this.Project = project;
        
        Subscribe();
    }
    
    public void Dispose()
    {
        Unsubscribe();
    }
    
    /// <summary>
    /// When the team manager instance is null, no subscription is made, including the thumbnail
    /// one. Unsubscribe makes the same check, so the two stay paired.
    /// </summary>
    void Subscribe()
    {
        if(project.settings.ProjectTeamManager.Instance == null)
            return;

        Project.OnTrumbChanged += UpdateThumbnail;
        project.settings.ProjectTeamManager.Instance.OnTeamChanged += FireOnModelWasChanged;
        project.settings.ProjectTeamManager.Instance.OnTeamUserChanged += FireOnModelWasChanged;
    }

    void Unsubscribe()
    {
        if(project.settings.ProjectTeamManager.Instance == null)
            return;
        
        Project.OnTrumbChanged -= UpdateThumbnail;
        project.settings.ProjectTeamManager.Instance.OnTeamChanged -= FireOnModelWasChanged;
        project.settings.ProjectTeamManager.Instance.OnTeamUserChanged -= FireOnModelWasChanged;
    }

    /// <summary>
    /// The title is compared exactly, while the thumbnail path is compared ignoring case, matching
    /// the rule in the ThumbnailFilePath setter.
    /// </summary>
    public bool IsProjectTitleChanged => DBTitle != ProjectTitle;

    public bool IsThumbnailChanged => !string.Equals(DBThumbnailPath, ThumbnailFilePath, StringComparison.InvariantCultureIgnoreCase);

    public bool IsChanged => IsProjectTitleChanged || IsThumbnailChanged;
    
    public event Action OnModelWasChanged;
    void FireOnModelWasChanged()
    {
        OnModelWasChanged?.Invoke();
    }

    public event Action OnChangesShouldApplied;
    void FireOnChangesShouldApplied()
    {
        OnChangesShouldApplied?.Invoke();
    }
    
    /// <summary>
    /// Team user changes only matter here when the changed user is an owner.
    /// </summary>
    void FireOnModelWasChanged(ralveto.Project.TeamUser user)
    {
        if(!user.IsOwner)
            return;
        
        FireOnModelWasChanged();
    }

    /// <summary>
    /// Discards edits by reloading the stored values, then notifies listeners.
    /// </summary>
    public void Reset()
    {
        GetDataFromTheProjectSilently();
        FireOnModelWasChanged();
    }
  
    /// <summary>
    /// Returns null when nothing differs. Otherwise the returned process has already sent its first
    /// request, because its constructor activates it.
    /// </summary>
    [CanBeNull]
    public IAsyncProcess ApplyChanges()
    {
        if(!IsChanged)
            return null;
        
        return new AsyncNameAndThumbnailChanger(this);
    }

    

    #region  FIELDS

    public Project Project
    {
        get => _project;
        private set
        {
            if(_project == value)
                return;
        
            _project = value;
            GetDataFromTheProjectSilently();
            FireOnModelWasChanged();
        }
    }

    string DBThumbnailPath
    {
        get
        {
            if(Project == null)
                return string.Empty;

            return Project.Prj4_GetTrumbUrlOrFilePath();
        }
    }

    string DBTitle
    {
        get
        {
            if(Project == null)
                return string.Empty;
            
            return Project.Title;
        }
    }
    
    /// <summary>
    /// Writes the fields directly, bypassing the setters, so no apply or change events fire.
    /// </summary>
    void GetDataFromTheProjectSilently()
    {
        _projectTitle = Project != null ? Project.Title : string.Empty;
        _thumbnailFilePath = DBThumbnailPath;
    }

    /// <summary>
    /// Adopts a new stored thumbnail only when the user has no pending thumbnail edit, so a locally
    /// chosen file is not overwritten.
    /// </summary>
    void UpdateThumbnail()
    {
        if(IsThumbnailChanged) 
            return;
        
        _thumbnailFilePath = DBThumbnailPath;
        FireOnModelWasChanged();
    }

    public string ProjectTitle
    {
        get => _projectTitle;
        // OnChangesShouldApplied is raised before OnModelWasChanged on every real edit.
        set
        {
            if(_projectTitle == value)
                return;
        
            _projectTitle = value;
            FireOnChangesShouldApplied();
            FireOnModelWasChanged();
        }
    }

    public string ThumbnailFilePath 
    { 
        get => _thumbnailFilePath;
        set
        {
            if(string.Equals(_thumbnailFilePath, value, StringComparison.InvariantCultureIgnoreCase))
                return;
        
            _thumbnailFilePath = value;
            FireOnChangesShouldApplied();
            FireOnModelWasChanged();
        }
    }
 
    /// <summary>
    /// Raises its event only when the value actually flips.
    /// </summary>
    public bool IsRequestInProgress 
    { 
        get => _isRequestInProgress;
        set
        {
            if(_isRequestInProgress == value)
                return;
        
            _isRequestInProgress = value;
            if(OnIsRequestInProgressWasChanged != null) 
                OnIsRequestInProgressWasChanged();
        }
    }

    public event Action OnIsRequestInProgressWasChanged;
    #endregion
    
    
  
  
  
  /// <summary>
  /// A small state machine that commits the model's edits in order: title, then thumbnail, then
  /// completed. Progress steps through 0.2, 0.4, 0.6, 0.8 and 1.
  /// </summary>
  sealed class AsyncNameAndThumbnailChanger : IAsyncProcess
  {
      readonly ProjectPropertiesModel model;
      public float Progress { get; private set; }
      public string Operation { get; private set; }
      public string Details { get; private set; }
      public ResultInfo Result { get; private set; }
      public bool IsCompleted { get; private set; }
      public object ResultObject => null;
      
      public enum ProcessStateEnum
      {
          None = 0,
          
          // Title
          ChangeTitleRequest = 1,
        
          // Thumbnail
          ChangeThumbnailRequest = 2,
          
          // final
          Completed = 3
      }

      ProcessStateEnum _processState;
      
      /// <summary>
      /// Chooses the first state that has work to do. Setting ProcessState starts the matching
      /// request immediately.
      /// </summary>
      public void Activate()
      {
          ProcessState = model.IsProjectTitleChanged 
              ? ProcessStateEnum.ChangeTitleRequest 
              : model.IsThumbnailChanged 
                  ? ProcessStateEnum.ChangeThumbnailRequest 
                  : ProcessStateEnum.Completed;
      }

      public void Dispose()
      {
        
      }


      public AsyncNameAndThumbnailChanger(ProjectPropertiesModel model)
      {
          // Result starts as a timeout and is replaced when a request answers.
          Result = new ResultInfo(amazon.lib.Result.Timeout, null);
          this.model = model;
          Activate();
      }
      
      public ProcessStateEnum ProcessState
      {
          get => _processState;
          // Setting the same state again is ignored, so a request is never resent for a repeated
          // state.
          private set
          {
              if(_processState == value)
                  return;
              
              _processState = value;
              
              switch (_processState)
              {
                  case ProcessStateEnum.ChangeTitleRequest:
                      RequestToChangeTitle();
                      break;
                  case ProcessStateEnum.ChangeThumbnailRequest:
                      RequestToChangeThumbnail();
                      break;
                  case ProcessStateEnum.Completed:
                      IsCompleted = true;
                      Progress = 1f;
                      // Completion is announced by queuing on MainThreadActions instead of being
                      // fired inline.
                      MainThreadActions.Add(() =>
                      {
                          if(LoadedProject.Instance != null)
                              LoadedProject.FireOnProjectPropertiesWereChanged();
                      });
                      break;
              }
          }
      }

      void RequestToChangeTitle()
      {
          Progress = 0.2f;
          Details = UserText.GetLocalizedString("Changing project title");

          Action<amazon.lib.Result> callback = (result) =>
          {
              Result = new ResultInfo(result, null);
              Progress = 0.4f;
              // The thumbnail request is made only if the title request succeeded and the
              // thumbnail also differs; otherwise the process completes with the title result.
              ProcessState = Result.IsOk && model.IsThumbnailChanged 
                                ? ProcessStateEnum.ChangeThumbnailRequest 
                                : ProcessStateEnum.Completed;
          };
          
          amazon.lib.RevisionControl.Request_ProjectEditTitle(model.Project, model.ProjectTitle, callback);
      }

      void RequestToChangeThumbnail()
      {
          // A missing or nonexistent file ends the process with an invalid input result, and no
          // request is sent.
          if (string.IsNullOrEmpty(model.ThumbnailFilePath) || !File.Exists(model.ThumbnailFilePath))
          {
              Result = new ResultInfo(amazon.lib.Result.ErrorInvalidInput, "invalid thumbnail path");
              ProcessState = ProcessStateEnum.Completed;
              return;
          }

          Progress = 0.6f;
          Details = UserText.GetLocalizedString("Changing project thumbnail");

          try
          {
              // The whole file is read into memory before the request is made.
              var stream = new MemoryStream(File.ReadAllBytes(model.ThumbnailFilePath));
              
              Action<amazon.lib.Result> callback = (result) =>
              {
                  Result = new ResultInfo(result, null);
                  Progress = 0.8f;
                  
                  if(Result.IsOk)
                      Statistics.AddStat(StatActionType.EDIT_PROJECT_THUMBNAIL);

                  ProcessState = ProcessStateEnum.Completed;
              };

              // The extension picks the content type, and anything that is not .jpg or .jpeg is
              // sent as PNG. For example, "Photo.JPG" is lowercased to "photo.jpg" and gives
              // image/jpeg, while "a.gif" gives image/png.
              string s = !string.IsNullOrEmpty(model.ThumbnailFilePath) ? model.ThumbnailFilePath.ToLower() : string.Empty;
              string cType = s.EndsWith(".jpg") || s.EndsWith(".jpeg") ? "image/jpeg" : "image/png";

              amazon.lib.RevisionControl.Request_EditThumbnail(stream, cType, model.Project, callback);
          }
          catch (Exception e)
          {
              Debug.LogException(e);
              ProcessState = ProcessStateEnum.Completed;
          }
      }
  }

}
