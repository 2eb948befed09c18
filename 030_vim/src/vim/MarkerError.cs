/*
 * Wraps a stored notification row as an in-memory record, copying its id, creation time and read
 * flag, and parsing its uuid and body into GUID and operation. Later changes to readed, and calls
 * to Remove, are passed back to the owning project, but only while it is not disposed.
 */
using System;
using amazon.lib;
using ralveto;

namespace vim
{
	public class MarkerError
	{
		private bool _readed;
		private Project project = null;

		public long id { get; private set; }
		public DateTime created { get; private set; }
		public Guid GUID { get; private set; }
		public SMarkerOperation operation { get; private set; }
		public bool readed
		{
			get { return _readed; }
			set
			{
				if (_readed != value)
				{
					_readed = value;
					if (project != null && !project.IsDisposed)
					{
						project.NotificationSetReaded(id, _readed);
					}
				}
			}
		}

		public void Remove()
		{
			if (project != null && !project.IsDisposed)
			{
				project.NotificationDelete(id);
			}
		}

		public MarkerError(Project project, ralveto.db.Notification note, SMarkerOperation operation = null)
		{
			this.project = project;

			id = note.id;
			// The stored ticks are taken as UTC without conversion, whatever Kind the stored value
			// had.
			created = new DateTime(note.created.Ticks, DateTimeKind.Utc);
			// Goes through the property, and project is already set, so a note read as true also
			// calls NotificationSetReaded back on the project.
			readed = note.readed;

		    // A bad uuid or body is logged and swallowed, leaving GUID or operation at its
		    // default.
		    try
		    {
                GUID = new Guid(note.uuid);
		        if (operation != null) this.operation = operation;
		        else this.operation = SMarkerOperation.Deserialize(note.body);
		    }
		    catch (Exception ex)
		    {
                Log.Write(ex.ToString());
		    }
        }
	}
}
