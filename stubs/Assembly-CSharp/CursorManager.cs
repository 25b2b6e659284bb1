// Stand-in for the game's own assembly (Assembly-CSharp): only the CursorManager that
// MoreUIPanel holds down while drag mode is on. The game's cursor logic is not rebuilt.
public class CursorManager
{
    public static CursorManager instance;

    // Read and written by reflection only, as the plug-in does.
    private float unlockTimer;
}
