/*
 * Holds a fixed choice of database provider together with both a SQLite file path and a SQL Server
 * connection string, all set once through the constructor.
 */
namespace AlreLix.Configuration;

/// <summary>
/// تنظیمات دیتابیس عامل
/// </summary>
public sealed class AgentDatabaseSettings
{
    public AgentDatabaseSettings(AgentDatabaseProvider provider, string sqliteDatabasePath, string sqlServerConnectionString)
    {
        Provider = provider;
        SqliteDatabasePath = sqliteDatabasePath;
        SqlServerConnectionString = sqlServerConnectionString;
    }

    public AgentDatabaseProvider Provider { get; }
    public string SqliteDatabasePath { get; }
    public string SqlServerConnectionString { get; }
}
