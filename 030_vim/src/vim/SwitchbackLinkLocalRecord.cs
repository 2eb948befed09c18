/*
 * Stores one switchback link target, either a positioning value or an LIIL selection, with Type
 * recording which one applies.
 */
namespace vim
{
  using scm=ralveto.scene;
  using cdb=ralveto.db;
  using pd=SilentOrbit.ProtocolBuffers;

  public partial class SwitchbackLinkLocalRecord
  {
    #region SwitchbackLinkLocal.cs private and public part

    public SearchProto.SelectionStorageItemLIIL LIIL;
		public SwitchbackLink.LinkType Type { get; set; }
		public string CadGuid { get; set; }
		public int Positioning { get; set; }

		public void SetPositioning(int positioning)
		{
			// Each setter resets the other kind's field, so only the data matching Type is kept;
			// SetLIIL marks the record as Model.
			this.Type = SwitchbackLink.LinkType.Positioning;
			this.Positioning = positioning;
			this.LIIL = default(SearchProto.SelectionStorageItemLIIL);
		}

		public void SetLIIL(SearchProto.SelectionStorageItemLIIL liil)
		{
			this.Type = SwitchbackLink.LinkType.Model;
			this.Positioning = 0;
			this.LIIL = liil;
		}

    #endregion
  }
}
