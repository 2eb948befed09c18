/*
 * Adapts ProcoreHelper.RequestProjects to ILoader for one company fixed at construction.
 * ConnectMode therefore builds a new loader each time the selected organization changes.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Procore;
using loader;

namespace integration.procore
{
    public class ProcoreProjectsLoader : ILoader<LoadResult<List<Project>>>
    {
        /// <summary>
        /// The organization whose projects Load requests.
        /// </summary>
        private Company company;

        public ProcoreProjectsLoader(Company company)
        {
            this.company = company;
        }

        public void Load(Action<LoadResult<List<Project>>> loadHandler)
        {
            ProcoreHelper.RequestProjects(company, (result, projects) =>
            {
                if (loadHandler != null)
                {
                    loadHandler.Invoke(new LoadResult<List<Project>>(projects, result));
                }
            });
        }
    }
}
