/*
 * Gives the program one local SQLite store. Every public call opens a new connection, runs one
 * statement and disposes it, so no connection is shared between calls. The first Open in the
 * process also runs the CREATE TABLE IF NOT EXISTS schema. _created is static, so later instances
 * skip that step.
 */
using System.Data.SQLite;
using System.IO;

namespace Seltavio;

/// <summary>
/// 本地数据库：程序目录下的seltavio.db，首次使用时建表
/// </summary>
public class CelSqlite
{
    private static readonly string _connStr = "Data Source=" + Path.Combine(AppContext.BaseDirectory, "seltavio.db");
    /// <summary>
    /// Not guarded by a lock: two first calls at once can both run the schema, which the IF NOT
    /// EXISTS clauses allow.
    /// </summary>
    private static bool _created = false;

    // score：联系方式（电话、邮箱、网站和各社交账号）的个数；uploaded：已上传服务器
    private const string _schema = @"
CREATE TABLE IF NOT EXISTS sp_facebook (id INTEGER PRIMARY KEY AUTOINCREMENT, user_id TEXT, fb_id TEXT, name TEXT, email TEXT, phone TEXT, address TEXT, category TEXT, websites TEXT, instagram TEXT, twitter TEXT, tiktok TEXT, youtube TEXT, linkedin TEXT, line TEXT, whatsapp TEXT, url TEXT, introduction TEXT, score INTEGER DEFAULT 0, new_time INTEGER, uploaded INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS sp_url (id INTEGER PRIMARY KEY AUTOINCREMENT, user_id TEXT, url TEXT, crawled INTEGER DEFAULT 0, new_time INTEGER, UNIQUE(user_id, url));";

    private static SQLiteConnection Open()
    {
        SQLiteConnection conn = new(_connStr);
        conn.Open();
        if (!_created)
        {
            using SQLiteCommand cmd = new(_schema, conn);
            cmd.ExecuteNonQuery();
            _created = true;
        }
        return conn;
    }

    private static SQLiteCommand Command(SQLiteConnection conn, string sql, SQLiteParameter[] parameters)
    {
        SQLiteCommand cmd = new(sql, conn);
        cmd.Parameters.AddRange(parameters);
        return cmd;
    }

    /// <summary>
    /// 返回第一行第一列
    /// </summary>
    public int Scalar(string sql, params SQLiteParameter[] parameters)
    {
        using SQLiteConnection conn = Open();
        using SQLiteCommand cmd = Command(conn, sql, parameters);
        // When there is no row, ExecuteScalar gives null, which Convert.ToInt32 turns into 0. A
        // count(1) query always gives a row.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Overload without parameters that hands the first value to a callback instead of returning
    /// it.
    /// </summary>
    public void Scalar(string sql, Action<int> action)
    {
        action(Scalar(sql));
    }

    public void Query(string sql, Action<SQLiteDataReader> action, params SQLiteParameter[] parameters)
    {
        using SQLiteConnection conn = Open();
        using SQLiteCommand cmd = Command(conn, sql, parameters);
        using SQLiteDataReader reader = cmd.ExecuteReader();
        // The reader is usable only inside action. The reader and its connection are disposed as
        // soon as action returns, so the callback must copy out what it needs.
        action(reader);
    }

    /// <summary>
    /// 返回影响的行数
    /// </summary>
    public int Excute(string sql, params SQLiteParameter[] parameters)
    {
        using SQLiteConnection conn = Open();
        using SQLiteCommand cmd = Command(conn, sql, parameters);
        // With INSERT OR IGNORE, a duplicate row counts as 0 affected rows.
        return cmd.ExecuteNonQuery();
    }
}
