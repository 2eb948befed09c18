/*
 * Wraps an import record, or a project and CAD pair, as a task row with a status, date, names and
 * storage location. Computed properties derive the day, the title and one icon flag per status.
 * Change events are raised only through NotifyPropertyChanged.
 */
using System;
using System.ComponentModel;

namespace BribeRo
{
    public class UITask : INotifyPropertyChanged
    {
        public enum Status
        {
            Ended,
            OfflineCanceled,
            UserCanceled,
            ErrorCanceled,
            ErrorAccessDenied,
            ErrorVersion,
            Progress,
            Delayed,
            Planned,
            Exclude
        }

        /// <summary>
        /// This is null when the task is built with the project constructor.
        /// </summary>
        public ralveto.db.Import import;

        public System.DateTime date { get; set; }
        public System.DateTime date_day { get { return date.Date; } }
        public Status status { get; set; }
        public string statusText { get { return status.ToString(); } }
        /// <summary>
        /// Each status value sets exactly one of the icon or delay flags below, and UserCanceled
        /// and Exclude share the cancel icon.
        /// </summary>
        public bool isIconOk { get { return status == Status.Ended; } }
        public bool isIconCancel { get { return status == Status.UserCanceled || status == Status.Exclude; } }
        public bool isIconError { get { return status == Status.ErrorCanceled || status == Status.OfflineCanceled || status == Status.ErrorAccessDenied || status == Status.ErrorVersion;  } }
        public bool isDelayed { get { return status == Status.Delayed; } }
        public bool isIconPlanned { get { return status == Status.Planned; } }
        public bool isIconProgress { get { return status == Status.Progress; } }



        public string cad_file_path { get; set; }
        public string cad_file_name { get; set; }
        public string project_title { get; set; }
        /// <summary>
        /// For example, file "plan.dwg" and project "Tower" give "plan.dwg -&gt; Tower".
        /// </summary>
        public string title { get { return cad_file_name + " -> " + project_title; } }


        public string bucketName { get; set; }
        public string folderName { get; set; }
        public string cad_uuid { get; set; }

        /// <summary>
        /// Only the calendar day is compared, against the local current date.
        /// </summary>
        public bool isCurrentDay { get { return date_day == System.DateTime.Today; } }
        public bool isExclude { get { return status == Status.Exclude; } }

        // 
        // PropertyChanged
        // 

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setters here do not call this, so listeners learn of a change only when a caller
        /// invokes it. When it is called from inside a property, CallerMemberName fills in that
        /// property's name.
        /// </summary>
        public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        // 
        // Constructors
        // 

        public UITask(ralveto.db.Import import)
        {
            this.import = import;
            date = import.date;
            // Each duration is read as ticks and subtracted, so the date moves back by the total
            // of the update, export, convert and commit times. For example, four times of
            // 10,000,000 ticks each move it back 4 seconds.
            date = date - new System.TimeSpan(import.update_time);
            date = date - new System.TimeSpan(import.export_time);
            date = date - new System.TimeSpan(import.convert_time);
            date = date - new System.TimeSpan(import.commit_time);
            // Any result code not listed here becomes ErrorCanceled.
            switch (import.result)
            {
                case 0:
                    status = Status.Ended;
                    break;
                case 4:
                    status = Status.UserCanceled;
                    break;
                case -21:
                    status = Status.OfflineCanceled;
                    break;
                case -50:
                case -6:
                    status = Status.ErrorAccessDenied;
                    break;
                case -13:
                    status = Status.ErrorVersion;
                    break;
                default:
                    status = Status.ErrorCanceled;
                    break;
            }

            // Project reference
            cad_file_path = import.cad_file_path;
            // The display name comes from the model name, not from the file path.
            cad_file_name = import.model_name;
            project_title = import.project_title;

            bucketName = import.bucketName;
            folderName = import.folderName;
            cad_uuid = import.cad_uuid;
        }

        public UITask(ralveto.Project project, ralveto.Project.Cad cad, System.DateTime date, Status status)
        {
            this.date = date;
            this.status = status;

            // The date and status come from the caller rather than from an import record.
            cad_file_path = cad.import_local.cad_file_path;
            cad_file_name = cad.GetModelName();
            project_title = project.Title;

            this.bucketName = project.GetProjectReference().BucketName;
            this.folderName = project.GetProjectReference().FolderName;
            this.cad_uuid = cad.external_uuid;
        }
    }
}
