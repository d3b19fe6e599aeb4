/*
 * Maps each KimiServerStatus to a message for the user, and any value other than NoServer or
 * RunningCompatible gets the API-mismatch message.
 */
namespace Veltaro.Sessions;

public static class KimiServerStatusText
{
    public static string Text(KimiServerStatus status)
    {
        return status switch
        {
            KimiServerStatus.NoServer => "No Kimi server running. To answer from the keypad, start kimi web or kimi rc, or type /rc in a Kimi terminal session.",
            KimiServerStatus.RunningCompatible => "Kimi server running. Its sessions can take keypad answers.",
            _ => "Kimi server running, but its API doesn't match what Veltaro needs, so keypad answers are off. Sessions still show."
        };
    }
}
