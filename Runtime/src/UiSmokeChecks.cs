/*
 * Checks that four theme brush keys resolve in the current application's resources, writing a
 * trace line for each missing key instead of throwing.
 */
using System.Diagnostics;
using Avalonia;

namespace Runtime
{
    internal static class UiSmokeChecks
    {
        public static void Run()
        {
            ValidateResource("RtBrushBgPrimary");
            ValidateResource("RtBrushSurface");
            ValidateResource("RtBrushTextPrimary");
            ValidateResource("RtBrushAccent");
        }

        private static void ValidateResource(string key)
        {
            // A null Application.Current also counts as missing.
            if (Application.Current?.TryGetResource(key, null, out _) != true)
            {
                Trace.WriteLine($"[UI Smoke] Missing theme resource: {key}");
            }
        }
    }
}
