/*
 * Sizes the lobby panel to the available space and decides its visibility, treating NaN or
 * infinite inputs as defaults.
 */
using System;
namespace WKPmxAvatar
{
    public static class LobbyLayout
    {
        public const float Width = 620f;
        public const float Height = 690f;
        public static float Scale(float availableWidth, float availableHeight)
        {
            if (float.IsNaN(availableWidth) || float.IsNaN(availableHeight) || float.IsInfinity(availableWidth) || float.IsInfinity(availableHeight)) return 1f;
            // Fits 620×690 inside the space minus a 36 margin, never enlarging and never below
            // 0.01: 800×600 gives min(764/620, 564/690) ≈ 0.817.
            return Math.Max(.01f, Math.Min(1f, Math.Min(Math.Max(1f, availableWidth - 36f) / Width, Math.Max(1f, availableHeight - 36f) / Height)));
        }
    }
    public static class LobbyVisibility
    {
        public static bool Show(bool screenActive, bool screenInteractable, float screenAlpha) => screenActive && screenInteractable && !float.IsNaN(screenAlpha) && !float.IsInfinity(screenAlpha) && screenAlpha > .01f;
        /// <summary>
        /// True while open, or while a finite positive exit time remains.
        /// </summary>
        public static bool DuringAnimation(bool active, bool animationOpen, float exitTimeRemaining) => active && (animationOpen || (!float.IsNaN(exitTimeRemaining) && !float.IsInfinity(exitTimeRemaining) && exitTimeRemaining > 0f));
    }
}
