/*
 * Declares a pair of calls that record when a run starts and ends.
 */
namespace MovieMaker.Bll.Interfaces
{
    public interface IRunRecordService
    {
        void RecordRunStart();
        void RecordRunEnd();
    }
}
