/*
 * Applies pending migrations and records which ones have run. The public entry point reads
 * SettingsManager.LastMigration and passes the chosen MigrateType into each migration's
 * MigrateAsync. It stores the last applied Id back into the same setting. The private overload
 * takes the read, run and store steps as delegates, so the loop itself touches no settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Debug;
using Stratus.WindowsClient.Migration.Files;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Migration
{
    public static class MigrationShared
    {
        private static readonly List<MigrationTemplate> Migrations = new List<MigrationTemplate>() { new MigrateSingleExecutableConfigPath() };

        public static async Task RunMigrationAsync(MigrateType type)
        {
            await RunMigrationAsync(SettingsManager.LastMigration,
                migration => migration.MigrateAsync(type),
                lastRun => SettingsManager.LastMigration = lastRun).ConfigureAwait(false);
        }

        private static async Task RunMigrationAsync(int lastMigration, Func<MigrationTemplate, Task> runMigration, Action<int> storeRun)
        {
            // The value -1 means nothing ran. It holds the Id of the last migration applied, which
            // is the highest only when Migrations is listed in ascending Id order.
            var maxRun = -1;
            foreach (var migration in Migrations)
            {
                // For example, with lastMigration 2, a migration with Id 2 is skipped and one with
                // Id 3 runs.
                if (migration.Id <= lastMigration)
                {
                    continue;
                }

                Log.Info($"Apply migration file '{migration.Id}'");
                await runMigration(migration).ConfigureAwait(false);
                maxRun = migration.Id;
            }

            // The setting is written once, after the loop. If a migration throws, nothing is
            // stored, so migrations that already ran in this pass will run again next time.
            if (maxRun != -1)
            {
                storeRun(maxRun);
            }
        }
    }
}
