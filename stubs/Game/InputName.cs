// Stand-in for the game's InputName: the game's named input actions that GameInput maps to keys.
public enum InputName
{
    LEFT,
    RIGHT,
    JUMP,
    DROP,
    CameraZoom,
    CROUCH
}
