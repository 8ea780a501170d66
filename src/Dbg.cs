/*
 * Diagnostic hooks marked Conditional on WELDETEC_PRIVATE, with empty bodies here. Calls to them,
 * including evaluation of their arguments, are dropped from any build that lacks the symbol. Kept
 * is the exception: it returns a value and cannot carry the attribute, so it stays callable and
 * always hands back the same shared empty list.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WELDETEC
{
    // Test hooks: every call compiles away unless WELDETEC_PRIVATE is defined.
    internal static class Dbg
    {
        const string P = "WELDETEC_PRIVATE";

        /// <summary>
        /// One list instance is returned to every caller of Kept, so anything added to it would be
        /// seen by all later callers.
        /// </summary>
        static readonly List<GameObject> _none = new List<GameObject>();

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Fail(string where, string why) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Skip(string where, string why) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Ex(string where, Exception e) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Once(string key, string msg) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Info(string msg) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Count(string key, int add = 1) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Sched(string reason) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Begin(string chaos, string info) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void N(string chaos, string key, int add = 1) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Note(string chaos, string note) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Keep(string chaos, GameObject go) { }

        /// <summary>
        /// The chaos name is ignored, and the result is always the shared empty list.
        /// </summary>
        internal static List<GameObject> Kept(string chaos) { return _none; }

        /// <summary>
        /// When the call is dropped, the test delegate is never created or run.
        /// </summary>
        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void CheckAt(string chaos, float delay, string label, Func<string> test) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Manual(string chaos) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void End(string chaos, bool ok, string reason) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void GroundFail(string chaos) { }

        /// <summary>
        /// A dropped call also skips building the args array at the call site.
        /// </summary>
        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void CheckRpc(PhotonView pv, string method, object[] args) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void SelfTest() { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Section(int segment) { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Tick() { }

        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void SceneChanged(string scene) { }
    }
}
