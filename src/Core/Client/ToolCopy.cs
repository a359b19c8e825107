/*
 * Describes a copy of another player's tool. The flags name which parts a tool has, each part's
 * look gives its state, and the pose places the whole tool. IToolCopy takes a pose, a packed look
 * as bytes, and a call to remove it.
 */
using System;
namespace EnemySyncRevamped.Core.Client;
// A tool as another player holds it, made of the parts the game put on its kind.
[Flags]
public enum ToolPartKind : byte
{
    /// <summary>
    /// Flags combine; for example, Picture plus Sound is 5.
    /// </summary>
    None = 0,
    Picture = 1 << 0,
    Particles = 1 << 1,
    Sound = 1 << 2,
    Clips = 1 << 3,
    Animator = 1 << 4,
    Tinted = 1 << 5,
    Turns = 1 << 6,
    Moves = 1 << 7,
}

public enum ToolTint : byte
{
    None,
    Colour,
    HueShift,
}

public struct ToolPose
{
    public float X;
    public float Y;
    public float Z;
    public float Rotation;
    public float ScaleX;
    public float ScaleY;
}

// What one part is doing.
public struct ToolPartLook
{
    public bool Active;
    public bool Visible;
    public bool Emitting;
    public bool Sounding;
    public ushort Clip;
    public int AnimatorState;
    public ToolTint Tint;
    public int TintValue;
    public byte Turn;
    public bool Moved;
    public short X;
    public short Y;
    public short ScaleX;
    public short ScaleY;
}

public interface IToolCopy
{
    void Move(in ToolPose pose);
    void SetLook(byte[] look);
    void Remove();
}
