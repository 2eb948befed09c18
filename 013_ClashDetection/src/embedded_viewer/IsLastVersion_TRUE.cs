/*
 * Version checker that reports true to the callback at once, without any lookup. A null callback
 * is ignored.
 */
using aux;
using System;

namespace embedded_viewer
{
    public class IsLastVersion_TRUE : ICheckerIsVersionLast
    {
        void ICheckerIsVersionLast.Check(Action<bool?> callback)
        {
            if(callback != null)
            {
                callback(true);
            }
        }
    }
}
