/*
 * Adapts ProcoreHelper.RequestOrganizations to ILoader by packing the returned companies and
 * result status into one LoadResult. A null handler drops the response.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Procore;
using loader;

namespace integration.procore
{
    public class ProcoreOrganizationsLoader : ILoader<LoadResult<List<Company>>>
    {
        public void Load(Action<LoadResult<List<Company>>> loadHandler)
        {
            ProcoreHelper.RequestOrganizations((result, companies) =>
            {
                if (loadHandler != null)
                {
                    loadHandler.Invoke(new LoadResult<List<Company>>(companies, result));
                }
            });
        }
    }
}
