/*
 * Screen-level state machine. CurrentState changes are checked by validators, may push the old
 * screen onto a history stack, and raise CurrentStateChanged. RevertState walks that history back.
 * Change validators are registered handlers that must all agree, and a built-in one refuses
 * scene-dependent screens while SceneBuilder.Instance is null. After each project load, the
 * history is rebuilt as initialization, projects gallery, scene.
 */
using common;
using System;
using System.Collections.Generic;
using aux;
using ralveto;
using UnityEngine;


namespace application.logic
{
    public sealed class FeaturesController : MonoBehaviour, IFiniteStateMachine<ScreensEnum>
    {
        /// <summary>
        /// Written only through CurrentStateWithoutBackup.
        /// </summary>
        private ScreensEnum _state;

        /// <summary>
        /// The top holds the most recent screen to return to. The CurrentState setter pushes
        /// entries and RevertState pops them.
        /// </summary>
        private Stack<ScreensEnum> history = new Stack<ScreensEnum>();

        /// <summary>
        /// Asked in NeedUpdateHistory whether leaving the first screen for the second should be
        /// recorded. Any false vetoes the push.
        /// </summary>
        public event Func<ScreensEnum, ScreensEnum, bool> UpdateHistoryValidators;
        /// <summary>
        /// Every handler must return true for a change from the first screen to the second to be
        /// allowed.
        /// </summary>
        public event Func<ScreensEnum, ScreensEnum, bool> ChangeValidators;
        public event Action<ScreensEnum, ScreensEnum> CurrentStateChanged;

        public ScreensEnum CurrentState
        {
            get
            {
                return _state;
            }

            // The order is: reject equal or invalid targets, push the old screen if history needs
            // it, then switch and notify. A rejected change leaves both state and history
            // untouched.
            set
            {
                if (_state == value)
                {
                    return;
                }

                if (!IsChangeValid(_state, value))
                {
                    return;
                }

                if (NeedUpdateHistory(_state, value))
                {
                    history.Push(_state);
                }

                CurrentStateWithoutBackup = value;
            }
        }

        public bool ChangeCurrentState(ScreensEnum to)
        {
            bool success = IsChangeValid(CurrentState, to);
            if (!success)
            {
                Debug.LogWarning("changing is not valid: " + CurrentState + " => " + to);
            }

            // Assigned even when invalid. The setter rejects it again, so the warning is the only
            // effect.
            CurrentState = to;

            return success;
        }

        public bool IsChangeValid(ScreensEnum to)
        {
            return IsChangeValid(CurrentState, to);
        }

        public bool IsChangeValid(ScreensEnum from, ScreensEnum to)
        {
            if (@from == to)
            {
                return false;
            }

            if (ChangeValidators == null)
            {
                return true;
            }

            // Invoking a multicast Func returns only the last handler's result, so each handler is
            // called separately and the first false wins.
            foreach (var action in ChangeValidators.GetInvocationList())
            {
                if (!((Func<ScreensEnum, ScreensEnum, bool>)action)(@from, to))
                {
                    return false;
                }
            }

            return true;
        }

        public bool Is3dState()
        {
            return Is3dState(_state);
        }

        public static bool Is3dState(ScreensEnum state)
        {
            switch (state)
            {
                case ScreensEnum.SCENE_SCREEN:
                case ScreensEnum.RULER_SCREEN:
                case ScreensEnum.SECTION_CUT:
                case ScreensEnum.STAMPS_3D_SCREEN:
                case ScreensEnum.POSITION_3D_POINT:
                    return true;
            }

            return false;
        }

        private bool IsLogicStateValidWhenSceneBuilderIsNull(ScreensEnum fromState, ScreensEnum state)
        {
            if (SceneBuilder.Instance != null)
            {
                return true;
            }

            // Only the target matters: these screens are refused while SceneBuilder.Instance is
            // null, and every other screen is allowed.
            return !(state == ScreensEnum.RULER_SCREEN
                     || state == ScreensEnum.SECTION_CUT
                     || state == ScreensEnum.STAMPS_3D_SCREEN
                     || state == ScreensEnum.POSITION_3D_POINT
                     || state == ScreensEnum.MAP_SCREEN
                     || state == ScreensEnum.OBSERVER_SCREEN
                     || state == ScreensEnum.TRACK_FULLVIEW_SCREEN
                     || state == ScreensEnum.TRACK_RECORDER_SCREEN
                     || state == ScreensEnum.TRACK_VIEWER_SCREEN);
        }

        public static bool Has3DInUI(ScreensEnum state)
        {
            return Is3dState(state)
                   || state == ScreensEnum.OBSERVER_SCREEN
                   || state == ScreensEnum.MAP_SCREEN;
        }

        /// <summary>
        /// Decides whether the screen being left is pushed. The rules run in order. Equal screens
        /// never push. Opening MEASSAGE_BOX always pushes. Leaving any listed screen never pushes.
        /// With no change validators the answer is true, which cannot happen after Awake registers
        /// one. Otherwise every update-history validator must agree, and the screen must not
        /// already be on top.
        /// </summary>
        public bool NeedUpdateHistory(ScreensEnum from, ScreensEnum to)
        {
            if (@from == to)
            {
                return false;
            }

            if (to == ScreensEnum.MEASSAGE_BOX)
            {
                return true;
            }

            if (@from == ScreensEnum.MEASSAGE_BOX
                || @from == ScreensEnum.MODAL_BOX
                || @from == ScreensEnum.MODAL_SCREEN
                || @from == ScreensEnum.SHEETS_IMPORT_SCREEN
                || @from == ScreensEnum.PROGRESS_SCREEN
                || @from == ScreensEnum.SELECT_LINKS_BEFORE_LOAD_3D
                || @from == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN
                || @from == ScreensEnum.POSITION_3D_POINT
                || @from == ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN)
            {
                return false;
            }

            if (ChangeValidators == null)
            {
                return true;
            }

            if (UpdateHistoryValidators != null)
            {
                foreach (var action in UpdateHistoryValidators.GetInvocationList())
                {
                    if (!((Func<ScreensEnum, ScreensEnum, bool>)action)(@from, to))
                    {
                        return false;
                    }
                }
            }

            // An empty stack compares as enum value 0. Example after a project load, with
            // SCENE_SCREEN on top: SCENE_SCREEN to RULER_SCREEN pushes nothing, because
            // SCENE_SCREEN is already on top. RULER_SCREEN to MAP_SCREEN then pushes RULER_SCREEN.
            if ((history.Count > 0 ? (int)history.Peek() : 0) == (int)@from)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Switches without validation or history pushes, and raises CurrentStateChanged(old, new)
        /// only when the value differs. RevertState uses it so that going back does not record the
        /// screen being left.
        /// </summary>
        private ScreensEnum CurrentStateWithoutBackup
        {
            set
            {
                if (_state == value)
                {
                    return;
                }

                var old = _state;
                _state = value;

                Debug.Log("Logic changes state: " + old + " => " + _state);

                if (CurrentStateChanged != null)
                {
                    CurrentStateChanged(old, _state);
                }
            }
        }

        /// <summary>
        /// Stack enumeration starts at the top, so the most recent entry is logged first.
        /// </summary>
        void PrintHistory()
        {
            string text = "logic history:";
            foreach (var state in history)
            {
                text += "\n    state: " + state;
            }
            Debug.Log(text);
        }

        private void ClearHistory()
        {
            history.Clear();
        }

        /// <summary>
        /// Pops until an entry is a valid target from the current screen. Invalid entries,
        /// including any equal to the current screen, are discarded. Returns false once the stack
        /// runs out, and the entries already popped stay removed.
        /// </summary>
        public bool RevertState()
        {
            if (history.Count == 0)
            {
                Debug.LogWarning("History is empty! Try to revert to nonexistant state!");
                return false;
            }

            bool found = false;
            while (!found)
            {
                var prev = history.Pop();

                if (IsChangeValid(CurrentState, prev))
                {
                    CurrentStateWithoutBackup = prev;

                    found = true;
                }

                if (!found && history.Count <= 0)
                {
                    return false;
                }
            }

            return true;
        }

        void Awake()
        {
            // If the current screen is SCENE_SCREEN, a revert discards the top SCENE_SCREEN entry
            // (same as current) and lands on PROJECTS_GALLERY_SCREEN, then later on
            // INITIALIZATiON, as far as the validators allow.
            Singleton<ProjectOpener>.Instance.AfterLoad += (p, on3d) =>
            {
                ClearHistory();
                history.Push(ScreensEnum.INITIALIZATiON);
                history.Push(ScreensEnum.PROJECTS_GALLERY_SCREEN);
                history.Push(ScreensEnum.SCENE_SCREEN);
            };

            // Registered here so every later check applies it. It also makes ChangeValidators
            // non-null, which NeedUpdateHistory relies on to reach its validator and top-of-stack
            // checks.
            ChangeValidators += IsLogicStateValidWhenSceneBuilderIsNull;
        }

        public static FeaturesController Instance { get { return Singleton<FeaturesController>.Instance; } }
    }
}
