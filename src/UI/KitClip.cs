/*
 * Makes a RectMask2D skip its clipping work on passes where nothing that affects the clip has
 * changed. It reads three private RectMask2D fields and the canvas layout rebuild queue through
 * Harmony's AccessTools. It keeps a float snapshot of the parent mask corners, paddings, softness
 * and content placement. It also keeps a shared counter of canvas passes that found layout work,
 * and a debt of owed passes that Touch and graphic redraw callbacks raise. PerformClipping folds
 * all of this into ClipMaskRules.Due before running the base clipping. KitClipContent calls Touch
 * when the content's children or layout change.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CyriBex.UI
{
    public sealed class KitClipMask : RectMask2D
    {
        /// <summary>
        /// Each of these three field refs is null when the RectMask2D field is missing or has
        /// another type, and any null one turns off the tracking path in PerformClipping.
        /// </summary>
        private static readonly AccessTools.FieldRef<RectMask2D, bool> Force = Mark<bool>("m_ForceClip");

        private static readonly AccessTools.FieldRef<RectMask2D, bool> Recalculate = Mark<bool>("m_ShouldRecalculateClipRects");

        private static readonly AccessTools.FieldRef<RectMask2D, HashSet<MaskableGraphic>> Drawn = Mark<HashSet<MaskableGraphic>>("m_MaskableTargets");

        /// <summary>
        /// This is a shared scratch buffer for GetWorldCorners, where index 0 is the bottom-left
        /// corner and index 2 is the top-right corner.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Chain fills this with the active parent masks, and Moved reads it in the same order.
        /// </summary>
        private readonly List<RectMask2D> _chain = new List<RectMask2D>();
        /// <summary>
        /// _heard holds the graphics whose dirty callbacks point at _redrawn. _left collects
        /// removals so that _heard is not changed while it is being enumerated.
        /// </summary>
        private readonly HashSet<MaskableGraphic> _heard = new HashSet<MaskableGraphic>();
        private readonly List<MaskableGraphic> _left = new List<MaskableGraphic>();
        /// <summary>
        /// This is the last snapshot Moved compared against, and Chain resizes it with
        /// ClipMaskRules.Numbers.
        /// </summary>
        private float[] _seen = new float[ClipMaskRules.Numbers(0)];
        /// <summary>
        /// _layouts is the layout rebuild queue, read once by reflection. _laidOut counts canvas
        /// passes that found the queue non-empty and is shared by all masks. _live counts enabled
        /// masks.
        /// </summary>
        private static ICollection<ICanvasElement> _layouts;
        private static bool _layoutsRead;
        private static int _live;
        private static int _laidOut;
        private UnityAction _redrawn;

        private RectTransform _content;
        private int _laidOutSeen;
        /// <summary>
        /// ClipMaskRules changes _owed through Touch, Redrawn and Paid. _swept is the frame of the
        /// last real clip.
        /// </summary>
        private int _owed = 1;
        private int _swept = -1;
        /// <summary>
        /// This flag marks that a pass ran without tracking, so the next tracked pass is forced to
        /// resync the listeners.
        /// </summary>
        private bool _deaf;

        public RectTransform Content
        {
            get { return _content; }
            set
            {
                _content = value;
                Touch();
            }
        }

        /// <summary>
        /// When this is true, the tracking path is skipped on every pass.
        /// </summary>
        public bool EveryPass { get; set; }

        /// <summary>
        /// Content, Chain, new layout passes and KitClipContent all call this so that later passes
        /// owe a clip.
        /// </summary>
        public void Touch()
        {
            _owed = ClipMaskRules.Owe(_owed, ClipMaskRules.MovedPasses);
        }

        private void Redrawn()
        {
            _owed = ClipMaskRules.Owe(_owed, ClipMaskRules.RedrawnPasses);
        }

        /// <summary>
        /// This returns null instead of throwing when the field is absent or typed differently.
        /// </summary>
        private static AccessTools.FieldRef<RectMask2D, T> Mark<T>(string name)
        {
            try
            {
                System.Reflection.FieldInfo field = AccessTools.Field(typeof(RectMask2D), name);
                return field == null || field.FieldType != typeof(T)
                    ? null : AccessTools.FieldRefAccess<RectMask2D, T>(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// This runs once per canvas render for all masks. A non-empty layout queue bumps the
        /// shared counter that each mask compares with _laidOutSeen.
        /// </summary>
        private static void BeforeCanvasPass()
        {
            if (_layouts != null && _layouts.Count > 0)
            {
                _laidOut += 1;
            }
        }

        protected override void OnEnable()
        {
            // Only the first enable of any mask tries the reflection, and a failure leaves
            // _layouts null from then on.
            if (!_layoutsRead)
            {
                _layoutsRead = true;
                try
                {
                    _layouts = AccessTools.Field(
                            typeof(CanvasUpdateRegistry), "m_LayoutRebuildQueue")?
                        .GetValue(CanvasUpdateRegistry.instance) as ICollection<ICanvasElement>;
                }
                catch (Exception)
                {
                    _layouts = null;
                }
            }
            // The first live mask subscribes and the last one unsubscribes, so the handler is
            // registered once however many masks exist.
            if (_live++ == 0)
            {
                Canvas.preWillRenderCanvases += BeforeCanvasPass;
            }
            // Setting this one behind makes the first tracked pass see a change. For example, with
            // _laidOut at 5 it becomes 4, and Touch runs.
            _laidOutSeen = _laidOut - 1;
            base.OnEnable();
        }

        protected override void OnDisable()
        {
            if (--_live == 0)
            {
                Canvas.preWillRenderCanvases -= BeforeCanvasPass;
            }
            // This drops every dirty callback so that a disabled mask is not notified, and the
            // next forced pass registers them again.
            foreach (MaskableGraphic part in _heard)
            {
                Unhear(part);
            }
            _heard.Clear();
            base.OnDisable();
        }

        public override void PerformClipping()
        {
            // Tracking needs all the reflected fields and the queue. Otherwise the pass is marked
            // _deaf, and ClipMaskRules.Due decides with cheap set to false.
            bool cheap = !EveryPass && Force != null && Recalculate != null
                                   && Drawn != null && _layouts != null;
            bool swept = false, forced = false;
            if (cheap)
            {
                // These base flags say that the parent set changed, which rebuilds the chain, or
                // that a forced clip is pending.
                if (Recalculate(this))
                {
                    swept = true;
                    Chain();
                }
                if (Force(this))
                {
                    swept = forced = true;
                }
                if (_laidOutSeen != _laidOut)
                {
                    _laidOutSeen = _laidOut;
                    Touch();
                }
                if (_deaf)
                {
                    _deaf = false;
                    swept = forced = true;
                }
            }
            else
            {
                _deaf = true;
            }

            bool moved = Moved();
            int frame = Time.frameCount;
            // Due weighs the flags, the debt, the snapshot change and the frame of the last clip.
            if (!ClipMaskRules.Due(cheap, swept, _owed, moved, frame, _swept))
            {
                return;
            }
            _owed = ClipMaskRules.Paid(_owed);
            _swept = frame;
            base.PerformClipping();
            if (!forced)
            {
                return;
            }

            // After a forced clip, the set of masked graphics is re-read, the listeners are synced
            // to it, and clipping runs once more.
            Listen();
            base.PerformClipping();
        }

        private void Listen()
        {
            HashSet<MaskableGraphic> parts = Drawn(this);
            if (parts == null)
            {
                return;
            }
            if (_redrawn == null)
            {
                _redrawn = Redrawn;
            }

            // Graphics that are gone from the base set are unregistered in the second loop.
            foreach (MaskableGraphic part in _heard)
            {
                if (!parts.Contains(part))
                {
                    _left.Add(part);
                }
            }
            for (int i = 0; i < _left.Count; i++)
            {
                Unhear(_left[i]);
                _heard.Remove(_left[i]);
            }
            _left.Clear();

            // Add returns true only for a new graphic, so each graphic is registered once.
            foreach (MaskableGraphic part in parts)
            {
                if (_heard.Add(part))
                {
                    part.RegisterDirtyVerticesCallback(_redrawn);
                    part.RegisterDirtyLayoutCallback(_redrawn);
                }
            }
        }

        private void Unhear(MaskableGraphic part)
        {
            if (part == null || _redrawn == null)
            {
                return;
            }
            part.UnregisterDirtyVerticesCallback(_redrawn);
            part.UnregisterDirtyLayoutCallback(_redrawn);
        }

        private void Chain()
        {
            // Only active parent masks are collected, into the reused list.
            GetComponentsInParent(false, _chain);
            int needed = ClipMaskRules.Numbers(_chain.Count);
            if (_seen.Length != needed)
            {
                _seen = new float[needed];
            }
            Touch();
        }

        private bool Moved()
        {
            int at = 0;
            bool changed = false, lost = false;
            // Each live mask contributes ten floats: two corners and four padding values.
            for (int i = 0; i < _chain.Count; i++)
            {
                RectMask2D mask = _chain[i];
                if (mask == null)
                {
                    lost = true; // rebuild once, not every frame
                    continue;
                }
                mask.rectTransform.GetWorldCorners(Corners);
                Vector4 padding = mask.padding;
                changed |= Put(ref at, Corners[0].x) | Put(ref at, Corners[0].y)
                         | Put(ref at, Corners[0].z) | Put(ref at, Corners[2].x)
                         | Put(ref at, Corners[2].y) | Put(ref at, Corners[2].z)
                         | Put(ref at, padding.x) | Put(ref at, padding.y)
                         | Put(ref at, padding.z) | Put(ref at, padding.w);
            }
            // Softness adds two floats, and a set Content adds four for position and size. For
            // example, two masks with content write 26 floats.
            Vector2Int soft = base.softness;
            changed |= Put(ref at, soft.x) | Put(ref at, soft.y);
            if (_content != null)
            {
                Vector3 position = _content.localPosition;
                Vector2 size = _content.rect.size;
                changed |= Put(ref at, position.x) | Put(ref at, position.y)
                         | Put(ref at, size.x) | Put(ref at, size.y);
            }
            // A destroyed mask in the chain triggers a rebuild and is reported as movement.
            if (lost)
            {
                Chain();
                return true;
            }
            return changed;
        }

        private bool Put(ref int at, float value)
        {
            // A slot past the end of the array counts as a change, so a grown chain is never
            // missed.
            if (at >= _seen.Length)
            {
                return true;
            }
            bool changed = _seen[at] != value;
            _seen[at++] = value;
            return changed;
        }
    }

    // Reports container measure-source changes.
    internal sealed class KitClipContent : MonoBehaviour, ILayoutController
    {
        internal KitClipMask Mask;

        private void OnTransformChildrenChanged()
        {
            if (Mask != null)
            {
                Mask.Touch();
            }
        }

        public void SetLayoutHorizontal()
        {
            if (Mask != null)
            {
                Mask.Touch();
            }
        }

        public void SetLayoutVertical()
        {
            if (Mask != null)
            {
                Mask.Touch();
            }
        }
    }
}
