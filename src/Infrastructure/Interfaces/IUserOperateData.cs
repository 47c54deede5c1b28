namespace MovieMaker.Infrastructure.Interfaces
{
    public interface IUserOperateData
    {
        void UploadCrashFile();

        bool GeneralOperate(string Info, string remark, bool isWrite = false);

        void AddCommandList(string commandStr);
    }
}
