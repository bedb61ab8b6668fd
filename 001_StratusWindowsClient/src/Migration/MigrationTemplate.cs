/*
 * Base class for one migration, identified by an Id. MigrateAsync gathers tasks from the hook for
 * the given MigrateType plus the shared hook, then awaits them together. Subclasses override only
 * the hooks they need; each default returns no tasks.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Debug;

namespace Stratus.WindowsClient.Migration
{
    public abstract class MigrationTemplate : IMigration
    {
        protected MigrationTemplate(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public async Task MigrateAsync(MigrateType migrateType)
        {
            Log.Debug($"Starting migration tasks for '{Id}'");
            var tasks = new List<Task>();
            // A MigrateType other than Application or System adds no type-specific tasks, so only
            // the shared ones run.
            switch (migrateType)
            {
                case MigrateType.Application:
                    tasks.AddRange(MigrationApplication());
                    break;
                case MigrateType.System:
                    tasks.AddRange(MigrationSystem());
                    break;
            }

            tasks.AddRange(MigrationShared());

            // This waits for every hook task. A failure in any of them surfaces here, after all
            // have finished. An empty list completes at once.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        public virtual IEnumerable<Task> MigrationShared()
        {
            return new List<Task>();
        }

        public virtual IEnumerable<Task> MigrationApplication()
        {
            return new List<Task>();
        }

        public virtual IEnumerable<Task> MigrationSystem()
        {
            return new List<Task>();
        }
    }
}
