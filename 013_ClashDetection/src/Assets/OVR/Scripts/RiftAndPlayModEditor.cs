/*
 * Plain data records that pair a category with a message. RangedRecord adds a value with its min
 * and max bounds. FixRecord adds a fix delegate, a target object, button labels and a completion
 * flag.
 */
using UnityEngine;

namespace Assets.OVR.Scripts {
    public class Record
    {
        public string category;
        public string message;

        public Record(string cat, string msg)
        {
            category = cat;
            message = msg;
        }
    }

    public class RangedRecord : Record
    {
        public float value;
        public float min;
        public float max;

        public RangedRecord(string cat, string msg, float val, float minVal, float maxVal) : base(cat, msg)
        {
            value = val;
            min = minVal;
            max = maxVal;
        }
    }

    public class FixRecord : Record
    {
        public FixMethodDelegate fixMethod;
        public Object targetObject;
        public string[] buttonNames;
        public bool complete;

        public FixRecord(string cat, string msg, FixMethodDelegate fix, Object target, string[] buttons) :
            base(cat, msg)
        {
            buttonNames = buttons;
            fixMethod = fix;
            targetObject = target;
            // A new fix always starts unfinished; nothing in these classes sets complete to true.
            complete = false;
        }
    }
}
