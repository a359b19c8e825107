/*
 * Binds the add-on's eight settings in three sections of the BepInEx config and keeps
 * Log.VerboseEnabled matched to the debug entry. HostSettings copies the six host gameplay values
 * into a SyncSettings packet. Bind must have run for configured values to appear there; before
 * that, every value falls back to its default.
 */
using BepInEx.Configuration;
using EnemySyncRevamped.Protocol;

namespace EnemySyncRevamped.Client
{
    /// <summary>
    /// Settings bound in the BepInEx config. The gameplay entries whose description ends with
    /// "Taken from the host." are used from the host's copy, so everyone plays with the same numbers.
    /// </summary>
    internal static class ModConfig
    {
        public static ConfigEntry<float> ExtraEnemyHealthPerPlayer;
        public static ConfigEntry<bool> CocoonEnabled;
        public static ConfigEntry<int> CocoonHealth;
        public static ConfigEntry<int> ReviveHealth;
        public static ConfigEntry<bool> BossTargetRotation;
        public static ConfigEntry<bool> RandomSync;
        public static ConfigEntry<float> GiveUpHoldSeconds;
        public static ConfigEntry<bool> VerboseLogging;

        public static void Bind(ConfigFile config)
        {
            ExtraEnemyHealthPerPlayer = config.Bind("Host Gameplay", "ExtraEnemyHealthPerPlayer", 1f,
                "Extra enemy health for each additional player in the room (1 = two players face twice the health, 0 = no scaling). Taken from the host.");
            CocoonEnabled = config.Bind("Host Gameplay", "CocoonEnabled", true,
                "When a player would die while a teammate is still standing in the room, they become a cocoon that teammates can strike to revive them. Taken from the host.");
            CocoonHealth = config.Bind("Host Gameplay", "CocoonHealth", 25,
                "Damage a cocoon must take from teammates before the player is revived. Taken from the host.");
            ReviveHealth = config.Bind("Host Gameplay", "ReviveHealth", 1,
                "Masks a player has after being revived. Taken from the host.");
            BossTargetRotation = config.Bind("Host Gameplay", "BossTargetRotation", true,
                "Bosses take turns chasing the players near them, switching every 12 to 30 seconds. Taken from the host.");
            RandomSync = config.Bind("Host Gameplay", "RandomSync", true,
                "Enemies make the same random choices (attacks, positions, number of minions) on every player's game. Turn off only if an enemy misbehaves with it. Taken from the host.");

            GiveUpHoldSeconds = config.Bind("Player", "GiveUpHoldSeconds", 1.5f,
                "How long to hold the quick map key (or TAB) while downed to give up and respawn.");
            VerboseLogging = config.Bind("Debug", "VerboseLogging", false,
                "Write detailed sync information to the BepInEx log.");

            // Log.VerboseEnabled is set here once and again on every SettingChanged, so turning
            // verbose logging on or off in the config takes effect without a restart.
            Log.VerboseEnabled = VerboseLogging.Value;
            VerboseLogging.SettingChanged += delegate
            {
                Log.VerboseEnabled = VerboseLogging.Value;
            };
        }

        /// <summary>
        /// Each unbound entry falls back to the same default that Bind uses. Only the two integer
        /// counts are clamped, into ranges their narrow fields can hold: a CocoonHealth of 5000
        /// becomes 1000 and a ReviveHealth of 0 becomes 1, so the ushort and byte casts can never
        /// wrap. The float health scale passes through unchanged, negative values included.
        /// </summary>
        public static SyncSettings HostSettings()
        {
            return new SyncSettings
            {
                ExtraEnemyHealthPerPlayer = ExtraEnemyHealthPerPlayer?.Value ?? 1f,
                CocoonEnabled = CocoonEnabled?.Value ?? true,
                CocoonHealth = (ushort)Clamp(CocoonHealth?.Value ?? 25, 1, 1000),
                ReviveHealth = (byte)Clamp(ReviveHealth?.Value ?? 1, 1, 50),
                BossTargetRotation = BossTargetRotation?.Value ?? true,
                RandomSync = RandomSync?.Value ?? true
            };
        }

        /// <summary>
        /// Both bounds are inclusive: Clamp(0, 1, 50) gives 1, Clamp(60, 1, 50) gives 50 and
        /// Clamp(7, 1, 50) gives 7.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
