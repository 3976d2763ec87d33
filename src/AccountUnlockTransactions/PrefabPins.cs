/*
 * Holds the fixed SHA-256 digests that prefab dependencies must match: one standalone digest for
 * the placement service, and a table keyed by helper-relative paths.
 * PrefabPlacementBuilder.BuildPinnedDependencies joins each key onto the helper directory and
 * merges the table with the codec, runtime and runtime-executable pins into one map of absolute
 * paths.
 */
using System.Collections.Generic;

namespace AccountUnlockTransactions {
    /// <summary>
    /// Exact-pin catalog for the prefab helper and planner files.
    /// </summary>
    internal static class PrefabPins {
        /// <summary>
        /// Passed as the last constructor argument of PrefabPlacementService in
        /// PrefabPlacementBuilder.CreateDestination. It is not part of the path-keyed table below.
        /// </summary>
        internal const string HelperReviewSha256 = "b852e3d59962839a15c682df7f491a6f87e2127261b4361f4856b6aaae37deba";
        /// <summary>
        /// Keys are relative paths with forward slashes, resolved through Path.Combine and
        /// Path.GetFullPath against the helper directory. Values are 64-character lowercase hex
        /// digests. The helper's data/definitions.json entry and the planner-deps part definitions
        /// entry carry the same digest, so both files must hold identical bytes.
        /// </summary>
        internal static readonly IDictionary<string,string> HelperAndPlannerPins = new Dictionary<string,string>(){
            { "prefab-helper/helper/ArchivedPrefabAppendVerifier.cs", "69647215e837c6b80a4dfddf67f2c9a386c4e3f2a4e1edaa9f734014dd820380" },
            { "prefab-helper/helper/PrefabAppendVerifier.cs", "1c4fe2eb6a11d07aa9c05d50242bb6ccf06204b3129f9cdc137bcf80ed0e3582" },
            { "prefab-helper/helper/PrefabHelperPins.cs", "aa9f0288004c712377fd2d5df769ff36f9a7c721da0c83398213e0d2623c7da5" },
            { "prefab-helper/helper/PrefabSaveHelper.cs", "f159f88f0009f4d12d77a7511f84329b1185ca9e91da2b16c1425f3e9621cbc9" },
            { "prefab-helper/helper/RawBaseThemePatch.cs", "6c999007131dcb9f23637bc995864c9113a291a37a449ef54c8a8bbcd63485a5" },
            { "prefab-helper/helper/RawPrefabArrayAppend.cs", "29a7f2872b967fa718a1ee65b467cb940b7b4623013040919513b736a641e757" },
            { "prefab-helper/helper/WiredPrefabAppendVerifier.cs", "e3535b349ab0e55d0e42b2a8ddbb23e4916313f169ace3fc4551d72397076396" },
            { "prefab-helper/helper/build.ps1", "53bb1ad152a32ecbc45fe434eeafd8d504c0e67e62e45c75b8d97f45b4f9c115" },
            { "prefab-helper/helper/data/definitions.json", "1523b5a9e6bfa0d4daab02a6f55a665dd2812e1d63e329e64aa943ce4fb55250" },
            { "prefab-helper/helper/data/mapping.json", "f16808680baedd5a24e027d982271fa6bf8ba92aac17774b885b83bf03f83db9" },
            { "prefab-helper/helper/data/wiring-policy.json", "46f05a9b939fde39d012464366bda606fd15bc389b6533d14b37a35090be2788" },
            { "prefab-helper/helper/calrafen.PrefabLibraryCopiedHelper.dll", "5bfb3a9573cd9df33d535809cf365b80de1c763fd3562c89c8e40b73c7f45b11" },
            { "prefab-helper/helper/calrafen.PrefabLibraryCopiedHelper.runtimeconfig.json", "ed2598932801a65dafc6157c366f098e4951a2e9789d4384ac7e61c5e52b69af" },
            { "prefab-helper/planner-deps/CURRENT-PREFAB-PART-DEFINITIONS.json", "1523b5a9e6bfa0d4daab02a6f55a665dd2812e1d63e329e64aa943ce4fb55250" },
            { "prefab-helper/planner-deps/prefab_convenience.py", "d04b83fda8acacc717e88ca1b58dfa6af5aa54d17cb47106a5b0ac5de68aed70" },
            { "prefab-helper/planner-deps/prefab_plan.py", "b5d65814cdcf9cc86b3254eb89a8c04e631f5e34bfd5230a44e076b0a3a1a99f" },
            { "prefab-helper/planner-deps/whole_wire_geometry_local.py", "ce5e0aabca306512fd9a4173927c0a253cc1341b4a8555ffa91bbd8d7fa28153" },
            { "prefab-helper/prefab_library_backend.py", "889f5901e7c55d3746ebbd4c36482be9512d7746495216e5e2a261d7c66d4bea" },
            { "prefab-helper/prefab_plan_gateway.py", "e4d76583876320244f8601bcb487c10d776988c29acacddb5cf719dbda75165b" }
        };
    }
}
