using System;
using Assets.Scenes.SyleRo;

/// <summary>
/// Api返回值格式
/// </summary>
[Serializable]
public class ApiResponse<T>
{
    /// <summary>
    /// 解析的Json
    /// </summary>
    public T Data { get; set; }

    /// <summary>
    /// 请求是否成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 返回错误码（如果是200代表成功）
    /// </summary>
    public long ErrorCode { get; set; }

    /// <summary>
    /// 不改变Api和参数重新请求（并完成后续步骤）
    /// </summary>
    public bool IsReiteration { get; set; }
}
