using UnityEngine;

namespace Schedule2;

// The mouse as the mods share it within a frame
internal static class FrameShare
{
    private static int _pulledFrame = -1;

    // The mouse in GUI space (y from the top), and the left-click pulse, which only the first caller in
    // the frame of the click pulls, so one press is one click.
    public static void Mouse(out Vector2 guiMouse, out bool pulled)
    {
        guiMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        pulled = Input.GetMouseButtonDown(0) && _pulledFrame != Time.frameCount;
        if (pulled) { _pulledFrame = Time.frameCount; }
    }
}
