using System;

namespace Veltaro.App
{
    /// <summary>
    /// What the keypad does after an veltaro://on link grants a takeover:
    /// turn the takeover on, then show onboarding or the status popover.
    /// </summary>
    public static class UrlTakeoverFeedback
    {
        public static void Execute(
            bool onboardingDone,
            bool accountAllowsUse,
            bool licenseAllowsUse,
            bool keypadConnected,
            bool alreadyInControl,
            Action setTakeoverOn,
            Action showOnboarding,
            Action showPopover)
        {
            // The takeover is turned on before any UI, whatever the other flags are, so onboarding
            // or a refusal popover never stops it.
            setTakeoverOn();

            // Until onboarding is done, it is shown instead of the popover.
            if (!onboardingDone)
            {
                showOnboarding();
                return;
            }

            // Show the popover for an account or licence refusal, when the keypad
            // is not connected, and when it is already in control.
            if (!accountAllowsUse || !licenseAllowsUse || !keypadConnected || alreadyInControl)
                showPopover();
        }
    }
}
