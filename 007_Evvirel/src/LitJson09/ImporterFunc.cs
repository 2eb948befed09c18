using System;
using System.Linq;

namespace LitJson09
{
    /// <summary>
    /// The ImporterFunc allows converting custom, non-primitive values of type T to 
    /// types that JsonMapper understands, i.e. primitive types and actual Array/Object classes. 
    /// </summary>
    internal delegate object ImporterFunc( object input );

    /// <summary>
    /// TJson is used for the input type so that the delegate signature is friendlier to consumption
    /// TValue is used as the return type instead of just 'object' so that the caller is forced to cast it.
    /// 
    /// Part of the reason to change the type of the delegate from ImporterFunc to ImporterFunc<TJson, TValue> 
    /// is to remove the actual cast in the delegate (i.e. ImporterFunc<TJson,object> { (object o) => (object)customImporter(o); }) 
    /// otherwise the cast TValue->object can be problematic when TValue is a struct, because JsonMapper.ToObject
    /// will fail with the error "Cannot find importer function for types XXXX <- XXXX"
    /// </summary>
    public delegate TValue ImporterFunc<TJson,TValue>( TJson input );
}
