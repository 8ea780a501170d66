/*
 * Resolves private game fields and methods by name once, when the class is first touched. Each
 * Field, Method or PropSetter call adds one to Total and, on failure, puts a readable name into
 * Missing and yields null. Every accessor can therefore be null, and callers such as Look, Factor
 * and Plugin.InGame check before use. InvokePadded lets a method be called with only its leading
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WELDETEC
{
    // Game members reached by name. Each one that cannot be found is listed in Missing instead of failing.
    internal static class R
    {
        internal static int Total;
        /// <summary>
        /// Declared above the accessors on purpose: static initializers run in textual order, so
        /// Missing must exist before the first failed lookup adds to it.
        /// </summary>
        internal static readonly List<string> Missing = new List<string>();

        internal static readonly AccessTools.FieldRef<MapHandler, bool> MapReady = Field<MapHandler, bool>("hasFinishedStartRoutine");
        internal static readonly AccessTools.FieldRef<Tornado, float> TornadoLife = Field<Tornado, float>("lifeTime");
        internal static readonly AccessTools.FieldRef<Tornado, Vector3> TornadoVel = Field<Tornado, Vector3>("vel");
        internal static readonly AccessTools.FieldRef<Tornado, Vector3> TornadoPos = Field<Tornado, Vector3>("tornadoPos");
        internal static readonly AccessTools.FieldRef<Scoutmaster, float> SmForcedUntil = Field<Scoutmaster, float>("targetForcedUntil");
        internal static readonly AccessTools.FieldRef<Scoutmaster, bool> SmThrowing = Field<Scoutmaster, bool>("isThrowing");
        internal static readonly AccessTools.FieldRef<Scoutmaster, float> SmChill = Field<Scoutmaster, float>("chillForSeconds");
        internal static readonly MethodInfo SmSetTarget = Method(typeof(Scoutmaster), "SetCurrentTarget");
        internal static readonly MethodInfo SmRpcSetTarget = Method(typeof(Scoutmaster), "RPCA_SetCurrentTarget");
        internal static readonly MethodInfo SmEvilDir = Method(typeof(Scoutmaster), "RotateToMostEvilThrowDirection");
        internal static readonly AccessTools.FieldRef<BreakableBridge, bool> BridgeFallen = Field<BreakableBridge, bool>("isFallen");
        internal static readonly AccessTools.FieldRef<TumbleWeed, float> TumbleOrigScale = Field<TumbleWeed, float>("originalScale");
        internal static readonly MethodInfo ZombieWake = Method(typeof(MushroomZombie), "WakeUpFromSleep");
        internal static readonly MethodInfo AoeFactor = Method(typeof(AOE), "GetFactor");
        internal static readonly MethodInfo DirToLook = Method(typeof(HelperFunctions), "DirectionToLook");
        internal static readonly MethodInfo GhostSetTarget = PropSetter(typeof(Peak.GhostBall), "target");

        private static AccessTools.FieldRef<T, F> Field<T, F>(string name)
        {
            Total++;
            // A lookup that throws becomes a null accessor plus an entry such as
            // "MapHandler.hasFinishedStartRoutine".
            try { return AccessTools.FieldRefAccess<T, F>(name); }
            catch
            {
                Missing.Add(typeof(T).Name + "." + name);
                return null;
            }
        }

        private static MethodInfo Method(Type t, string name, Type[] args = null)
        {
            Total++;
            MethodInfo m = null;
            // Both a null result and a throw end up as a Missing entry ending in "()".
            try { m = args == null ? AccessTools.Method(t, name, null, null) : AccessTools.Method(t, name, args, null); }
            catch { }
            if (m == null) Missing.Add(t.Name + "." + name + "()");
            return m;
        }

        // Call a method with fewer arguments than it takes: the rest get their defaults.
        internal static object InvokePadded(MethodInfo m, object target, params object[] args)
        {
            ParameterInfo[] ps = m.GetParameters();
            // When the given arguments cover every parameter they are passed on unchanged.
            if (ps.Length <= args.Length) return m.Invoke(target, args);
            object[] full = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                // Missing trailing parameters get their declared default, else a zero value for a
                // struct type or null for a class type: a (int, float, bool = true) method called
                // with (5, 2f) gets (5, 2f, true).
                if (i < args.Length) full[i] = args[i];
                else if (ps[i].HasDefaultValue) full[i] = ps[i].DefaultValue;
                else full[i] = ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
            }
            return m.Invoke(target, full);
        }

        private static MethodInfo PropSetter(Type t, string name)
        {
            Total++;
            MethodInfo m = null;
            try { m = AccessTools.PropertySetter(t, name); }
            catch { }
            // Listed with " (setter)" so it is told apart from a missing field or method.
            if (m == null) Missing.Add(t.Name + "." + name + " (setter)");
            return m;
        }

        internal static void Look(Character c, Vector3 dir)
        {
            try
            {
                if (DirToLook != null)
                {
                    // The static game helper turns the direction into look values, which are
                    // written straight into the character's data; any failure leaves the look
                    // unchanged.
                    Vector3 look = (Vector3)DirToLook.Invoke(null, new object[] { dir });
                    c.data.lookValues = look;
                }
            }
            catch (Exception) { }
        }

        internal static float Factor(AOE a, float dist)
        {
            // When the method is missing or throws, the factor is 1, so the effect applies at full
            // strength.
            try { return AoeFactor != null ? (float)AoeFactor.Invoke(a, new object[] { dist }) : 1f; }
            catch (Exception) { return 1f; }
        }
    }
}
