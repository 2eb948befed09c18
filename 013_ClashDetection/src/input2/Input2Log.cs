/*
 * Collects indented text lines for a debug dump. AddTab and RemoveTab move a running depth, and
 * each Add stores its text with the depth current at that moment.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;

namespace input2 {
    public class Input2Log {

        private struct TabString {
            private int tabs;
            private string text;

            public TabString(int tabs, string text) {
                this.tabs = tabs;
                this.text = text;
            }

            /// <summary>
            /// Depth becomes leading tabs, and only top-level non-empty text is wrapped in
            /// asterisks. For example, depth 0 with Queue gives *Queue*, and depth 2 with x gives
            /// two tabs then x.
            /// </summary>
            public override string ToString() {
                var res = "";
                for (int i = 0; i < tabs; i++) {
                    res += "\t";
                }

                if (tabs == 0 && text != string.Empty) {
                    res += "*" + text + "*";
                }
                else {
                    res += text;
                }

                return res;
            }
        }

        private List<TabString> log = new List<TabString>();

        private int tabs;

        public Input2Log(){}
        
        public void AddTab() {
            tabs++;
        }

        public void Add(string text) {
            log.Add(new TabString(tabs, text));
        }

        /// <summary>
        /// No lower bound here: a negative depth writes no tabs and no asterisks.
        /// </summary>
        public void RemoveTab() {
            tabs--;
        }

        public override string ToString() {
            return log.FormStringGeneric("\n");
        }
    }
}
