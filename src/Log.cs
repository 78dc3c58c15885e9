/*
 * Appends one timestamped line per error to log.txt beside the program. Any failure to write is
 * swallowed, so logging never throws into the caller.
 */
using System.IO;

namespace Seltavio;

public class Log
{
    /// <summary>
    /// 错误日志写入程序目录下的log.txt，写入失败时忽略
    /// </summary>
    public void Error(string msg)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
        }
        catch { }
    }
}
