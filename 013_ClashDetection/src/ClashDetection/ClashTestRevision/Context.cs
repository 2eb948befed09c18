/*
 * Struct bundling a list of HeaderPresenter objects with one Transform, AddViewParent.
 */
using System.Collections.Generic;
using input2;
using ui6;
using UnityEngine;

namespace ClashDetection.ClashTestRevision
{
    public struct Context
    {
        public List<HeaderPresenter> Headers;
        public Transform AddViewParent;
    }
}
