/*
 * Drives a preview window over IPC in the same role as a player. It keeps the current frame, total
 * frame and time strings locally and asks the service for them only when polling, pausing or
 * starting play. Commands go through ExecuteCommand, which sends asynchronously and blocks until
 * the reply arrives, or through ExecuteCommandAsyn when no reply is awaited. SetPlayStatus is the
 * one place that starts or stops the 100 ms polling timer and its cancellation token, while the
 * public Status setter only stores a value. Batch seeking posts positions to a SeekManager between
 * BatchSeekBegin and BatchSeekEnd, pausing playback for the batch and resuming it afterwards.
 */
using MovieMaker.Bll.Interfaces;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;
using System;
using System.Threading;
using System.Timers;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// 预览管理器
    /// </summary>
    public class PreviewManager : IPlay
    {
        #region 字段和属性
        private System.Timers.Timer _Timer;
        /// <summary>
        /// Recreated each time the status becomes Play and cancelled when it leaves Play, so a tick
        /// queued before a pause sees the cancellation.
        /// </summary>
        private CancellationTokenSource _Token;
        private PlayStatus _Status = PlayStatus.Stop;
        private IPCContainer m_ipcContainer;
        /// <summary>
        /// Set and cleared together with the timer in SetPlayStatus. Ticks check it both before and
        /// after their blocking query.
        /// </summary>
        private bool _IsTimerWorking = false;
        private SeekManager _SeekManager;
        /// <summary>
        /// Last position posted during a batch seek; BatchSeekEnd makes it the current frame.
        /// </summary>
        private int _LastBatchPosition = 0;
        /// <summary>
        /// True when BatchSeekBegin paused playback, so BatchSeekEnd knows to resume it.
        /// </summary>
        private bool _TempSetStatus = false;
        private int _currentFrameNo = 0;
        private ILog m_logger;
        private EPort m_ePort;
        private readonly object _TickLock = new object();

        /// <summary>
        /// 播放窗口ID
        /// </summary>
        public int PlayHandle { get; set; }

        /// <summary>
        /// 预览窗口宽度
        /// </summary>
        public int PlayWidth { get; set; }

        /// <summary>
        /// 预览窗口高度
        /// </summary>
        public int PlayHeight { get; set; }

        /// <summary>
        /// 总共时长
        /// </summary>
        public string TotalTimeStr { get; private set; }

        /// <summary>
        /// 当前时长
        /// </summary>
        public string CurrentTimeStr { get; private set; }

        /// <summary>
        /// Starts at -1, meaning no total has been set. It is only assigned through the public
        /// setter; this class reads the service's total only for logging.
        /// </summary>
        private int _TotalFrameNo = -1;
        public int TotalFrameNo
        {
            get { return _TotalFrameNo; }
            set
            {
                _TotalFrameNo = value;
                // The index plus one gives the frame count for the duration, so the initial -1
                // gives 0 frames.
                TotalTimeStr = Common.Utls.FrameUtil.ConvertToFrameString(value + 1);
            }
        }

        public int CurrentFrameNo
        {
            get { return _currentFrameNo; }
            set
            {
                _currentFrameNo = value;
                // Keeps the time string in step with every assignment of the frame.
                CurrentTimeStr = Common.Utls.FrameUtil.ConvertToFrameString(value);
            }
        }

        /// <summary>
        /// 播放状态
        /// </summary>
        public PlayStatus Status
        {
            get { return _Status; }
            // Stores the value only. Unlike SetPlayStatus, it neither starts nor stops the timer
            // and raises no event.
            set { _Status = value; }

        }

        /// <summary>
        /// 当前导出的位置
        /// </summary>
        /// <returns>当前导出的多媒体帧</returns>
        public int ExportCurrentPos
        {
            get
            {
                return GetExportCurrentProgress();
            }
        }

        /// <summary>
        /// 总共需要导出的帧
        /// </summary>
        /// <returns>需要导出的多媒体帧</returns>
        public int ExportTotalFrame
        {
            get
            {
                return GetExportTotalProgress();
            }
        }
        #endregion

        #region 事件
        /// <summary>
        /// 处理进度变化事件
        /// </summary>
        public event EventHandler<PlayProgressInfo> OnPlayProgressChanged;

        /// <summary>
        /// 播放状态变化
        /// </summary>
        public event EventHandler<PlayStatus> OnPlayStatusChanged;

        /// <summary>
        /// 当操作完成之后
        /// </summary>
        public event EventHandler<PlayOperationTypes> OnOperationOver;
        #endregion

        #region 构造
        /// <summary>
        /// 构造预览管理器
        /// </summary>
        public PreviewManager(IPCContainer in_ipcContainer, EPort in_ePort, ILog in_logger, int playHandle, int width, int height, bool openMove = true, string profile = "atsc_450p_25")
        {
            this.m_ipcContainer = in_ipcContainer;
            this.m_ePort = in_ePort;
            this.m_logger = in_logger;
            this.PlayHandle = playHandle;
            this.PlayWidth = width;
            this.PlayHeight = height;

            // Not started here; SetPlayStatus starts it when the status becomes Play.
            _Timer = new System.Timers.Timer();
            _Timer.Interval = 100;
            _Timer.Elapsed += Timer_Elapsed;

            this._Status = PlayStatus.Stop;

            // With openMove false no movie is opened here, and OpenMovie can be called later for
            // that.
            if (openMove)
                InitOpenMove(playHandle, width, height, profile);

            // Used only by the batch-seek methods.
            _SeekManager = new SeekManager(m_ipcContainer, m_ePort, m_logger);
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 定时器事件，用于定时检测播放进度
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The token and flag stop a tick that was already queued from acting after Pause or
            // Stop.
            // A tick that finds the one before it still running is skipped, so ticks never overlap.
            if (_Token == null || _Token.IsCancellationRequested || !_IsTimerWorking || !Monitor.TryEnter(_TickLock))
                return;
            try
            {
                // Blocks this timer thread until the service replies with the current frame.
                var currentFrame = ExecuteFrameCommand(MovieCommand.GetCurrentFrame);
                // A pause or stop during that wait clears the flag, so the stale frame is dropped.
                if (!_IsTimerWorking) return;
                var isComplete = currentFrame == TotalFrameNo;
                // At the last index, for example 249 of 249, Stop resets the position to 0 and
                // sends its own progress, so the update below is skipped.
                if (isComplete)
                    Stop();
                // Rechecked because Stop, or a pause on another thread, may have run during this
                // tick.
                if (_IsTimerWorking && !isComplete && _Token != null && !_Token.IsCancellationRequested)
                {
                    CurrentFrameNo = (isComplete ? 0 : currentFrame);
                    UpdateProgress(CurrentFrameNo, TotalFrameNo, true);
                }
            }
            finally
            {
                Monitor.Exit(_TickLock);
            }
        }

        /// <summary>
        /// 更新播放状态
        /// </summary>
        private void UpdatePlayStatus()
        {
            // SetPlayStatus raises nothing, so callers invoke this after a status change to inform
            // listeners.
            OnPlayStatusChanged?.Invoke(null, Status);
        }

        #endregion

        #region 公共方法
        /// <summary>
        /// 后退
        /// </summary>
        public bool Back()
        {
            if (_Status == PlayStatus.Play)
            {
                // Pausing first stops the timer, so a tick cannot overwrite the local frame that
                // is set below.
                SetPlayStatus(PlayStatus.Pause);
                UpdatePlayStatus();
            }
            ExecuteCommand(MovieCommand.Back, null, true);

            // The local position is stepped back by one without asking the service, and clamped so
            // it never goes below 0.
            CurrentFrameNo = CurrentFrameNo - 1;
            if (CurrentFrameNo <= 0)
                CurrentFrameNo = 0;

            UpdateProgress(CurrentFrameNo, TotalFrameNo, true);
            OnOperationOver?.Invoke(null, PlayOperationTypes.Back);
            return true;
        }

        /// <summary>
        /// 前进
        /// </summary>
        public bool Next()
        {
            if (_Status == PlayStatus.Play)
            {
                SetPlayStatus(PlayStatus.Pause);
                UpdatePlayStatus();
            }
            ExecuteCommand(MovieCommand.Next, null, true);

            // Stepped forward by one locally; past the last index it wraps to 0. With 249 of 249,
            // it becomes 250 and then 0.
            CurrentFrameNo = CurrentFrameNo + 1;
            if (CurrentFrameNo > TotalFrameNo)
                CurrentFrameNo = 0;

            UpdateProgress(CurrentFrameNo, TotalFrameNo, true);
            OnOperationOver?.Invoke(null, PlayOperationTypes.Next);
            return true;
        }

        /// <summary>
        /// 暂停
        /// </summary>
        public bool Pause()
        {
            // Only acts while playing; otherwise it returns true without contacting the service or
            // raising OnOperationOver.
            if (_Status == PlayStatus.Play)
            {
                SetPlayStatus(PlayStatus.Pause);
                UpdatePlayStatus();
                ExecuteCommand(MovieCommand.Pause, null, true);
                // The service's frame after pausing replaces the local count, and progress is
                // raised only when the two differ.
                var currentFrame = ExecuteFrameCommand(MovieCommand.GetCurrentFrame);
                if (CurrentFrameNo != currentFrame)
                {
                    CurrentFrameNo = currentFrame;
                    UpdateProgress(CurrentFrameNo, TotalFrameNo, true);
                }
                OnOperationOver?.Invoke(null, PlayOperationTypes.Pause);
            }
            return true;
        }

        /// <summary>
        /// 播放
        /// </summary>
        public bool Play(int playIndex = 0)
        {
            // Seeks first only for a positive index that differs from the current frame. An index
            // of 0, or the current frame itself, plays from the current position.
            if (CurrentFrameNo != playIndex && playIndex > 0)
                SeekAndPlay(playIndex);
            else
                StartPlaying();

            return true;
        }

        /// <summary>
        /// 开始播放
        /// </summary>
        private void StartPlaying()
        {
            // Status is set before the command, so the timer and a fresh token are already running
            // when playback begins.
            SetPlayStatus(PlayStatus.Play);
            ExecuteCommand(MovieCommand.Play, null, true);
            // The service count minus one is compared with the local last index. A difference is
            // only logged, and TotalFrameNo is left unchanged.
            var realTotalFrame = ExecuteFrameCommand(MovieCommand.GetTotalTimeFrame) - 1;
            if (realTotalFrame != TotalFrameNo)
                m_logger.Log(LogType.INFO, $"total frame:{TotalFrameNo}fps,service total frame:{realTotalFrame}fps");
            UpdatePlayStatus();
        }




        /// <summary>
        /// 重新播放
        /// </summary>
        public bool RePlay(int width, int height, int playIndex, bool autoPlay)
        {
            if (width != -1)
                this.PlayWidth = width;
            if (height != -1)
                this.PlayHeight = height;

            // The command carries the stored size after the -1 substitutions above, where -1 keeps
            // the previous width or height.
            var commandContent = new RePlayContent
            {
                Width = this.PlayWidth,
                Height = this.PlayHeight,
                Position = playIndex,
                AutoPlay = autoPlay
            };
            // Raised before the command is sent, and the status is left as it was.
            OnOperationOver?.Invoke(null, PlayOperationTypes.OpenAndRePlay);
            ExecuteCommand(MovieCommand.RePlay, commandContent, true);
            return true;
        }
        /// <summary>
        /// 随机跳动
        /// </summary>
        /// <param name="position">帧数</param>
        public bool Seek(int position, MovieCommand cmd)
        {
            // This overload asks for no view update. Both overloads ignore cmd, and AsyncSeek
            // always sends PreSeek.
            return Seek(position, cmd, false);
        }

        /// <summary>
        /// 定位
        /// </summary>
        /// <param name="updateTotalFrame">是否更新进度到视图层</param>
        public bool Seek(int position, MovieCommand cmd, bool updateTotalFrame = true)
        {
            AsyncSeek(position, updateTotalFrame);
            return true;
        }

        /// <summary>
        /// 开始批量移动
        /// </summary>
        public void BatchSeekBegin()
        {
            // Playback is paused during the batch so the timer does not report frames while
            // positions are being posted.
            if (_Status == PlayStatus.Play)
            {
                SetPlayStatus(PlayStatus.Pause);
                _TempSetStatus = true;
            }
            _SeekManager.Start();
        }

        /// <summary>
        /// 批量移动播放进度
        /// </summary>
        public void BatchSeek(int position)
        {
            // Each position is handed to the SeekManager, and only the latest is kept here.
            _SeekManager.Post(position);
            this._LastBatchPosition = position;
        }

        /// <summary>
        /// 结束批量移动
        /// </summary>
        public void BatchSeekEnd()
        {
            // The local frame is set to the last posted position without asking the service.
            _SeekManager.Stop();
            CurrentFrameNo = this._LastBatchPosition;

            // Resumes only if BatchSeekBegin was the one that paused, so a preview that was
            // already paused stays paused.
            if (_TempSetStatus)
            {
                SetPlayStatus(PlayStatus.Play);
                _TempSetStatus = false;
                ExecuteCommand(MovieCommand.Play, null, true);
            }
        }

        /// <summary>
        /// 异步定位
        /// </summary>
        private void AsyncSeek(int position, bool updateTotal)
        {
            // While playing, the seek pauses to stop the timer, waits for PreSeek and Play to
            // finish, then returns to Play, which restarts the timer with a new token. When not
            // playing, PreSeek is sent without waiting.
            bool seek = Status == PlayStatus.Play;
            if (seek)
                SetPlayStatus(PlayStatus.Pause);

            // Set before the service moves, so CurrentFrameNo reports the target at once; no
            // progress event is raised here.
            CurrentFrameNo = position;

            PreSeekContent seekContent = new PreSeekContent() { Position = position };
            if (seek)
            {
                ExecuteCommand(MovieCommand.PreSeek, seekContent, true);
                ExecuteCommand(MovieCommand.Play, null, true);
            }
            else
                ExecuteCommandAsyn(MovieCommand.PreSeek, seekContent, true);
            if (seek)
                SetPlayStatus(PlayStatus.Play);
        }

        /// <summary>
        /// 跳转并播放
        /// </summary>
        private void SeekAndPlay(int position)
        {
            PreSeekContent commandContent = new PreSeekContent()
            {
                Position = position
            };
            // The local frame is set first, then the PreSeek reply is awaited before playback
            // starts.
            this.CurrentFrameNo = position;
            ExecuteCommand(MovieCommand.PreSeek, commandContent, true);
            StartPlaying();
        }

        /// <summary>
        /// 停止播放
        /// </summary>
        public bool Stop()
        {
            // Skipped when the preview is already stopped at frame 0, but OnOperationOver is
            // raised either way.
            if (_Status != PlayStatus.Stop || CurrentFrameNo != 0)
            {
                // Status is set first, so the timer is stopped before the Stop command is sent and
                // the frame is reset to 0.
                SetPlayStatus(PlayStatus.Stop);
                UpdatePlayStatus();
                ExecuteCommand(MovieCommand.Stop, null, true);
                CurrentFrameNo = 0;
                UpdateProgress(CurrentFrameNo, TotalFrameNo, true);
            }
            OnOperationOver?.Invoke(null, PlayOperationTypes.Stop);
            return true;
        }

        /// <summary>
        /// 重新调整窗口
        /// </summary>
        public bool ResizeWin(int newWidth, int newHeight)
        {
            PlayWidth = newWidth;
            PlayHeight = newHeight;
            var resize = new ResizeWin() { Width = newWidth, Height = newHeight };

            // The stored size is updated even when the service returns false.
            return ExecuteCommand(MovieCommand.ResizeWin, resize, true);
        }

        /// <summary>
        /// 设置音量
        /// </summary>
        public bool SetVolume(double volume)
        {
            var result = ExecuteCommand(MovieCommand.SetVolume, new VolumeContent { Volume = volume.ToString() }, true);

            return result;

        }
        #endregion

        #region 通讯
        private CommandModel CreateCommandModel(bool isControlCommand, bool isTimeCommand, MovieCommand commandType, object content)
        {
            // IsBatchUpdate is always false for commands built here.
            var result = new CommandModel() { IsPlayControl = isControlCommand, IsBatchUpdate = false, IsTimeControl = isTimeCommand };
            result.Add(commandType, content);
            return result;
        }

        /// <summary>
        /// 发送命令
        /// </summary>
        private bool ExecuteCommand(MovieCommand commandType, object content, bool controlCommand)
        {
            bool execute = false;
            // The caller's thread waits with no timeout until the reply callback sets the event,
            // so every call through here blocks until the service answers.
            using (var autoResetEventSlim = new ManualResetEventSlim(false))
            {
                var command = CreateCommandModel(controlCommand, false, commandType, content);
                m_ipcContainer.SendAsync(m_ePort, command, result =>
                {
                    // Runs when the reply arrives; the result is stored before the event releases
                    // the waiting caller.
                    execute = result.ToBoolean();
                    autoResetEventSlim.Set();
                });
                autoResetEventSlim.Wait();
            }
            return execute;
        }

        /// <summary>
        /// 异步发送命令
        /// </summary>
        private void ExecuteCommandAsyn(MovieCommand commandType, object content, bool controlCommand)
        {
            var command = CreateCommandModel(controlCommand, false, commandType, content);
            // No callback is given, so the reply and its result are not observed and this returns
            // at once.
            m_ipcContainer.SendAsync(m_ePort, command, null);
        }

        /// <summary>
        /// 发送命令获取进度
        /// </summary>
        private int ExecuteFrameCommand(MovieCommand commandType)
        {
            // Sends the query and blocks the same way as ExecuteCommand, returning the reply as an
            // integer. It is used for the current frame, the total and the export counts.
            int currentFrame = 0;
            using (var autoResetEventSlim = new ManualResetEventSlim(false))
            {
                var command = CreateCommandModel(false, true, commandType, null);
                command.RecodeCommand = false;
                m_ipcContainer.SendAsync(m_ePort, command, frame =>
                {
                    currentFrame = frame.ToInt();
                    autoResetEventSlim.Set();
                });
                autoResetEventSlim.Wait();
            }

            return currentFrame;
        }

        /// <summary>
        /// 更新进度
        /// </summary>
        private PlayProgressInfo UpdateProgress(int frame, int total, bool isUpdate)
        {
            // The time strings come from the given frame and total rather than from the stored
            // properties, and the event carries a null sender.
            var progress = CreateProgressInfo(frame, total, isUpdate);
            CurrentTimeStr = progress.CurrentTimeStr;
            TotalTimeStr = progress.TotalTimeStr;
            OnPlayProgressChanged?.Invoke(null, progress);
            return progress;
        }

        /// <summary>
        /// 构建进度结构
        /// </summary>
        private PlayProgressInfo CreateProgressInfo(int frame, int total, bool isUpdate)
        {
            PlayProgressInfo playProgressInfo = new PlayProgressInfo() { CurrentFrameNo = frame, TotalFrameNo = total };
            playProgressInfo.CurrentTimeStr = Common.Utls.FrameUtil.ConvertToFrameString(frame);
            // Total plus one turns the last index into a frame count for the duration.
            playProgressInfo.TotalTimeStr = Common.Utls.FrameUtil.ConvertToFrameString(total + 1);
            playProgressInfo.UpdateProgress = isUpdate;
            return playProgressInfo;
        }

        /// <summary>
        /// 初始化开启一个预览窗口
        /// </summary>
        private void InitOpenMove(int wndHanle, int width, int height, string profile)
        {

            OpenMovie(wndHanle, width, height, profile);
        }

        /// <summary>
        /// 打开视频
        /// </summary>
        public void OpenMovie(int windowHandle, int width, int height, string profile)
        {
            // PlayHandle follows the given window. The width and height are sent, but PlayWidth
            // and PlayHeight are not changed.
            this.PlayHandle = windowHandle;
            var openMovie = new OpenMovieContent()
            {
                Profile = profile,
                WindowID = windowHandle,
                Width = width,
                Height = height,
                CachePath = Common.Utls.PathUtils.CachePath
            };
            // Sent as a non-control command and awaited like the others.
            ExecuteCommand(MovieCommand.OpenMovie, openMovie, false);
        }
        #endregion
        #region 状态
        private void SetPlayStatus(PlayStatus status)
        {
            // Only a real change acts, so setting Play while already playing does not replace the
            // token or restart the timer. Any status other than Play, Stop or Pause only updates
            // _Status.
            if (_Status != status)
            {
                _Status = status;
                switch (status)
                {
                    case PlayStatus.Play:
                        // A new token for each play period, so a token cancelled by an earlier
                        // pause stays cancelled.
                        _Token = new CancellationTokenSource();
                        // Stop followed by Start restarts the interval from now.
                        _Timer.Stop();
                        _IsTimerWorking = true;
                        _Timer.Start();
                        break;
                    case PlayStatus.Stop:
                    case PlayStatus.Pause:
                        // The cancellation is what a tick already past its first check sees at its
                        // later check.
                        _Token?.Cancel();
                        _Timer.Stop();
                        _IsTimerWorking = false;
                        break;
                }
            }

        }

        private int GetPlayProgress()
        {
            return 0;
        }

        private int GetTotalProgress()
        {
            return 0;
        }

        /// <summary>
        /// 获取准备导出的进度
        /// </summary>
        /// <returns>当前导出进度</returns>
        private int GetExportCurrentProgress()
        {
            // Queried from the service on every read of ExportCurrentPos.
            return ExecuteFrameCommand(MovieCommand.ExportCurMapPos);
        }

        /// <summary>
        /// 获取导出总进度
        /// </summary>
        /// <returns>需要导出的总进度</returns>
        private int GetExportTotalProgress()
        {
            // Minus one, as with the frame total, giving the index of the last exported frame.
            return ExecuteFrameCommand(MovieCommand.ExportTotalFrame) - 1;
        }
        #endregion
    }

}
