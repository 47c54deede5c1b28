namespace MovieMaker.Models.Model.EnumType
{
    public enum MessageTokenType
    {
        SystemExit
    }

    public enum UserOperateLogType
    {
        CommandLog,
        SourceMaterialLog
    }

    /// <summary>
    /// Editing commands recorded in usage data; this layer names none of them.
    /// </summary>
    public enum OperateCommand
    {
    }
}
