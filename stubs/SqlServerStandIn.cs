// Stand-in for SQL Server, which cannot run on these machines: an IDbConnectionFactory whose
// connections run the library's T-SQL (and schema.sql) on a SQLite database file, after
// rewriting the few T-SQL forms that SQLite does not know. It is not part of the library.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using JalviNo.eShop.FrameWorkLib;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    /// <summary>
    /// Gives new connections to one SQLite database file that accept the library's T-SQL.
    /// </summary>
    public class SqlServerStandIn : IDbConnectionFactory
    {
        private readonly string connectionString;

        public SqlServerStandIn(string path)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        }

        public IDbConnection GetConnection(string name)
        {
            return new StandInConnection(connectionString);
        }

        /// <summary>
        /// Rewrites the T-SQL that the library and schema.sql use into SQLite's dialect.
        /// </summary>
        private static string Rewrite(string sql)
        {
            const RegexOptions ignoreCase = RegexOptions.IgnoreCase;
            sql = Regex.Replace(sql, @"\s*with\s*\(\s*nolock\s*\)", "", ignoreCase);
            sql = Regex.Replace(sql, @"\bgetdate\(\)", "datetime('now','localtime')", ignoreCase);
            sql = Regex.Replace(sql, @"\bisnull\(", "ifnull(", ignoreCase);
            sql = Regex.Replace(sql, @"\blen\(", "length(", ignoreCase);
            sql = Regex.Replace(sql, @"\bleft\s*\(([^,()]+),", "substr($1,1,", ignoreCase);
            sql = sql.Replace("+'", "||'").Replace("'+", "'||");
            sql = Regex.Replace(sql, @"\bint\s+identity\(1,1\)", "integer", ignoreCase);
            Match top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\s", ignoreCase);
            if (top.Success)
            {
                sql = "select " + sql.Substring(top.Length) + " limit " + top.Groups[1].Value;
            }
            return Regex.Replace(sql,
                @"^\s*if\s+not\s+exists\s*\((.*?)\)\s*begin\s+(insert\s+into\s+\w+\s*\([^)]*\))\s*values\s*\((.*)\)\s*end\s*$",
                "$2 select $3 where not exists($1)", ignoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// The connection whose commands (as Dapper creates them) rewrite their SQL.
        /// </summary>
        private class StandInConnection : SqliteConnection
        {
            public StandInConnection(string connectionString) : base(connectionString)
            {
            }

            protected override DbCommand CreateDbCommand()
            {
                return new StandInCommand { Connection = this };
            }
        }

        /// <summary>
        /// A command that rewrites its text and hands back readers that, like SQL Server's,
        /// report no key columns.
        /// </summary>
        private class StandInCommand : SqliteCommand
        {
            public override string CommandText
            {
                get { return base.CommandText; }
                set { base.CommandText = Rewrite(value); }
            }

            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
            {
                DataTable table = new DataTable();
                using (SqliteDataReader reader = base.ExecuteReader(behavior))
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(reader.GetName(i), typeof(object));
                    }
                    object[] values = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                }
                return table.CreateDataReader();
            }
        }
    }
}
