/*
 * Shows a week of export tasks in one list, lets the user edit the nightly schedule of the CAD
 * behind the selected row, and shows progress of the running export. fill_tasks builds the list
 * from two sources: finished ExportPublish records of the last seven days from the working-folder
 * database, and up to seven upcoming runs for each scheduled CAD of each local project. selectTask
 * opens the project of the chosen row and keeps the CAD in CadOfSelectedTask, whose setter
 * disposes the project when the value is replaced. Each editing action first reloads that CAD with
 * check_cur_cad and saves import_local through ImportLocalUpdate. It then activates the import
 * scheduler and rebuilds the list. Progress arrives through show_progress and set_progress, and
 * onUpdateProgress draws it on the dispatcher.
 */
namespace BribeRo {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;
	using System.Windows.Documents;
	using System.Windows.Input;
	using System.Windows.Shapes;

	using vim;
	using amazon;
	using amazon.lib;
	using ralveto.db;
	using ralveto;

	using LocResources;

	using LibResources = LocResources.Resources;
using ProjectParams = ralveto.ProjectParams;

	public partial class NightWindow : Window {

		/// <summary>
		/// Row whose status is Progress, set by fill_tasks. It is compared by reference with
		/// SelectedTask to decide whether Skip cancels the running export or edits days_exclude.
		/// </summary>
		UITask CurrentlyRunningTask = null;
		/// <summary>
		/// Row last passed to selectTask. fill_tasks uses it to find the matching row again after
		/// rebuilding the list, because the old UITask objects are discarded.
		/// </summary>
		UITask SelectedTask = null;

		/// <summary>
		/// Items source of lstTasks. fill_tasks clears and refills it as a whole, and update_tasks
		/// changes the status of its rows in place.
		/// </summary>
		readonly System.Collections.ObjectModel.ObservableCollection<UITask> ui_tasks = new System.Collections.ObjectModel.ObservableCollection<UITask>();

		Project.Cad _cadOfSelectedTask;
		/// <summary>
		/// The window owns the project opened for the selected CAD. Assigning a different value
		/// disposes the previous project, and assigning the same value does nothing, so a project
		/// still in use is not released.
		/// </summary>
		Project.Cad CadOfSelectedTask {
			get {
				return _cadOfSelectedTask;
			}
			set {
				if (_cadOfSelectedTask == value) {
					return;
				}
				// Only a value that is a Project.Document gets its project disposed here. A null
				// value skips the disposal.
				Project.Document cad = _cadOfSelectedTask as Project.Document;
				if (cad != null) {
					cad.project.Dispose();
				}
				_cadOfSelectedTask = value;
			}
		}

		/// <summary>
		/// Registers for connection and user changes, and stores itself in App.THIS.nightWindow,
		/// which the update_tasks loop checks. It then binds the list and fills it. update_tasks
		/// starts a repeating status refresh.
		/// </summary>
		public NightWindow() {

			InitializeComponent();

			this.Closing += OnWindowClosing;

			App.SetWindowIco(this);
			
			amazon.lib.Web.OnConnectionChanged += OnConnectionChanged;
			UserInfo.OnChange += updateSignControl;

			App.THIS.nightWindow = this;
			updateSignControl();

			// Grouping by date_day and sorting by date are both applied to the default view. Rows
			// therefore appear in day groups in time order, whatever order fill_tasks adds them
			// in.
			lstTasks.ItemsSource = ui_tasks;
			(CollectionViewSource.GetDefaultView(lstTasks.ItemsSource)
				as System.Windows.Data.ListCollectionView)
				.GroupDescriptions.Add(new PropertyGroupDescription("date_day"));

			(CollectionViewSource.GetDefaultView(lstTasks.ItemsSource)
				as System.Windows.Data.ListCollectionView)
				.SortDescriptions.Add(new System.ComponentModel.SortDescription("date", System.ComponentModel.ListSortDirection.Ascending));

			fill_tasks();
			update_tasks();
		}

		private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e) {
			// Closing is cancelled and the window is only hidden. The instance stays registered in
			// App.THIS.nightWindow, and OnActivate can refill it later.
			e.Cancel = true;
			if (this.IsVisible) {
				this.Hide();
			}
			var ShareGUI = App.ShareGUI;
			if (ShareGUI != null) {
				ShareGUI.ActivateImportSheduler();
			}
		}

		/// <summary>
		/// Undoes what the constructor and show_progress subscribed. Clearing App.THIS.nightWindow
		/// also ends the update_tasks chain at its next tick.
		/// </summary>
		protected override void OnClosed(EventArgs e) {
			if (App.THIS != null) {
				App.THIS.nightWindow = null;
			}
			amazon.lib.Web.OnConnectionChanged -= OnConnectionChanged;
			UserInfo.OnChange -= updateSignControl;

			if (this.progressa != null) {
				progressa.update -= this.onUpdateProgress;
				progressa = null;
			}
			var ShareGUI = App.ShareGUI;
			if (ShareGUI != null) {
				ShareGUI.ActivateImportSheduler();
			}
			base.OnClosed(e);
		}

		private void Window_ContentRendered(object sender, EventArgs e) {
			// Topmost may be set from the debug setting at initialization. It is dropped once the
			// content has rendered and again on lost focus.
			Topmost = false;
		}

		private void Window_Initialized(object sender, EventArgs e) {
			Topmost = ralveto.Utils.Debug.Topmost;
		}

		void OnConnectionChanged(bool isConnected) {
			MainThreadActions.Add(updateSignControl);
		}
		public void updateSignControl() {
			sing0.updateProperties();
		}

		bool check_cur_cad() {
			// Reloads the selected CAD by external_uuid from its own project after selecting the
			// viewer revision, so edits work on the stored import_local. Callers check
			// CadOfSelectedTask for null first.
			CadOfSelectedTask.project.Prj4_selectViewerRevision();
			var cad = CadOfSelectedTask.project.Prj4_GetCad(CadOfSelectedTask.external_uuid, null);
			if (cad != null && cad.import_local != null) {
				// The field is written directly instead of through the setter. The new CAD belongs
				// to the same project, and the setter would dispose that project.
				_cadOfSelectedTask = cad;
				return true;
			}
			// Going through the setter here disposes the project once the CAD or its import_local
			// is gone.
			CadOfSelectedTask = null;
			return false;
		}

		bool SelectedTaskIsSkipped() {
			// Needs both SelectedTask and CadOfSelectedTask to be non-null.
			return IsTaskSkipped(CadOfSelectedTask, SelectedTask.date_day);
		}

		static bool IsTaskSkipped(Project.Cad cad, DateTime task_day) {
			// days_exclude holds DateTime ticks. A day counts as skipped only when a stored value
			// equals task_day exactly, so a stored value that carries a time of day never matches.
			if (cad.import_local.days_exclude == null) {
				return false;
			}
			foreach (var dt in cad.import_local.days_exclude) {
				if (new DateTime(dt) == task_day) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A null row hides every action button and shows the empty page. Otherwise the method
		/// opens the row's CAD and fills the info fields, the next export time, the button states,
		/// the status panel and the schedule editor, in that order.
		/// </summary>
		void selectTask(UITask uit) {

			SelectedTask = uit;
			CadOfSelectedTask = null;

			if (uit == null) {
				buttonOptions.Visibility = buttonRun.Visibility = buttonSkip.Visibility = buttonUnSkip.Visibility = buttonUnschedule.Visibility = Visibility.Hidden;
				PageTasksEmpty.Visibility = Visibility.Visible;
				PageTasks.Visibility = Visibility.Hidden;
				return;
			}

			PageTasksEmpty.Visibility = Visibility.Hidden;
			PageTasks.Visibility = Visibility.Visible;

			// The setter has already disposed the previous project when CadOfSelectedTask was set
			// to null above. The newly opened project stays open until the next selection.
			CadOfSelectedTask = GetCadForTask(uit);

			InfoEvvirelProject.Text = uit.project_title;
			InfoEvvirelProject.ToolTip = uit.project_title;
			InfoSourceFile.Text = uit.cad_file_name;
			InfoSourceFile.ToolTip = uit.cad_file_path;

			if (CadOfSelectedTask == null) {
				InfoNextExport.Text = LibResources.NotScheduled;
				buttonOptions.Visibility = buttonRun.Visibility = buttonSkip.Visibility = buttonUnSkip.Visibility = buttonUnschedule.Visibility = Visibility.Hidden;
			} else {
				AppShareGUIMaster.ImportSheduler importSheduler = App.ShareGUI.importSheduler;

				// Same start point as fill_tasks. If the scheduler has no marker yet, the search
				// starts now and the skip flag is dropped.
				DateTime last_marker = importSheduler.ImportMarkerDate();
				bool skipLast = importSheduler.isSkipInPeriod(CadOfSelectedTask);
				DateTime importEnd = importSheduler.ImportEnd();
				if (last_marker == DateTime.MinValue) {
					last_marker = DateTime.Now;
					skipLast = false;
				}

				bool isExcluded;
				var next_export_dateTime = AppShareGUIMaster.ImportSheduler.NextImportDateTime(CadOfSelectedTask.import_local, last_marker, skipLast, importEnd, false, out isExcluded);
				if (next_export_dateTime == DateTime.MinValue) {
					InfoNextExport.Text = LibResources.NotScheduled;
					buttonOptions.Visibility = buttonRun.Visibility = buttonSkip.Visibility = buttonUnSkip.Visibility = buttonUnschedule.Visibility = Visibility.Hidden;
				} else {
					// Shows day, abbreviated month, 12-hour time and AM/PM, in the current
					// culture.
					InfoNextExport.Text = string.Format("{0:dd MMM, hh:mm tt}", next_export_dateTime);
				}

				// Options and Run are hidden while the scheduler runs a task. buttonRun_Click
				// would refuse to run in that case anyway.
				buttonOptions.Visibility = (importSheduler.CurrentTask != null) ? Visibility.Hidden : Visibility.Visible;
				buttonRun.Visibility = (importSheduler.CurrentTask != null) ? Visibility.Hidden : Visibility.Visible;

				// A row with an import record is history, so skip does not apply to it. On the
				// running row Skip cancels the export, so the choice depends on the attached
				// progress source.
				if (uit.import != null) {
					buttonSkip.Visibility = buttonUnSkip.Visibility = Visibility.Hidden;
				} else if (uit == CurrentlyRunningTask) {
					updateProgressButtonSkipState();
				} else if (SelectedTaskIsSkipped()) {
					buttonSkip.Visibility = Visibility.Hidden;
					buttonUnSkip.Visibility = Visibility.Visible;
				} else {
					buttonSkip.Visibility = Visibility.Visible;
					buttonUnSkip.Visibility = Visibility.Hidden;
				}

				// Unschedule is offered only while the night_Active bit (128) is set in
				// days_of_week.
				buttonUnschedule.Visibility = ((CadOfSelectedTask.import_local.days_of_week & night_Active) != 0) ? Visibility.Visible : Visibility.Hidden;
			}

			status_Ended.Visibility = Visibility.Collapsed;
			status_OfflineCanceled.Visibility = Visibility.Collapsed;
			status_UserCanceled.Visibility = Visibility.Collapsed;
			status_ErrorCanceled.Visibility = Visibility.Collapsed;
			status_AccessDenied.Visibility = Visibility.Collapsed;
			status_WrongVersion.Visibility = Visibility.Collapsed;
			status_Progress.Visibility = Visibility.Collapsed;
			status_Delayed.Visibility = Visibility.Collapsed;
			status_Planned.Visibility = Visibility.Collapsed;
			status_Exclude.Visibility = Visibility.Collapsed;
			// All status panels are collapsed first, so exactly the panel matching uit.status, if
			// any, remains visible.
			switch (uit.status) {
				case UITask.Status.Ended:
					status_Ended.Visibility = Visibility.Visible;
					status_started.Text = string.Format("{0:hh:mm tt}", uit.date);
					// The duration is the sum of four tick counts, and the finish time is the
					// start plus that sum. For example, update 2 min + export 10 + convert 5 +
					// commit 3 gives 20 minutes, so a start at 01:00 AM shows 01:20 AM and the
					// minutes-only text with 20.
					var export_time = new TimeSpan(uit.import.update_time);
					export_time += new TimeSpan(uit.import.export_time);
					export_time += new TimeSpan(uit.import.convert_time);
					export_time += new TimeSpan(uit.import.commit_time);
					status_finished.Text = string.Format("{0:hh:mm tt}", uit.date + export_time);
					if (export_time.TotalMinutes > 0) {
						if (export_time.Hours > 0) {
							status_export_time.Text = string.Format(LibResources.ElapsedTimeHoursMinutes, export_time.Hours, export_time.Minutes);
						} else {
							status_export_time.Text = string.Format(LibResources.ElapsedTimeMinutesOnly, export_time.Minutes);
						}
					}
					break;
				case UITask.Status.UserCanceled:
					status_UserCanceled.Visibility = Visibility.Visible;
					break;
				case UITask.Status.OfflineCanceled:
					status_OfflineCanceled.Visibility = Visibility.Visible;
					break;
				case UITask.Status.ErrorCanceled:
					status_ErrorCanceled.Visibility = Visibility.Visible;
					this.status_ErrorCanceled_DefaultText.Visibility = Visibility.Visible;
					this.status_ErrorCanceled_UserText.Visibility = Visibility.Collapsed;
					// Only the text after the first "user_info:" is shown. For example, "failed;
					// user_info:File locked" displays "File locked" in place of the default error
					// text.
					if (!string.IsNullOrEmpty(uit.import?.user_info)) {
						const string pattern = "user_info:";
						var pos = uit.import.user_info.IndexOf(pattern);
						if(pos >= 0) {
							var msg = uit.import.user_info.Substring(pos + pattern.Length);
							this.status_ErrorCanceled_DefaultText.Visibility = Visibility.Collapsed;
							this.status_ErrorCanceled_UserText.Visibility = Visibility.Visible;
							this.status_ErrorCanceled_UserText.Text = msg;
							this.status_ErrorCanceled_UserText.ToolTip = msg;
						}
					}
					break;
				case UITask.Status.ErrorAccessDenied:
					status_AccessDenied.Visibility = Visibility.Visible;
					break;
				case UITask.Status.ErrorVersion:
					status_WrongVersion.Visibility = Visibility.Visible;
					break;
				case UITask.Status.Progress:
					status_Progress.Visibility = Visibility.Visible;
					break;
				case UITask.Status.Delayed:
					status_Delayed.Visibility = Visibility.Visible;
					break;
				case UITask.Status.Planned:
					status_Planned.Visibility = Visibility.Visible;
					break;
				case UITask.Status.Exclude:
					status_Exclude.Visibility = Visibility.Visible;
					break;
			}


			// The schedule editor needs a resolved CAD. Rows whose project or CAD could not be
			// opened show only the info and status parts.
			if (CadOfSelectedTask == null) {
				PageScheduler.Visibility = Visibility.Collapsed;
				return;
			}


			PageScheduler.Visibility = Visibility.Visible;
			var import_local_params = CadOfSelectedTask.import_local;
			// night_put fills the controls with change events suppressed. The save buttons stay
			// hidden until the user edits something.
			night_put(import_local_params);
			buttons_scheduler.Visibility = Visibility.Hidden;
		}


		/// <summary>
		/// Returns the CAD only when its project folder exists, the project opens and is not
		/// cleared, the CAD has import_local, and its cad_file_path equals the task's path,
		/// ignoring case. In every other case the opened project is disposed and null is returned.
		/// On success the caller owns cad.project.
		/// </summary>
		static Project.Cad GetCadForTask(UITask task) {
			Project.Cad cad = null;
			var prjRef = new ProjectReference(task.bucketName, ProjectReference.MakeFilePath(task.folderName), null);
			// The project directory is the file path without its ".vimproj" suffix. For example,
			// "X.vimproj" is checked as directory "X", and a path without the suffix is checked as
			// it is.
			var dir = prjRef.FilePath.EndsWith(".vimproj") ? prjRef.FilePath.Substring(0, prjRef.FilePath.Length - ".vimproj".Length) : prjRef.FilePath;
			if (!System.IO.Directory.Exists(dir)) { //project deleted
				Log.Write($"Project {prjRef.FilePath} was deleted");
				return null;
			}

			var project = Project.TryOpen(prjRef.FilePath, null);
			if (project != null && !project.IsCleared) {
				project.Prj4_selectViewerRevision();
				cad = project.Prj4_GetCad(task.cad_uuid, null);
				if (cad != null && cad.import_local != null) {
					if (string.Compare(cad.import_local.cad_file_path, task.cad_file_path, StringComparison.OrdinalIgnoreCase) != 0) {
						cad = null;
					}
				} else {
					cad = null;
				}
			}

			if (cad == null) {
				project?.Dispose();
			}
			return cad;
		}

		void lstTasks_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// Only UITask selections are handled. A cleared selection, such as the one fill_tasks
			// makes, does not reach selectTask.
			if (lstTasks.SelectedItem is UITask uit) {
				selectTask(uit);
			}
		}

		/// <summary>
		/// Resets the progress display when the scheduler has a current task, then rebuilds the
		/// list. With selectStarted, the running row is selected and scrolled into view unless it
		/// is already selected.
		/// </summary>
		public void OnExportStarted(bool selectStarted) {
			if (App.ShareGUI.importSheduler.CurrentTask != null) {
				onStartProgress(App.ShareGUI.importSheduler.CurrentTask);
			}
			fill_tasks();
			if (selectStarted && SelectedTask != CurrentlyRunningTask && CurrentlyRunningTask != null) {
				lstTasks.SelectedItem = CurrentlyRunningTask;
				lstTasks.ScrollIntoView(CurrentlyRunningTask);
			}
		}

		public void OnExportEnded() {
			fill_tasks();
		}

		public void OnActivate() {
			fill_tasks();
		}

		void fill_tasks() {
			// Captured before clearing. It is true when the user had the running row selected, and
			// it changes how a finished run is reselected below.
			var selectStarted = CurrentlyRunningTask == SelectedTask;

			lstTasks.SelectedItem = null;
			CurrentlyRunningTask = null;
			// Clearing through the setter disposes the project of the previously selected CAD
			// before all rows are rebuilt.
			CadOfSelectedTask = null;
			ui_tasks.Clear();

			AppShareGUIMaster.ImportSheduler importSheduler_ = App.ShareGUI.importSheduler;

			using (var wdb = new WorkingFolderDB()) {
				DateTime from_date = DateTime.Now - TimeSpan.FromDays(7);
				wdb.try_transaction_rollback((dbc) => {
					// History rows come only from ExportPublish records. The seven-day cut is
					// applied in the loop below, not in the query.
					var imports = dbc.Table<Import>().Where(row => row.type == ImportRecordType.ExportPublish);
					if (imports == null) {
						return ResultInfo.Ok;
					}
					foreach (Import import in imports) {
						if (import.date >= from_date) {
							ui_tasks.Add(new UITask(import));
						}
					}
					return ResultInfo.Ok;
				});
			}

			try {
				System.IO.DirectoryInfo localProjectsDir = new System.IO.DirectoryInfo(RevisionControl.cloudProjectsPath);
				if (System.IO.Directory.Exists(RevisionControl.cloudProjectsPath)) {
					foreach (System.IO.DirectoryInfo pr_info in localProjectsDir.GetDirectories()) {
						// Directories whose names start with a dot are not projects and are passed
						// over.
						if (pr_info.Name.StartsWith(".")) {
							continue;
						}
						try {
							var pr = Project.TryOpen(pr_info.FullName.TrimEnd(System.IO.Path.PathSeparator), null);
							if (pr == null || pr.IsCleared) {
								continue;
							}
							using (pr) {
								// Projects without Params, or whose version string compares below
								// ProjectParams.ClassVersion, are left out of the list.
								if (pr.Params == null || string.Compare(pr.Params.version, ProjectParams.ClassVersion) < 0) {
									continue;
								}

								pr.Prj4_selectViewerRevision();

								var cads = pr.Prj4_GetCads(null);

								foreach (var cad in cads) {
									if (cad.import_local == null) {
										continue;
									}
									// Each call asks for the next run at or after last_marker.
									// Moving the marker one tick past each result makes the next
									// call find the following run. A nightly 02:00 schedule yields
									// up to seven rows on consecutive days, and the loop stops
									// early at MinValue or past day_end.
									DateTime day_end = DateTime.Now + TimeSpan.FromDays(7);
									DateTime last_marker = importSheduler_.ImportMarkerDate();
									bool skipLast = importSheduler_.isSkipInPeriod(cad);
									DateTime importEnd = importSheduler_.ImportEnd();
									if (last_marker == DateTime.MinValue) {
										last_marker = DateTime.Now;
										skipLast = false;
									}
									for (int i = 0; i < 7; ++i) {
										bool isExcluded;
										var next_export_dateTime = AppShareGUIMaster.ImportSheduler.NextImportDateTime(cad.import_local, last_marker, skipLast, importEnd, true, out isExcluded);
										if (next_export_dateTime == DateTime.MinValue || next_export_dateTime > day_end) {
											break;
										}
										UITask.Status task_status = UITask.Status.Planned;
										// The scheduler's skip flag applies only to the first
										// occurrence. That row is marked Progress when folder, CAD
										// uuid and date match the scheduler's current task.
										if (skipLast) {
											skipLast = false;
											if (importSheduler_.CurrentTask != null &&
												string.Equals(importSheduler_.CurrentTask.TaskDefinition.folderName, pr.GetProjectReference().FolderName, StringComparison.InvariantCultureIgnoreCase) &&
												string.Equals(importSheduler_.CurrentTask.TaskDefinition.cad_uuid, cad.external_uuid) &&
												next_export_dateTime == importSheduler_.CurrentTask.TaskDefinition.date) {
												task_status = UITask.Status.Progress;
											}
										}
										last_marker = next_export_dateTime + new TimeSpan(1);//search start
										// Rows still Planned become Exclude on an excluded day, or
										// Delayed when their time has already passed.
										if (task_status == UITask.Status.Planned) {
											if (isExcluded) {
												task_status = UITask.Status.Exclude;
											} else if (next_export_dateTime < DateTime.Now) {
												task_status = UITask.Status.Delayed;
											}
										}
										var uit = new UITask(pr, cad, next_export_dateTime, task_status);
										ui_tasks.Add(uit);
										if (uit.status == UITask.Status.Progress) {
											CurrentlyRunningTask = uit;
										}
									}
								}
							}
						} catch (Exception e) {
							DorviLin.SLog.Write($"fill_tasks exception 0: {e}");
						}
					}
				}
			} catch (Exception e) {
				DorviLin.SLog.Write($"fill_tasks exception 1: {e}");
			}

			// The running task was not found among the computed rows. A Progress row is built
			// straight from its definition, so the running export still appears in the list.
			if (importSheduler_.CurrentTask != null && CurrentlyRunningTask == null) {
				try {
					using (var pr = Project.Open(ProjectReference.MakeFilePath(importSheduler_.CurrentTask.TaskDefinition.folderName), null)) {
						pr.Prj4_selectViewerRevision();
						var cad = pr.Prj4_GetCad(importSheduler_.CurrentTask.TaskDefinition.cad_uuid, null);
						var uit = new UITask(pr, cad, importSheduler_.CurrentTask.TaskDefinition.date, UITask.Status.Progress);
						CurrentlyRunningTask = uit;
						ui_tasks.Add(uit);
					}
				} catch (Exception e) {
					DorviLin.SLog.Write($"fill_tasks exception 2: {e}");
				}
			}

			UITask selTask = null;
			var selPrev = SelectedTask;
			// History rows are matched by import id. Planned rows are matched by folder, CAD uuid
			// and day, and then fall back to a history row with the same keys.
			if (SelectedTask != null) {
				SelectedTask = null;
				if (selPrev.import != null) {
					foreach (UITask task in ui_tasks) {
						if (task.import != null && task.import.id == selPrev.import.id) {
							selTask = task;
							break;
						}
					}
				} else {
					foreach (UITask task in ui_tasks) {
						if (task.import == null &&
							string.Equals(task.folderName, selPrev.folderName, StringComparison.InvariantCultureIgnoreCase) &&
							string.Equals(task.cad_uuid, selPrev.cad_uuid) &&
							task.date_day == selPrev.date_day) {
							selTask = task;
							break;
						}
					}
					if (selTask == null) {
						foreach (UITask task in ui_tasks) {
							if (task.import != null &&
								string.Equals(task.folderName, selPrev.folderName, StringComparison.InvariantCultureIgnoreCase) &&
								string.Equals(task.cad_uuid, selPrev.cad_uuid) &&
								task.date_day == selPrev.date_day) {
								selTask = task;
								// With selectStarted the loop keeps going, so the last matching
								// history row wins. Otherwise the first one found is taken.
								if (!selectStarted) {
									break;
								}
							}
						}
					}
				}
			}
			// Fallback: pick the latest row at or before the reference time, else the earliest
			// after it. With rows at 01:00, 03:00 and 05:00, a reference of 04:00 picks 03:00, and
			// a reference of 00:30 picks 01:00.
			if (selTask == null && ui_tasks.Count > 0) {
				DateTime findRelativeTime = DateTime.Now;
				if (selPrev != null) {
					findRelativeTime = selPrev.date;
				}
				//search earliest but no later selected
				foreach (UITask task in ui_tasks) {
					if (task.date <= findRelativeTime) {
						if (selTask == null) {
							selTask = task;
						} else if (selTask.date < task.date) {
							selTask = task;
						}
					}
				}
				if (selTask == null) {
					//search earliest after selected
					foreach (UITask task in ui_tasks) {
						if (task.date > findRelativeTime) {
							if (selTask == null) {
								selTask = task;
							} else if (selTask.date > task.date) {
								selTask = task;
							}
						}
					}
				}
			}
			if (selTask != null) {
				// Setting SelectedItem raises SelectionChanged, which calls selectTask. With no
				// row, selectTask(null) is called directly to reset the panels.
				lstTasks.SelectedItem = selTask;
				lstTasks.ScrollIntoView(selTask);
			} else {
				selectTask(null);
			}

			if (ui_tasks.Count > 0) {
				PageTasks.Visibility = Visibility.Visible;
				PageTasksEmpty.Visibility = Visibility.Hidden;
			} else {
				PageTasks.Visibility = Visibility.Hidden;
				PageTasksEmpty.Visibility = Visibility.Visible;
			}

			buttonSkipAll.Visibility = ui_tasks.Any(task => task.isDelayed) ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// Runs repeatedly. It turns Planned rows whose time has passed into Delayed and raises
		/// change notices for each display property that depends on status, so the list redraws
		/// them. Each name must match a UITask property.
		/// </summary>
		void update_tasks() {
			foreach (UITask uit in ui_tasks) {
				if (uit.status == UITask.Status.Planned && uit.date < DateTime.Now) {
					uit.status = UITask.Status.Delayed;
					uit.NotifyPropertyChanged("status");
					uit.NotifyPropertyChanged("statusText");
					uit.NotifyPropertyChanged("isIconOk");
					uit.NotifyPropertyChanged("isIconCancel");
					uit.NotifyPropertyChanged("isIconError");
					uit.NotifyPropertyChanged("isDelayed");
					uit.NotifyPropertyChanged("isIconPlanned");
					uit.NotifyPropertyChanged("isIconProgress");
				}
			}
			buttonSkipAll.Visibility = ui_tasks.Any(task => task.isDelayed) ? Visibility.Visible : Visibility.Hidden;
			// Re-queues itself with a delay argument of 60. The chain stops once OnClosed has
			// cleared App.THIS.nightWindow, and it keeps running while the window is only hidden.
			MainThreadActions.Add(60, () => {
				if (App.THIS.nightWindow != null) {
					update_tasks();
				}
			});
		}

		/// <summary>
		/// Launches the CAD application on the selected CAD's file through the shared GUI's RPC. It
		/// polls until that application reports the file as its active document, then sends
		/// rpcActionNightOptions with the project's bucket and path.
		/// </summary>
		class OptionsTask {
			Project.Cad cad;
			ProjectReference prjRef;
			public OptionsTask(Project.Cad cad) {
				this.cad = cad;
				this.prjRef = cad.project.GetProjectReference();
			}

			DorviLin.AppCadMirrorClient appCad = null;

			void tryLoadingCad(DateTime startLoading) {
				// Sends the options action once the launched application's active document matches
				// the file, ignoring case. Until then it re-queues itself, and it gives up after
				// 60 minutes from startLoading or when the application disconnects.
				if (string.Equals(appCad.documentActive, cad.import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase)) {
					DorviLin.MsgArg arg = new DorviLin.MsgArg() {
						asStrings = new DorviLin.MsgStrings {
							list = new System.Collections.Generic.List<string> {
								prjRef.BucketName ?? "",
								prjRef.FilePath
							}
						}
					};
					appCad.rpc.action("rpcActionNightOptions", DorviLin.MsgArg.SerializeToBytes(arg), appCad);
				} else {
					if (DateTime.Now - startLoading > TimeSpan.FromMinutes(60)) { //maximum waiting for loading minutes
						DorviLin.SLog.Write("OptionsTask: Timeout Cad loading scene");
					} else if (!appCad.IsConnected) {
						DorviLin.SLog.Write("OptionsTask: Cad ended on open scene");
						new ResultInfo(Result.Cancel, "Cad ended on open scene");
					} else {
						MainThreadActions.Add(1, () => {
							tryLoadingCad(startLoading);
						});
					}
				}
			}

			/// <summary>
			/// Resolves the CAD executable from cad_id and returns without launching when none is
			/// found. The request carries the executable path and the file path wrapped in double
			/// quotes.
			/// </summary>
			public async Task Run() {
				DorviLin.SLog.Write($"OptionsTask: LaunchCad: {DateTime.Now}");
				var cadPath = ralveto.Utils.RegGetCadLocation(cad.import_local.cad_id);
				if (string.IsNullOrEmpty(cadPath)) {
					DorviLin.SLog.Write($"OptionsTask: LaunchCad: Location for cad_id='{cad.import_local.cad_id}' not found");
					return;
				}

				DorviLin.MsgArg arg = new DorviLin.MsgArg() {
					asStrings = new DorviLin.MsgStrings {
						list = new System.Collections.Generic.List<string> {
							cadPath,
							$"\"{cad.import_local.cad_file_path}\"",
						}
					}
				};
				DorviLin.RPC.RpcResponse result = await App.ShareGUI.rpc.requestAsync(App.ShareGUI.appShare, "rpcRequestLaunchCad", DorviLin.MsgArg.SerializeToBytes(arg));

				// The response is handled through MainThreadActions. A non-Ok status or a negative
				// pid is logged and ends the attempt. Otherwise the application client for that
				// pid is fetched and polling starts.
				MainThreadActions.Add(() => {
					if (result.status != DorviLin.RPC.Result.Ok) {
						DorviLin.SLog.Write($"OptionsTask: Error launch {cad.import_local.cad_id}: {cadPath} {cad.import_local.cad_file_path}");
						return;
					}
					int pid = DorviLin.MsgArgInt.Deserialize(result.data).val;
					if (pid < 0) {
						DorviLin.SLog.Write($"OptionsTask: Error launch {cad.import_local.cad_id}: {cadPath} {cad.import_local.cad_file_path}");
						return;
					}
					appCad = DorviLin.ServiceClient.Singleton.GetApp(pid) as DorviLin.AppCadMirrorClient;
					DorviLin.SLog.Write($"OptionsTask: LoadingCad: {DateTime.Now}");
					tryLoadingCad(DateTime.Now);
				});
			}
		}

		private void buttonOptions_Click(object sender, RoutedEventArgs e) {
			// Re-running selectTask refreshes the row and opens a fresh CAD before the options
			// task captures it.
			selectTask(SelectedTask);
			if (CadOfSelectedTask == null) {
				return;
			}
			if (check_cur_cad() == false) {
				return;
			}
			var task = new OptionsTask(CadOfSelectedTask);
			// Runs on the thread pool, and the returned task is not awaited.
			_ = Task.Run(()=> task.Run());
		}

		/// <summary>
		/// Starts an immediate run dated now for the selected CAD. It is refused while the
		/// scheduler already has a current task.
		/// </summary>
		private void buttonRun_Click(object sender, RoutedEventArgs e) {
			if (CadOfSelectedTask == null) {
				return;
			}
			if (App.ShareGUI.importSheduler.CurrentTask != null) {
				return;
			}

			if (check_cur_cad() == false) {
				return;
			}

			var importTaskDefine = new ImportTaskDefine(DateTime.Now, CadOfSelectedTask);
			App.ShareGUI.importSheduler.Run(importTaskDefine);
		}

		private void buttonSkip_Click(object sender, RoutedEventArgs e) {
			if (CadOfSelectedTask == null) {
				return;
			}
			// On the running row, Skip cancels the export in progress and leaves days_exclude
			// unchanged.
			if (SelectedTask == CurrentlyRunningTask) {
				skip_progress_Click();
				updateProgressButtonSkipState();
				return;
			}
			if (check_cur_cad() == false) {
				return;
			}
			// SkipTask toggles, so the same call skips an active day or restores a skipped one.
			SkipTask(SelectedTask, CadOfSelectedTask);
			App.ShareGUI.importSheduler.Activate();
			fill_tasks();
		}

		/// <summary>
		/// Toggles the row's day in days_exclude. An empty list is stored as null, and the change
		/// is saved. The skip state is read from the given row and its CAD.
		/// </summary>
		void SkipTask(UITask task, Project.Cad cadOfTask) {
			DateTime last_marker = task.date_day;
			if (IsTaskSkipped(cadOfTask, last_marker)) {
				// Removes only the first stored entry for that day. For example, [ticks of day A]
				// after skipping day A again becomes empty and is stored as null.
				for (int i = 0, C = cadOfTask.import_local.days_exclude.Count; i < C; ++i) {
					if (new DateTime(cadOfTask.import_local.days_exclude[i]) == last_marker) {
						cadOfTask.import_local.days_exclude.RemoveAt(i);
						break;
					}
				}
				if (cadOfTask.import_local.days_exclude.Count == 0) {
					cadOfTask.import_local.days_exclude = null;
				}
			} else {
				if (cadOfTask.import_local.days_exclude == null) {
					cadOfTask.import_local.days_exclude = new List<long>();
				}
				cadOfTask.import_local.days_exclude.Add(last_marker.Ticks);
			}
			cadOfTask.ImportLocalUpdate(cadOfTask.import_local, true);
		}

		/// <summary>
		/// Clears the schedule through Unschedule, saves it, and reloads the editor through
		/// schedule_cancel_Click. The scheduler is then activated and the list rebuilt.
		/// </summary>
		private void buttonUnschedule_Click(object sender, RoutedEventArgs e) {
			if (CadOfSelectedTask == null) {
				return;
			}
			if (check_cur_cad() == false) {
				return;
			}
			CadOfSelectedTask.import_local.Unschedule();
			CadOfSelectedTask.ImportLocalUpdate(CadOfSelectedTask.import_local, true);
			schedule_cancel_Click(null, null);
			App.ShareGUI.importSheduler.Activate();
			fill_tasks();
		}

		private void log_Click(object sender, RoutedEventArgs e) {
			string folder = null;
			if (SelectedTask != null) {
				// For a selected row, session logs between the row's date and its import record's
				// date are copied to a temporary folder. Without a folder, the .logs folder under
				// the working folder is opened.
				folder = AppShareGUIMaster.copySessionLogFilesToTmp(SelectedTask.date, SelectedTask.import.date);
			}
			if (string.IsNullOrEmpty(folder)) {
				folder = System.IO.Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, ".logs");
			}
			System.Diagnostics.Process.Start("explorer.exe", $"\"{folder}\"");
		}

		#region progress

		/// <summary>
		/// Set by onStartProgress. Elapsed time shown during progress counts from here.
		/// </summary>
		DateTime time_start;
		ralveto.ProgressAsyncBase progressa;
		/// <summary>
		/// The reported 0..1 fraction is mapped to offset + fraction * scale. Both are 0 until
		/// set_progress is called, so the bar stays at 0 until then.
		/// </summary>
		float progress_offset;
		float progress_scale;
		/// <summary>
		/// Last whole percent written to the log, so the log gets one line per percent change
		/// rather than one per update.
		/// </summary>
		int curr_ival;

		public void onStartProgress(AppShareGUIMaster.ImportTask task) {
			time_start = DateTime.Now;
			export_label.Text = "";
			export_time.Text = "";
			progress_progress.Value = 0;
			progress_percent.Text = string.Format(LibResources.Export_Progress, 0);
		}

		public void onStopProgress(AppShareGUIMaster.ImportTask task) {
		}

		/// <summary>
		/// Work is posted to the dispatcher. this.progressa is read when it runs, so updates
		/// arriving after a skip or a replaced source are dropped.
		/// </summary>
		void onUpdateProgress(ralveto.ProgressAsyncInterface _progressa) {
			Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => {
				if (this.progressa == null) {
					return;
				}
				var info = this.progressa.Get(out string label);
				if (info < 0) {
					info = 0;
				} else if (info > 1) {
					info = 1;
				}
				// Example: offset 0.5, scale 0.25 and a reported 0.4 give 0.6, which shows 60
				// percent.
				info = this.progress_offset + info * this.progress_scale;
				this.progress_progress.Value = info;
				this.export_label.Text = label;
				int ival = (int)(info * 100);
				if (curr_ival != ival) {
					curr_ival = ival;
					DorviLin.SLog.Write("progress: {0} ({1})", ival, label);
				}
				this.progress_percent.Text = string.Format(LibResources.Export_Progress, ival);
				TimeSpan duration = DateTime.Now - time_start;
				if (duration.TotalMinutes > 0) {
					if (duration.Hours > 0) {
						this.export_time.Text = string.Format(LibResources.ElapsedTimeHoursMinutes, duration.Hours, duration.Minutes);
					} else {
						this.export_time.Text = string.Format(LibResources.ElapsedTimeMinutesOnly, duration.Minutes);
					}
				}
			}));
		}
		/// <summary>
		/// Detaches the previous source before attaching the new one, so one handler is subscribed
		/// at most. Passing null only detaches.
		/// </summary>
		public void show_progress(ralveto.ProgressAsyncBase progressa) {
			if (this.progressa != null) {
				this.progressa.update -= this.onUpdateProgress;
				this.progressa = null;
			}
			if (progressa != null) {
				this.progressa = progressa;
				this.progressa.update += this.onUpdateProgress;
			}
			updateProgressButtonSkipState();
		}
		public void set_progress(float offset, float scale) {
			this.progress_offset = offset;
			this.progress_scale = scale;
		}
		/// <summary>
		/// Requests cancellation and detaches at once. Later updates are then ignored, and the
		/// running row's Skip button hides.
		/// </summary>
		void skip_progress_Click() {
			if (this.progressa != null) {
				this.progressa.CancelRequest();
				this.progressa.update -= this.onUpdateProgress;
				this.progressa = null;
			}
		}
		private void updateProgressButtonSkipState() {
			// On the running row Skip is shown only while a progress source is attached, and
			// Unskip is not shown there.
			if (SelectedTask == CurrentlyRunningTask) {
				if (this.progressa != null) {
					buttonSkip.Visibility = Visibility.Visible;
					buttonUnSkip.Visibility = Visibility.Hidden;
				} else {
					buttonSkip.Visibility = buttonUnSkip.Visibility = Visibility.Hidden;
				}
			} else {
				buttonSkip.Visibility = buttonUnSkip.Visibility = Visibility.Hidden;
			}
		}
		#endregion progress

		#region scheduler
		/// <summary>
		/// Set by night_put while it fills the controls, so the Checked and TextChanged handlers do
		/// not call schedule_check for values that were just loaded.
		/// </summary>
		bool night_ignore_event = false;
		/// <summary>
		/// Bit in days_of_week that marks a schedule as active. night_get uses 1 for Sunday, then 2
		/// through 64 for Monday through Saturday.
		/// </summary>
		public const int night_Active = 128;
		private void night_day_Checked(object sender, RoutedEventArgs e) {
			if (night_ignore_event) {
				return;
			}
			schedule_check();
		}
		private void night_day_Unchecked(object sender, RoutedEventArgs e) {
			if (night_ignore_event) {
				return;
			}
			schedule_check();
		}
		/// <summary>
		/// Hours accept 1 to 12. An empty box is allowed while typing. Invalid input removes the
		/// characters the first change inserted: "1" followed by "5" gives "15", which reverts to
		/// "1". The Text assignment raises this handler again with the reverted text.
		/// </summary>
		private void night_h_TextChanged(object sender, TextChangedEventArgs e) {
			if (night_ignore_event) {
				return;
			}
			TextBox txb = sender as TextBox;

			int val = -1;
			if (string.IsNullOrWhiteSpace(txb.Text)) {
				return;
			}
			bool valid = Int32.TryParse(txb.Text, out val);
			if (valid) {
				if (val < 1 || val > 12) {
					valid = false;
				}
			}

			if (!valid) {
				var change = e.Changes.ElementAt(0);
				var lengthAdded = change.AddedLength;
				var offset = change.Offset;
				txb.Text = txb.Text.Remove(offset, lengthAdded);
			}
			schedule_check();
		}

		/// <summary>
		/// An empty or invalid hour is restored to "12" when focus leaves.
		/// </summary>
		private void night_h_LostFocus(object sender, RoutedEventArgs e) {
			int val = -1;
			bool valid = Int32.TryParse(this.night_h.Text, out val);
			if (valid) {
				if (val < 1 || val > 12) {
					valid = false;
				}
			}
			if (!valid) {
				this.night_h.Text = "12";
			}
			schedule_check();
		}

		/// <summary>
		/// Minutes accept 0 to 59, reverted the same way as hours. For example, "6" followed by "0"
		/// gives "60", which reverts to "6".
		/// </summary>
		private void night_m_TextChanged(object sender, TextChangedEventArgs e) {
			if (night_ignore_event) {
				return;
			}
			TextBox txb = sender as TextBox;

			int val = -1;
			if (string.IsNullOrWhiteSpace(txb.Text)) {
				return;
			}
			bool valid = Int32.TryParse(txb.Text, out val);
			if (valid) {
				if (val < 0 || val > 59) {
					valid = false;
				}
			}

			if (!valid) {
				var change = e.Changes.ElementAt(0);
				var lengthAdded = change.AddedLength;
				var offset = change.Offset;
				txb.Text = txb.Text.Remove(offset, lengthAdded);
			}
			schedule_check();
		}
		/// <summary>
		/// An empty or invalid minute value becomes "0" when focus leaves.
		/// </summary>
		private void night_m_LostFocus(object sender, RoutedEventArgs e) {
			int val = -1;
			bool valid = Int32.TryParse(this.night_m.Text, out val);
			if (valid) {
				if (val < 0 || val > 59) {
					valid = false;
				}
			}
			if (!valid) {
				this.night_m.Text = "0";
			}
			schedule_check();
		}

		/// <summary>
		/// The AM and PM elements act as one toggle. Clicking the visible one shows the other.
		/// </summary>
		private void night_am_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			this.night_am.Visibility = Visibility.Collapsed;
			this.night_pm.Visibility = Visibility.Visible;
			schedule_check();
		}

		private void night_pm_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			this.night_am.Visibility = Visibility.Visible;
			this.night_pm.Visibility = Visibility.Collapsed;
			schedule_check();
		}

		/// <summary>
		/// Builds a fresh schedule with night_Active set plus the checked day bits. It converts
		/// 12-hour input to a 24-hour time stored as ticks since midnight: 12 AM becomes 0, 12 PM
		/// becomes 12, 7 PM becomes 19. Unparsable text gives 0, which is clamped to hour 1 or
		/// minute 0.
		/// </summary>
		ImportLocalLocation night_get() {
			var import_local_params = new ImportLocalLocation();
			import_local_params.days_of_week |= night_Active;
			if (this.night_mon.IsChecked == true) {
				import_local_params.days_of_week |= 2;
			} else {
				import_local_params.days_of_week &= ~2;
			}
			if (this.night_tue.IsChecked == true) {
				import_local_params.days_of_week |= 4;
			} else {
				import_local_params.days_of_week &= ~4;
			}
			if (this.night_wed.IsChecked == true) {
				import_local_params.days_of_week |= 8;
			} else {
				import_local_params.days_of_week &= ~8;
			}
			if (this.night_thu.IsChecked == true) {
				import_local_params.days_of_week |= 16;
			} else {
				import_local_params.days_of_week &= ~16;
			}
			if (this.night_fri.IsChecked == true) {
				import_local_params.days_of_week |= 32;
			} else {
				import_local_params.days_of_week &= ~32;
			}
			if (this.night_sat.IsChecked == true) {
				import_local_params.days_of_week |= 64;
			} else {
				import_local_params.days_of_week &= ~64;
			}
			if (this.night_sun.IsChecked == true) {
				import_local_params.days_of_week |= 1;
			} else {
				import_local_params.days_of_week &= ~1;
			}
			int hour = 0;
			Int32.TryParse(this.night_h.Text, out hour);
			if (hour < 1) {
				hour = 1;
			}
			if (hour > 12) {
				hour = 12;
			}
			if (hour == 12) {
				hour = 0;
			}
			if (this.night_pm.Visibility == Visibility.Visible) {
				hour += 12;
			}
			int min = 0;
			Int32.TryParse(this.night_m.Text, out min);
			if (min < 0) {
				min = 0;
			}
			if (min > 59) {
				min = 59;
			}

			TimeSpan time = new TimeSpan(hour, min, 0);
			import_local_params.time_of_day = time.Ticks;

			return import_local_params;
		}
		/// <summary>
		/// Reverses night_get. Hour 0 shows as 12 AM, 12 as 12 PM, 13 as 1 PM. When the Active bit
		/// is clear, the passed object's days_of_week is set to 0, so every day box shows
		/// unchecked.
		/// </summary>
		void night_put(ImportLocalLocation night_params) {
			night_ignore_event = true;
			if ((night_params.days_of_week & night_Active) == 0) {
				night_params.days_of_week = 0;
			}
			this.night_mon.IsChecked = (night_params.days_of_week & 2) != 0;
			this.night_tue.IsChecked = (night_params.days_of_week & 4) != 0;
			this.night_wed.IsChecked = (night_params.days_of_week & 8) != 0;
			this.night_thu.IsChecked = (night_params.days_of_week & 16) != 0;
			this.night_fri.IsChecked = (night_params.days_of_week & 32) != 0;
			this.night_sat.IsChecked = (night_params.days_of_week & 64) != 0;
			this.night_sun.IsChecked = (night_params.days_of_week & 1) != 0;

			TimeSpan time = new TimeSpan(night_params.time_of_day);
			this.night_m.Text = time.Minutes.ToString();
			int hour = time.Hours;
			if (hour < 12) {
				this.night_am.Visibility = Visibility.Visible;
				this.night_pm.Visibility = Visibility.Collapsed;
			} else {
				this.night_am.Visibility = Visibility.Collapsed;
				this.night_pm.Visibility = Visibility.Visible;
				hour -= 12;
			}
			if (hour == 0) {
				hour = 12;
			}
			this.night_h.Text = hour.ToString();

			buttons_scheduler.Visibility = Visibility.Hidden;
			night_ignore_event = false;
		}

		private void schedule_check() {
			// Queued through MainThreadActions. It reloads the CAD and shows OK and Cancel only
			// when the editor differs from the stored days or time. Because night_get sets
			// night_Active, a stored schedule without that bit counts as changed.
			MainThreadActions.Add(() => {
				if (CadOfSelectedTask == null) {
					buttons_scheduler.Visibility = Visibility.Hidden;
					return;
				}
				if (check_cur_cad()) {
					var import_local_params = night_get();
					if (import_local_params.days_of_week != CadOfSelectedTask.import_local.days_of_week ||
						import_local_params.time_of_day != CadOfSelectedTask.import_local.time_of_day) {
						buttons_scheduler.Visibility = Visibility.Visible;
					} else {
						buttons_scheduler.Visibility = Visibility.Hidden;
					}
				} else {
					buttons_scheduler.Visibility = Visibility.Hidden;
				}
			});
		}

		private void schedule_ok_Click(object sender, RoutedEventArgs e) {
			if (CadOfSelectedTask == null) {
				return;
			}
			if (check_cur_cad()) {
				var import_local_params = night_get();
				// Only time and days are copied into the stored import_local, and its other
				// settings are kept. Afterwards the scheduler is activated and the list rebuilt.
				CadOfSelectedTask.import_local.time_of_day = import_local_params.time_of_day;
				CadOfSelectedTask.import_local.days_of_week = import_local_params.days_of_week;
				CadOfSelectedTask.ImportLocalUpdate(CadOfSelectedTask.import_local, true);
				buttons_scheduler.Visibility = Visibility.Hidden;
				App.ShareGUI.importSheduler.Activate();
				fill_tasks();
			}
		}
		private void schedule_cancel_Click(object sender, RoutedEventArgs e) {
			if (CadOfSelectedTask == null) {
				return;
			}
			if (check_cur_cad()) {
				// Reloads the stored values into the editor, and night_put hides the save buttons
				// again.
				night_put(CadOfSelectedTask.import_local);
			}
		}
		#endregion scheduler

		private void Window_LostFocus(object sender, RoutedEventArgs e) {
			Topmost = false;
		}

		/// <summary>
		/// Each delayed row opens its own CAD, separate from the selected one. Its skip state is
		/// toggled and its project disposed. Activation and the rebuild happen once after the loop.
		/// </summary>
		private void buttonSkipAll_Click(object sender, RoutedEventArgs e) {
			foreach (var task in ui_tasks) {
				if (task.isDelayed) {
					var cadOfTask = GetCadForTask(task);
					if (cadOfTask != null) {
						// SkipTask reads the skip state of this task.
						SkipTask(task, cadOfTask);
						cadOfTask.project.Dispose();
					}
				}
			}
			App.ShareGUI.importSheduler.Activate();
			fill_tasks();
		}
	}
}
