namespace Seltavio;

/// <summary>
/// 发往服务器的动作
/// </summary>
public enum PostAction
{
    getExportCount,
    saveExportCount,
    getUrls,
    upload,
    checkUpdate,
    getUserAgent
}

/// <summary>
/// 服务器返回的字段
/// </summary>
public enum PostReturn
{
    result,
    level,
    exportCount
}
