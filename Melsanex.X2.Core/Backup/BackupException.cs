namespace Melsanex.X2.Core.Backup;

/// <summary>A backup that can't be read; the message is the one the user reads.</summary>
public class BackupException(string message) : Exception(message);
