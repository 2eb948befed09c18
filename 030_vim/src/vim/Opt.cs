// New in the build: written from its caller (009 AppShareGUIMaster.UpdateProject.cs, Opt.value(x, () => default)).
using System;

namespace vim
{
    /// <summary>Optional values.</summary>
    public static class Opt
    {
        /// <summary>v, or what orElse makes when v is null.</summary>
        public static T value<T>(T v, Func<T> orElse) where T : class
        {
            return v ?? orElse();
        }
    }
}
