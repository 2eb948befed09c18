// New in the build: written from its callers (AppShareGUIMaster.cs: the progress of an issue/clash load or save
// that a core peer runs for the GUI; the GUI drops the answer when the user canceled it).
using ralveto;

namespace BribeRo
{
    public class ProgressAsyncAcceptor : ProgressAsyncBase
    {
        public bool isCanceled => isCancelRequest();
    }
}
