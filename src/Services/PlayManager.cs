/*
 * Controls playback of a movie held by a separate service. Every query and command is built by the
 * IPC container and sent synchronously to the port given at construction. Frame counts and time
 * strings are read back from the service each time they are asked for. The constructor opens the
 * movie, and Play starts a 100 ms timer through the Status setter. Each tick polls the current and
 * total frames, raises OnPlayProgressChanged and switches to Stop at the last frame, while Back,
 * Next, Pause, RePlay, Seek and Stop move the service and then push a progress update themselves.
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
    /// 播放管理器
    /// </summary>
    public class PlayManager : IPlay
    {
        #region 字段
        /// <summary>
        /// Frame number from the most recent poll. Back, UpDateProgress and the status logic
        /// compare it with the last frame index to detect the end of the movie, and with zero to
        /// choose Stop over Pause.
        /// </summary>
        private int m_lastCurrentFrame = 0;
        /// <summary>
        /// Backing value for Status. Change it only through the Status setter so that the timer and
        /// m_isStop follow it.
        /// </summary>
        PlayStatus _status;
        int startNum = 0;
        /// <summary>
        /// Cache of the last frame index. The TotalFrameNo getter overwrites it on every read, so a
        /// value written through the setter lasts only until the next read.
        /// </summary>
        int _TotalFrameNo = 0;//总共多少帧数
        int _FrameNo = 0;
        int maxNum = 10;
        /// <summary>
        /// True while the timer is not polling. It starts true because the timer is only started
        /// when Status first becomes Play, and ticks return at once while it is set.
        /// </summary>
        bool m_isStop = true;
        readonly object m_statusLock = new object();
        readonly object m_tickLock = new object();

        #endregion

        #region 属性

        /// <summary>
        /// 播放窗口句柄，与服务和界面交互是需要传输这些属性值
        /// </summary>
        public int PlayHandle { get; set; }
        /// <summary>
        /// 播放窗口宽度
        /// </summary>
        public int PlayWidth { get; set; }
        /// <summary>
        /// 播放窗口高度
        /// </summary>
        public int PlayHeight { get; set; }

        /// <summary>
        /// Polls progress while playing. It is created in the constructor with a 100 ms interval
        /// and is only started or stopped by the Status setter and by Stop.
        /// </summary>
        System.Timers.Timer m_timer;
        ILog m_logger;
        IPCContainer m_ipcContainer;
        /// <summary>
        /// Endpoint that every Send in this class targets.
        /// </summary>
        EPort m_ePort;

        /// <summary>
        /// 总共时长
        /// </summary>
        public string TotalTimeStr
        {
            get
            {
                // Asked of the service on every read; nothing is cached.
                CommandModel command = m_ipcContainer.BuildCommand(MovieCommand.GetTotalTimeStr);
                string time = m_ipcContainer.Send(m_ePort, command);
                return time;
            }
        }
        /// <summary>
        /// 当前播放时长
        /// </summary>
        public string CurrentTimeStr
        {
            get
            {
                var command = m_ipcContainer.BuildCommand(MovieCommand.GETCURRENTTIMESTR);
                string time = m_ipcContainer.Send(m_ePort, command);
                return time;
            }
        }
        /// <summary>
        /// 总共多少帧数
        /// </summary>
        public int TotalFrameNo
        {
            get
            {
                var command = m_ipcContainer.BuildCommand(MovieCommand.GetTotalTimeFrame);
                // The service reports a frame count, and one is taken off to get the index of the
                // last frame, so 250 frames give 249. The time strings below add the one back.
                var total = m_ipcContainer.Send(m_ePort, command).ToInt();
                _TotalFrameNo = total - 1;
                return _TotalFrameNo;

            }
            set
            {
                _TotalFrameNo = value;
            }
        }
        /// <summary>
        /// 当前播放帧号
        /// </summary>
        public int CurrentFrameNo
        {
            get
            {
                var command = m_ipcContainer.BuildCommand(MovieCommand.GetCurrentFrame);
                command.RecodeCommand = false;
                // Queried on every timer tick; it also refreshes the _FrameNo cache.
                _FrameNo = m_ipcContainer.Send(m_ePort, command).ToInt();
                return _FrameNo;
            }
            set
            {
                _FrameNo = value;
            }
        }
        #endregion

        #region 构造
        /// <summary>
        /// 默认构造函数，必须设置回放窗口句柄、宽度、高度
        /// </summary>
        public PlayManager(EPort in_ePort, IPCContainer in_ipcContainer, ILog in_logger, int playHandle, int width, int height, string profile = "atsc_450p_25")
        {
            this.m_ePort = in_ePort;
            this.m_ipcContainer = in_ipcContainer;
            this.m_logger = in_logger;
            this.PlayHandle = playHandle;
            this.PlayWidth = width;
            this.PlayHeight = height;

            // The timer is set up but not started. Status begins as Stop, so no polling happens
            // until something sets Play.
            m_timer = new System.Timers.Timer();
            m_timer.Interval = 100;
            m_timer.Elapsed += M_timer_Elapsed;

            this._status = PlayStatus.Stop;
            OpenMovieContent openMovie = new OpenMovieContent()
            {
                Profile = profile,
                WindowID = this.PlayHandle,
                Width = width,
                Height = height,
                CachePath = Common.Utls.PathUtils.CachePath
            };
            // The movie is opened as soon as the manager exists, so the window handle and size
            // must already be usable when it is constructed.
            CommandModel openMoveCmd = m_ipcContainer.BuildCommand(MovieCommand.OpenMovie, openMovie);
            m_ipcContainer.Send(m_ePort, openMoveCmd);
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

        #region 公共方法
        /// <summary>
        /// 打开视频
        /// </summary>
        public void OpenMovie(int windowHandle, int width, int height, string profile)
        {
            OpenMovieContent openMovie = new OpenMovieContent()
            {
                Profile = profile,
                WindowID = windowHandle,
                Width = width,
                Height = height,
                CachePath = Common.Utls.PathUtils.CachePath
            };
            // Unlike the constructor, this uses the given window and size for the command only;
            // PlayHandle, PlayWidth and PlayHeight keep their values.
            CommandModel openMoveCmd = m_ipcContainer.BuildCommand(MovieCommand.OpenMovie, openMovie);
            m_ipcContainer.Send(m_ePort, openMoveCmd);
        }

        private void M_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that finds the one before it still running is skipped, so ticks never overlap.
            if (m_isStop || !Monitor.TryEnter(m_tickLock))
                return;
            try
            {
                UpdatePro();
            }
            finally
            {
                Monitor.Exit(m_tickLock);
            }
        }

        /// <summary>
        /// Maps the service's Active answer onto Status. Active means Play; inactive while in Play
        /// means Stop if the last polled frame is 0 and Pause otherwise, so a frame of 120 gives
        /// Pause. Setting Status here also starts or stops the timer.
        /// </summary>
        private void UpdatePlayStatus()
        {
            CommandModel activeCmd = m_ipcContainer.BuildCommand(MovieCommand.Active);
            if (m_ipcContainer == null) { return; }
            if (m_ipcContainer.Send(m_ePort, activeCmd).ToBoolean())
            {
                if (Status != PlayStatus.Play)
                    Status = PlayStatus.Play;
            }
            else
            {
                if (Status == PlayStatus.Play)
                    Status = (m_lastCurrentFrame == 0) ? PlayStatus.Stop : PlayStatus.Pause;
            }
        }
        /// <summary>
        /// 更新进度条
        /// </summary>
        private void UpdatePro()
        {
            // Both values are fresh queries to the service. totalFrameNo is the last frame index,
            // so reaching it means playback has finished.
            var currentFrameNo = CurrentFrameNo;
            var totalFrameNo = TotalFrameNo;

            // Kept for UpdatePlayStatus, Back and UpDateProgress.
            m_lastCurrentFrame = currentFrameNo;

            // This handles the end of the movie during Play, for example total 249 and current
            // 249. Setting Stop halts the timer and re-enters this method through the setter,
            // where Status is already Stop, so this check does not fire again. Stop() then resets
            // the service and sends its own zeroed progress.
            if ((totalFrameNo == currentFrameNo) && (Status == PlayStatus.Play))
            {
                Status = PlayStatus.Stop;
                Stop();
            }

            var playProgressInfo = new PlayProgressInfo()
            {
                TotalFrameNo = totalFrameNo,
                TotalTimeStr = GetTimeString(totalFrameNo + 1),
                CurrentFrameNo = currentFrameNo,
                CurrentTimeStr = GetTimeString(currentFrameNo)
            };

            // Once stopped, the view shows the start, whatever frame the service last reported.
            if (Status == PlayStatus.Stop)
            {
                playProgressInfo.CurrentTimeStr = "00:00:00.00";
                playProgressInfo.CurrentFrameNo = 0;
            }

            // Raised with a null sender, either from a timer thread during play or from whichever
            // thread changed Status.
            OnPlayProgressChanged?.Invoke(null, playProgressInfo);
        }
        /// <summary>
        /// 当前状态
        /// </summary>
        public PlayStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                // Only a real change acts, and OnPlayStatusChanged fires once per change. The change
                // and the timer are switched under the lock, so a timer tick and the caller cannot
                // both make one change; the events are raised outside it.
                lock (m_statusLock)
                {
                    if (value == _status)
                        return;
                    _status = value;
                    if (value == PlayStatus.Play)
                    {
                        if (m_isStop)
                        {
                            m_timer.Stop();
                            m_timer.Start();
                            m_isStop = false;
                        }
                    }
                    else
                    {
                        // Leaving Play stops polling, then pushes one final progress update below
                        // so the view matches where it stopped.
                        m_timer.Stop();
                        m_isStop = true;
                    }
                }
                if (value != PlayStatus.Play)
                    UpdatePro();
                OnPlayStatusChanged?.Invoke(null, value);
            }
        }
        /// <summary>
        /// 当前导出的位置
        /// </summary>
        /// <returns>当前导出的多媒体帧</returns>
        public int ExportCurrentPos
        {
            get
            {
                CommandModel cmd = m_ipcContainer.BuildCommand(MovieCommand.ExportCurMapPos);
                int curPos = m_ipcContainer.Send(m_ePort, cmd).ToInt();
                return curPos;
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
                CommandModel cmd = m_ipcContainer.BuildCommand(MovieCommand.ExportTotalFrame);
                // Count from the service minus one, which is the index of the last exported frame.
                int curPos = m_ipcContainer.Send(m_ePort, cmd).ToInt() - 1;
                return curPos;
            }
        }

        /// <summary>
        /// 后退10秒，如果播放完了，那继续回退到9秒（原本是停止在最后一帧，执行后退会导致回到播放开始的帧）
        /// </summary>
        public bool Back()
        {
            // Pausing first stops the timer, so a tick cannot overwrite the position while the
            // service steps back.
            Status = PlayStatus.Pause;

            CommandModel cmd = m_ipcContainer.BuildCommand(MovieCommand.Back, null, true);
            m_ipcContainer.Send(m_ePort, cmd);
            // At the last frame, UpDateProgress would see m_lastCurrentFrame equal to the last
            // index and stop playback. Stepping it back by one, for example 249 to 248, keeps the
            // movie paused instead.
            if (m_lastCurrentFrame == TotalFrameNo)
            {
                m_lastCurrentFrame--;
            }

            // Keeps the value from going below zero, as when a one-frame movie gives -1.
            if (m_lastCurrentFrame < 0)
                m_lastCurrentFrame = 0;

            UpDateProgress();
            return true;
        }
        /// <summary>
        /// 前进10秒
        /// </summary>
        public bool Next()
        {

            // Same order as Back: pause, step, then refresh. If the stored frame is already the
            // last index, the refresh stops playback.
            Status = PlayStatus.Pause;
            CommandModel cmd = m_ipcContainer.BuildCommand(MovieCommand.Next, null, true);
            m_ipcContainer.Send(m_ePort, cmd);

            UpDateProgress();
            return true;
        }
        /// <summary>
        /// 暂停
        /// </summary>
        public bool Pause()
        {
            bool result = true;
            // Only acts while playing; in any other status it returns true without contacting the
            // service.
            if (Status == PlayStatus.Play)
            {
                // Status is changed before the command, so the timer is stopped and its final
                // UpdatePro runs first.
                Status = PlayStatus.Pause;
                CommandModel cmd = m_ipcContainer.BuildCommand(MovieCommand.Pause, null, true);
                // This is the only send in this class given an explicit third argument, 60000.
                result = m_ipcContainer.Send(m_ePort, cmd, 60000).ToBoolean();
                // Records the frame where the service paused, for the end check in UpDateProgress.
                m_lastCurrentFrame = CurrentFrameNo;
                UpDateProgress();
            }
            return result;
        }
        /// <summary>
        /// 播放中..
        /// </summary>
        public bool Play(int playIndex = 0)
        {
            // A positive index seeks with PreSeek first; 0 or less plays from wherever the service
            // currently is.
            if (playIndex > 0)
                Seek(playIndex, MovieCommand.PreSeek);

            CommandModel cmd = m_ipcContainer.BuildCommand(MovieCommand.Play, null, true);
            var result = m_ipcContainer.Send(m_ePort, cmd).ToBoolean();
            Status = PlayStatus.Play;//这个状态一设置定时器就会启动

            return result;
        }

        /// <summary>
        /// 重新播放
        /// </summary>
        public bool RePlay(int width, int height, int playIndex, bool autoPlay)
        {
            // A value of -1 for width or height keeps the stored size; any other value replaces
            // it, and the command carries the resulting size.
            if (width != -1)
                this.PlayWidth = width;
            if (height != -1)
                this.PlayHeight = height;

            var commandContent = new RePlayContent
            {
                Width = width == -1 ? this.PlayWidth : width,
                Height = height == -1 ? this.PlayHeight : height,
                Position = playIndex,
                AutoPlay = autoPlay
            };
            CommandModel replayCmd = m_ipcContainer.BuildCommand(MovieCommand.RePlay, commandContent, true);
            var result = m_ipcContainer.Send(m_ePort, replayCmd).ToBoolean();

            // With autoPlay, the Play status starts the timer and progress comes from its ticks.
            // Otherwise the view is paused and refreshed once.
            if (autoPlay)
            {
                Status = PlayStatus.Play;
                return result;
            }
            Status = PlayStatus.Pause;
            UpDateProgress();
            return result;
        }
        /// <summary>
        /// 获取可读时间格式
        /// </summary>
        private string GetTimeString(int frame)
        {
            // Assumes 25 frames per second. Frame 37 is 1.48 s, giving 00:00:01 plus 0.48 × 25 =
            // 12 frames, so 00:00:01.12. The last part counts frames within the second, not
            // hundredths.
            TimeSpan ts = TimeSpan.FromSeconds(frame / 25.0);
            string h = ts.Hours.ToString("00");
            string m = ts.Minutes.ToString("00");
            string s = ts.Seconds.ToString("00");
            int sds = (int)ts.TotalSeconds;
            string f = ((ts.TotalSeconds - sds) * 25).ToString("00");
            return string.Format("{0}:{1}:{2}.{3}", h, m, s, f);
        }

        /// <summary>
        /// Returns the last frame index read before the seek; Seek compares it with the index read
        /// afterwards.
        /// </summary>
        private int SendInitSeek(int position, bool updatePogress)
        {
            var currentFrame = position;
            var totalFrame = TotalFrameNo;
            PlayProgressInfo playProgressInfo = new PlayProgressInfo();
            playProgressInfo.TotalFrameNo = totalFrame;
            playProgressInfo.TotalTimeStr = GetTimeString(totalFrame + 1);
            playProgressInfo.CurrentFrameNo = currentFrame;
            playProgressInfo.CurrentTimeStr = GetTimeString(currentFrame);
            playProgressInfo.UpdateProgress = updatePogress;

            return totalFrame;
        }
        int newPosition = 0;
        /// <summary>
        /// 随机跳动
        /// </summary>
        public bool Seek(int position, MovieCommand cmd)
        {
            return Seek(position, cmd, true);
        }
        public bool Seek(int position, MovieCommand cmd, bool updatePogress = true)
        {
            // Remembered so the frame the service reports can be checked against the requested
            // one.
            newPosition = position;
            var total = SendInitSeek(position, updatePogress);
            PreSeekContent commandContent = new PreSeekContent();
            commandContent.Position = position;
            CommandModel cm = m_ipcContainer.BuildCommand(cmd, commandContent, true);
            m_ipcContainer.Send(m_ePort, cm);

            var currentFrame = CurrentFrameNo;
            var totalFrame = TotalFrameNo;
            PlayProgressInfo playProgressInfo = new PlayProgressInfo();
            playProgressInfo.TotalFrameNo = totalFrame;
            playProgressInfo.TotalTimeStr = GetTimeString(totalFrame + 1);
            playProgressInfo.CurrentFrameNo = currentFrame;
            playProgressInfo.CurrentTimeStr = GetTimeString(currentFrame);
            playProgressInfo.UpdateProgress = updatePogress;
            // Progress is raised only when the service already reports the requested frame or the
            // total changed across the seek. Seeking to 300 while the service still reports 290
            // with an unchanged total raises nothing.
            if (playProgressInfo.CurrentFrameNo == newPosition || playProgressInfo.TotalFrameNo != total)
                OnPlayProgressChanged?.Invoke(null, playProgressInfo);

            this.m_logger.Log(LogType.INFO, $"seek assembly seek fps:{position} total fps:{total}, play current fps:{playProgressInfo.CurrentFrameNo} total fps:{playProgressInfo.TotalFrameNo}");
            // True when the service reports at least one frame, since the count minus one is then
            // 0 or more.
            return totalFrame >= 0;
        }
        /// <summary>
        /// 停止
        /// </summary>
        public bool Stop()
        {
            bool result = false;
            try
            {
                // Stopping the timer before the status change keeps a tick from polling while the
                // service is being stopped.
                m_timer.Stop();
                // If the status was not already Stop, the setter also runs UpdatePro, which sends
                // a zeroed progress before the Stop command goes out.
                Status = PlayStatus.Stop;

                var command = m_ipcContainer.BuildCommand(MovieCommand.Stop, null, true);
                result = m_ipcContainer.Send(m_ePort, command).ToBoolean();

                var totalFrame = TotalFrameNo;
                PlayProgressInfo playProgressInfo = new PlayProgressInfo();
                playProgressInfo.TotalFrameNo = totalFrame;
                playProgressInfo.TotalTimeStr = GetTimeString(totalFrame + 1);
                playProgressInfo.CurrentFrameNo = 0;
                playProgressInfo.CurrentTimeStr = "00:00:00.00";

                // A second zeroed progress, sent after the service has been told to stop.
                OnPlayProgressChanged?.Invoke(null, playProgressInfo);
            }
            catch (Exception ex)
            {
                // Any exception from the IPC calls is logged, and the method returns false instead
                // of throwing.
                m_logger.Log(LogType.ERROR, ex.Message, ex);
            }

            return result;
        }
        /// <summary>
        /// 调整窗口
        /// </summary>
        public bool ResizeWin(int newWidth, int newHeight)
        {
            // The stored size changes before the service answers, so it is kept even when the call
            // returns false.
            this.PlayWidth = newWidth;
            this.PlayHeight = newHeight;
            var resize = new ResizeWin() { Width = newWidth, Height = newHeight };
            CommandModel resizeCmd = m_ipcContainer.BuildCommand(MovieCommand.ResizeWin, resize, true);

            return m_ipcContainer.Send(m_ePort, resizeCmd).ToBoolean();
        }

        /// <summary>
        /// 设置音量
        /// </summary>
        public bool SetVolume(double volume)
        {
            CommandModel cmdVolume = m_ipcContainer.BuildCommand(MovieCommand.SetVolume, new VolumeContent { Volume = volume.ToString() }, true);
            return m_ipcContainer.Send(m_ePort, cmdVolume).ToBoolean();
        }
        /// <summary>
        /// 更新进度条
        /// </summary>
        public void UpDateProgress()
        {
            // If the frame stored by the previous poll equals the last index, the end was reached.
            // Playback is stopped and the progress below shows zero.
            if (m_lastCurrentFrame == TotalFrameNo)
            {
                Status = PlayStatus.Stop;
                Stop();
            }
            var currentFrameNo = CurrentFrameNo;
            var totalFrameNo = TotalFrameNo;

            PlayProgressInfo playProgressInfo = new PlayProgressInfo();
            playProgressInfo.TotalFrameNo = totalFrameNo;
            playProgressInfo.TotalTimeStr = GetTimeString(totalFrameNo + 1);
            playProgressInfo.CurrentFrameNo = currentFrameNo;
            playProgressInfo.CurrentTimeStr = GetTimeString(currentFrameNo);

            if (Status == PlayStatus.Stop)
            {
                playProgressInfo.CurrentTimeStr = "00:00:00.00";
                playProgressInfo.CurrentFrameNo = 0;
            }

            //进度改变事件
            m_lastCurrentFrame = CurrentFrameNo;
            // m_lastCurrentFrame has just been refreshed by one more query, so it can differ from
            // the frame carried in this progress.
            OnPlayProgressChanged?.Invoke(null, playProgressInfo);
        }

        public void BatchSeek(int position)
        {
        }

        public void BatchSeekBegin()
        {
        }

        public void BatchSeekEnd()
        {
        }
        #endregion
    }
}
