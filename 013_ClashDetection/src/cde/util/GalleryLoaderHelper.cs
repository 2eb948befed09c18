/*
 * Any result other than OK counts as offline for gallery loaders.
 */
using amazon.lib;

namespace cde.util {
    public static class GalleryLoaderHelper {
        public static bool IsResultConsideredOffline(Result result) {
            return result != Result.OK;
        }
    }
}
