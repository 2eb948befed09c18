/*
 * Wraps a MarkerWebAPI RfiManager record so its id and name can be read through INamed, and builds
 * one shared DefaultManager whose id is null. Equality is by reference only, so two wrappers
 * around the same record are not equal.
 */
using amazon.lib;
using static amazon.lib.MarkerWebAPI;
using System;
using ui.common;
using ui5;

public sealed class RFIManagerMediator : INamed, IEquatable<INamed>
{
    public static RFIManagerMediator DefaultManager;
    static RFIManagerMediator()
    {
        amazon.lib.MarkerWebAPI.RfiManager defaultManager = new RfiManager();
        defaultManager.id = null;
        defaultManager.name = "Default RFI Manager";

        DefaultManager = new RFIManagerMediator(defaultManager);
    }
    private readonly amazon.lib.MarkerWebAPI.RfiManager rawData;
    public RFIManagerMediator(amazon.lib.MarkerWebAPI.RfiManager manager)
    {
        rawData = manager;
    }

    public long? Id { get { return rawData.id; } }
    public string Title { get { return rawData.name; } }
    public bool Equals(INamed other)
    {
        return ReferenceEquals(this, other);
    }
}
