/*
 * Orders issue list elements by the data of their markers. Compare applies up to three stages.
 * First, when unreadFirst is set, markers with a higher notification weight come first. Next come
 * a primary and a secondary SubComparer, each holding a comparison delegate and a direction chosen
 * from a SortingType. Last, a final tiebreak on id and creation date, newest first. The setters
 * swap the delegates and directions at runtime, so callers change sorting without building a new
 * comparer. HasSortingOfType relies on each SortingType mapping to its own method.
 */
using System;
using System.Collections.Generic;
using services;
using aux;
using issue.sorting;
using vim;
using static ralveto.Project;

namespace issue.sorting {
	using Marker = vim.Marker;
	public class MarkerComparer : IComparer<MarkerElement2> {
		/// <summary>
		/// Off by default. When set, CompareMarkerDataInternal runs the notification comparison
		/// before the primary and secondary stages.
		/// </summary>
		private bool unreadFirst = false;
		private SubComparer primaryComparer;
		private SubComparer secondaryComparer;
		private NaturalOrderComparer naturalOrderComparer; 

		public MarkerComparer() {
			// Until options are set, the primary stage sorts by creation date, descending.
			primaryComparer = new SubComparer { Method = CompareByCreatedDate, Ascending = false };
			// A null Method makes this stage return 0 for every pair, so the secondary stage is
			// inactive until a setter assigns it.
			secondaryComparer = new SubComparer { Method = null, Ascending = false };
			naturalOrderComparer = new NaturalOrderComparer();
		}
		
		public void SetUnreadOption(bool value) {
			unreadFirst = value;
		}

		public bool IsUnreadFirst()
		{
			return unreadFirst;
		}

		public void SetPrimarySortingOptions(ISortingOptionsProvider provider)
		{
			SetPrimarySortingOptions(provider.GetSortingType(), provider.GetAscending());
		}

		public void SetSecondarySortingOptions(ISortingOptionsProvider provider)
		{
			SetSecondarySortingOptions(provider.GetSortingType(), provider.GetAscending());
		}

		public void SetPrimarySortingOptions(SortingType type, bool ascending) {
			primaryComparer.Method = GetCompareMethodBySortingType(type);
			primaryComparer.Ascending = ascending;
		}

		public void SetSecondarySortingOptions(SortingType type, bool ascending) {
			secondaryComparer.Method = GetCompareMethodBySortingType(type);
			secondaryComparer.Ascending = ascending;
		}

		/// <summary>
		/// Контейнер используется для того, чтобы можно было сортировать по убыванию
		/// в пределах одного типа.
		/// </summary>
		private class SubComparer : IComparer<Marker>
		{
			public Func<Marker, Marker, int> Method;
			public bool Ascending;

			/// <summary>
			/// With no method, every pair is equal, so the caller moves on to the next stage.
			/// </summary>
			public int Compare(Marker m1, Marker m2) {
				if (Method == null) {
					 return 0;
				}

				if (Ascending) {
					return Method(m1, m2);
				}
				else {
					// Descending order swaps the arguments instead of negating the result. With a
					// method returning 1 for (a, b), descending returns the method's value for (b,
					// a).
					return Method(m2, m1);
				}
			}
		}

		public bool HasSortingOfType(SortingType sortingType) {
			var method = GetCompareMethodBySortingType(sortingType);
			// Compares delegates built from the same instance method, so two types mapped to one
			// method could not be told apart here.
			return (primaryComparer.Method == method) || (secondaryComparer.Method == method);
		}

		/// <summary>
		/// For IComparer interface
		/// </summary>
		/// <param name="m1"></param>
		/// <param name="m2"></param>
		/// <returns></returns>
		public int Compare(MarkerElement2 m1, MarkerElement2 m2) {
			// Only the markers' data is compared, never the list elements themselves.
			return CompareMarkerDataInternal(m1.markerComponent.data, m2.markerComponent.data);
		}

		/// <summary>
		/// Any type without a case, including values added to SortingType later, falls back to
		/// CompareById.
		/// </summary>
		private Func<Marker, Marker, int> GetCompareMethodBySortingType(SortingType type) {
			switch (type) {
				case SortingType.Deadline:
					return CompareByDeadline;
				case SortingType.Status:
					return CompareByStatus;
				case SortingType.Priority:
					return CompareByPriority;
				case SortingType.Assignee:
					return CompareByAssigne;
				case SortingType.LastCommentDate:
					return CompareByLastCommentDate;
				case SortingType.LastUpdateDate:
					return CompareByLastUpdateDate;
				// Unread может быть указано только в качестве primary
				case SortingType.Unread:
					return CompareByNotificatoin;
				case SortingType.CreationDate:
					return CompareByCreatedDate;
				case SortingType.Title:
					return CompareByTitle;
                 case SortingType.ClashCount:
                     return CompareByClashCount;
				default:
					return CompareById;
			}
		}
        
        /// <summary>
        /// Compares clash counts first, then the number of selection names. A null selectionNames
        /// or Items counts as 0, so (3 clashes, 2 names) sorts before (3 clashes, 5 names) when
        /// ascending.
        /// </summary>
        private int CompareByClashCount(Marker m1, Marker m2)
        {
            int c1 = MarkersHelper.GetClashesCount(m1);
            int c2 = MarkersHelper.GetClashesCount(m2);
            int clashCountComparison = c1.CompareTo(c2);
            
            if(clashCountComparison != 0) {
                return clashCountComparison;
            }

            int marksComparison1 = m1.selectionNames?.Items?.Count ?? 0;
            int marksComparison2 = m2.selectionNames?.Items?.Count ?? 0;

            int marksCountComparison = marksComparison1.CompareTo(marksComparison2);

            if (marksCountComparison != 0)
            {
                return marksCountComparison;
            }
            
            return 0;
        }

		// Одни и те же методы не могут быть объявлены несколькими типами сортировки,
		// так как в таком случае расчёт direction в CompareMarkerDataInternal не будет выполняться верно.
        private int CompareMarkerDataInternal(Marker m1, Marker m2)
        {
            // The arguments are swapped so that a larger notification weight sorts first. For
            // example, weights 2 and 0 give -1, placing the weight-2 marker ahead.
            int inverseFirstCompareValue = 0;
            if(unreadFirst) {
                inverseFirstCompareValue = CompareByNotificatoin(m2, m1);
            }

            if (inverseFirstCompareValue == 0)
            {
                int first = primaryComparer.Compare(m1, m2);

                if(first == 0)
                {
                    int second = secondaryComparer.Compare(m1, m2);

                    if(second == 0)
                    {
                        // The final tiebreak swaps the arguments, so a larger id, or a later
                        // creation date, comes first whatever the stage directions are.
                        return CompareByCreatedDate(m2, m1);
                    }
                    else
                    {
                        return second;
                    }
                }

                return first;
            }

            return inverseFirstCompareValue;
        }
        
        private int CompareById(Marker m1, Marker m2) {
            return m1.Id.CompareTo(m2.Id);
        }
        
        private int CompareByNotificatoin(Marker m1, Marker m2) {
            int w1 = MarkersHelper.NotificationsWeight(m1);
            int w2 = MarkersHelper.NotificationsWeight(m2);
            return w1.CompareTo(w2);
        }
        
        /// <summary>
        /// Never assigned, so it holds default(DateTime). The date comparisons below use it to
        /// detect a date that was never set.
        /// </summary>
        private static DateTime defaultDateTime;
        
		/// <summary>
		/// When exactly one marker has id 0, creation dates decide, so an id-0 marker is never
		/// ranked only by its zero id. For example, ids 0 and 42 compare by Created, while ids 5
		/// and 42 compare by id.
		/// </summary>
		private int CompareByCreatedDate(Marker m1, Marker m2) {
		    // offline markes marked by 0 id thats why comparer should compare their creation date
            if ((m1.Id == 0) != (m2.Id == 0)) {
                return m1.Created.CompareTo(m2.Created);
            }
		    
            int idComparison = CompareById(m1, m2);
            
            if (idComparison == 0) {
                return m1.Created.CompareTo(m2.Created);
            }
            
            return idComparison;
        }
        
        private int CompareByPriority(Marker m1, Marker m2) {
            return m1.Priority.CompareTo(m2.Priority);
        }
        
        private int CompareByStatus(Marker m1, Marker m2) {
            return m1.Status.CompareTo(m2.Status);
        }
        
        /// <summary>
        /// Users found in AccountController sort by full name. A found user precedes an unknown
        /// one. Two unknowns compare by their Assigned strings, with a null Assigned placed after a
        /// non-null one.
        /// </summary>
        private int CompareByAssigne(Marker m1, Marker m2) {
            TeamUser user1 = Singleton<AccountController>.Instance.FindUser(m1.Assigned);
            TeamUser user2 = Singleton<AccountController>.Instance.FindUser(m2.Assigned);
            
            if (user1 == null || user2 == null) {
                if (user1 == user2)
                {
                    if(m1.Assigned == null || m2.Assigned == null) {
                        if (m1.Assigned == m2.Assigned) {
                            return 0;
                        }
                        // Example: if m2.Assigned is null and m1.Assigned is not, the result is
                        // -1, so m1 comes first.
                        return m2.Assigned == null ? -1 : 1;
                    }

                    return m1.Assigned.CompareTo(m2.Assigned);
                }

                return user2 == null ? -1 : 1;
            }            
            
            return user1.FullName.CompareTo(user2.FullName);
        }
        
        private int CompareByDeadline(Marker m1, Marker m2) {
            var emptyDeadline1 = m1.Deadline == MarkersHelper.NONE_DEADLINE;
            var emptyDeadline2 = m2.Deadline == MarkersHelper.NONE_DEADLINE;
            
            // сначала помещаем в конец те, у которых deadline пустой
            if(emptyDeadline1 != emptyDeadline2) {
                // false sorts before true, so an empty deadline compares greater and goes after
                // any set deadline.
                return emptyDeadline1.CompareTo(emptyDeadline2);
            }
            
            return m1.Deadline.CompareTo(m2.Deadline);
        }
        
        private int CompareByLastCommentDate(Marker m1, Marker m2) {      
            var lastCommentDate1 = m1.Commented;
            var lastCommentDate2 = m2.Commented;
            
            // если не было комментариев, воспринимаем дату создания как дату последнего комментария
            if(lastCommentDate1 == defaultDateTime) {
                lastCommentDate1 = m1.Created;
            }
            
            if(lastCommentDate2 == defaultDateTime) {
                lastCommentDate2 = m2.Created;
            }
            
            return lastCommentDate1.CompareTo(lastCommentDate2);
        }
        
        private int CompareByLastUpdateDate(Marker m1, Marker m2) {
            var lastUpdateDate1 = m1.Updated;
            var lastUpdateDate2 = m2.Updated;
            
            // As with comments, a marker that was never updated is ranked by its creation date.
            if(lastUpdateDate1 == defaultDateTime) {
                lastUpdateDate1 = m1.Created;
            }
            
            if(lastUpdateDate2 == defaultDateTime) {
                lastUpdateDate2 = m2.Created;
            }
            
            return lastUpdateDate1.CompareTo(lastUpdateDate2);
        }

        private int CompareByTitle(Marker m1, Marker m2) {
            // Natural ordering of titles, so embedded numbers are meant to order as numbers rather
            // than character by character.
            return naturalOrderComparer.Compare(m1.Title, m2.Title);
        }
	}
}
