/*
 * Partially orders a list in place with quickselect so that its smallest elements come first.
 * TakeSmallest clamps the count and passes the target index to QuickSelectSmallest, which
 * partitions an ever narrower window until the pivot lands on that index. Elements before that
 * index then compare less than or equal to it, and elements after it compare greater or equal;
 * nothing is sorted or removed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedParameter.Global

namespace QuickSelect
{
    static class QuickSelectListExtension
    {
        #region Quick Select
        public static void TakeSmallest<T>(this List<T> array, int count) where T : IComparable<T>
        {
            // The list keeps its length, so only the first count slots are meaningful afterwards.
            // On an empty list n becomes -1 or 0 and right is -1, so the loop never runs.
            count = Mathf.Clamp(count, 1, array.Count);
            QuickSelectSmallest(array, count - 1);
        }

        private static void QuickSelectSmallest<T>(List<T> input, int n) where T : IComparable<T>
        {
            var left = 0;
            var right = input.Count - 1;
            var pivotIndex = n;
            var rand = new System.Random();
            while (right > left)
            {
                pivotIndex = QuickSelectPartition(input, left, right, pivotIndex);
                if (pivotIndex == n)
                {
                    break;
                }

                if (pivotIndex < n)
                {
                    left = pivotIndex + 1;
                }
                else
                {
                    right = pivotIndex - 1;
                }

                // System.Random.Next excludes its upper bound, so the pivot is drawn from [left,
                // right), and it returns left when the two bounds are equal.
                pivotIndex = rand.Next(left, right);
            }
        }

        /// <summary>
        /// Lomuto partition. Example: [5,1,4,2] with pivot index 2 (value 4) becomes [5,1,2,4].
        /// Then 1 and 2 are swapped forward to give [1,2,5,4], and the pivot is moved to give
        /// [1,2,4,5]; the call returns 2.
        /// </summary>
        private static int QuickSelectPartition<T>(this List<T> list, int startIndex, int endIndex, int pivotIndex) where T : IComparable<T>
        {
            var pivotValue = list[pivotIndex];
            list.Swap(pivotIndex, endIndex);
            for (var i = startIndex; i < endIndex; i++)
            {
                if (list[i].CompareTo(pivotValue) <= 0)
                {
                    list.Swap(i, startIndex);
                    startIndex++;
                }
            }

            list.Swap(endIndex, startIndex);
            return startIndex;
        }

        #endregion Quick Select

        private static void Swap<T>(this List<T> list, int index1, int index2)
        {
            if (index1 == index2) return;

            var temp = list[index1];
            list[index1] = list[index2];
            list[index2] = temp;
        }
    }
}
