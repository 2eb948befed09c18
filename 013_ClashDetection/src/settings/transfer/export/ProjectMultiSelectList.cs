/*
 * Adds keyboard input to the multi-select project list. Awake binds the Return key to its OK
 * button, Consume passes input to the strategy with that trigger list, and Fill writes the same
 * triggers into an input log.
 */
using input2;
using System.Collections.Generic;
using UnityEngine;

namespace settings.transfer.export
{
    public class ProjectMultiSelectList : MultiSelectToggleList5<ProjectWrapper>, IConsumer
    {
        List<TriggerData> triggers;

        protected override void Awake()
        {
            base.Awake();

            triggers = new List<TriggerData>
            {
                TriggerData.Generate(okBtn, new HotKeyConfig(KeyCode.Return))
            };
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            TriggerData.Fill(log, triggers, true);
        }
    }
}
