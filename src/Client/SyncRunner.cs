/*
 * Runs the client's per-frame steps in a fixed order: Update steps first, then LateUpdate steps
 * ending with Net.Flush. Each step is wrapped so a failing one does not stop the ones after it.
 */
using UnityEngine;

namespace EnemySyncRevamped.Client;

internal sealed class SyncRunner : MonoBehaviour
{
    private void Update()
    {
        Run("hero-gate", HeroGate.MarkIdle);
        Run("game-pace", GamePace.Update);
        Run("enemy-sync", EnemySync.Update);
        Run("hero-wound", HeroWound.Update);
        Run("local-cocoon", LocalCocoon.Update);
        Run("remote-cocoons", RemoteCocoons.Update);
        Run("boss-nametags", BossTargeting.UpdateNametags);
        Run("cocoon-hud", CocoonHud.Update);
    }

    private void LateUpdate()
    {
        Run("runtime-spawns", RuntimeSpawns.ProcessQueue);
        Run("local-cocoon-late", LocalCocoon.LateUpdate);
        Run("hand-tools", HandTools.Update);
        Run("tools", EnemySync.Client.Tools.Update);
        Run("send", Net.Flush);
    }

    /// <summary>
    /// Catches any exception and passes it to Log.ErrorOnce under the step's name.
    /// </summary>
    private static void Run(string name, System.Action action)
    {
        try { action(); }
        catch (System.Exception e) { Log.ErrorOnce(name, e); }
    }
}
