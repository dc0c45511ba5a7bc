namespace RestaurantPOS.Application;

/// <summary>Copies the database to a file, and back.</summary>
public interface IBackupService
{
    Task CreateBackupAsync(string destinationFilePath);
    Task RestoreBackupAsync(string backupFilePath);
}
