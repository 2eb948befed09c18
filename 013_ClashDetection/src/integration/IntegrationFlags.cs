/*
 * Integration bit flags, plus contracts for a runnable link task and an integration list subview.
 */
using System;

namespace integration
{
	/// <summary>
	/// Members are powers of two, so they combine: Procore | Box is 3, and None is 0.
	/// </summary>
	[Flags]
	public enum IntegrationFlags
	{
		None = 0,
		Procore = 1,
		Box = 2,
		Forge = 4
	}
	
	public interface IIntegrationLinkTask  {
		void Run();
		event System.Action OnComplete;
	}
	
	public interface IIntegrationListScreenSubview
	{
		UnityEngine.RectTransform container { get; }
		bool IsIntegrationActive { get; }
		string IntegrationSortingLabel { get; }

		void Init();
		void Refresh();
	}
}
