/*
 * Places a tool on a remote player's hand by mapping the hand's local position, rotation and scale
 * from the original through the player's current transform. When Replaced is set, it disables the
 * player's MeshRenderer and remembers it so that LetGo can enable it again.
 */
using EnemySyncRevamped.Core;
using UnityEngine;

namespace EnemySyncRevamped.Client;

/// <summary>
/// Places a tool at a remote player's hand, hiding their body renderer while it does
/// when <see cref="Replaced"/> is set.
/// </summary>
internal sealed class HandHolder
{
    private readonly ushort _player;
    private readonly Transform _original;
    private Renderer? _hidden;

    /// <summary>True when the player's renderer is hidden while the tool is carried.</summary>
    public bool Replaced;

    public HandHolder(ushort player, Transform original)
    {
        _player = player;
        _original = original;
    }

    /// <summary>Puts the tool where the hand is.</summary>
    public void Carry(Transform tool)
    {
        GameObject? player = Players.GetPlayerObject(_player);
        MeshRenderer? renderer = player != null ? player.GetComponent<MeshRenderer>() : null;

        // Releases the hidden renderer when Replaced is turned off or the player's renderer has
        // changed.
        if (_hidden != null && (!Replaced || _hidden != renderer)) LetGo();

        // With no player object, the tool is hidden by zero scale instead of being deactivated.
        if (player == null) { tool.localScale = Vector3.zero; return; }

        // Only an enabled renderer is hidden and remembered, so LetGo never enables one that was
        // already off.
        if (Replaced && renderer != null && renderer.enabled)
        {
            renderer.enabled = false;
            _hidden = renderer;
        }

        Transform source = player.transform;
        tool.SetPositionAndRotation(
            source.TransformPoint(_original.localPosition),
            source.rotation * _original.localRotation);
        // Example: player lossy scale (-1,1,1) and original scale (2,2,1) give (-2,2,1), so the
        // tool mirrors with the player's facing.
        tool.localScale = Vector3.Scale(source.lossyScale, _original.localScale);
    }

    public void LetGo()
    {
        if (_hidden != null) _hidden.enabled = true;
        _hidden = null;
    }
}
