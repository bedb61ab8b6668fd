using System.Threading.Tasks;

namespace Stratus.WindowsClient.Migration
{
    /// <summary>
    /// One numbered step that moves settings or files of an earlier version.
    /// </summary>
    public interface IMigration
    {
        int Id { get; }

        Task MigrateAsync(MigrateType migrateType);
    }
}
