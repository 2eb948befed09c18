/*
 * Relays Unity's Start, Update and LateUpdate calls to plain events, so a non-MonoBehaviour owner
 * can run per-frame code.
 */
using System;
using UnityEngine;

namespace input2 {
    public class Input2Mono : MonoBehaviour {
        [SerializeField] private bool log;

        public event Action OnStart, OnUpdate, OnLateUpdate, OnLog;

        private void Start() {
            if (OnStart != null) {
                OnStart();
            }
        }

        private void Update() {
            if (OnUpdate != null) {
                OnUpdate();
            }

            // One-shot flag: ticking log in the Inspector fires OnLog once, after OnUpdate, then
            // clears itself.
            if (log) {
                log = false;
                if (OnLog != null) {
                    OnLog();
                }
            }
        }

        private void LateUpdate() {
            if (OnLateUpdate != null) {
                OnLateUpdate();
            }
        }
    }
}
