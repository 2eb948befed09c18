/*
 * Keeps a list of success and error messages on screen by mapping each message model to a pooled
 * view built from a prefab chosen by message type. Setting Models recycles every cached view,
 * stores the new collection and flags a repaint, but builds nothing itself. Repaint shows or hides
 * the group holder by whether any models exist. Then, only while the content holder is visible and
 * a repaint is pending, it spawns or reuses one view per model and writes its text. Initialize
 * creates a pool of three for each prefab and flags the first repaint.
 */
using System;
using System.Collections.Generic;
using UnityEngie = UnityEngine;
using UI = UnityEngine.UI;
using U = aux.UnityHelpers;
using static ObjectPoolExtensions;
using JetBrains.Annotations;
using UnityEngine;

namespace clashes
{
    [Serializable]
    public sealed class MessagesController
    {
        /// <summary>
        /// Used as a dictionary key with the default struct equality, which compares fields, so two
        /// messages with the same type and text share one cached view and appear once.
        /// </summary>
        public struct MessageData
        {
            public readonly MessageTypeEnum type;
            public readonly string text;

            public MessageData(MessageTypeEnum type, string text)
            {
                this.type = type;
                this.text = text;
            }
        }
        public enum MessageTypeEnum
        {
            Success = 0,
            Error = 1
        }

        private IReadOnlyCollection<MessageData> models = null;
        private readonly IDictionary<MessageData, MessageView> model2viewCache = new Dictionary<MessageData, MessageView>();
        public IReadOnlyCollection<MessageData> Models
        {
            get { return models; }
            set
            {
                // Reference comparison: assigning the same collection instance again changes
                // nothing even if its contents changed, so call FireRepaintRequest in that case.
                if (models == value) 
                    return;

                ReleaseNodes();
                models = value;
                FireRepaintRequest();
            }
        }

        [SerializeField]
        private RectTransform groupHolder = null;
        [SerializeField]
        private RectTransform contentHolder = null;
        [SerializeField][Space]
        private MessageView successViewPrefab = null;
        [SerializeField]
        private MessageView errorViewPrefab = null;

        /// <summary>
        /// Set by FireRepaintRequest and cleared only after RepaintMessages has run.
        /// </summary>
        private bool _doesNeedRepaint = false;

        public void FireRepaintRequest()
        {
            _doesNeedRepaint = true;
        }

        private void RepaintLayout()
        {
            groupHolder.gameObject.SetActive((Models?.Count ?? 0) > 0);
        }

        private void RepaintContent()
        {
            // While hidden, the pending flag stays set, so the repaint happens on the first
            // Repaint after the content becomes visible.
            if (!contentHolder.IsVisible())
                return;

            if (_doesNeedRepaint)
            {
                RepaintMessages();
                _doesNeedRepaint = false;
            }
        }

        private void RepaintMessages()
        {
            if (Models is null)
                return;

            foreach (var model in Models)
                Spawn(model, contentHolder)?.Repaint(model);
        }

        private void ReleaseNodes()
        {
            foreach (var entry in model2viewCache)
                entry.Value.Recycle();
            model2viewCache.Clear();
        }

        private MessageView GetView(MessageData model)
        {
            MessageView result;
            return (model2viewCache.TryGetValue(model, out result)) ? result : null;
        }

        [CanBeNull]
        private MessageView Spawn(MessageData model, UnityEngie.Transform container)
        {
            var view = GetView(model);
            // The lambda captures the variable view, not its current value, so when the disposer
            // runs it reparents whichever view the block ends with, cached or newly built, keeping
            // local values; a null view is skipped.
            using (var releaseContainer = new aux.ActionDisposer(() => view?.transform.SetParent(container, false)))
            {
                if (view != null)
                    return view;

                view = Build(model.type);
                if (view == null)
                    return null;

                model2viewCache.Add(model, view);

                return view;
            }
        }

        /// <summary>
        /// An unknown type yields null, which Spawn passes on and RepaintMessages skips through the
        /// null-conditional call.
        /// </summary>
        private MessageView Build(MessageTypeEnum type)
        {
            switch (type)
            {
                case MessageTypeEnum.Success: return successViewPrefab.Spawn();
                case MessageTypeEnum.Error: return errorViewPrefab.Spawn();
                default: return null;
            }
        }

        public void Initialize()
        {
            successViewPrefab.CreatePool(initialCount: 3);
            errorViewPrefab.CreatePool(initialCount: 3);
            FireRepaintRequest();
        }

        public void Repaint()
        {
            RepaintLayout();
            RepaintContent();
        }
    }
}
