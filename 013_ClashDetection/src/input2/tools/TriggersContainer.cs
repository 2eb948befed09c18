/*
 * A named list of hotkey triggers that acts as an always-active consumer; Strategy.Consume handles
 * the triggers for each input.
 */
using System.Collections.Generic;

namespace input2.tools
{
    public class TriggersContainer : IToggleConsumer, IConsumer
    {
        string name;
        List<TriggerData> triggers;
        
        public bool IsActive => true;

        public TriggersContainer(string name, List<TriggerData> triggers)
        {
            this.name = name;
            this.triggers = triggers;
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            log.Add(name);
            // Tabs are added only for a non-empty name, so an unnamed container writes an empty
            // name line and then its triggers at the current level.
            bool tab = name != string.Empty;
            TriggerData.Fill(log, triggers, tab);
        }
    }
}
