/*
 * LoadPhases returns a new list with the same two fixed phases on each call. Nothing in this class
 * assigns the private hasPhases flag, so HasPhases stays false.
 */
using System.Collections.Generic;

namespace AppProfiler
{
public struct PhaseData
{
	public string Name;


	public PhaseData(string Name)
	{
		this.Name = Name;
	}
}

public static class PhaseLoader
{
	private static bool hasPhases;

	public static bool HasPhases => hasPhases;

    public static List<PhaseData> LoadPhases()
    {
        return new List<PhaseData>()
        {
            new PhaseData("Default phase 1"),
            new PhaseData("Default phase 2")
        };
    }
}
}
