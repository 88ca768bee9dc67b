/*
 * Drives the local player's affliction symptoms from one persistent component. Each frame, Update
 * reads the player's status effects. While Hushed, it eases the listener volume down toward 0.1
 * and back up afterwards. While Blinded, it fades in a full-screen vignette. The volume in force
 * before Hushed is held in prior while captured is set, so that same value comes back when the
 * fade ends or Reset runs. Two Harmony prefixes stop a Silenced local player from starting magic
 * attacks or guardian powers, and both use Block for a throttled message.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace CyriBex.Core
{
    /// <summary>
    /// Local-only symptoms: reduced game volume for Hushed and a dark vignette
    /// overlay for Blinded. Silenced blocks magic attacks and guardian powers.
    /// </summary>
    internal sealed class AfflictionPlayerEffects : MonoBehaviour
    {
        private bool captured;
        private float prior;
        /// <summary>
        /// Fade fractions from 0 (no symptom) to 1 (full symptom), advanced with unscaled time so
        /// pausing or time scaling does not stall them.
        /// </summary>
        private float audioFade;
        private float blindFade;
        /// <summary>
        /// Unscaled time before which Block shows no new Silenced message.
        /// </summary>
        private float messageAt;
        private RawImage overlay;
        private Texture2D texture;
        internal static AfflictionPlayerEffects Instance;
        internal static void Init()
        {
            GameObject anchor = new GameObject("CyriBex.AfflictionEffects");
            Object.DontDestroyOnLoad(anchor);
            Instance = anchor.AddComponent<AfflictionPlayerEffects>();
            // The callback undoes the symptoms and destroys the host object, so teardown leaves
            // the listener volume as it was before Hushed.
            Ledger.Add("affliction player effects", () =>
            {
                if (Instance != null)
                {
                    Instance.Reset();
                    Object.Destroy(Instance.gameObject);
                }
            });
            Harmony patch = new Harmony("miteren.cyribex.core.afflictionPlayers");
            patch.PatchAll(typeof(Patches));
            LedgerTrack.Patch(patch, "affliction player effects");
        }
        private void Reset()
        {
            if (captured) AudioListener.volume = prior;
            captured = false;
            audioFade = blindFade = 0f;
            if (overlay != null) Object.Destroy(overlay.gameObject);
            if (texture != null) Object.Destroy(texture);
        }
        private void OnDestroy() { Reset(); }
        private void Update()
        {
            Player local = Player.m_localPlayer;
            // With no local player, the symptoms are undone at once instead of faded.
            if (local == null || local.GetSEMan() == null) { Reset(); return; }
            bool hushed = local.GetSEMan().HaveStatusEffect("MW_Hushed".GetStableHashCode());
            // Only the first Hushed frame samples the volume; while captured is set, a renewed
            // Hushed keeps the original value rather than the lowered one.
            if (hushed && !captured) { prior = AudioListener.volume; captured = true; }
            // Fades in over 0.3 s and out over 0.5 s, because a full 0-to-1 change takes duration
            // divided by frame delta frames.
            audioFade = Mathf.MoveTowards(audioFade, hushed ? 1f : 0f, Time.unscaledDeltaTime / (hushed ? 0.3f : 0.5f));
            if (captured)
            {
                // E.g. prior 1.0 and audioFade 0.5 give volume 0.55.
                AudioListener.volume = Mathf.Lerp(prior, 0.1f, audioFade);
                // Exact equality is reachable because MoveTowards lands exactly on its target.
                if (!hushed && audioFade == 0f) { AudioListener.volume = prior; captured = false; }
            }
            bool blinded = local.GetSEMan().HaveStatusEffect("MW_Blinded".GetStableHashCode());
            blindFade = Mathf.MoveTowards(blindFade, blinded ? 1f : 0f, Time.unscaledDeltaTime / (blinded ? 0.25f : 0.4f));
            if (blindFade > 0f)
            {
                if (overlay == null) CreateOverlay();
                overlay.color = new Color(1f, 1f, 1f, blindFade);
            }
            else if (overlay != null)
            {
                Object.Destroy(overlay.gameObject); Object.Destroy(texture);
            }
        }
        private void CreateOverlay()
        {
            texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // Height is clamped to at least 1 so a zero-height screen does not divide by zero.
            float ar = (float)Screen.width / Mathf.Max(1, Screen.height);
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Texel coordinates centred on 0, with x stretched by the aspect ratio so the
                    // clear middle stays round once the square texture fills the screen.
                    Vector2 q = new Vector2((x / 255f - .5f) * ar, y / 255f - .5f);
                    float d = q.magnitude;
                    // Alpha is 0 within radius 0.225, rises smoothly to 0.92 at 0.5 and stays
                    // there toward the corners; at d = 0.3625 the blend factor is 0.5, giving
                    // alpha 0.46.
                    texture.SetPixel(x, y, new Color(.08627451f, .047058824f, .023529412f, .92f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.225f, .5f, d))));
                }
            texture.Apply();
            GameObject go = new GameObject("AfflictionBlindness", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(Root.Transform, false);
            // Raycasts are off so the overlay never swallows clicks on the interface beneath it.
            overlay = go.GetComponent<RawImage>(); overlay.texture = texture; overlay.raycastTarget = false;
            RectTransform rect = overlay.rectTransform;
            // Full anchors with zero offsets stretch the image over its whole parent.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
        private static bool Block()
        {
            // Shows the message at most once per second; the false result makes a Harmony prefix
            // skip the original method.
            if (Instance != null && Time.unscaledTime >= Instance.messageAt)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Lang.T("core.silenced", "Silenced"));
                Instance.messageAt = Time.unscaledTime + 1f;
            }
            return false;
        }
        private static class Patches
        {
        [HarmonyPatch(typeof(Humanoid), "StartAttack"), HarmonyPrefix]
        private static bool Attack(Humanoid __instance, ref bool __result, bool __runOriginal = true)
        {
            // If an earlier prefix already skipped the original, it stays skipped.
            if (!__runOriginal) return false;
            if (__instance != Player.m_localPlayer || !Afflictions.IsSilenced(__instance)) return true;
            ItemDrop.ItemData item = __instance.GetCurrentWeapon();
            if (item == null || item.m_shared == null || item.m_shared.m_attack == null || item.m_shared.m_secondaryAttack == null) return true;
            ItemDrop.ItemData.SharedData data = item.m_shared;
            // An attack counts as magic when either attack costs eitr or the skill is Elemental or
            // Blood magic; anything else proceeds.
            if (data.m_attack.m_attackEitr <= 0f && data.m_secondaryAttack.m_attackEitr <= 0f && data.m_skillType != Skills.SkillType.ElementalMagic && data.m_skillType != Skills.SkillType.BloodMagic) return true;
            // __result false tells the caller that no attack started.
            __result = false; return Block();
        }
        [HarmonyPatch(typeof(Player), "StartGuardianPower"), HarmonyPrefix]
        private static bool Guardian(Player __instance, bool __runOriginal = true) { return __runOriginal && (__instance != Player.m_localPlayer || !Afflictions.IsSilenced(__instance) || Block()); }
        }
    }
}
