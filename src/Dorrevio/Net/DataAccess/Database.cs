/*
 * Supplies SQLite connections from the configured connection string and, once at startup, makes
 * the database folder and runs schema.sql.
 */
using System;
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.DataAccess
{
    public static class Database
    {
        /// <summary>
        /// Returned unopened; Dapper opens it for each call and closes it afterwards.
        /// </summary>
        public static SqliteConnection Open()
        {
            return new SqliteConnection(YamlConfManager.GetScalarValue("appSetting", "ConnectionString"));
        }

        /// <summary>Makes the database's folder and applies schema.sql.</summary>
        public static void ApplySchema()
        {
            string dataSource = new SqliteConnectionStringBuilder(YamlConfManager.GetScalarValue("appSetting", "ConnectionString")).DataSource;
            // GetFullPath resolves a relative data source against the current directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dataSource)));
            using (var connection = Open())
            {
                connection.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            }
        }
    }
}
