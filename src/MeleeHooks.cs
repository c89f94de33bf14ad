/*
 * Hooks the game's weaponInfo melee code with Harmony so that contacts, impacts and tree checks
 * are logged, counted and felt on the right controller. Install must run first: it stores the
 * session that Buzz needs and patches whichever of the four target methods it can find. The three
 * postfixes only observe. The UpdateVelocity prefix scales the weapon's frame velocity while
 * PhysicalSwingActive is set. ImpactCount and PhysicalSwingActive are the shared state that
 * PhysicalMelee reads and sets.
 */
using HarmonyLib;
using UnityEngine;

namespace SonsVR;

/// Observes the game's own melee code: patches weaponInfo with Harmony prefix/postfix hooks to log
/// contacts and impacts and buzz the controller on hits.
internal static class MeleeHooks
{
    /// <summary>
    /// Set only by Install; until then Buzz returns at once.
    /// </summary>
    private static VRSession _vr;
    private static float _lastBuzz;
    /// <summary>
    /// One log budget shared by all three postfixes: trigger logs stop at 15 and the others at 60,
    /// so early entries use up the same count.
    /// </summary>
    private static int _logs;
    /// <summary>
    /// Counts every DoImpact call, even after logging stops; PhysicalMelee compares it before and
    /// after a contact to tell whether a hit landed.
    /// </summary>
    public static int ImpactCount;
    public static int TreeChecks;

    public static void Install(VRSession vr)
    {
        _vr = vr;
        try
        {
            var harmony = new Harmony("sonsvr.melee");
            var onTrigger = AccessTools.Method(typeof(weaponInfo), "OnTriggerEnter");
            var doImpact = AccessTools.Method(typeof(weaponInfo), "DoImpact");
            // A method that AccessTools cannot find is skipped instead of throwing; the log line
            // reports only trigger and impact.
            if (onTrigger != null) harmony.Patch(onTrigger, postfix: new HarmonyMethod(typeof(MeleeHooks), nameof(OnTriggerEnterPostfix)));
            if (doImpact != null) harmony.Patch(doImpact, postfix: new HarmonyMethod(typeof(MeleeHooks), nameof(DoImpactPostfix)));
            // Scales the weapon's frame velocity while a physical swing is live.
            var updateVelocity = AccessTools.Method(typeof(weaponInfo), "UpdateVelocity");
            if (updateVelocity != null) harmony.Patch(updateVelocity, prefix: new HarmonyMethod(typeof(MeleeHooks), nameof(UpdateVelocityPrefix)));
            var treeCheck = AccessTools.Method(typeof(weaponInfo), "CheckTreeImpact");
            if (treeCheck != null) harmony.Patch(treeCheck, postfix: new HarmonyMethod(typeof(MeleeHooks), nameof(TreeCheckPostfix)));
            VRLog.Msg($"Melee hooks installed (trigger={onTrigger != null}, impact={doImpact != null}).");
        }
        catch (System.Exception e)
        {
            // This catch does not undo patches that were applied before the failure.
            VRLog.Error("Melee hooks failed (melee still works, just no hit buzz): " + e.Message);
        }
    }

    private static void OnTriggerEnterPostfix(object[] __args)
    {
        // Touches buzz only within one second of a swing starting; VRInput.LastSwingTime is
        // stamped by PhysicalMelee.StartSwing.
        if (Time.unscaledTime - VRInput.LastSwingTime > 1f) return;
        Buzz(1200);
        if (_logs < 15 && __args != null && __args.Length > 0 && __args[0] is Collider c)
        {
            _logs++;
            VRLog.Msg("Weapon touched: " + c.name);
        }
    }

    private static void DoImpactPostfix(object[] __args)
    {
        // Impacts buzz harder than touches and regardless of swing timing.
        Buzz(3999);
        if (_logs < 60)
        {
            _logs++;
            string what = __args != null && __args.Length > 0 && __args[0] is Collider c
                ? c.name + " (root " + c.transform.root.name + ")" : "?";
            VRLog.Msg("Weapon impact! " + what);
        }
        ImpactCount++;
    }

    /// While our physical swing is live, the weapon's frame velocity is multiplied so swings
    /// register with more force.
    private static void UpdateVelocityPrefix(ref Vector3 frameVelocity)
    {
        // Because the parameter is ref, the scaled value is what the game's method then uses: (0,
        // 1, 2) becomes (0, 2.5, 5).
        if (PhysicalSwingActive) frameVelocity *= 2.5f;
    }

    /// <summary>
    /// Set true by PhysicalMelee.StartSwing and false by EndSwing.
    /// </summary>
    public static bool PhysicalSwingActive;

    private static void TreeCheckPostfix(object[] __args)
    {
        TreeChecks++;
        if (_logs < 60)
        {
            _logs++;
            string what = __args != null && __args.Length > 0 && __args[0] is Collider c ? c.name : "?";
            VRLog.Msg("Tree hit check: " + what);
        }
    }

    private static void Buzz(ushort us)
    {
        // Throttles pulses to one per 0.08 s: after a buzz at 1.00 s, a request at 1.05 s is
        // dropped and one at 1.09 s goes through.
        if (_vr == null || Time.unscaledTime - _lastBuzz < 0.08f) return;
        _lastBuzz = Time.unscaledTime;
        try
        {
            // The empty catch keeps a haptic failure from throwing into the patched game method.
            _vr.Haptic(Valve.VR.ETrackedControllerRole.RightHand, us);
        }
        catch { }
    }
}
