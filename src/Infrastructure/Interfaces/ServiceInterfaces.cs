namespace MovieMaker.Infrastructure.Interfaces
{
    // Service contracts whose members no caller in this layer reaches through the interface.

    public interface IVideoTemplateService
    {
    }

    public interface IRecordGA
    {
    }

    public interface IRotateFlipStateManager
    {
    }

    public interface ISecurityRole
    {
    }

    public interface IUserConfig
    {
    }
}
