using Microsoft.Data.Sqlite;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>Une étape de mise à jour du schéma local.</summary>
public delegate void SchemaStep(SqliteConnection cn, SqliteTransaction tx);
