/*
 * Adapts ForgeHelper's callback-based hub and project requests to ILoader. Each loader packs the
 * returned list and the request result into a LoadResult and passes it to the caller's handler, if
 * one is given; the project loader asks for the hub id supplied at construction.
 */
using amazon.lib;
using static amazon.lib.Forge;
using loader;
using System;
using System.Collections.Generic;

namespace integration.forge
{
  public class ForgeHubsLoader : ILoader<LoadResult<List<Hub>>>
  {
    // service methods
    public void Load(Action<LoadResult<List<Hub>>> loadHandler)
    {
      ForgeHelper.RequestHubs((result, hubAnswer) =>
      {
        // The list travels with the result, so a handler must check the result before trusting the
        // list.
        loadHandler?.Invoke(new LoadResult<List<Hub>>(hubAnswer.hubs, result));
      });
    }
  }

  public class ForgeProjectsLoader : ILoader<LoadResult<List<Project>>>
  {
    private string hubId;

    // constructor
    public ForgeProjectsLoader(string hubId)
    {
      this.hubId = hubId;
    }

    // service methods
    public void Load(Action<LoadResult<List<Project>>> loadHandler)
    {
      ForgeHelper.RequestProjects(hubId, (result, projectAnswer) =>
      {
        loadHandler?.Invoke(new LoadResult<List<Project>>(projectAnswer.projects, result));
      });
    }
  }
}
