namespace vim
{
  using scm=ralveto.scene;
  using cdb=ralveto.db;
  using pd=SilentOrbit.ProtocolBuffers;

  public partial class SwitchbackLink
  {
    public SearchProto.SelectionStorageItemLIIL LIIL;
		/// <summary>
		/// Chooses which of LIIL or Positioning is meaningful.
		/// </summary>
		public LinkType Type { get; set; }
		public Transform_d WorldToLocal { get; set; }
		public int Positioning { get; set; }

		/// <summary>
		/// Values are stored on the wire as varints; keep them stable.
		/// </summary>
		public enum LinkType : int
		{
			Model = 0,
			Positioning = 1,
			// a link to a LIILS selection (the Revit plug-in's switchback)
			Lil = 2,
		}
	}
}
