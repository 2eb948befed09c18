/*
 * Answers filter queries about a marker's clash data and computes how one property's values differ
 * from a serialized SMarker. IsExistProp tests a single value, and IsExistAllProps and
 * IsExistOneOfProps call it once per value. getPropsAcum gathers every value of a property into a
 * PropsAcum; getPropList turns that into a list, and getPropDiff compares it with the same
 * gathering from an SMarker. Each marker is read from one source only: clash if set, otherwise
 * rclash, otherwise prop, so a marker with a clash never reports rclash or prop values. PropEnum
 * cases not handled for a source give false or nothing.
 */
using amazon;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using amazon.lib;
using System.Security.Cryptography;



namespace vim
{
	public partial class Marker
	{
		public bool IsExistClash()
		{
			return clash != null;
		}
		[Obsolete]
		public bool IsExistAllClashProps(ClashProp prop, List<string> vals)
		{
			return false;
		}
		[Obsolete]
		public bool IsExistOneOfClashProps(ClashProp prop, List<string> vals)
		{
			return false;
		}
		[Obsolete]
		public bool IsExistClashProp(ClashProp prop, string val)
		{
			return false;
		}
		public bool IsExistRClash()
		{
			return rclash != null;
		}
		/// <summary>
		/// Returns false at the first value that is missing. An empty list passes with no check, so
		/// the result is true.
		/// </summary>
		public bool IsExistAllProps(PropEnum propEnum, List<string> vals)
		{
			foreach (string val in vals)
				if (!IsExistProp(propEnum, val)) return false;
			return true;
		}
		/// <summary>
		/// Returns true at the first value found. An empty list gives false.
		/// </summary>
		public bool IsExistOneOfProps(PropEnum propEnum, List<string> vals)
		{
			foreach (string val in vals)
				if (IsExistProp(propEnum, val)) return true;
			return false;
		}
		/// <summary>
		/// Each comparison uses string.Equals, which is ordinal and case-sensitive and treats two
		/// nulls as equal. Items are scanned until any one matches, so a single matching item is
		/// enough.
		/// </summary>
		public bool IsExistProp(PropEnum propEnum, string val)
		{
			if (clash != null)
			{
				// If clash is set but its Items is null, not even the Test case is reached and the
				// result is false. In that case rclash and prop are not consulted either.
				if (clash.Items != null)
				{
					switch (propEnum)
					{
						// Test is one value held on the clash itself, not a value per item.
						case PropEnum.Test:
							return string.Equals(clash.Test, val);
						case PropEnum.SourceFile:
							// Either side of a clashing pair counts, so a match on Src0 or on Src1
							// is enough.
							foreach (ClashItem item in clash.Items)
							{
								if (string.Equals(item.Src0, val)) return true;
								if (string.Equals(item.Src1, val)) return true;
							}
							break;
						case PropEnum.Level:
							foreach (ClashItem item in clash.Items)
							{
								if (string.Equals(item.Level, val)) return true;
							}
							break;
						case PropEnum.GridLine1:
							foreach (ClashItem item in clash.Items)
							{
								if (string.Equals(item.Grid1, val)) return true;
							}
							break;
						case PropEnum.GridLine2:
							foreach (ClashItem item in clash.Items)
							{
								if (string.Equals(item.Grid2, val)) return true;
							}
							break;
						case PropEnum.Category:
							foreach (ClashItem item in clash.Items)
							{
								if (string.Equals(item.Category0, val)) return true;
								if (string.Equals(item.Category1, val)) return true;
							}
							break;
						case PropEnum.Discipline:
							// val must name a DisciplineEnum member. Its integer value is used as
							// a bit mask against both discipline fields of each item, so any
							// shared bit is a match. For example, a parsed value of 2 against a
							// field of 3 gives 3 & 2 = 2, which is nonzero, so the result is true.
							// Against a field of 4 it gives 0 and the scan moves on. A name that
							// does not parse throws, the catch swallows it, and the result falls
							// through to false.
							try
							{
								int val_i = (int)Enum.Parse(typeof(DisciplineEnum), val);
								for (int i = 0; i < clash.Items.Count; i++)
								{
									if ((clash.Items[i].Discipline0 & val_i) != 0) return true;
									if ((clash.Items[i].Discipline1 & val_i) != 0) return true;
								}
							}
							catch { }
							break;
					}
				}
			}
			else
			if (rclash != null)
			{
				if (rclash.Items != null)
				{
					switch (propEnum)
					{
						// Room-clash data holds its test name as TestName rather than Test.
						case PropEnum.Test:
							return string.Equals(rclash.TestName, val);
						case PropEnum.SourceFile:
							foreach (RClashItem item in rclash.Items)
							{
								if (string.Equals(item.SrcA, val)) return true;
								if (string.Equals(item.SrcB, val)) return true;
							}
							break;
						case PropEnum.Level:
							foreach (RClashItem item in rclash.Items)
							{
								if (string.Equals(item.Level, val)) return true;
							}
							break;
						case PropEnum.Room:
							foreach (RClashItem item in rclash.Items)
							{
								if (string.Equals(item.Room, val)) return true;
							}
							break;
						case PropEnum.Zone:
							foreach (RClashItem item in rclash.Items)
							{
								if (string.Equals(item.Zone, val)) return true;
							}
							break;
						case PropEnum.Area:
							foreach (RClashItem item in rclash.Items)
							{
								if (string.Equals(item.Area, val)) return true;
							}
							break;
						case PropEnum.Space:
							foreach (RClashItem item in rclash.Items)
							{
								if (string.Equals(item.Space, val)) return true;
							}
							break;
						case PropEnum.GridLine1:
							foreach (RClashItem item in rclash.Items)
							{
								if (string.Equals(item.ClosestGrid?.GridPair.ItemA, val)) return true;
								if (item.GridIntersectionsInProximity != null)
								{
									foreach (var el in item.GridIntersectionsInProximity)
									{
										if (string.Equals(el.ItemA, val)) return true;
									}
								}
							}
							break;
						// Same search as GridLine1, but on ItemB.
						case PropEnum.GridLine2:
							foreach (RClashItem item in rclash.Items)
							{
								if (string.Equals(item.ClosestGrid?.GridPair.ItemB, val)) return true;
								if (item.GridIntersectionsInProximity != null)
								{
									foreach (var el in item.GridIntersectionsInProximity)
									{
										if (string.Equals(el.ItemB, val)) return true;
									}
								}
							}
							break;
					}
				}
			}
			else if (prop != null)
			{
				switch (propEnum)
				{
					
					case PropEnum.Level:
						return string.Equals(this.prop.Level, val);

					case PropEnum.Room:
						return string.Equals(this.prop.Room, val);

					case PropEnum.Zone:
						return string.Equals(this.prop.Zone, val);

					case PropEnum.Area:
						return string.Equals(this.prop.Area, val);

					case PropEnum.Space:
						return string.Equals(this.prop.Space, val);

					case PropEnum.GridLine1:
						if (string.Equals(this.prop.ClosestGrid?.GridPair.ItemA, val)) return true;
						if (this.prop.GridIntersectionsInProximity != null)
						{
							foreach (var el in this.prop.GridIntersectionsInProximity)
							{
								if (string.Equals(el.ItemA, val)) return true;
							}
						}
						break;

					case PropEnum.GridLine2:
						if (string.Equals(this.prop.ClosestGrid?.GridPair.ItemB, val)) return true;
						if (this.prop.GridIntersectionsInProximity != null)
						{
							foreach (var el in this.prop.GridIntersectionsInProximity)
							{
								if (string.Equals(el.ItemB, val)) return true;
							}
						}
						break;

				}
			}
			return false;
		}
		/// <summary>
		/// Collects every value of the property into a fresh PropsAcum, using the same single
		/// source that IsExistProp uses. The accumulator comes back empty when no source is set,
		/// when Items is null, or when the case is not handled for that source.
		/// </summary>
		Marker.PropsAcum getPropsAcum(PropEnum propEnum)
		{
			Marker.PropsAcum arr = new Marker.PropsAcum();

			if (clash != null)
			{
				if (clash.Items != null)
				{
					switch (propEnum)
					{
						case PropEnum.Test:
							arr.add(clash.Test);
							break;
						case PropEnum.SourceFile:
							foreach (ClashItem item in clash.Items)
							{
								arr.add(item.Src0);
								arr.add(item.Src1);
							}
							break;
						case PropEnum.Level:
							foreach (ClashItem item in clash.Items)
							{
								arr.add(item.Level);
							}
							break;
						case PropEnum.GridLine1:
							foreach (ClashItem item in clash.Items)
							{
								arr.add(item.Grid1);
							}
							break;
						case PropEnum.GridLine2:
							foreach (ClashItem item in clash.Items)
							{
								arr.add(item.Grid2);
							}
							break;
						case PropEnum.Category:
							foreach (ClashItem item in clash.Items)
							{
								arr.add(item.Category0);
								arr.add(item.Category1);
							}
							break;
						// Both discipline fields are added as stored, without the name parsing
						// that IsExistProp applies to its input.
						case PropEnum.Discipline:
							foreach (ClashItem item in clash.Items)
							{
								arr.add(item.Discipline0);
								arr.add(item.Discipline1);
							}
							break;
					}
				}
			}
			else if (rclash != null)
			{
				if (rclash.Items != null)
				{
					switch (propEnum)
					{
						case PropEnum.Test:
							arr.add(rclash.TestName);
							break;
						case PropEnum.SourceFile:
							foreach (RClashItem item in rclash.Items)
							{
								arr.add(item.SrcA);
								arr.add(item.SrcB);
							}
							break;
						case PropEnum.Level:
							foreach (RClashItem item in rclash.Items)
							{
								arr.add(item.Level);
							}
							break;
						case PropEnum.Room:
							foreach (RClashItem item in rclash.Items)
							{
								arr.add(item.Room);
							}
							break;
						case PropEnum.Zone:
							foreach (RClashItem item in rclash.Items)
							{
								arr.add(item.Zone);
							}
							break;
						case PropEnum.Area:
							foreach (RClashItem item in rclash.Items)
							{
								arr.add(item.Area);
							}
							break;
						case PropEnum.Space:
							foreach (RClashItem item in rclash.Items)
							{
								arr.add(item.Space);
							}
							break;
						case PropEnum.GridLine1:
							foreach (RClashItem item in rclash.Items)
							{
								// The flag is false for GridLine1 and true for GridLine2. Both the
								// closest grid and the nearby intersections are added, so one item
								// can contribute several values.
								arr.add(item.ClosestGrid, false);
								arr.add(item.GridIntersectionsInProximity, false);
							}
							break;
						case PropEnum.GridLine2:
							foreach (RClashItem item in rclash.Items)
							{
								arr.add(item.ClosestGrid, true);
								arr.add(item.GridIntersectionsInProximity, true);
							}
							break;
					}
				}
			}
			else
			if (prop != null)
			{
				switch (propEnum)
				{

					case PropEnum.Level:
						arr.add(this.prop.Level);
						break;

					case PropEnum.Room:
						arr.add(this.prop.Room);
						break;

					case PropEnum.Zone:
						arr.add(this.prop.Zone);
						break;

					case PropEnum.Area:
						arr.add(this.prop.Area);
						break;

					case PropEnum.Space:
						arr.add(this.prop.Space);
						break;

					case PropEnum.GridLine1:
						arr.add(this.prop.ClosestGrid, false);
						arr.add(this.prop.GridIntersectionsInProximity, false);
						break;

					case PropEnum.GridLine2:
						arr.add(this.prop.ClosestGrid, true);
						arr.add(this.prop.GridIntersectionsInProximity, true);
						break;

				}
			}
			return arr;
		}
		/// <summary>
		/// Mirrors the instance overload for a serialized SMarker, whose nested data uses
		/// lower-case fields such as items, test and src0. Its clash, rclash and prop take
		/// precedence in the same order as the instance overload.
		/// </summary>
		static Marker.PropsAcum getPropsAcum(SMarker s, PropEnum propEnum)
		{
			Marker.PropsAcum arr = new Marker.PropsAcum();
			if (s.clash != null)
			{
				if (s.clash.items != null)
				{
					switch (propEnum)
					{
						case PropEnum.Test:
							arr.add(s.clash.test);
							break;
						case PropEnum.SourceFile:
							foreach (SMarker.ClashItem item in s.clash.items)
							{
								arr.add(item.src0);
								arr.add(item.src1);
							}
							break;
						case PropEnum.Level:
							foreach (SMarker.ClashItem item in s.clash.items)
							{
								arr.add(item.level);
							}
							break;
						case PropEnum.GridLine1:
							foreach (SMarker.ClashItem item in s.clash.items)
							{
								arr.add(item.grid1);
							}
							break;
						case PropEnum.GridLine2:
							foreach (SMarker.ClashItem item in s.clash.items)
							{
								arr.add(item.grid2);
							}
							break;
						case PropEnum.Category:
							foreach (SMarker.ClashItem item in s.clash.items)
							{
								arr.add(item.category0);
								arr.add(item.category1);
							}
							break;
						case PropEnum.Discipline:
							foreach (SMarker.ClashItem item in s.clash.items)
							{
								arr.add(item.discipline0);
								arr.add(item.discipline1);
							}
							break;
					}
				}
			}
			else if (s.rclash != null)
			{
				if (s.rclash.items != null)
				{
					switch (propEnum)
					{
						case PropEnum.Test:
							arr.add(s.rclash.test);
							break;
						case PropEnum.SourceFile:
							foreach (SMarker.RClashItem item in s.rclash.items)
							{
								arr.add(item.SrcA);
								arr.add(item.SrcB);
							}
							break;
						case PropEnum.Level:
							foreach (SMarker.RClashItem item in s.rclash.items)
							{
								arr.add(item.Level);
							}
							break;
						case PropEnum.Room:
							foreach (SMarker.RClashItem item in s.rclash.items)
							{
								arr.add(item.Room);
							}
							break;
						case PropEnum.Zone:
							foreach (SMarker.RClashItem item in s.rclash.items)
							{
								arr.add(item.Zone);
							}
							break;
						case PropEnum.Area:
							foreach (SMarker.RClashItem item in s.rclash.items)
							{
								arr.add(item.Area);
							}
							break;
						case PropEnum.Space:
							foreach (SMarker.RClashItem item in s.rclash.items)
							{
								arr.add(item.Space);
							}
							break;
						case PropEnum.GridLine1:
							foreach (SMarker.RClashItem item in s.rclash.items)
							{
								arr.add(item.ClosestGrid, false);
								arr.add(item.GridIntersectionsInProximity, false);
							}
							break;
						case PropEnum.GridLine2:
							foreach (SMarker.RClashItem item in s.rclash.items)
							{
								arr.add(item.ClosestGrid, true);
								arr.add(item.GridIntersectionsInProximity, true);
							}
							break;
					}
				}
			}
			else
			if (s.prop != null)
			{
				switch (propEnum)
				{

					case PropEnum.Level:
						arr.add(s.prop.Level);
						break;

					case PropEnum.Room:
						arr.add(s.prop.Room);
						break;

					case PropEnum.Zone:
						arr.add(s.prop.Zone);
						break;

					case PropEnum.Area:
						arr.add(s.prop.Area);
						break;

					case PropEnum.Space:
						arr.add(s.prop.Space);
						break;

					case PropEnum.GridLine1:
						arr.add(s.prop.ClosestGrid, false);
						arr.add(s.prop.GridIntersectionsInProximity, false);
						break;

					case PropEnum.GridLine2:
						arr.add(s.prop.ClosestGrid, true);
						arr.add(s.prop.GridIntersectionsInProximity, true);
						break;

				}
			}
			return arr;
		}
		/// <summary>
		/// Returns the accumulated values in the form that PropsAcum.result produces.
		/// </summary>
		public List<string> getPropList(PropEnum propEnum)
		{
			Marker.PropsAcum arr = getPropsAcum(propEnum);

			return arr.result();
		}
		/// <summary>
		/// Compares this marker's values for a property with those of s. rem gets the values only
		/// this marker has, and add gets the values only s has. For example, if this holds {L1, L2}
		/// and s holds {L2, L3}, rem is [L1], add is [L3], and the result is true. Each out list
		/// stays null when nothing belongs in it.
		/// </summary>
		public bool getPropDiff(SMarker s, PropEnum propEnum, out List<string> rem, out List<string> add)
		{
			rem = add = null;

			Marker.PropsAcum arr = getPropsAcum(propEnum);
			Marker.PropsAcum s_arr = getPropsAcum(s, propEnum);

			// If neither side has any value, the method returns false at once with both outs null.
			if (arr.set.Count == 0 && s_arr.set.Count == 0) return false;

			foreach (string el in arr.set)
			{
				if (!s_arr.set.Contains(el))
				{
					if (rem == null) rem = new List<string>();
					rem.Add(el);
				}
			}

			foreach (string el in s_arr.set)
			{
				if (!arr.set.Contains(el))
				{
					if (add == null) add = new List<string>();
					add.Add(el);
				}
			}
			// True if either list was created, meaning the two sets differ in at least one value.
			return rem != null || add != null;
		}
	}
}
