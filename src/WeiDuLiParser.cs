namespace dornevel
{
    /// <summary>
    /// 维度力设备上报帧的解析器；帧格式不在本工程内，暂无成员。
    /// </summary>
    internal class WeiDuLiParser
    {
    }
}
