namespace EftUpdateAgent
{
    /// <summary>
    /// 运行模式
    /// </summary>
    enum RunModels
    {
        Official,
        Private,
        Internal
    }

    /// <summary>
    /// 安装类型
    /// </summary>
    enum SetupTypes
    {
        Install,
        Update
    }

    /// <summary>
    /// 后台工作类型
    /// </summary>
    enum BackWorkTypes
    {
    }

    /// <summary>
    /// 服务器连接类型
    /// </summary>
    enum ServerLinkTypes
    {
        Both
    }
}
