/*
 * Declares a playback contract for a movie shown in a window handle. It opens a movie, controls
 * and seeks playback, resizes the window and sets volume. It raises events for status changes,
 * progress and finished operations.
 */
using System;
using MovieMaker.Models;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;

namespace MovieMaker.Bll.Interfaces
{
    public interface IPlay
    {
        int PlayHandle { get; set; }
        int PlayWidth { get; set; }
        int PlayHeight { get; set; }
        string TotalTimeStr { get; }
        int TotalFrameNo { get; set; }
        int CurrentFrameNo { get; set; }
        string CurrentTimeStr { get; }
        int ExportCurrentPos { get; }
        int ExportTotalFrame { get; }
        PlayStatus Status { get; set; }
        event EventHandler<PlayStatus> OnPlayStatusChanged;
        event EventHandler<PlayProgressInfo> OnPlayProgressChanged;
        event EventHandler<PlayOperationTypes> OnOperationOver;
        bool RePlay(int width, int height, int playIndex, bool autoPlay);
        bool Play(int playIndex = 0);
        bool Stop();
        bool Pause();
        bool Next();
        bool Back();
        bool Seek(int position, MovieCommand cmd);
        /// <summary>
        /// This overload adds a flag for whether progress is updated, defaulting to true. A call
        /// with only two arguments binds to the other Seek overload instead.
        /// </summary>
        bool Seek(int position, MovieCommand cmd, bool updatePogress = true);
        bool ResizeWin(int newWidth, int newHeight);
        bool SetVolume(double volume);
        void BatchSeek(int position);
        void BatchSeekBegin();
        void BatchSeekEnd();
        void OpenMovie(int windowHandle, int width, int height, string profile);
    }
}
