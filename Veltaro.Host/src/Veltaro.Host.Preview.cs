namespace Veltaro.Host;

public sealed partial class HostService
{
    /// <summary>
    /// The settings preview's switch. Clients are counted; the first wires the keypad's preview
    /// images to PreviewFrameReady and starts the phone preview, the last stops it and forgets the
    /// keys so a later preview does not open on stale pixels.
    /// </summary>
    private void SetPreviewVisible(bool visible)
    {
        lock (previewGate)
        {
            if (!previewWired)
            {
                keypad.PreviewFrame += OnPreviewKeys;
                previewWired = true;
            }
            previewShown = Math.Max(0, previewShown + (visible ? 1 : -1));
            if (previewShown == 0) Array.Clear(previewKeys);
            UpdatePhonePreview(previewShown > 0);
        }
        keypad.SetPreviewVisible(visible);
    }
}
