/*
 * Adapts the TransferSettings show request to the ILoader interface by requesting rights for one
 * source project and a list of target project UUIDs.
 */
using System;
using amazon.lib;
using loader;
using ralveto;
using System.Collections.Generic;

namespace settings.transfer
{
    public class OptionRightsLoader : ILoader<List<TransferSettings.Responce>>
    {
        readonly ProjectReference sourceProjectReference;
        readonly List<String> targetProjectsUuids;

        public OptionRightsLoader(ProjectReference sourceProjectReference, List<String> targetProjectsUuids)
        {
            this.sourceProjectReference = sourceProjectReference;
            this.targetProjectsUuids = targetProjectsUuids;

        }

        public void Load(Action<List<TransferSettings.Responce>> loadHandler)
        {
            TransferSettings.RequestShow(sourceProjectReference, targetProjectsUuids, delegate (amazon.lib.ResultInfo result, List<TransferSettings.Responce> responces)
            {
                // The ResultInfo is discarded; the handler receives the responses list whatever
                // the request outcome was.
                loadHandler.Invoke(responces);
            });
        }
    }
}
