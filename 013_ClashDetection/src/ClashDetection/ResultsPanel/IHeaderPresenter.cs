/*
 * Header that can also create its view under a Transform and release it.
 */
using Evvirel;
using UnityEngine;
using ralveto;

namespace ClashDetection.ResultsPanel
{
	public interface IHeaderPresenter: IHeader
	{
		void						Create						( Transform parent );
		void						Release						( );
	}
}
