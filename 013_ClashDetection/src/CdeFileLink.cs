/*
 * Immutable value that pairs an NN<ICde> object with a file id string; both are set once, by the
 * constructor.
 */
using iGUI;
using RTL;
using UnityEngine;

public struct CdeFileLink
{
    public NN<ICde> cdeObj{get;}
    public string fileId{get;}
    
    public CdeFileLink(NN<ICde> cdeObj, string fileId)
    {
        this.cdeObj = cdeObj;
        this.fileId = fileId;
    }
}
