/*
 * Reports ruler-editor usage to Statistics as two stats. The first is a "type" stat naming the
 * active edit strategy, sent the first time the ruler changes during a modification session. The
 * second is a "duration" stat, sent when modification stops. Awake subscribes to the editor's
 * events. Each start records a UTC time and hooks the ruler's change event, and each stop sends
 * the elapsed seconds and unhooks it. The _firstSend flag is cleared on stop and on strategy
 * change, so the type stat goes out at most once per session or strategy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;

namespace RulerSystem
{
	public sealed class EditorStatCollector : MonoBehaviour
	{
		[SerializeField] private RulerEditor _rulerEditor;
		
		/// <summary>
		/// Strategies missing from this map produce no type stat, although their sessions still
		/// report a duration.
		/// </summary>
		private readonly Dictionary<Type, string> _statNamesDict = new Dictionary<Type, string>()
		{
			{typeof(NormalStrategy), "Laser"},
			{typeof(TwoObjectsStrategy), "Objects"},
			{typeof(NearestPointsStrategy), "Points"},
		};

		private const string StatName = "type";
		private const StatActionType ActionType = StatActionType.EditorRulerUsed;
		
		private bool _firstSend;
		private DateTime _startTime;

		private void Awake()
		{
			_rulerEditor.StartModificationEvent += StartModificationHandler;
			_rulerEditor.StopModificationEvent += StopModificationHandler;
			_rulerEditor.StrategyChangedEvent += StrategyChangedEvent;

			// A ruler that already exists at Awake is hooked here, before any start event, so its
			// changes are counted too.
			if (_rulerEditor.RulerData)
				_rulerEditor.RulerData._ruler.RulerChangedEvent += RulerChangedHandler;
		}

		private void StrategyChangedEvent(RulerEditStrategy strategy)
		{
			_firstSend = false;
		}

		private void StartModificationHandler(EditorRulerData data)
		{	
			_startTime = DateTime.UtcNow;
			data._ruler.RulerChangedEvent += RulerChangedHandler;
		}

		private void StopModificationHandler(EditorRulerData data)
		{
			_firstSend = false;
			SendTimeStat();
			
			data._ruler.RulerChangedEvent -= RulerChangedHandler;
		}

		private void RulerChangedHandler(object sender, RulerEventData data)
		{
			if (_firstSend || !_rulerEditor.EditStrategy)
				return;

			var strategyType = _rulerEditor.EditStrategy.GetType();
			if (_statNamesDict.ContainsKey(strategyType))
				Statistics.AddStat(ActionType, StatName, _statNamesDict[strategyType]);

			_firstSend = true;
		}

		private void SendTimeStat()
		{
			// Elapsed seconds since the last start, formatted as text; a session that started 2.5
			// seconds earlier yields "2.5".
			var duration = (DateTime.UtcNow - _startTime).TotalSeconds.ToString();
			var stats = new Dictionary<string, string>()
			{
				{"duration", duration}
			};

			Statistics.AddStat(ActionType, stats);
		}
	}
}
